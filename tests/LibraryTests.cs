/*
 * Tests the NoVDI client library against local helpers: a Responder HTTP server that computes each
 * answer, and a RecordingUI that collects reported errors. Each test points a WebService,
 * TCServiceJSON or TCServiceXML at the server's Url. It then compares returned strings, the
 * server's recorded "path body" lines or the UI's errors with exact expected values, so field
 * order, spacing and escaping are all checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NoSharp;
using NoVDI;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        [Fact]
        public void WebServiceAnswersThreeRequestsInARowInEachForm()
        {
            // The responder echoes "path body", so a GET with no body answers "/get " with a
            // trailing space.
            using (var server = new Responder((path, body) => path + " " + body))
            {
                var service = new WebService(server.Url);
                var answers = new List<string>();
                // The loop runs on a pool thread and the test waits at most 30 seconds, so a
                // request that never returns fails the assertion instead of blocking the run.
                bool done = Task.Run(() =>
                {
                    for (int i = 0; i < 3; i++)
                    {
                        answers.Add(service.Request("/sync", "{\"n\": " + i + "}"));
                        // The asynchronous forms hand back the answer through the result's
                        // AsyncState, cast to WebService.RequestState. The POST form takes two
                        // callbacks, and here the second one records the answer.
                        service.Request("/get", result =>
                            answers.Add(((WebService.RequestState)result.AsyncState).GetResponse()));
                        service.Request("/post", "{}", result => { }, result =>
                            answers.Add(((WebService.RequestState)result.AsyncState).GetResponse()));
                    }
                }).Wait(30000);

                Assert.True(done, "a request hung");
                // Each round appends three answers, so Skip(6) leaves the third round (i = 2).
                // Matching it also requires each round's answers to arrive in request order.
                Assert.Equal(new[] { "/sync {\"n\": 2}", "/get ", "/post {}" }, answers.Skip(6));
            }
        }

        [Fact]
        public void TCMessageReadsTheBrokerAnswer()
        {
            // Going by these assertions, a "type" of 1 reads as MsgType.auth and a missing type as
            // unknown. A status of "Pending", or no status at all, is not OK.
            var ok = new TCMessage("{\"status\": \"OK\", \"type\": 1, \"ts_server_ip\": \"ts1\"}");
            var pending = new TCMessage("{\"status\": \"Pending\"}");
            var nameless = new TCMessage("{\"message\": \"sin estado\"}");

            Assert.True(ok.IsOK());
            Assert.Equal(TCMessage.MsgType.auth, ok.GetMsgType());
            Assert.Equal("ts1", ok.Attributes["ts_server_ip"]);
            Assert.False(pending.IsOK());
            Assert.Equal(TCMessage.MsgType.unknown, pending.GetMsgType());
            Assert.False(nameless.IsOK());
        }

        [Fact]
        public void JSONMessagesRoundTrip()
        {
            // AsDict returns the nested "message" object as a string, which a second AsDict call
            // turns into its own dictionary.
            var answer = JSON.AsDict("{\"status\": \"SelectDesktop\", \"message\": {\"w7\": \"Windows 7\", \"deb\": \"Debian\"}}");
            // The values include a quote, a backslash, a non-ASCII letter and an empty string, so
            // the round trip checks escaping and empty values.
            var parms = new Dictionary<string, string>
            {
                { "hwaddress", "00:1A:2B:3C:4D:5E" }, { "username", "ana \"la\" \\ de" }, { "password", "ñ" }, { "desktop", "" }
            };

            Assert.Equal(new Dictionary<string, string> { { "w7", "Windows 7" }, { "deb", "Debian" } }, JSON.AsDict(answer["message"]));
            Assert.Equal(parms, JSON.AsDict(JSON.machineIdMsg(parms)));
            Assert.Equal("a\"b", JSON.AsDict(JSON.connectMsg("a\"b"))["hwaddress"]);
        }

        [Fact]
        public void TCServiceJSONPostsToTheBroker()
        {
            using (var broker = new Responder((path, body) => "{\"status\": \"OK\"}"))
            {
                var service = new TCServiceJSON(broker.Url);

                Assert.Equal("{\"status\": \"OK\"}", service.getConnectProps("00:1A:2B:3C:4D:5E"));
                service.getMachineID(new Dictionary<string, string> { { "hwaddress", "h" }, { "username", "ana" }, { "password", "p" }, { "desktop", "w7" } });

                // getConnectProps posts the address to /vdi/authmode, and getMachineID posts the
                // four fields to /vdi/desktop in the order they were added.
                Assert.Equal(new[]
                {
                    "/vdi/authmode {\"hwaddress\": \"00:1A:2B:3C:4D:5E\"}",
                    "/vdi/desktop {\"hwaddress\": \"h\", \"username\": \"ana\", \"password\": \"p\", \"desktop\": \"w7\"}"
                }, broker.Requests);
            }
        }

        /// <summary>An XML-RPC responder: the method's name and string parameters come back as one string; "fail" as a fault.</summary>
        static string XmlRpcAnswer(string path, string body)
        {
            // Each param's Value is all the text inside it, so a string parameter comes through as
            // plain text.
            XElement call = XElement.Parse(body);
            string[] parms = call.Descendants("param").Select(p => p.Value).ToArray();
            if (parms.Contains("fail"))
                return "<methodResponse><fault><value><struct><member><name>faultString</name><value><string>No existe</string></value></member></struct></value></fault></methodResponse>";
            // Example: getConnectProps("h<1>") at /TSServer/xmlrpc gives "/TSServer/xmlrpc
            // TSServer.getConnectProps(h<1>)". XElement escapes the angle brackets again when the
            // answer is written.
            string result = path + " " + (string)call.Element("methodName") + "(" + string.Join(",", parms) + ")";
            return new XElement("methodResponse", new XElement("params", new XElement("param",
                new XElement("value", new XElement("string", result))))).ToString();
        }

        [Fact]
        public void TCServiceXMLCallsTheBrokerOverXmlRpc()
        {
            using (var broker = new Responder(XmlRpcAnswer))
            {
                var ui = new RecordingUI();
                var service = new TCServiceXML(broker.Url + "/TSServer/xmlrpc", ui);

                Assert.Equal("/TSServer/xmlrpc TSServer.getConnectProps(h<1>)", service.getConnectProps("h<1>"));
                Assert.Equal("/TSServer/xmlrpc TSServer.getMachineID(h,ana,secreto)", service.getMachineID(
                    new Dictionary<string, string> { { "hwaddress", "h" }, { "username", "ana" }, { "password", "secreto" } }));
                Assert.Empty(ui.Errors);
            }
        }

        [Fact]
        public void TCServiceXMLReportsErrorsThroughTheUI()
        {
            using (var broker = new Responder(XmlRpcAnswer))
            {
                var ui = new RecordingUI();
                // Nothing listens on a port FreePort has just released, so this service's call
                // cannot connect.
                var unreachable = new TCServiceXML("http://127.0.0.1:" + Responder.FreePort() + "/TSServer/xmlrpc", ui);
                var service = new TCServiceXML(broker.Url + "/TSServer/xmlrpc", ui);

                Assert.Null(unreachable.getConnectProps("h"));
                Assert.Null(service.getConnectProps("fail"));
                // Both asynchronous request forms are expected to report "Unimplemented" through
                // the UI rather than throw.
                service.reqConnectProps("h", null, null);
                service.reqMachineID(null, null, null);

                // There are four errors. The first is the connection failure, whose text depends
                // on the platform and so is skipped. The fault string and the two Unimplemented
                // reports follow.
                Assert.Equal(4, ui.Errors.Count);
                Assert.Equal(new[] { "No existe", "Unimplemented", "Unimplemented" }, ui.Errors.Skip(1));
            }
        }
    }
}
