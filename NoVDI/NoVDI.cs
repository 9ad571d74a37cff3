/*
 * Runs a thin-client login handshake against a web service and reports each step to a TCClientUI.
 * TCClient first asks how the terminal must authenticate, then keeps requesting a desktop with its
 * Credentials until the reply says it is ready, pending, needs a choice or failed. Requests go
 * through TCService, whose TCServiceJSON implementation sends JSON bodies to two fixed paths
 * through WebService. Replies arrive in OnMsgReceived, which picks a handler by CurrentState.
 * Start must run first to set INIT, and after the first successful reply every later reply is read
 * as a desktop status.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Net.Json;

using NoSharp;

namespace NoVDI {
    /// <summary>
    /// Callbacks the client uses to show progress, report caught exceptions, ask for a desktop
    /// choice and hand over the final connection attributes.
    /// </summary>
    public interface TCClientUI {
        // defaults
        void Debug(String msg, String subject = null);
        void HandleException(Exception xn);

        // client events
        void Signal(Event signal, Object info = null);
        String SelectDesktop(Dictionary<String, String> pms);
        void Connect(Dictionary<String, String> pms);
    };

    public enum Event {
        AUTHENTICATING_TERMINAL = 0,
        AUTHENTICATING_USER,
        AUTH_USER_ERROR,

        REQUEST_SENT,
        RESPONSE_RECEIVED,

        AUTH_NOT_NEEDED,
        WAITING_USER_CREDS,
        UNEXPECTED_MESSAGE,

        DESKTOP_PENDING,
        DESKTOP_READY,
        ERROR_MESSAGE,
        ERROR_DESKTOP_INEXISTANT
    };

    public class TCClient {
        /// <summary>
        /// INIT means the terminal-validation reply is awaited; READY means each reply answers a
        /// desktop request.
        /// </summary>
        protected enum State { INIT, READY };

        public readonly String ID;
        protected State CurrentState;
        /// <summary>
        /// Stays null until HandleInit fills it for auth_mode "none" or SetCredentials is called;
        /// ValidateUser sends whatever is here.
        /// </summary>
        protected Dictionary<String, String> Credentials = null;

        protected readonly TCService Service;
        protected readonly TCClientUI UI;

        public TCClient(String cnid, String serviceURL, TCClientUI ui) {
            ID = cnid;
            Service = new TCServiceJSON(serviceURL);
            UI = ui;
        }

        public void Start() {
            CurrentState = State.INIT;

            UI.Debug("Validando terminal");
            ValidateTerminal();
        }

        #region Protected members
        /// <summary>
        /// Send callback; the request bytes are decoded as UTF-8 only for the debug output.
        /// </summary>
        protected void OnMsgSent(IAsyncResult result) {
            UI.Signal(Event.REQUEST_SENT);

            var state = result.AsyncState as WebService.RequestState;
            String debug = Encoding.UTF8.GetString(state.RequestData);
            UI.Debug(debug, "Message sent");
        }

        protected void OnMsgReceived(IAsyncResult result) {
            UI.Signal(Event.RESPONSE_RECEIVED);

            var state = result.AsyncState as WebService.RequestState;
            String response = state.GetResponse();
            UI.Debug(response, "Message received");

            // The same callback serves both requests, so the state decides how the reply is
            // parsed.
            switch (CurrentState) {
                case State.INIT:
                    HandleInit(new TCMessage(response));
                    break;
                case State.READY:
                    HandleReady(new TCMessage(response));
                    break;
                default:
                    UI.Debug("estado inesperado");
                    break;
            }
        }

        protected void HandleInit(TCMessage msg) {
            try {
                
            if (msg.IsOK()) {
                // A reply without auth_mode throws on this lookup; the catch below passes that to
                // the UI instead of letting it escape the callback.
                switch (msg.Attributes["auth_mode"]) {
                    case "none":
                        UI.Signal(Event.AUTH_NOT_NEEDED);

                        CurrentState = State.READY;
                        // With no authentication, the terminal ID is the hardware address and
                        // username, password and desktop start empty, so the first desktop request
                        // carries no user data.
                        Credentials = new Dictionary<String, string> { 
                            {"hwaddress", ID}, {"username", String.Empty}, 
                            {"password", String.Empty}, {"desktop", String.Empty} 
                        };
                        ValidateUser();

                        break;
                    default:
                        // For any other mode the client only moves to READY; the UI must call
                        // SetCredentials and then ValidateUser to continue.
                        UI.Signal(Event.WAITING_USER_CREDS);
                        CurrentState = State.READY;
                        break;
                }
            }
            else UI.Debug("Message not OK in INIT state");
            }
            catch (Exception xn) {
                UI.HandleException(xn);
            }
        }

        /// <summary>
        /// Unlike HandleInit there is no catch here, so a reply missing status, or an Error reply
        /// missing message, throws out of OnMsgReceived.
        /// </summary>
        void HandleReady(TCMessage msg) {
            switch (msg.Attributes["status"]) {
                case "OK":
                    UI.Signal(Event.DESKTOP_READY);
                    UI.Connect(msg.Attributes);
                    break;
                case "Pending":
                    UI.Signal(Event.DESKTOP_PENDING);
                    // Blocks the calling thread for five seconds before asking again; this repeats
                    // for as long as the reply stays Pending.
                    Thread.Sleep (5000);
                    ValidateUser();
                    break;
                case "SelectDesktop":
                    // The chosen desktop is stored in Credentials so the repeated request names
                    // it; a null choice ends the exchange without a new request.
                    String desktop = UI.SelectDesktop(msg.Attributes);
                    if (desktop != null) {
                        Credentials["desktop"] = desktop;
                        ValidateUser();
                    }
                    break;
                case "Error":
                    UI.Signal(Event.ERROR_MESSAGE, msg.Attributes["message"]);
                    break;
                default:
                    UI.Signal(Event.UNEXPECTED_MESSAGE, msg);
                    break;
            }
        }

        #endregion

        #region Public members

        /// <summary>
        /// Replaces the whole dictionary, so the caller must supply every field the desktop request
        /// needs.
        /// </summary>
        public void SetCredentials(Dictionary<String, String> pms) { Credentials = pms; }

        /// <summary>
        /// Its reply is handled in whatever state is current, which Start sets to INIT.
        /// </summary>
        public void ValidateTerminal() {
            UI.Signal(Event.AUTHENTICATING_TERMINAL);
            Service.reqConnectProps(ID, OnMsgSent, OnMsgReceived);
        }

        public void ValidateUser() {
            UI.Signal(Event.AUTHENTICATING_USER);
            Service.reqMachineID(Credentials, OnMsgSent, OnMsgReceived);
        }

        #endregion
    }

    /// <summary>
    /// The get methods return the response text directly; the req methods pass a send callback and
    /// a response callback on to the request.
    /// </summary>
    public interface TCService {
        String getConnectProps(String hwaddr);
        String getMachineID(Dictionary<String, String> parms);

        void reqConnectProps(String hwaddr, AsyncCallback onreq, AsyncCallback onresp);
        void reqMachineID(Dictionary<String, String> parms, AsyncCallback onreq, AsyncCallback onresp);
    }

    public class TCServiceJSON : TCService {
        /// <summary>
        /// Request paths, each sent with its JSON body to the WebService built from the base URL.
        /// </summary>
        protected static class Path {
            public static String ConnectProps = "/vdi/authmode";
            public static String MachineID = "/vdi/desktop";
        }

        WebService Service;

        public TCServiceJSON(String URL) {
            Service = new WebService(URL);
        }

        public String getConnectProps(String cnid) {
            String json = JSON.connectMsg(cnid);
            return Service.Request(Path.ConnectProps, json);
        }

        public String getMachineID(Dictionary<String, String> pms) {
            String json = JSON.machineIdMsg(pms);
            return Service.Request(Path.MachineID, json);
        }

        public void reqConnectProps(String id, AsyncCallback onReq, AsyncCallback onResp) {
            Service.Request(Path.ConnectProps, JSON.connectMsg(id), onReq, onResp);
        }

        public void reqMachineID(Dictionary<String, String> parms, AsyncCallback onReq, AsyncCallback onResp) {
            Service.Request(Path.MachineID, JSON.machineIdMsg(parms), onReq, onResp);
        }
    }
}
