/*
 * Keeps one TCP connection, optionally wrapped in TLS, sends framed ASCII text over it, and splits
 * the incoming byte stream into frames delivered through OnDataReceived. A ConnectAsync or
 * ConnectAsyncWithCancel call must come first: it closes any earlier link, stores the serial bytes
 * used in every outgoing header, and sets the stream field that the send methods write to and the
 * receive loops read from. Recieve starts one of two loops. Each loop appends reads to a local
 * buffer and passes it to a parser that keeps the pending length and fill count in instance
 * fields, so only one loop may run at a time. A remote close or an IOException raises
 * OnDisconnected, while cancellation closes the link through a registered callback.
 */
namespace pribeRo
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    public class AsyncTcpClient : IDisposable
    {
        private bool disposed;
        private TcpClient tcpClient;
        private Stream stream;
        /// <summary>
        /// Overwritten by every connect call; only the value passed there is used to connect.
        /// </summary>
        private int port = 11000; // default value
        private string ip = string.Empty;
        /// <summary>
        /// Holds the serial as raw bytes and is replaced by each connect call. makeByteArrayForSend
        /// copies exactly its first four bytes into every header, so it must hold at least four,
        /// which a serial of eight hex digits gives.
        /// </summary>
        private byte[] _serialNumberByte = new byte[4];
        private String serialNumber = string.Empty;

        private bool useSSL; // default value
        /// <summary>
        /// Read and written under _lock through IsReceiving; the receive loops check it to refuse a
        /// second concurrent loop.
        /// </summary>
        private volatile bool _isReceiving = false;
        private object _lock = new object();

        public bool IsReceiving
        {
            get { lock (_lock) { return _isReceiving; } }
            set { lock (_lock) { _isReceiving = value; } }
        }

        private int minBufferSize = 204800;
        private int maxBufferSize = 15728640;

        /// <summary>
        /// Size of the array each receive loop allocates, so a frame can be gathered only if it
        /// fits in this many bytes; the setter also pushes the value to the socket's receive buffer
        /// when a client exists.
        /// </summary>
        private int bufferSize = 204800;
        private int BufferSize
        {
            get { return bufferSize; }
            set
            {
                this.bufferSize = value;

                if (this.tcpClient != null)
                    this.tcpClient.ReceiveBufferSize = value;
            }
        }

        /// <summary>
        /// Applied as the socket receive buffer by the three ConnectAsync overloads that take a
        /// serial number, at the moment the TcpClient is created; changing it later does not affect
        /// an open link.
        /// </summary>
        public int MinBufferSize { get { return minBufferSize; } set { minBufferSize = value; } }
        public int MaxBufferSize { get { return maxBufferSize; } set { maxBufferSize = value; } }

        /// <summary>
        /// Passes straight through to the current TcpClient. With no client it reads 0 and a set is
        /// dropped, so a value set before connecting is not kept for the next client.
        /// </summary>
        public int SendBufferSize
        {
            get { return this.tcpClient != null ? this.tcpClient.SendBufferSize : 0; }
            set
            {
                if (this.tcpClient != null)
                    this.tcpClient.SendBufferSize = value;
            }
        }

        public AsyncTcpClient()
        {
        }

        /// <summary>
        /// Walks every even index and parses the two characters there as one hex byte, so "0A1B"
        /// gives {0x0A, 0x1B}. An odd-length string makes the final Substring run past the end and
        /// throw, and non-hex characters throw from Convert.ToByte.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Shuts down and releases the socket, then the stream, nulling both so IsConnected turns
        /// false and the next connect starts clean. It contains no await, so the returned task is
        /// already complete when the call returns.
        /// </summary>
        private async Task Close()
        {
            if (tcpClient != null)
            {
                try
                {
                    // Shutdown throws when the socket never connected or is already shut, so it is
                    // attempted on its own and its failure does not stop the close.
                    this.tcpClient.Client.Shutdown(SocketShutdown.Both);
                }
                catch (Exception ex) { }
                this.tcpClient.Client.Close();
                this.tcpClient.Close();
                this.tcpClient.Dispose();
                this.tcpClient = null;
            }

            // Closed after the socket; with TLS this releases the SslStream that wraps the
            // socket's NetworkStream.
            if (this.stream != null)
            {
                this.stream.Close();
                this.stream.Dispose();
                this.stream = null;
            }
        }

        /// <summary>
        /// Closes the link only if the token has been canceled, then calls onClosed. It never
        /// throws, so a connect method continues after it; once tcpClient is nulled, the next
        /// GetStream call throws into that method's catch.
        /// </summary>
        private async Task CloseIfCanceled(CancellationToken token, Action onClosed = null)
        {
            if (token.IsCancellationRequested)
            {
                await this.Close();

                if (onClosed != null)
                    onClosed();
            }
        }

        /// <summary>
        /// A connect timeout (2 s here) makes Wait throw OperationCanceledException, which the
        /// catch absorbs. The client is closed only if the caller's token was canceled or the TLS
        /// handshake failed. Otherwise the half-built TcpClient remains and IsConnected reports
        /// false.
        /// </summary>
        public async Task ConnectAsync(int port, string ip, String serialNumber, bool useSSL, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                this.port = port;
                this.ip = ip;
                this.serialNumber = serialNumber;
                this.useSSL = useSSL;
                // Parsed before the old link is closed, so an invalid serial throws into the catch
                // while the previous connection is still in place.
                _serialNumberByte = StringToByteArray(serialNumber);

                // Drops any earlier connection so the fields set below describe only the new one.
                await this.Close();

                cancellationToken.ThrowIfCancellationRequested();

                this.tcpClient = new TcpClient();
                this.tcpClient.ReceiveBufferSize = MinBufferSize;
                // Disables Nagle's algorithm so short frames such as keepalives go out immediately
                // instead of being held for coalescing.
                this.tcpClient.NoDelay = true;

                cancellationToken.ThrowIfCancellationRequested();
                var cts = new CancellationTokenSource();
                cts.CancelAfter(2000);
                // Blocks the calling thread for up to 2000 ms. When the timer fires, Wait throws
                // OperationCanceledException even though the connect task itself keeps running.
                tcpClient.ConnectAsync(this.ip, this.port).Wait(cts.Token);

                // A cancel that arrived during the connect closes the new client here.
                await this.CloseIfCanceled(cancellationToken);

                // GetStream throws if the socket is not connected, so the stream is taken only
                // after the connect.
                this.stream = tcpClient.GetStream();

                await this.CloseIfCanceled(cancellationToken);

                if (this.useSSL)
                {
                    var ssl = new SslStream(stream);
                    // Runs the TLS handshake synchronously, checking the server certificate
                    // against the IP string as host name under default validation. A failed
                    // handshake throws before stream is replaced, so the catch still sees the
                    // plain NetworkStream.
                    ssl.AuthenticateAsClient(this.ip);
                    this.stream = ssl;

                    await this.CloseIfCanceled(cancellationToken);
                }
            }
            catch(Exception ex)
            {
                // A failed TLS handshake closes the link, so no plain stream is left to send on.
                if (this.useSSL && !(this.stream is SslStream)) this.Close().Wait();
                else CloseIfCanceled(cancellationToken).Wait();
            }
        }

        /// <summary>
        /// Same sequence as the overload above, but the connect wait is 5000 ms when useOffline is
        /// true and 10000 ms otherwise.
        /// </summary>
        public async Task ConnectAsync(int port, string ip, String serialNumber, bool useSSL, CancellationToken cancellationToken = default(CancellationToken), bool useOffline = false)
        {
            try
            {
                this.port = port;
                this.ip = ip;
                this.serialNumber = serialNumber;
                this.useSSL = useSSL;
                _serialNumberByte = StringToByteArray(serialNumber);

                await this.Close();

                cancellationToken.ThrowIfCancellationRequested();

                this.tcpClient = new TcpClient();
                this.tcpClient.ReceiveBufferSize = MinBufferSize;
                this.tcpClient.NoDelay = true;

                cancellationToken.ThrowIfCancellationRequested();
                // useOffline only selects the connect timeout; the connection itself is set up the
                // same way in both branches.
                if (useOffline)
                {
                    var cts = new CancellationTokenSource();
                    cts.CancelAfter(5000);
                    tcpClient.ConnectAsync(this.ip, this.port).Wait(cts.Token);
                }
                else
                {
                    var cts = new CancellationTokenSource();
                    cts.CancelAfter(10000);
                    tcpClient.ConnectAsync(this.ip, this.port).Wait(cts.Token);
                }

                await this.CloseIfCanceled(cancellationToken);

                this.stream = tcpClient.GetStream();

                await this.CloseIfCanceled(cancellationToken);

                if (this.useSSL)
                {
                    var ssl = new SslStream(stream);
                    ssl.AuthenticateAsClient(this.ip);
                    this.stream = ssl;

                    await this.CloseIfCanceled(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // A failed TLS handshake closes the link, so no plain stream is left to send on.
                if (this.useSSL && !(this.stream is SslStream)) this.Close().Wait();
                else CloseIfCanceled(cancellationToken).Wait();
            }
        }

        /// <summary>
        /// Same sequence again. Either flag limits the connect wait to 2000 ms, and with neither
        /// set the wait has no time limit.
        /// </summary>
        public async Task ConnectAsync(int port, string ip, String serialNumber, bool useSSL, CancellationToken cancellationToken = default(CancellationToken), bool useOffline = false, bool cancelAfterSecond = false)
        {
            try
            {
                this.port = port;
                this.ip = ip;
                this.serialNumber = serialNumber;
                this.useSSL = useSSL;
                _serialNumberByte = StringToByteArray(serialNumber);

                await this.Close();

                cancellationToken.ThrowIfCancellationRequested();

                this.tcpClient = new TcpClient();
                this.tcpClient.ReceiveBufferSize = MinBufferSize;
                this.tcpClient.NoDelay = true;

                cancellationToken.ThrowIfCancellationRequested();
                // cancelAfterSecond and useOffline both select the same 2000 ms limit.
                if (cancelAfterSecond || useOffline)
                {
                    var cts = new CancellationTokenSource();
                    cts.CancelAfter(2000);
                    tcpClient.ConnectAsync(this.ip, this.port).Wait(cts.Token);
                }
                else
                {
                    // Blocks until the connect succeeds or fails; a failure is rethrown as an
                    // AggregateException, which the catch absorbs.
                    tcpClient.ConnectAsync(this.ip, this.port).Wait();
                }
                

                await this.CloseIfCanceled(cancellationToken);

                this.stream = tcpClient.GetStream();

                await this.CloseIfCanceled(cancellationToken);

                if (this.useSSL)
                {
                    var ssl = new SslStream(stream);
                    ssl.AuthenticateAsClient(this.ip);
                    this.stream = ssl;

                    await this.CloseIfCanceled(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // A failed TLS handshake closes the link, so no plain stream is left to send on.
                if (this.useSSL && !(this.stream is SslStream)) this.Close().Wait();
                else CloseIfCanceled(cancellationToken).Wait();
            }
        }

        /// <summary>
        /// Connects with the serial number stored by an earlier call and leaves the socket's
        /// default receive buffer. The connect is awaited rather than blocked on, and the caller's
        /// token is checked only between steps, not during the connect itself.
        /// </summary>
        public async Task ConnectAsync(int port, string ip, bool useSSL, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                this.port = port;
                this.ip = ip;
                this.useSSL = useSSL;
                // Reparses the serial number kept in the field from the last call that supplied
                // one.
                _serialNumberByte = StringToByteArray(serialNumber);

                await this.Close();

                cancellationToken.ThrowIfCancellationRequested();

                this.tcpClient = new TcpClient();
                this.tcpClient.NoDelay = true;

                cancellationToken.ThrowIfCancellationRequested();

                // A failed connect throws here into the catch.
                await this.tcpClient.ConnectAsync(this.ip, this.port);

                await this.CloseIfCanceled(cancellationToken);

                this.stream = tcpClient.GetStream();

                await this.CloseIfCanceled(cancellationToken);

                if (this.useSSL)
                {
                    var ssl = new SslStream(stream);
                    ssl.AuthenticateAsClient(this.ip);
                    this.stream = ssl;

                    await this.CloseIfCanceled(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // A failed TLS handshake closes the link, so no plain stream is left to send on.
                if (this.useSSL && !(this.stream is SslStream)) this.Close().Wait();
                else CloseIfCanceled(cancellationToken).Wait();
            }
        }

        /// <summary>
        /// Like the overload above, but the caller's token can interrupt the connect wait.
        /// Canceling it makes Wait throw OperationCanceledException, and either branch of the catch
        /// then closes the half-made client.
        /// </summary>
        public async Task ConnectAsyncWithCancel(int port, string ip, bool useSSL, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                this.port = port;
                this.ip = ip;
                this.useSSL = useSSL;
                _serialNumberByte = StringToByteArray(serialNumber);

                await this.Close();

                cancellationToken.ThrowIfCancellationRequested();

                this.tcpClient = new TcpClient();
                this.tcpClient.NoDelay = true;

                cancellationToken.ThrowIfCancellationRequested();

                // Blocks the calling thread, with no timeout of its own, until the connect
                // finishes, fails or the token is canceled.
                this.tcpClient.ConnectAsync(this.ip, this.port).Wait(cancellationToken);

                await this.CloseIfCanceled(cancellationToken);

                this.stream = tcpClient.GetStream();

                await this.CloseIfCanceled(cancellationToken);

                if (this.useSSL)
                {
                    var ssl = new SslStream(stream);
                    ssl.AuthenticateAsClient(this.ip);
                    this.stream = ssl;

                    await this.CloseIfCanceled(cancellationToken);
                }
            }
            catch(Exception ex)
            {
                // A failed TLS handshake closes the link, so no plain stream is left to send on.
                if (this.useSSL && !(this.stream is SslStream)) this.Close().Wait();
                else CloseIfCanceled(cancellationToken).Wait();
            }
        }

        /// <summary>
        /// Builds one outgoing frame: two length bytes, four serial bytes, a type byte, then the
        /// payload. The length counts everything after itself, so the payload "AB" gives a 9-byte
        /// frame whose length field is 7, which the online parser reads back as length + 2 bytes.
        /// </summary>
        private byte[] makeByteArrayForSend(byte[] data, Boolean isResponse)
        {
            byte[] dataToSend = new byte[data.Length + 7];
            // BitConverter yields host byte order. On a little-endian host length[1] is the high
            // byte, so the field is written high byte first, matching how the parsers reverse the
            // two bytes before decoding.
            byte[] length = BitConverter.GetBytes((UInt16)(data.Length + 5));
            dataToSend[0] = length[1];
            dataToSend[1] = length[0];
            for (int i = 0; i < 4; i++)
                dataToSend[2 + i] = _serialNumberByte[i];

            // 'A' marks a frame sent as a response; every other frame gets 'S'.
            if (isResponse)
            {
                dataToSend[6] = (byte)'A';
            }
            else
            {
                dataToSend[6] = (byte)'S';
            }

            Array.Copy(data, 0, dataToSend, 7, data.Length);
            return dataToSend;
        }

        /// <summary>
        /// Same frame layout as the overload above, with the type byte always 'S'.
        /// </summary>
        private byte[] makeByteArrayForSend(byte[] data)
        {
            byte[] dataToSend = new byte[data.Length + 7];
            byte[] length = BitConverter.GetBytes((UInt16)(data.Length + 5));
            dataToSend[0] = length[1];
            dataToSend[1] = length[0];
            for (int i = 0; i < 4; i++)
                dataToSend[2 + i] = _serialNumberByte[i];
            dataToSend[6] = (byte)'S';

            Array.Copy(data, 0, dataToSend, 7, data.Length);
            return dataToSend;
        }

        /// <summary>
        /// Looks up the socket's local endpoint among the machine's active TCP connections and
        /// returns that entry's state. No match gives Unknown. Any exception also gives Unknown,
        /// including SingleOrDefault finding more than one match or the client having no socket.
        /// </summary>
        public static TcpState GetState(TcpClient tcpClient)
        {
            try
            {
                var connection = IPGlobalProperties.GetIPGlobalProperties()
                  .GetActiveTcpConnections()
                  .SingleOrDefault(x => x.LocalEndPoint.Equals(tcpClient.Client.LocalEndPoint));
                return connection != null ? connection.State : TcpState.Unknown;
            }
            catch(Exception ex)
            {
                return TcpState.Unknown;
            }
        }

        /// <summary>
        /// Sends one message and awaits the write and flush. Unlike the overload below it catches
        /// nothing, so any failure, including a null stream, reaches the caller.
        /// </summary>
        public async Task SendAsync(string data, Boolean isResponse, CancellationToken token = default(CancellationToken))
        {
            byte[] byteData;
            if (data.Equals("REQUEST_FOR_CONNECTION"))
            {
                // Sent as the fixed byte sequence given here, without the length, serial and type
                // header.
                byteData = new byte[] { 2, 255, 1, 170, 84, 3 };
            }
            else if (data.Equals("keepAllive"))
            {
                // A keepalive is a header-only frame: 7 bytes with a length field of 5.
                byteData = makeByteArrayForSend(new byte[] { }, isResponse);
            }
            else
            {
                // Encoding.ASCII replaces each character outside ASCII with '?', so only ASCII
                // text crosses intact.
                byteData = makeByteArrayForSend(System.Text.Encoding.ASCII.GetBytes(data), isResponse);
            }
            // byteData is local, so concurrent sends on one client each keep their own buffer.
            await this.stream.WriteAsync(byteData, 0, byteData.Length, token);
            await this.stream.FlushAsync(token);
        }

        /// <summary>
        /// Sends with the type byte always 'S', writes each message to the console with a
        /// timestamp, and turns an IOException into OnDisconnected; other exceptions reach the
        /// caller.
        /// </summary>
        public async Task SendAsync(string data, CancellationToken token = default(CancellationToken))
        {
            try
            {
                byte[] byteData;
                System.Console.WriteLine("ŠALJEM "+DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")+":" + data);
                if (data.Equals("REQUEST_FOR_CONNECTION"))
                {
                    byteData = new byte[] { 2, 255, 1, 170, 84, 3 };
                }
                else if (data.Equals("keepAllive"))
                {
                    byteData = makeByteArrayForSend(new byte[] { });
                }
                else
                {
                    byteData = makeByteArrayForSend(System.Text.Encoding.ASCII.GetBytes(data));
                }
                await this.stream.WriteAsync(byteData, 0, byteData.Length, token);
                await this.stream.FlushAsync(token);
            }
            catch(IOException exception)
            {
                // The delegate is copied to a local so the null check and the call see the same
                // value even if a subscriber is removed meanwhile.
                EventHandler handler = OnDisconnected;

                // A wrapped ObjectDisposedException means the socket was already disposed, so no
                // disconnect event is raised for it.
                if ((exception.InnerException == null || !(exception.InnerException is ObjectDisposedException)) && handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// OnDataReceived gets one complete frame per call, header included, as a fresh array.
        /// OnDisconnected is raised from send failures and from the receive loops.
        /// </summary>
        public event EventHandler<byte[]> OnDataReceived;
        public event EventHandler OnDisconnected;

        /// <summary>
        /// True only while a client and a readable stream both exist and the socket reports itself
        /// connected; Close and Dispose make it false by nulling the fields. TcpClient.Connected
        /// reflects the last socket operation, so a silently dropped peer shows up only when a read
        /// or write fails.
        /// </summary>
        public bool IsConnected
        {
            get { return tcpClient != null && tcpClient.Connected && stream != null && stream.CanRead; }
        }

        /// <summary>
        /// Copies length bytes starting at index into a new array; Array.Copy throws if that range
        /// runs past the end of data.
        /// </summary>
        public static byte[] SubArray(byte[] data, int index, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        /// <summary>
        /// Picks the loop that matches the frame format and starts it without awaiting. The
        /// returned task completes as soon as the loop reaches its first pending read or returns.
        /// </summary>
        public async Task Recieve(CancellationToken token = default(CancellationToken), Boolean offline = false)
        {
            if (!offline)
                RecieveOnline(token);
            else
                RecieveOffline(token);
        }

        /// <summary>
        /// Loop state kept in fields rather than locals. The parsers receive nextMessageIterator by
        /// reference, so their updates land here and persist between reads.
        /// </summary>
        private int totalBytesRead;
        private int bytesRead;
        private int nextMessageIterator;

        /// <summary>
        /// Online framing: bytes 0-1 hold the length, high byte first on a little-endian host, and
        /// a frame is length + 2 bytes. nextMessageIterator counts the bytes buffered from offset
        /// 0. Too few bytes returns and waits for more. Exactly one frame is raised and the count
        /// reset. Anything beyond one frame raises the first frame, moves the rest to the front and
        /// repeats.
        /// </summary>
        public void ParseByteArrayAndTriggerEvent(ref byte[] buffer, ref int nextMessageIterator)
        {
            // The length is decoded once at least two bytes are in and none is pending. Length 0
            // doubles as the no-length-yet marker, so a zero length field is simply decoded again
            // on the next call.
            if (nextMessageIterator > 1 && length == 0)
            {
                len = AsyncTcpClient.SubArray(buffer, 0, 2);
                Array.Reverse(len);
                length = BitConverter.ToUInt16(len, 0);
            }
            // Example: bytes 0-1 are 00 05, so length is 5 and the frame is complete at 7 bytes.
            if (nextMessageIterator == length + 2) // full messasge ready
            {
                // Bytes are consumed only when a subscriber exists; with none, the count and
                // length stay as they are and the buffer keeps filling.
                EventHandler<byte[]> handler = OnDataReceived;

                if (handler != null)
                {
                    // copy to new array and trigger event
                    byte[] newByteArray = new byte[nextMessageIterator];
                    Array.Copy(buffer, newByteArray, nextMessageIterator);
                    handler(this, newByteArray);

                    // Resetting the count makes the next read write from the start of the buffer.
                    nextMessageIterator = 0;
                    length = 0;
                }
            }
            else if (nextMessageIterator < length + 2)
            {
                return;
            }
            else if (nextMessageIterator > length + 2)
            {
                EventHandler<byte[]> handler = OnDataReceived;

                if (handler != null)
                {
                    // copy to new array and trigger event
                    byte[] newByteArray = new byte[length + 2];
                    Array.Copy(buffer, newByteArray, length + 2);
                    handler(this, newByteArray);

                    // Example: with 10 bytes buffered and length 5, the first 7 go to the handler,
                    // the last 3 are copied to offsets 0-2, the count becomes 3 and parsing
                    // repeats on them.
                    byte[] remainingByteArray = new byte[nextMessageIterator - length - 2];
                    Array.Copy(buffer, length + 2, remainingByteArray, 0, remainingByteArray.Length);
                    nextMessageIterator = nextMessageIterator - length - 2;
                    length = 0;

                    Array.Copy(remainingByteArray, buffer, remainingByteArray.Length); ;
                    ParseByteArrayAndTriggerEvent(ref buffer, ref nextMessageIterator);
                }

            }
        }

        public async Task RecieveOnline(CancellationToken token = default(CancellationToken))
        {
            // Registered before the guard below, so canceling the token closes the link even when
            // this call returns at once; the Task from Close is discarded.
            token.Register(() => this.Close());
            // Only one loop may run per client, because the parse counters and the length
            // fields are shared instance state. A refused call leaves the running loop's flag as
            // it is.
            if (!IsConnected || IsReceiving)
                return;
            try
            {
                IsReceiving = true;

                // Local to this call; a frame larger than bufferSize cannot be gathered in it.
                byte[] buffer = new byte[this.bufferSize];

                // Each pass starts a fresh frame. ReadAsync returning 0 (remote close) ends the
                // inner loop, drops any partial frame and reports the link lost.
                while (IsConnected)
                {
                    // Blocks the thread for 50 ms before each pass instead of awaiting.
                    Thread.Sleep(50);

                    token.ThrowIfCancellationRequested();

                    totalBytesRead = 0;
                    bytesRead = 0;
                    nextMessageIterator = 0;

                    do
                    {
                        // Reads append after the bytes already buffered, so a frame split across
                        // reads is joined. When a frame fills the buffer, the count becomes 0 and
                        // the link is reported lost as if the remote had closed.
                        bytesRead = await stream.ReadAsync(buffer, nextMessageIterator, buffer.Length - nextMessageIterator, token);

                        nextMessageIterator += bytesRead;

                        ParseByteArrayAndTriggerEvent(ref buffer, ref nextMessageIterator);
                    }
                    while (bytesRead > 0);
                    // Our own close cancels the token first, so only the peer's close gets here.
                    token.ThrowIfCancellationRequested();
                    throw new IOException("The connection was closed by the remote host.");
                }

                return;
            }
            catch (OperationCanceledException ex)
            {
                return; // not needed to log!
            }
            catch (ObjectDisposedException ex)
            {
                return; // not needed to log!
            }
            catch (IOException exception)
            {
                // Cleared before the handler runs, so a handler that reconnects and calls Recieve
                // is not refused by the guard above; finally clears it again.
                IsReceiving = false;
                EventHandler handler = OnDisconnected;

                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }

                return;
            }
            catch (InvalidOperationException exception)
            {
                // ignore
            }
            catch (Exception ex)
            {
                // Any other exception ends the loop without raising OnDisconnected.
                return; // not needed to log!
            }
            finally
            {
                // Runs on every exit from the try, including the silent ones, so a later Recieve
                // can start a new loop.
                IsReceiving = false;
            }
        }

        /// <summary>
        /// Offline framing: one leading byte, the length at offsets 1-2, and length + 5 bytes per
        /// frame in all. The branches work as in ParseByteArrayAndTriggerEvent and share the same
        /// length and len fields.
        /// </summary>
        public void ParseByteArrayAndTriggerEventOffline(ref byte[] buffer, ref int nextMessageIterator)
        {
            // The length sits at offsets 1-2, so three bytes must be buffered before it is read.
            if (nextMessageIterator > 2 && length == 0)
            {
                len = AsyncTcpClient.SubArray(buffer, 1, 2);
                Array.Reverse(len);
                length = BitConverter.ToUInt16(len, 0);
            }
            // Example: bytes 1-2 are 00 03, so the frame is complete at 8 bytes.
            if (nextMessageIterator == length + 5) // full messasge ready
            {
                EventHandler<byte[]> handler = OnDataReceived;

                if (handler != null)
                {
                    // copy to new array and trigger event
                    byte[] newByteArray = new byte[nextMessageIterator];
                    Array.Copy(buffer, newByteArray, nextMessageIterator);
                    handler(this, newByteArray);

                    nextMessageIterator = 0;
                    length = 0;
                }
            }
            else if (nextMessageIterator < length + 5)
            {
                return;
            }
            else if (nextMessageIterator > length + 5)
            {
                EventHandler<byte[]> handler = OnDataReceived;

                if (handler != null)
                {
                    // copy to new array and trigger event
                    byte[] newByteArray = new byte[length + 5];
                    Array.Copy(buffer, newByteArray, length + 5);
                    handler(this, newByteArray);

                    // Example: with 12 bytes buffered and length 3, 8 are raised, the other 4 move
                    // to the front, the count becomes 4, and the recursive call decodes the next
                    // length from them.
                    byte[] remainingByteArray = new byte[nextMessageIterator - length - 5];
                    Array.Copy(buffer, length + 5, remainingByteArray, 0, remainingByteArray.Length);
                    nextMessageIterator = nextMessageIterator - length - 5;
                    length = 0;

                    Array.Copy(remainingByteArray, buffer, remainingByteArray.Length); ;
                    ParseByteArrayAndTriggerEventOffline(ref buffer, ref nextMessageIterator);
                }

            }
        }

        /// <summary>
        /// Same loop as RecieveOnline, but it parses with the offline layout. It shares the
        /// IsReceiving flag, so the two loops cannot run together on one client.
        /// </summary>
        public async Task RecieveOffline(CancellationToken token = default(CancellationToken))
        {
            // As in the online loop, registering happens before the guard, so cancellation closes
            // the link even for a refused call.
            token.Register(() => this.Close());
            if (!IsConnected || IsReceiving)
                return;
            try
            {
                IsReceiving = true;

                byte[] buffer = new byte[this.bufferSize];

                while (IsConnected)
                {
                    Thread.Sleep(50);

                    token.ThrowIfCancellationRequested();

                    totalBytesRead = 0;
                    bytesRead = 0;
                    nextMessageIterator = 0;

                    do
                    {
                        bytesRead = await stream.ReadAsync(buffer, nextMessageIterator, buffer.Length - nextMessageIterator, token);

                        nextMessageIterator += bytesRead;

                        ParseByteArrayAndTriggerEventOffline(ref buffer, ref nextMessageIterator);
                    }
                    while (bytesRead > 0);
                    token.ThrowIfCancellationRequested();
                    throw new IOException("The connection was closed by the remote host.");
                }

                return;
            }
            catch (OperationCanceledException ex)
            {
                return; // not needed to log!
            }
            catch (ObjectDisposedException ex)
            {
                return; // not needed to log!
            }
            catch (IOException exception)
            {
                // Unlike the online loop, IsReceiving is still set while this handler runs, so a
                // Recieve call made from it returns without starting a loop; finally clears the
                // flag afterwards.
                EventHandler handler = OnDisconnected;

                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }

                return;
            }
            catch (InvalidOperationException exception)
            {
                // ignore
            }
            catch (Exception ex)
            {
                return; // not needed to log!
            }
            finally
            {
                IsReceiving = false;
            }
        }

        /// <summary>
        /// Pending frame length and its two raw bytes, shared by both parsers and kept across
        /// reads; 0 means no length has been decoded yet.
        /// </summary>
        private byte[] len;
        private ushort length;

        /// <summary>
        /// Starts a new receive with the online layout, without awaiting, while the stream is still
        /// readable and Dispose has not run. The sender must be an AsyncTcpClient or the cast
        /// throws.
        /// </summary>
        private async Task OnReceiveDone(object sender, CancellationToken token = default(CancellationToken))
        {
            var client = (AsyncTcpClient)sender;
            if (this.IsConnected && this.stream.CanRead && !this.disposed)
                Recieve(token);
        }

        /// <summary>
        /// Releases the stream, then the client, and marks the object disposed either way; with
        /// disposing false only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.stream != null)
                {
                    this.stream.Dispose();
                    this.stream = null;
                }

                if (this.tcpClient != null)
                {
                    try
                    {
                        // GetStream throws when the socket is not connected, so closing the
                        // client's own stream is attempted on its own and a failure does not stop
                        // the client from being closed.
                        this.tcpClient.GetStream().Close();
                    }
                    catch (Exception ex) { }

                    this.tcpClient.Close();
                    this.tcpClient.Dispose();
                    this.tcpClient = null;
                }
            }

            this.disposed = true;
        }

        /// <summary>
        /// Public entry point. Afterwards IsConnected is false and OnReceiveDone no longer restarts
        /// reception.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
