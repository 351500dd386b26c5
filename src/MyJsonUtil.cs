using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Plain JSON helpers: objects become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;,
/// numbers long or double.
/// </summary>
public static class MyJsonUtil
{
    /// <summary>The object in the text, or null when the text is no JSON object.</summary>
    public static Dictionary<string, object> FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return ToPlain(JToken.Parse(json)) as Dictionary<string, object>;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static object ToPlain(JToken token)
    {
        switch (token.Type)
        {
            case JTokenType.Object:
                var dict = new Dictionary<string, object>();
                foreach (JProperty p in ((JObject)token).Properties())
                    dict[p.Name] = ToPlain(p.Value);
                return dict;
            case JTokenType.Array:
                var list = new List<object>();
                foreach (JToken item in (JArray)token)
                    list.Add(ToPlain(item));
                return list;
            case JTokenType.Integer:
                return token.Value<long>();
            case JTokenType.Float:
                return token.Value<double>();
            case JTokenType.Boolean:
                return token.Value<bool>();
            case JTokenType.Null:
                return null;
            default:
                return token.ToString();
        }
    }

    /// <summary>The string as a JSON string literal, quotes included.</summary>
    public static string ToJson(string value)
    {
        return JsonConvert.ToString(value);
    }
}
