/*
 * A local client writes framed JSON into the service's pipe; the message reaches MessageReceived
 * and, for cmd 1230, PcInfo, while a frame with a bad header is skipped.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using ObdaRia.Comunication;
using Xunit;

namespace ObdaRia.Tests
{
    public class NamedPipeJsonServiceTests
    {
        private static byte[] Frame(string magic, string json)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json);
            byte[] frame = new byte[12 + payload.Length];
            Encoding.ASCII.GetBytes(magic).CopyTo(frame, 0);
            frame[4] = 1;
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(8), (uint)payload.Length);
            payload.CopyTo(frame, 12);
            return frame;
        }

        [Fact]
        public async Task FramedMessageReachesHandlerAndPcInfo()
        {
            string pipeName = "obdaria-test-" + Guid.NewGuid().ToString("N");
            var received = new BlockingCollection<string>();
            using var service = new NamedPipeJsonService(pipeName);
            service.MessageReceived += (s, e) => received.Add(e.RawJson);
            service.Start();

            const string json = "{\"cmd\":1230,\"cpu\":42}";
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                await client.ConnectAsync(5000);
                byte[] bad = Frame("EZBX", "{\"cmd\":1}");
                byte[] good = Frame("EZBF", json);
                await client.WriteAsync(bad.Concat(good).ToArray());
                await client.FlushAsync();

                Assert.True(received.TryTake(out string first, 5000));
                Assert.Equal(json, first);
            }
            Assert.False(received.TryTake(out _, 200));

            var stored = typeof(PcInfo).GetField("PcInfoJsonString", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(json, stored.GetValue(null));
        }
    }
}
