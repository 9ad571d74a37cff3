// Stand-in for the VDI broker, a server that commands other machines and is not rebuilt here: it
// computes each answer from the request and a small data file (see data.xml beside it).
// Usage: mono Broker.exe http://127.0.0.1:PORT/ data.xml
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Broker
{
    static XElement Data;
    // Desktops asked for since the broker started: the first request for each is answered Pending.
    static readonly HashSet<XElement> Asked = new HashSet<XElement>();

    static void Main(string[] args)
    {
        Data = XElement.Load(args[1]);
        var listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("Broker escuchando en " + args[0]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string answer;
            try
            {
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/vdi/authmode":
                        answer = AuthMode((string)JObject.Parse(body)["hwaddress"]);
                        break;
                    case "/vdi/desktop":
                        JObject request = JObject.Parse(body);
                        answer = Desktop((string)request["username"], (string)request["password"], (string)request["desktop"]);
                        break;
                    case "/TSServer/xmlrpc":
                        answer = XmlRpc(XElement.Parse(body));
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        answer = "";
                        break;
                }
            }
            catch (Exception xn)
            {
                context.Response.StatusCode = 400;
                answer = xn.Message;
            }
            Console.WriteLine(context.Request.Url.AbsolutePath + " " + body + " -> " + answer);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    static string AuthMode(string hwaddress)
    {
        XElement terminal = Data.Elements("terminal").FirstOrDefault(t => (string)t.Attribute("hwaddress") == hwaddress);
        return Json(new JObject { { "status", "OK" }, { "auth_mode", (string)(terminal ?? Data).Attribute("auth_mode") } });
    }

    static string Desktop(string username, string password, string id)
    {
        XElement user = Data.Elements("user").FirstOrDefault(u =>
            (string)u.Attribute("name") == username && (string)u.Attribute("password") == password);
        if (user == null)
            return Error("Usuario o contraseña incorrectos");
        List<XElement> desktops = user.Elements("desktop").ToList();
        if (string.IsNullOrEmpty(id) && desktops.Count > 1)
        {
            var list = new JObject();
            foreach (XElement d in desktops)
                list[(string)d.Attribute("id")] = (string)d.Attribute("name");
            return Json(new JObject { { "status", "SelectDesktop" }, { "message", list } });
        }
        XElement desktop = desktops.FirstOrDefault(d => string.IsNullOrEmpty(id) || (string)d.Attribute("id") == id);
        if (desktop == null)
            return Error("Escritorio inexistente");
        if (Asked.Add(desktop))
            return Json(new JObject { { "status", "Pending" } });
        var ok = new JObject { { "status", "OK" } };
        foreach (XAttribute a in desktop.Attributes().Where(a => a.Name != "id" && a.Name != "name"))
            ok[a.Name.LocalName] = a.Value;
        return Json(ok);
    }

    static string XmlRpc(XElement call)
    {
        string[] p = call.Descendants("param").Select(v => v.Value).ToArray();
        string result;
        try
        {
            switch ((string)call.Element("methodName"))
            {
                case "TSServer.getConnectProps":
                    result = AuthMode(p[0]);
                    break;
                case "TSServer.getMachineID":
                    result = Desktop(p[1], p[2], "");
                    break;
                default:
                    throw new Exception("Método desconocido: " + (string)call.Element("methodName"));
            }
        }
        catch (Exception xn)
        {
            return "<?xml version=\"1.0\"?><methodResponse><fault><value><struct>"
                + "<member><name>faultCode</name><value><int>1</int></value></member>"
                + "<member><name>faultString</name><value><string>" + SecurityElement.Escape(xn.Message)
                + "</string></value></member></struct></value></fault></methodResponse>";
        }
        return "<?xml version=\"1.0\"?><methodResponse><params><param><value><string>"
            + SecurityElement.Escape(result) + "</string></value></param></params></methodResponse>";
    }

    static string Error(string message)
    {
        return Json(new JObject { { "status", "Error" }, { "message", message } });
    }

    static string Json(JObject answer)
    {
        return answer.ToString(Formatting.None);
    }
}
