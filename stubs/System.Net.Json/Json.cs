// Stand-in for the System.Net.Json library, which no registry here serves: only the members that
// NoVDI's JSON.cs calls, written from those calls; the parsing is handed on to Newtonsoft.Json.
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Net.Json
{
    public class JsonTextParser
    {
        public JsonObject Parse(string text)
        {
            return JsonObject.From(null, JToken.Parse(text));
        }
    }

    /// <summary>A named JSON value; an object's members are enumerated by JsonObjectCollection.</summary>
    public class JsonObject
    {
        public readonly string Name;
        protected readonly JToken Token;

        protected JsonObject(string name, JToken token)
        {
            Name = name;
            Token = token;
        }

        internal static JsonObject From(string name, JToken token)
        {
            return token is JObject ? new JsonObjectCollection(name, (JObject)token) : new JsonObject(name, token);
        }

        /// <summary>The value of a string, number, boolean or null; the JSON text of anything else.</summary>
        public object GetValue()
        {
            JValue value = Token as JValue;
            return value != null ? value.Value : ToString();
        }

        public override string ToString()
        {
            return Token.ToString(Formatting.None);
        }
    }

    public class JsonObjectCollection : JsonObject, IEnumerable<JsonObject>
    {
        internal JsonObjectCollection(string name, JObject token) : base(name, token)
        {
        }

        public IEnumerator<JsonObject> GetEnumerator()
        {
            foreach (JProperty member in ((JObject)Token).Properties())
                yield return From(member.Name, member.Value);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
