/*
 * Wraps one connected TCP socket in a NetworkStream and reads length-prefixed frames from it,
 * raising OnDataReceived for each complete frame and OnDisconnected when the link fails. Each
 * frame starts with a 2-byte big-endian count of the bytes that follow it. The first frame's bytes
 * 2–5 are read as a big-endian 32-bit serial number, which also turns CanSend on. The receive loop
 * and the parser share the buffer fill offset and the pending frame length through fields, so a
 * frame split across reads is finished on a later read. The expected order is construct, then
 * Recieve, then Close, which cancellation can also trigger.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace pribeRo
{
    internal class SocketHandler
    {
        private Socket client;
        private Stream stream;
        /// <summary>
        /// Guards IsReceiving so Recieve can tell whether a receive loop is already running.
        /// </summary>
        private object _lock = new object();
        private volatile bool _isReceiving;
        /// <summary>
        /// Guards CanSend, which stays false until the first frame has supplied a serial number.
        /// </summary>
        private object _lockCanSend = new object();
        private volatile bool canSend;
        private int minBufferSize = 8192;
        private int maxBufferSize = 15728640;
        /// <summary>
        /// Size of the receive array that Recieve allocates. At 204800 it holds any frame, since
        /// the largest possible frame is 65535 + 2 bytes.
        /// </summary>
        private int bufferSize = 204800;
        private int totalBytesRead;
        private int bytesRead;
        /// <summary>
        /// Fill offset of the receive buffer. Recieve passes this field by ref to the parser, which
        /// lowers it as frames are consumed.
        /// </summary>
        private int nextMessageIterator;
        private byte[] len;
        /// <summary>
        /// Length of the frame being assembled, or 0 when none has been read yet. It is kept
        /// between reads so a partial frame keeps its length.
        /// </summary>
        private ushort length;

        public bool IsReceiving
        {
            get
            {
                lock (_lock)
                {
                    return _isReceiving;
                }
            }
            set
            {
                lock (_lock)
                {
                    _isReceiving = value;
                }
            }
        }

        public bool CanSend
        {
            get
            {
                lock (_lockCanSend)
                {
                    return canSend;
                }
            }
            set
            {
                lock (_lockCanSend)
                {
                    canSend = value;
                }
            }
        }

        /// <summary>
        /// Buffer size to use when receiving data.
        /// </summary>
        private int BufferSize
        {
            get { return bufferSize; }
            // Setting this also resizes the socket's own receive buffer, not only the array used
            // by Recieve.
            set
            {
                bufferSize = value;

                if (client != null)
                {
                    client.ReceiveBufferSize = value;
                }
            }
        }

        /// <summary>
        /// Minimum size of the buffer to use for communication.
        /// </summary>

        public int MinBufferSize
        {
            get { return minBufferSize; }
            set { minBufferSize = value; }
        }

        /// <summary>
        /// Maximum size of the buffer to use for communication.
        /// Default is 15 MB.
        /// </summary>

        public int MaxBufferSize
        {
            get { return maxBufferSize; }
            set { maxBufferSize = value; }
        }

        /// <summary>
        /// The size of the TCP send buffer.
        /// </summary>

        public int SendBufferSize
        {
            get
            {
                if (client != null)
                {
                    return client.SendBufferSize;
                }

                return 0;
            }

            set
            {
                if (client != null)
                {
                    client.SendBufferSize = value;
                }
            }
        }

        /// <summary>
        /// Event raised by the handler when data has been completely received.
        /// </summary>

        public event EventHandler<byte[]> OnDataReceived;

        /// <summary>
        /// Event raised by the handled when the socket has been disconnected.
        /// </summary>

        public event EventHandler OnDisconnected;

        /// <summary>
        /// Gets the connected state of the handler.
        /// </summary>
        public bool IsConnected
        {
            // Socket.Connected reflects the last completed operation, so this can stay true for a
            // link the peer has already dropped.
            get { return (client != null && client.Connected && stream != null && stream.CanRead); }
        }

        public byte[] _serialNumberByte = new byte[4];

        public string serialNumber = string.Empty;

        /// <summary>
        /// Each pair of hex digits becomes one byte, so "abcd" gives { 0xAB, 0xCD }. With an odd
        /// length, the last pair's Substring runs past the end and throws.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }


        /// <summary>
        /// Closes the connection. Any states of operations are lost.
        /// </summary>

        public async Task Close()
        {
            // Runs synchronously despite being async. The stream is closed before the socket it
            // wraps, and any remaining exception is only logged.
            try
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }

                if (client != null)
                {
                    // Disconnect(false) runs before Shutdown, so Shutdown may throw on the
                    // now-closed link. That is why its exception is ignored. Disconnect's is
                    // ignored too, so a link the peer has dropped is still closed below.
                    try
                    {
                        client.Disconnect(false);
                    }
                    catch (Exception) { }
                    try
                    {
                        client.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception) { }
                    client.Close();
                    client.Dispose();
                    client = null;
                }
            }
            catch (Exception e) { Console.WriteLine("Socket Handler Close:" + e.Message); }
        }

        /// <summary>
        /// Does nothing unless the token is already cancelled. Otherwise it closes the link and
        /// then runs the optional callback.
        /// </summary>
        private async Task CloseIfCanceled(CancellationToken token, Action onClosed = null)
        {
            if (token.IsCancellationRequested)
            {
                await Close();
                if (onClosed != null)
                    onClosed();
            }
        }

        public SocketHandler(Socket socket)
        {
            client = socket;

            client.NoDelay = true; // No Nagle alg.
            // Sets the OS-level receive buffer to 8192 by default. This is separate from the
            // larger array Recieve reads into.
            client.ReceiveBufferSize = MinBufferSize;

            stream = new NetworkStream(client);
            canSend = false;

        }

        /// <summary>
        /// Builds an outgoing frame: 2-byte length, 4 serial bytes, the marker 0x53, then the data.
        /// The length counts everything after itself, so 10 data bytes give 15 and 17 bytes in
        /// total.
        /// </summary>
        byte[] makeByteArrayForSend(byte[] data)
        {

            byte[] sendmsg = new byte[data.Length + 7];
            // The cast to ushort keeps only the low 16 bits, so data longer than 65530 bytes
            // yields a wrong length.
            byte[] byteLen = BitConverter.GetBytes((ushort)(data.Length + 5));

            // Swapping the two BitConverter bytes writes the length big-endian on a little-endian
            // host.
            sendmsg[0] = byteLen[1];
            sendmsg[1] = byteLen[0];

            for (int i = 0; i < 4; i++)
            {
                // Copies the serial bytes as stored, which is the order left by the Array.Reverse
                // in the parser.
                sendmsg[2 + i] = _serialNumberByte[i];
            }

            sendmsg[6] = 0x53;

            Array.Copy(data, 0, sendmsg, 7, data.Length);
            return sendmsg;
        }

        public async Task SendAsync(byte[] byteData, CancellationToken token = default(CancellationToken))
        {
            try
            {
                // After Close the client is null, so this throws a NullReferenceException, which
                // the last catch only logs.
                if (client.Connected)
                {
                    await stream.WriteAsync(byteData, 0, byteData.Length, token);
                    token.ThrowIfCancellationRequested();
                    await stream.FlushAsync(token);
                }
            }
            catch (IOException e)
            {
                var d = OnDisconnected;
                // An IOException wrapping ObjectDisposedException comes from a stream this handler
                // already closed, so it is not reported as a disconnect.
                if (e.InnerException == null || !(e.InnerException is ObjectDisposedException))
                    if (d != null) d(this, EventArgs.Empty);
            }
            catch (Exception) { Console.WriteLine("greška prilikom slanja"); }
        }


        /// <summary>
        /// Consumes every complete frame at the start of the buffer, looping while more remain. It
        /// leaves any partial frame at offset 0 for the next read to extend.
        /// </summary>
        public void ParseByteArrayAndTriggerEvent(ref byte[] buffer, ref int nextMessageIterator)
        {
            bool parseNext;
            do
            {
                parseNext = false;

                // The length can only be read once at least 2 bytes are present, and only once per
                // frame.
                if (nextMessageIterator > 1 && length == 0)
                {
                    len = SubArray(buffer, 0, 2);
                    Array.Reverse(len);
                    length = BitConverter.ToUInt16(len, 0);

                    // Lengths under 4 cannot hold the serial number. A frame longer than the
                    // buffer could never complete, so both throw an IOException, which Recieve
                    // reports as a disconnect.
                    if (length < 4 || length + 2 > buffer.Length)
                    {
                        length = 0;
                        throw new IOException("Invalid message length.");
                    }
                }

                // Exactly one whole frame is buffered, so it is passed on whole and the buffer
                // becomes empty.
                if (nextMessageIterator == length + 2)
                {
                    // Bytes 2–5 of the first frame are reversed and read as an int, so 00 00 01 02
                    // gives "258".
                    if (string.IsNullOrEmpty(serialNumber))
                    {
                        _serialNumberByte[0] = buffer[2];
                        _serialNumberByte[1] = buffer[3];
                        _serialNumberByte[2] = buffer[4];
                        _serialNumberByte[3] = buffer[5];

                        Array.Reverse(_serialNumberByte);
                        serialNumber = BitConverter.ToInt32(_serialNumberByte, 0).ToString();

                        CanSend = true;
                    }

                    var d = OnDataReceived;
                    if (d != null)
                    {
                        Console.WriteLine($"RECEIVED AT:{DateTime.Now.ToString("HH:mm:ss.fff")}");
                        var send = new byte[nextMessageIterator];
                        Array.Copy(buffer, send, nextMessageIterator);
                        d(this, send);
                        Console.WriteLine($"FINISHED AT:{DateTime.Now.ToString("HH:mm:ss.fff")}");
                        nextMessageIterator = 0;
                        length = 0;
                    }
                }
                else if (nextMessageIterator >= length + 2)
                {

                    if (string.IsNullOrEmpty(serialNumber))
                    {
                        _serialNumberByte[0] = buffer[2];
                        _serialNumberByte[1] = buffer[3];
                        _serialNumberByte[2] = buffer[4];
                        _serialNumberByte[3] = buffer[5];

                        Array.Reverse(_serialNumberByte);
                        serialNumber = BitConverter.ToInt32(_serialNumberByte, 0).ToString();

                        CanSend = true;
                    }

                    var d = OnDataReceived;
                    if (d != null)
                    {
                        var send = new byte[length + 2];
                        Array.Copy(buffer, send, length + 2);
                        d(this, send);

                        //NEXT MESSAGE
                        byte[] reminder = new byte[nextMessageIterator - length - 2];
                        // Example: with length 6 and 10 bytes buffered, the 8-byte frame is sent
                        // and 2 bytes move to the front. The next pass reads a new length from
                        // them.
                        Array.Copy(buffer, length + 2, reminder, 0, reminder.Length);

                        nextMessageIterator = nextMessageIterator - length - 2;
                        length = 0;


                        Array.Copy(reminder, buffer, reminder.Length);

                        parseNext = true;

                    }


                }
            } while (parseNext);


        }


        /// <summary>
        /// Begins receiving data on the socket.
        /// </summary>
        /// <returns>Should be awaited until completly received.</returns>
        public async Task Recieve(CancellationToken token = default)
        {
            // Only one receive loop may run per handler. A second call, or a call on a closed
            // link, returns and leaves the running loop's flag as it is.
            if (!IsConnected || IsReceiving) return;
            // Cancelling the token closes the socket and stream. The pending read then fails, and
            // Recieve returns through one of the quiet catches.
            var registration = token.Register(() => { Close(); });
            try
            {
                IsReceiving = true;
                // Allocated once per call and reused for every read, so frames handed to
                // subscribers are always fresh copies.
                var buffer = new byte[bufferSize];

                while (IsConnected)
                {
                    // Blocks the calling thread for 50 ms before reading starts.
                    Thread.Sleep(50);
                    token.ThrowIfCancellationRequested();
                    // Resets per-connection read state. The length field is not reset here.
                    totalBytesRead = 0;
                    bytesRead = 0;
                    nextMessageIterator = 0;
                    // Reads append after any partial frame. A zero-byte read means the peer
                    // closed, which ends the inner loop and is reported as a disconnect.
                    do
                    {
                        bytesRead = await stream.ReadAsync(buffer, nextMessageIterator, buffer.Length - nextMessageIterator, token);
                        nextMessageIterator += bytesRead;
                        ParseByteArrayAndTriggerEvent(ref buffer, ref nextMessageIterator);
                    } while (bytesRead > 0);
                    // Our own close cancels the token first, so only the peer's close gets here.
                    token.ThrowIfCancellationRequested();
                    throw new IOException("The connection was closed by the remote host.");
                }
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (IOException)
            {
                // Covers peer close, stream failures and invalid frame lengths alike.
                var d = OnDisconnected;
                if (d != null) d(this, EventArgs.Empty);
            }
            catch (InvalidOperationException) { return; }
            catch (Exception e)
            {
                Console.WriteLine($"GREŠKA NA PRIMITKU:{e.Message}");
                Console.WriteLine($"UNUTARNJA GREŠKA:{e.InnerException?.Message}");
            }
            finally { IsReceiving = false; registration.Dispose(); }
        }

        /// <summary>
        /// Copies length bytes starting at index. Out-of-range arguments throw from Array.Copy.
        /// </summary>
        public static byte[] SubArray(byte[] data, int index, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
    }
}
