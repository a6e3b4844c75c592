using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CommandServer;
using Newtonsoft.Json;
using Xunit;

namespace TorlaVel.Tests
{
    public class ServerTests
    {
        private static readonly int port = (int)typeof(Server).GetField("Port", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private readonly ServerSettings settings = new ServerSettings
        {
            InstanceId = Guid.NewGuid(),
            Version = new Version(1, 2, 3, 4),
            FullWidth = true,
            PromoCode = "PROMO",
        };
        private readonly BlockingCollection<bool> connected = new BlockingCollection<bool>();

        private Server Start()
        {
            var server = new Server(settings);
            server.Connected += connected.Add;
            return server;
        }

        private static string Send(TcpClient client, string line)
        {
            client.Connect(IPAddress.Loopback, port);
            var stream = client.GetStream();
            stream.ReadTimeout = 5000;
            new StreamWriter(stream) { AutoFlush = true }.WriteLine(line);
            try
            {
                return new StreamReader(stream).ReadLine();
            }
            catch (IOException)
            {
                return null;
            }
        }

        [Fact]
        public void ClientInfoGetsSettingsBackAndClosingDisconnects()
        {
            Server server = Start();
            try
            {
                using (var client = new TcpClient())
                {
                    string answer = Send(client, JsonConvert.SerializeObject(new ClientInfo { ClientVersion = "1.0", OsName = "Android" }));

                    var received = JsonConvert.DeserializeObject<ServerSettings>(answer);
                    Assert.Equal(settings.InstanceId, received.InstanceId);
                    Assert.Equal(settings.Version, received.Version);
                    Assert.True(received.FullWidth);
                    Assert.Equal("PROMO", received.PromoCode);
                    Assert.True(connected.TryTake(out bool isConnected, 5000) && isConnected);
                }
                Assert.True(connected.TryTake(out bool stillConnected, 5000));
                Assert.False(stillConnected);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void StopClosesTheClientAndANewServerRefusesNotJson()
        {
            Server server = Start();
            var first = new TcpClient();
            Assert.NotNull(Send(first, JsonConvert.SerializeObject(new ClientInfo())));
            server.Stop();
            Assert.True(connected.TryTake(out _, 5000));
            Assert.True(connected.TryTake(out bool stillConnected, 5000));
            Assert.False(stillConnected);
            first.Close();
            server = Start();
            try
            {
                using (var client = new TcpClient())
                {
                    Assert.Null(Send(client, "hello"));
                }
                Assert.False(connected.TryTake(out _, 500));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
