using System.Text.Json;
using BELROREL.DICOMSDK.ServiceBusMessage.Json;

namespace BELROREL.DICOMSDK.ImageManager.ServiceBUS
{
    /// <summary>
    /// The service bus as the application reaches it: commands to a service on the archive at
    /// 127.0.0.1:TCPPort, sent and answered, or posted without an answer.
    /// </summary>
    public class ServiceBUSServer
    {
        private static ServiceBUSServer _serviceBUSServer;

        private readonly BusConnection connection;

        private ServiceBUSServer()
        {
            LocalPPACSConfig.Instance.LoadConfig();
            connection = new BusConnection("127.0.0.1", LocalPPACSConfig.Instance.TCPPort);
        }

        public static ServiceBUSServer Instance => _serviceBUSServer ?? (_serviceBUSServer = new ServiceBUSServer());

        /// <returns>whether the service did the command</returns>
        public bool Send(string source, string service, uint command, string message)
        {
            string response = null;
            return Send(source, service, command, message, ref response);
        }

        /// <param name="response">the service's answer text, empty when it has none</param>
        /// <returns>whether the service did the command</returns>
        public bool Send(string source, string service, uint command, string message, ref string response)
        {
            var answer = (JsonData) JsonData.decode(connection.Request(Encode(source, service, command, message, false)));
            response = (string) answer["Response"];
            return (bool) answer["Result"];
        }

        /// <summary>
        /// Hands the command on without waiting for an answer.
        /// </summary>
        public void Post(string source, string service, uint command, string message)
        {
            connection.Request(Encode(source, service, command, message, true), false);
        }

        private static string Encode(string source, string service, uint command, string message, bool post)
        {
            return JsonSerializer.Serialize(new {Source = source, Service = service, Command = command, Message = message, Post = post});
        }
    }
}
