/*
 * Builds broker request bodies as JSON text by string formatting, and reads the top-level JSON
 * object of a reply into a dictionary of strings. TCMessage wraps that dictionary and reads its
 * type and status without throwing. AsDict shares one static parser across calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Json;

namespace NoVDI {
    public class TCMessage {
        public enum MsgType {
            auth = 1,
            unknown = 999
        };

        public readonly Dictionary<string, string> Attributes = null;

        public TCMessage(String json) {
            Attributes = JSON.AsDict(json);
        }

        public MsgType GetMsgType() {
            try {
                // Any integer is accepted, even one with no named member: "7" gives (MsgType)7.
                // Only a missing type, or text that int.Parse rejects, gives unknown.
                return (MsgType)int.Parse(Attributes["type"]);
            }
            catch (Exception) {
                return MsgType.unknown;
            }
        }

        public bool IsOK() {
            try {
                return Attributes["status"].Equals("OK");
            }
            catch (Exception) {
                return false;
            }
        }

        static TCMessage AuthMessage(String id) {
            return new TCMessage(JSON.connectMsg(id));
        }
    }

    public class JSON {
        public static String connectMsg(String cnid) {
            // Doubled braces are literal braces to String.Format, so connectMsg("AB") gives
            // {"hwaddress": "AB"}, spacing included.
            return String.Format(@"{{""hwaddress"": ""{0}""}}", Escape(cnid));
        }
        public static String machineIdMsg(Dictionary<String, String> parms) {
            String temp = @"{{""hwaddress"": ""{0}"", ""username"": ""{1}"", ""password"": ""{2}"", ""desktop"": ""{3}""}}";
            return String.Format(temp, Escape(parms["hwaddress"]), Escape(parms["username"]), Escape(parms["password"]), Escape(parms["desktop"]));
        }

        static String Escape(String value) {
            if (value == null) return null;
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled as well: a"b\ becomes a\"b\\.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        static JsonTextParser Parser = new JsonTextParser();

        // One entry a member of the object: a string's text, a number's text, a nested object's JSON text.
        public static Dictionary<String, String> AsDict(String json) {
            var dict = new Dictionary<String, String>();
            // The cast throws InvalidCastException unless the top-level JSON is an object; if a
            // name comes up twice, the indexer keeps the last value.
            foreach (JsonObject field in (JsonObjectCollection)Parser.Parse(json)) {
                dict[field.Name] = Convert.ToString(field.GetValue(), CultureInfo.InvariantCulture);
            }
            return dict;
        }
    }
}
