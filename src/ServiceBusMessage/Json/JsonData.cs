using System.Collections.Generic;
using System.Text.Json;

namespace BELROREL.DICOMSDK.ServiceBusMessage.Json
{
    /// <summary>
    /// A decoded JSON object: its members by name.
    /// </summary>
    public class JsonData : Dictionary<string, object>
    {
        /// <summary>
        /// Decodes JSON text: an object gives JsonData, an array JsonArray, a string a string, a
        /// number a double and true or false a bool.
        /// </summary>
        public static object decode(string text)
        {
            using (var document = JsonDocument.Parse(text))
                return decode(document.RootElement);
        }

        private static object decode(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var data = new JsonData();
                    foreach (var member in element.EnumerateObject())
                        data[member.Name] = decode(member.Value);
                    return data;
                case JsonValueKind.Array:
                    var array = new JsonArray();
                    foreach (var item in element.EnumerateArray())
                        array.Add(decode(item));
                    return array;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    return element.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                default:
                    return null;
            }
        }
    }
}
