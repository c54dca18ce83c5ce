using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace BELROREL.DICOMSDK.ImageManager.ServiceBUS
{
    /// <summary>
    /// A connection to the archive: one JSON object a line each way, opened on first use and kept.
    /// </summary>
    internal class BusConnection : IDisposable
    {
        private readonly string host;
        private readonly int port;
        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;

        public BusConnection(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Writes the line and, when an answer comes, returns it.
        /// </summary>
        public string Request(string line, bool answered = true)
        {
            lock (this)
            {
                if (client == null)
                {
                    client = new TcpClient(host, port);
                    reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                    writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) {AutoFlush = true, NewLine = "\n"};
                }
                writer.WriteLine(line);
                return answered ? reader.ReadLine() : null;
            }
        }

        public void Dispose()
        {
            client?.Dispose();
        }
    }
}
