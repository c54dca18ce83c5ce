using System.Collections.Generic;
using System.Text.Json;

namespace BELROREL.DICOMSDK.ServiceBusMessage
{
    /// <summary>
    /// Builds a bus message: named text values, written out by ToString as one JSON object.
    /// </summary>
    public class FastMessageEncoder
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public string this[string name]
        {
            set => values[name] = value;
        }

        public override string ToString()
        {
            return JsonSerializer.Serialize(values);
        }
    }
}
