/*
 * Receives framed JSON messages from a local helper over a named pipe and passes them on. A
 * background loop, started by Start, accepts one client at a time and reads its bytes into a
 * pending buffer. It cuts frames out of that buffer, each a 12-byte header (ASCII EZBF magic,
 * version, type, flags, reserved, and a 32-bit little-endian payload length) followed by a UTF-8
 * JSON payload. Each parsed message is raised through MessageReceived, and one whose cmd is 1230
 * is also stored through PcInfo.SetDataReady for the next send to the device. StopAsync or Dispose
 * cancels the shared token, which ends both the wait for a connection and the read loop.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ObdaRia.Comunication
{
    /// <summary>
    /// Carries one decoded frame: the header fields exactly as read, the payload as text, and the
    /// parsed JsonDocument, which the service disposes once the handlers return.
    /// </summary>
    public sealed class PipeJsonMessageEventArgs : EventArgs
    {
        public uint Magic { get; }
        public byte ProtocolVersion { get; }
        public byte MessageType { get; }
        public byte Flags { get; }
        public byte Reserved { get; }
        public uint PayloadLength { get; }
        public string RawJson { get; }
        public JsonDocument Json { get; }

        public PipeJsonMessageEventArgs(uint magic, byte protocolVersion, byte messageType, byte flags, byte reserved, uint payloadLength, string rawJson, JsonDocument json)
        {
            Magic = magic;
            ProtocolVersion = protocolVersion;
            MessageType = messageType;
            Flags = flags;
            Reserved = reserved;
            PayloadLength = payloadLength;
            RawJson = rawJson;
            Json = json;
        }
    }

    public class NamedPipeJsonService : IDisposable
    {
        private readonly string _pipeName;
        /// <summary>
        /// Doubles as the running flag: non-null means the loop was started and has not yet been
        /// stopped.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _listenTask;
        private readonly string _logPath;

        // Payloads are passed on to the device with a 16-bit length prefix (see PcInfo.Send).
        private const uint MaxPayloadLength = ushort.MaxValue;

        public event EventHandler<PipeJsonMessageEventArgs>? MessageReceived;

        /// <summary>
        /// Only records the pipe name and the log path, and no pipe exists until Start. If the
        /// current directory cannot be read, the log path falls back to a relative file name.
        /// </summary>
        public NamedPipeJsonService(string pipeName = "ezb-macropad")
        {
            _pipeName = pipeName;
            try
            {
                _logPath = Path.Combine(Directory.GetCurrentDirectory(), "namedpipe.log");
            }
            catch { _logPath = "namedpipe.log"; }
        }

        public void Start()
        {
            // A second Start while running is ignored, so each instance has at most one listen
            // loop.
            if (_cts != null) return;
            Log("Starting NamedPipeJsonService");
            System.Diagnostics.Trace.WriteLine("Starting NamedPipeJsonService");
            _cts = new CancellationTokenSource();
            // Task.Run keeps the loop off the caller's thread. The token is taken from _cts here,
            // and cancelling _cts later stops the loop.
            _listenTask = Task.Run(() => ListenLoopAsync(_cts.Token));
        }

        /// <summary>
        /// Cancels the loop, waits for it to finish and then clears the state so Start can run
        /// again. A cancellation exception from the loop is expected and ignored; any other
        /// exception is only logged.
        /// </summary>
        public async Task StopAsync()
        {
            if (_cts == null) return;
            Log("Stopping NamedPipeJsonService");
            System.Diagnostics.Trace.WriteLine("Stopping NamedPipeJsonService");
            _cts.Cancel();
            try
            {
                if (_listenTask != null)
                    await _listenTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log($"NamedPipeJsonService StopAsync error: {ex}");
            }
            finally
            {
                _cts.Dispose();
                _cts = null;
                _listenTask = null;
            }
        }
        /// <summary>
        /// Each pass creates a new server instance, waits for a client and serves it until it
        /// disconnects. The using disposes that instance at the end of the pass, before the next
        /// one is created, so clients are served one after another, never in parallel.
        /// </summary>
        private async Task ListenLoopAsync(CancellationToken token)
        {
            Log("NamedPipeJsonService starting on pipe '" + _pipeName + "'");
            System.Diagnostics.Trace.WriteLine("NamedPipeJsonService starting on pipe '" + _pipeName + "'");
            while (!token.IsCancellationRequested)
            {
                using var server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                try
                {
                    Log("Waiting for pipe connection...");
                    System.Diagnostics.Trace.WriteLine("Waiting for pipe connection...");
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    Log("Client connected to pipe.");
                    System.Diagnostics.Trace.WriteLine("Client connected to pipe.");

                    await HandleConnectionAsync(server, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation during the wait or the handler leaves the loop at once,
                    // skipping the delay.
                    break;
                }
                catch (Exception ex)
                {
                    Log($"NamedPipeJsonService connection error: {ex}");
                    System.Diagnostics.Trace.WriteLine($"NamedPipeJsonService connection error: {ex}");
                }

                // The 50 ms pause stops a failing pipe from spinning in a tight loop. ContinueWith
                // absorbs the delay's cancellation, and the while test then ends the loop.
                await Task.Delay(50, token).ContinueWith(_ => { });
            }

            Log("NamedPipeJsonService stopped listening");
            System.Diagnostics.Trace.WriteLine("NamedPipeJsonService stopped listening");
        }

        /// <summary>
        /// Reads up to 4096 bytes at a time into pending, so a frame may be split over several
        /// reads, or several frames may come in one read. Returns when the client closes the pipe
        /// (a read of 0), on cancellation or on a read error; an unfinished partial frame is lost
        /// with pending.
        /// </summary>
        private async Task HandleConnectionAsync(PipeStream stream, CancellationToken token)
        {
            var buffer = new byte[4096];
            var pending = new List<byte>();

            while (!token.IsCancellationRequested && stream.IsConnected)
            {
                int read;
                try
                {
                    read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException ioex)
                {
                    Log($"Pipe read IO error: {ioex}");
                    break; // client disconnected
                }
                catch (Exception ex)
                {
                    Log($"Pipe read error: {ex}");
                    break;
                }

                if (read == 0) break;
                // Diagnostic dump of each raw chunk as hex and as text. Any failure here is
                // swallowed so it cannot stop the parsing below.
                try
                {
                    var chunk = new byte[read];
                    Array.Copy(buffer, 0, chunk, 0, read);
                    var hex = BitConverter.ToString(chunk);
                    string preview = "";
                    try
                    {
                        preview = Encoding.UTF8.GetString(chunk);
                    }
                    catch
                    {
                        preview = "<non-utf8>";
                    }
                    System.Diagnostics.Trace.WriteLine($"NamedPipe RawChunk ({read}): {hex}");
                    Log($"RawChunk ({read}): {hex}");
                    Log($"RawChunkPreview: {preview}");
                }
                catch { }
                pending.AddRange(new ArraySegment<byte>(buffer, 0, read));

                // Parse as many complete EZBF messages as present in pending buffer
                while (true)
                {
                    // The fixed header is 12 bytes: magic at offsets 0-3, then version at 4, type
                    // at 5, flags at 6, reserved at 7 and payload length at 8-11.
                    if (pending.Count < 12) break; // need full header first

                    // Read magic (4 bytes little-endian)
                    uint magic = (uint)(pending[0] | (pending[1] << 8) | (pending[2] << 16) | (pending[3] << 24));
                    byte version = pending[4];
                    byte type = pending[5];
                    byte flags = pending[6];
                    byte reserved = pending[7];
                    // Little-endian: the bytes 10 00 00 00 at offsets 8-11 give a payload length
                    // of 16.
                    uint payloadLen = (uint)(pending[8] | (pending[9] << 8) | (pending[10] << 16) | (pending[11] << 24));

                    // check ASCII magic 'EZBF'
                    var magicBytes = new byte[] { pending[0], pending[1], pending[2], pending[3] };
                    string magicAscii = Encoding.ASCII.GetString(magicBytes);
                    // On a bad magic only one byte is dropped. The scan then moves forward a byte
                    // at a time until it finds a frame start, even one in the middle of the
                    // buffer.
                    if (magicAscii != "EZBF")
                    {
                        // invalid magic - discard first byte and continue scanning
                        Log($"Invalid magic header: {magicAscii}");
                        pending.RemoveAt(0);
                        continue;
                    }

                    System.Diagnostics.Trace.WriteLine($"EZBF Header: version={version} type=0x{type:X2} flags=0x{flags:X2} payload={payloadLen}");
                    Log($"Header: version={version} type=0x{type:X2} flags=0x{flags:X2} payload={payloadLen}");

                    // An oversized length is treated as garbage instead of waited for, so a
                    // corrupt header cannot leave the loop waiting for up to 4 GB of data.
                    if (payloadLen > MaxPayloadLength)
                    {
                        // payload length out of range - discard first byte and continue scanning
                        Log($"Invalid payload length: {payloadLen}");
                        pending.RemoveAt(0);
                        continue;
                    }

                    // Check if we have full payload
                    if (pending.Count < 12u + payloadLen) break; // wait for more data

                    // Extract payload
                    var payload = pending.GetRange(12, (int)payloadLen).ToArray();
                    // Remove header + payload from pending
                    pending.RemoveRange(0, 12 + (int)payloadLen);

                    // Decode UTF-8 JSON
                    string jsonStr = null;
                    // The frame has already been removed from pending, so a continue in the checks
                    // below skips only this message and parsing goes on with the next frame.
                    try
                    {
                        jsonStr = Encoding.UTF8.GetString(payload);
                        System.Diagnostics.Trace.WriteLine($"NamedPipe RawMessageString: {jsonStr}");
                        Log($"RawMessageString: {jsonStr}");
                    }
                    catch
                    {
                        Log("RawMessageString: <non-utf8>");
                        continue;
                    }

                    JsonDocument doc = null;
                    try
                    {
                        // An empty or whitespace payload is parsed as an empty object, so handlers
                        // always receive a document.
                        if (!string.IsNullOrWhiteSpace(jsonStr))
                            doc = JsonDocument.Parse(jsonStr);
                        else
                            doc = JsonDocument.Parse("{}");
                    }
                    catch (Exception ex)
                    {
                        Log($"JSON parse error: {ex} -- raw: {jsonStr}");
                        continue;
                    }

                    try
                    {
                        // If incoming JSON contains cmd == 1230, treat as PcStatusOnlyTime:
                        if (doc.RootElement.TryGetProperty("cmd", out var cmdEl) && cmdEl.ValueKind == JsonValueKind.Number)
                        {
                            try
                            {
                                // GetInt32 throws for a number that is not a 32-bit integer, such
                                // as 1230.5. That exception is caught here, and the message is
                                // still raised below.
                                if (cmdEl.GetInt32() == 1230)
                                {
                                    // hand the raw JSON to PcInfo for deferred processing
                                    PcInfo.SetDataReady(jsonStr);
                                }
                            }
                            catch { }
                        }
                        System.Diagnostics.Trace.WriteLine("NamedPipe Received: " + jsonStr);

                        // raise event with parsed info
                        MessageReceived?.Invoke(this, new PipeJsonMessageEventArgs(magic, version, type, flags, reserved, payloadLen, jsonStr, doc));
                    }
                    catch (Exception ex)
                    {
                        // An exception from a handler ends only this message; the inner loop keeps
                        // parsing whatever remains in pending.
                        Log($"MessageReceived handler error: {ex}");
                        // continue processing next messages
                    }
                    finally
                    {
                        doc.Dispose();
                    }
                }
            }

            System.Diagnostics.Trace.WriteLine("Pipe client disconnected");
        }

        /// <summary>
        /// Unlike StopAsync, this waits no more than 200 ms for the loop, does not await it, and
        /// swallows any exception from the wait.
        /// </summary>
        public void Dispose()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }

            try
            {
                _listenTask?.Wait(200);
            }
            catch { }

            _listenTask = null;

            Log("Disposed NamedPipeJsonService");
        }

        /// <summary>
        /// Discards its argument, so every Log call has no effect and the Trace lines are the only
        /// output.
        /// </summary>
        private void Log(string s) { }
    }
}
