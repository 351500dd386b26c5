// Small working replacement of the SimpleJSON library (not the original): decodes JSON text into
// JObject trees, on Newtonsoft.Json.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public enum JObjectKind { Object, Array, String, Number, Boolean, Null }

    public class JObject
    {
        public JObjectKind Kind { get; private set; }
        public Dictionary<string, JObject> ObjectValue { get; private set; }
        public List<JObject> ArrayValue { get; private set; }
        public string StringValue { get; private set; }
        public double NumberValue { get; private set; }
        public bool BooleanValue { get; private set; }

        internal static JObject From(JToken token)
        {
            var result = new JObject();
            switch (token.Type)
            {
                case JTokenType.Object:
                    result.Kind = JObjectKind.Object;
                    result.ObjectValue = new Dictionary<string, JObject>();
                    foreach (JProperty p in ((Newtonsoft.Json.Linq.JObject)token).Properties())
                        result.ObjectValue[p.Name] = From(p.Value);
                    break;
                case JTokenType.Array:
                    result.Kind = JObjectKind.Array;
                    result.ArrayValue = new List<JObject>();
                    foreach (JToken item in (JArray)token) result.ArrayValue.Add(From(item));
                    break;
                case JTokenType.Integer:
                case JTokenType.Float:
                    result.Kind = JObjectKind.Number;
                    result.NumberValue = token.Value<double>();
                    break;
                case JTokenType.Boolean:
                    result.Kind = JObjectKind.Boolean;
                    result.BooleanValue = token.Value<bool>();
                    break;
                case JTokenType.Null:
                    result.Kind = JObjectKind.Null;
                    break;
                default:
                    result.Kind = JObjectKind.String;
                    result.StringValue = token.ToString();
                    break;
            }
            return result;
        }
    }

    public static class JSONDecoder
    {
        public static JObject Decode(string text) => JObject.From(JToken.Parse(text));
    }
}
