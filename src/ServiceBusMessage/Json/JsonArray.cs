using System.Collections.Generic;

namespace BELROREL.DICOMSDK.ServiceBusMessage.Json
{
    /// <summary>
    /// A decoded JSON array: its items as JsonData.decode gives them.
    /// </summary>
    public class JsonArray : List<object>
    {
    }
}
