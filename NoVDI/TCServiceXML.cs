/*
 * Calls the broker's getConnectProps and getMachineID over XML-RPC through a proxy generated from
 * IBroker, aimed at the URL given to the constructor rather than the one in the attribute. Each
 * call blocks and returns the broker's string reply; on any exception it hands the exception to
 * UI.HandleException and then returns null. The asynchronous req methods only report an
 * Unimplemented exception.
 */
using System;
using System.Collections.Generic;
using CookComputing.XmlRpc;

using NoSharp;

namespace NoVDI {
    public class TCServiceXML : TCService {
        #region XMLRPC Broker Interface
        [XmlRpcUrl("http://203.0.113.11:8001/TSServer/xmlrpc")]
        protected interface IBroker : IXmlRpcProxy {
            [XmlRpcMethod("TSServer.getConnectProps")]
            String getConnectProps(String cnid);

            [XmlRpcMethod("TSServer.getMachineID")]
            String getMachineID(String cnid, String username, String passwd);
        }
        #endregion

        protected readonly IBroker XMLProxy;
        protected readonly TCClientUI UI;

        public TCServiceXML(String URL, TCClientUI ui) {
            UI = ui;
            try {
            // If creation fails, XMLProxy stays null, so each later call throws
            // NullReferenceException inside its own try and also ends in UI.HandleException with a
            // null result.
            XMLProxy = XmlRpcProxyGen.Create<IBroker>();
            XMLProxy.Url = URL;
            }
            catch (Exception xn) {
                UI.HandleException(xn);
            }
        }

        public String getConnectProps(String ctid) {
            String ret = null;
            try {
                ret = XMLProxy.getConnectProps(ctid);
            }
            catch (Exception xn) {
                UI.HandleException(xn);
            }

            return ret;
        }

        public String getMachineID(Dictionary<String, String> pms) {
        String ret = null;
            try {
                String hwaddr = pms["hwaddress"];
                String username = pms["username"];
                String passwd = pms["password"];
                // Only these three entries are sent, and a desktop entry is ignored; a missing key
                // throws inside the try and yields null, like a broker error.
                ret = XMLProxy.getMachineID(hwaddr, username, passwd);
            }
            catch (Exception xn) {
                UI.HandleException(xn);
            }

            return ret;
        }

        public void reqConnectProps(String ctid, AsyncCallback onReq, AsyncCallback onResp) {
            UI.HandleException (new Exception ("Unimplemented"));
        }

        public void reqMachineID(Dictionary<String, String> pms, AsyncCallback onReq, AsyncCallback onResp) {
            UI.HandleException (new Exception ("Unimplemented"));
        }
    }
}
