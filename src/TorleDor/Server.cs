using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;

namespace CommandServer
{
    /// <summary>
    /// Command channel of the phone app: a client sends its ClientInfo as one line of JSON
    /// and gets the server settings back the same way; one client at a time.
    /// </summary>
    public class Server
    {
        private const int Port = 8500;

        private readonly ServerSettings settings;
        private readonly TcpListener listener;
        private TcpClient client;

        public event Action<bool> Connected;

        public Server(ServerSettings settings)
        {
            this.settings = settings;
            listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            client?.Close();
        }

        private void Listen()
        {
            while (true)
            {
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stop() ended listening
                    return;
                }

                try
                {
                    Serve(client.GetStream());
                }
                catch (Exception) { }
                finally
                {
                    client.Close();
                }
            }
        }

        private void Serve(NetworkStream stream)
        {
            var reader = new StreamReader(stream);
            // a first line that is not JSON throws, and Listen closes the client
            if (JsonConvert.DeserializeObject<ClientInfo>(reader.ReadLine() ?? "") == null)
                return;

            new StreamWriter(stream) { AutoFlush = true }.WriteLine(JsonConvert.SerializeObject(settings));
            Connected?.Invoke(true);
            try
            {
                while (reader.ReadLine() != null) { }
            }
            finally
            {
                Connected?.Invoke(false);
            }
        }
    }
}
