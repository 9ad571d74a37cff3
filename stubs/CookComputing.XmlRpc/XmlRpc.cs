// Stand-in for XML-RPC.NET (CookComputing.XmlRpc), which no registry here serves: only what NoVDI's
// TCServiceXML calls. The proxy makes a real XML-RPC call over HTTP with string parameters and a
// string result; a fault or an HTTP error becomes an exception.
using System;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
    [AttributeUsage(AttributeTargets.Interface)]
    public class XmlRpcUrlAttribute : Attribute
    {
        public readonly string Uri;

        public XmlRpcUrlAttribute(string uri)
        {
            Uri = uri;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public readonly string Method;

        public XmlRpcMethodAttribute(string method)
        {
            Method = method;
        }
    }

    public interface IXmlRpcProxy
    {
        string Url { get; set; }
    }

    public static class XmlRpcProxyGen
    {
        public static T Create<T>()
        {
            return (T)new Proxy(typeof(T)).GetTransparentProxy();
        }

        class Proxy : RealProxy
        {
            string Url;

            public Proxy(Type type) : base(type)
            {
                var url = (XmlRpcUrlAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRpcUrlAttribute));
                if (url != null)
                    Url = url.Uri;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                try
                {
                    object result = null;
                    if (call.MethodName == "get_Url")
                        result = Url;
                    else if (call.MethodName == "set_Url")
                        Url = (string)call.InArgs[0];
                    else
                        result = Call(call);
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception xn)
                {
                    return new ReturnMessage(xn, call);
                }
            }

            string Call(IMethodCallMessage call)
            {
                var method = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(call.MethodBase, typeof(XmlRpcMethodAttribute));
                var body = new StringBuilder("<?xml version=\"1.0\"?><methodCall><methodName>");
                body.Append(SecurityElement.Escape(method.Method)).Append("</methodName><params>");
                foreach (object arg in call.InArgs)
                    body.Append("<param><value><string>").Append(SecurityElement.Escape((string)arg)).Append("</string></value></param>");
                body.Append("</params></methodCall>");

                var doc = new XmlDocument();
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "text/xml";
                    doc.LoadXml(client.UploadString(Url, body.ToString()));
                }
                XmlNode fault = doc.SelectSingleNode("/methodResponse/fault");
                if (fault != null)
                {
                    XmlNode text = fault.SelectSingleNode(".//member[name='faultString']/value");
                    // A fault becomes a plain Exception carrying only the fault string, unlike
                    // XML-RPC.NET, which throws XmlRpcFaultException with the fault code as well.
                    throw new Exception(text != null ? text.InnerText : fault.InnerText);
                }
                return doc.SelectSingleNode("/methodResponse/params/param/value").InnerText;
            }
        }
    }
}
