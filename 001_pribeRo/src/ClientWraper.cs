/*
 * Manages one TCP session to a device through AsyncTcpClient. Commands are queued as MessageToSend
 * items with a priority. A dedicated sender thread sends the highest-priority head and, when a
 * reply is expected, blocks on sendingDone until the receive handler, a timeout or a reconnect
 * releases it. OnReceive parses framed replies, or OfflineReceive matches a fixed frame; either
 * one completes the queue head and reports its Reponse. Self-re-arming one-shot timers queue
 * keep-alive, temperature and connection requests from their own threads, so every queue change
 * happens under _operationOnQueue and wakes the sender through sendingSleeping. Repeated timeouts
 * escalate from a resend to a reconnect to a full Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace pribeRo
{
    /// <summary>
    /// Much of the state is static, including the sending flags, the two wait handles and the four
    /// timers, so constructing a second instance shares those flags and replaces the timers every
    /// instance uses.
    /// </summary>
    class ClientWraper
    {
        object _lockNumberOfError = new object();

        volatile object _shutDownLock = new object();

        static volatile object _locker = new object();
        static object _lockStopSending = new object();
        static volatile object _locktemp = new object();
        volatile object _lockSend = new object();
        static object _operationOnQueue = new object();
        static object _lockCancellationToken = new object();

        /// <summary>
        /// Released when the reply to the message in flight has been handled, on a first timeout,
        /// after a reconnect and on shutdown. The sender resets it before each send that needs a
        /// reply and blocks on it; if the head was not removed, the sender sends that same head
        /// again.
        /// </summary>
        static ManualResetEvent sendingDone = new ManualResetEvent(initialState:false);
        /// <summary>
        /// Set by every enqueue and on shutdown, to wake the sender thread when it found the queue
        /// empty.
        /// </summary>
        static ManualResetEvent sendingSleeping = new ManualResetEvent(initialState:false);

        static volatile object _lockDontRepeat = new object();
        static volatile object _lockConnectClientRunning = new object();

        public EventHandler deviceFound;
        public EventHandler deviceNotFound;

        Device device;

        string serverUrl;

        int serverPort;
        AsyncTcpClient client;

        TimeSpan lastMessageReceive;
        /// <summary>
        /// Static values in milliseconds, read each time a timer is started, so
        /// PrepareConnectionForCheckAvailable and PrepareNormalConnection change them for every
        /// instance.
        /// </summary>
        static int keepAlliveTimmer = 10000;
        static int timeoutPeriod = 10000;
        /// <summary>
        /// Sorted by descending priority only at the top of the sender loop; between sorts new
        /// items are appended, so index 0 stays the message in flight, and the reply and timeout
        /// handlers inspect or remove index 0.
        /// </summary>
        List<MessageToSend> MessageQueue;
        /// <summary>
        /// Kept after SendPIN so the login can be queued again after a reconnect or when the device
        /// asks for it.
        /// </summary>
        string password = null;
        static volatile bool sendingInProgress;
        /// <summary>
        /// Covers the current connect and the receive loop together; a new source is created on
        /// every connect attempt, and Close cancels it.
        /// </summary>
        CancellationTokenSource token;

        /// <summary>
        /// Created along with the sender thread; cancelling it makes the loop throw out and also
        /// stops the temperature timer.
        /// </summary>
        CancellationTokenSource stopSendingToken;

        static volatile bool stopSending;
        static volatile bool stopAskingForTemp;
        /// <summary>
        /// Counts consecutive timeouts since the last good reply and drives the escalation in
        /// OnTimeOut; every handled reply sets it back to 0.
        /// </summary>
        volatile int numberOfError;
        volatile bool shutDownInProgress;
        static volatile bool dontRepeatMessages;
        /// <summary>
        /// True while the reconnect started by OnTimeOut runs; Close busy-waits until
        /// TryConnectAgain clears it in its finally block.
        /// </summary>
        static volatile bool connectClientRunning;
        static bool usingOffline = false;

        /// <summary>
        /// Events are raised on these short-lived threads, so a slow handler does not hold up the
        /// connect path.
        /// </summary>
        Thread successfullyconnectedT;
        Thread receiveT;
        Thread sendingT;
        Thread errorConnectionT;


        // message stuff
        /// <summary>
        /// Replaced with a new Reponse for every queued command, under _operationOnQueue: the
        /// keep-alive and poll timers queue from their own threads, and would otherwise swap it.
        /// </summary>
        Reponse response;
        /// <summary>
        /// Holds the Reponse of the queue head when a reply or timeout is handled. It is the same
        /// object the enqueuing code stored, so status and message are filled in place before
        /// receivedNewMessage is raised with it.
        /// </summary>
        Reponse sendingReponse;
        /// <summary>
        /// Used for data the device sends on its own, outside the request and reply cycle.
        /// </summary>
        Reponse newMessageReceiveReponse;

        public event EventHandler serverReceivedMessage;
        public event EventHandler receivedNewMessage;
        public event EventHandler successfullyConnected;
        public event EventHandler errorDuringConnection;
        public event EventHandler disconnected;



        /// <summary>
        /// Each flag property below reads and writes its field only under its own lock object; the
        /// static ones are shared by all instances.
        /// </summary>
        public bool SendingInProgress
        {
            get
            {
                lock (_locker) { return sendingInProgress; }
            }
            set
            {
                lock (_locker) { sendingInProgress = value; }
            }

        }

        public bool StopSending
        {
            get
            {
                lock (_lockStopSending) { return stopSending; }
            }
            set
            {
                lock (_lockStopSending) { stopSending = value; }
            }
        }

        public bool StopAskingForTemp
        {
            get {
                lock (_locktemp) { return stopAskingForTemp; }
            }
            set {
                lock (_locktemp) { stopAskingForTemp = value; } 

            }
        }

        public int NumberOfError
        {
            get
            {
                lock (_lockNumberOfError) { return numberOfError; }
            }
            set
            {
                lock (_lockNumberOfError) { numberOfError = value; }
            }
        }

        public bool ShutDownInProgress
        {
            get
            {
                lock (_shutDownLock) { return shutDownInProgress; }
            }
            set
            {
                lock (_shutDownLock) { shutDownInProgress = value; }
            }
        }

        public bool DontRepeatMessages
        {
            get
            {
                lock (_lockDontRepeat) { return dontRepeatMessages; }
            }
            set
            {
                lock (_lockDontRepeat) { dontRepeatMessages = value; }
            }
        }

        public bool ConnectClientRunning
        {
            get
            {
                lock (_lockConnectClientRunning) { return connectClientRunning; }
            }
            set
            {
                lock (_lockConnectClientRunning) { connectClientRunning = value; }
            }
        }

        static MyTimmer timmer;
        static MyTimmer sendTemperatureTimmer;
        static MyTimmer sendRequestForConnectionTimmer;
        static MyTimmer sendKeepAlliveTimmer;

        const int temperatureRequestTime = 30000;
        const int requestForConnectionTime = 2000;


        /// <summary>
        /// The offline argument picks the receive handler: OfflineReceive compares whole frames
        /// with responseInLocalNetwork, while OnReceive parses length-prefixed replies. The
        /// constructor also replaces the static timers and resets the flags and errors.
        /// </summary>
        public ClientWraper(Device device, string serverURL, int serverPORT, bool offline = false)
        {
            this.device = device;
            serverUrl = serverURL;
            serverPort = serverPORT;
            client = new AsyncTcpClient();
            if (offline)
            {
                client.OnDataReceived += OfflineReceive;
            } else
            {
                client.OnDataReceived += OnReceive;
            }
            client.OnDisconnected += OnDisconect;
            MessageQueue = new List<MessageToSend>();
            timmer = new MyTimmer(timeoutPeriod);
            timmer.OnTimeOut += OnTimeOut;
            SendingInProgress = false;

            sendTemperatureTimmer = new MyTimmer(temperatureRequestTime);
            sendTemperatureTimmer.OnTimeOut += SendNewTempValue;

            sendRequestForConnectionTimmer = new MyTimmer(requestForConnectionTime);
            sendRequestForConnectionTimmer.OnTimeOut += sendRequestForConnection;

            sendKeepAlliveTimmer = new MyTimmer(keepAlliveTimmer);
            sendKeepAlliveTimmer.OnTimeOut += SendKeeepAlliveMessage;

            usingOffline = offline;

            StopAskingForTemp = false;
            NumberOfError = 0;
            response = new Reponse();
            sendingReponse = new Reponse();
            newMessageReceiveReponse = new Reponse();
            ShutDownInProgress = false;
            DontRepeatMessages = false;
        }

        /// <summary>
        /// Same setup without a Device, so device stays null; startConnection and TryConnectAgain
        /// read device.GetSerialNumber and therefore need the other constructor.
        /// </summary>
        public ClientWraper(string serverURL, int serverPORT, bool offline = false)
        {
            serverUrl = serverURL;
            serverPort = serverPORT;
            client = new AsyncTcpClient();
            if (offline)
            {
                client.OnDataReceived += OfflineReceive;
            }
            else
            {
                client.OnDataReceived += OnReceive;
            }
            client.OnDisconnected += OnDisconect;
            MessageQueue = new List<MessageToSend>();
            timmer = new MyTimmer(timeoutPeriod);
            timmer.OnTimeOut += OnTimeOut;
            SendingInProgress = false;

            sendTemperatureTimmer = new MyTimmer(temperatureRequestTime);
            sendTemperatureTimmer.OnTimeOut += SendNewTempValue;

            sendRequestForConnectionTimmer = new MyTimmer(requestForConnectionTime);
            sendRequestForConnectionTimmer.OnTimeOut += sendRequestForConnection;

            sendKeepAlliveTimmer = new MyTimmer(keepAlliveTimmer);
            sendKeepAlliveTimmer.OnTimeOut += SendKeeepAlliveMessage;

            usingOffline = offline;
            StopAskingForTemp = false;
            NumberOfError = 0;
            response = new Reponse();
            sendingReponse = new Reponse();
            newMessageReceiveReponse = new Reponse();
            ShutDownInProgress = false;
            DontRepeatMessages = false;
        }

        /// <summary>
        /// Shortens the timeout and keep-alive periods to 500 ms and sets DontRepeatMessages, which
        /// makes OnTimeOut close after the second timeout instead of reconnecting. Call it before
        /// connecting, because the periods are read only when timers start.
        /// </summary>
        public void PrepareConnectionForCheckAvailable()
        {
            timeoutPeriod = 500;
            keepAlliveTimmer = 500;
            DontRepeatMessages = true;
        }

        /// <summary>
        /// Restores the 10-second periods and the reconnecting timeout path.
        /// </summary>
        public void PrepareNormalConnection()
        {
            timeoutPeriod = 10000;
            keepAlliveTimmer = 10000;
            DontRepeatMessages = false;
        }





        /// <summary>
        /// Compared byte for byte with each whole received array in OfflineReceive.
        /// </summary>
        static byte[] responseInLocalNetwork = new byte[] { 0x02, 0x00, 0x01, 0x59, 0x58, 0x03 };

        /// <summary>
        /// Declared async void, so callers cannot await it or catch its exceptions; the outcome
        /// arrives through successfullyConnected, errorDuringConnection and deviceNotFound.
        /// </summary>
        public async void startConnection()
        {
            token = new CancellationTokenSource();

            if (DontRepeatMessages)
            {
                await client.ConnectAsync(serverPort, serverUrl, device.GetSerialNumber, false, token.Token, usingOffline, true);
            }
            else  await client.ConnectAsync(serverPort, serverUrl, device.GetSerialNumber, false, token.Token, usingOffline);
            
            // The receive loop gets the same token as the connect, so one cancellation by Close
            // stops both.
            if (client.IsConnected)
            {
                successfullyconnectedT = new Thread(() =>
                {

                    successfullyConnected?.Invoke(device, EventArgs.Empty);
                });
                successfullyconnectedT.Start();
                
                receiveT = new Thread(() =>
                {
                    client.Recieve(token.Token, usingOffline);
                
                });
                receiveT.Start();
                // Only one sender thread is started. If one already exists and is blocked on
                // sendingDone, releasing it makes it send the queue head again over the new
                // connection.
                if (!SendingInProgress)
                {

                    
                    stopSendingToken = new CancellationTokenSource();
                    StopSending = false;
                    // Cancelling the sender also stops the temperature poll, so that timer no
                    // longer queues requests for a loop that has ended.
                    stopSendingToken.Token.Register(() => {
                        sendTemperatureTimmer.tmrComm.Stop();
                    });
                    sendingT = new Thread(() =>
                    {
                        startSending(stopSendingToken.Token);
                    });
                    sendingT.Start();
                    SendingInProgress = true;
                }
                else
                {
                    sendingDone.Set();
                }
            }
            else
            {
                errorConnectionT = new Thread(() =>
                {
                    errorDuringConnection?.Invoke(device, EventArgs.Empty);
                });
                errorConnectionT.Start();
                // On failure, StopSending ends the sender loop and the self-re-arming timers, and
                // the Set releases a sender that is still waiting for a reply.
                StopSending = true;
                sendingDone.Set();
                deviceNotFound?.Invoke(null, EventArgs.Empty);
            }
        }



        /// <summary>
        /// Variant used for scanning: the connect gets one second. On success,
        /// REQUEST_FOR_CONNECTION is queued at priority 1, but only when a new sender thread was
        /// started here. Any exception is swallowed.
        /// </summary>
        public async void startConnectionSearch()
        {
            try
            {
                token = new CancellationTokenSource();

                // for fast search
                token.CancelAfter(1000);
                // The token is already set to cancel one second after this attempt began, and the
                // receive loop below gets the same token.
                await client.ConnectAsyncWithCancel(serverPort, serverUrl, false, token.Token);


                if (client.IsConnected)
                {
                    successfullyconnectedT = new Thread(() =>
            {

                successfullyConnected?.Invoke(device, EventArgs.Empty);
            });
                    successfullyconnectedT.Start();
                    

                    receiveT = new Thread(() =>
                    {
                        client.Recieve(token.Token, usingOffline);

                    });
                    receiveT.Start();
                    if (!SendingInProgress)
                    {


                        stopSendingToken = new CancellationTokenSource();
                        StopSending = false;
                        stopSendingToken.Token.Register(() => {
                            sendTemperatureTimmer.tmrComm.Stop();
                        });
                        sendingT = new Thread(() =>
                        {
                            startSending(stopSendingToken.Token);
                        });
                        sendingT.Start();
                        SendingInProgress = true;

                        lock (_operationOnQueue)
                        {
                            response = new Reponse();
                            response.Request = "REQUEST_FOR_CONNECTION";
                            response.message = null;
                            response.status = 0;
                            MessageQueue.Add(new MessageToSend
                            {
                                response = response,
                                priority = 1,
                                messageToSend = "REQUEST_FOR_CONNECTION",
                                isResponse = false
                            });
                            sendingSleeping.Set();
                        }
                        
                    }
                    else
                    {
                        sendingDone.Set();
                    }                  
                   
                }
                else
                {
                    errorConnectionT = new Thread(() =>
                    {
                        errorDuringConnection?.Invoke(device, EventArgs.Empty);
                    });
                    errorConnectionT.Start();
                    StopSending = true;
                    sendingDone.Set();
                    deviceNotFound?.Invoke(null, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {

            }
        }

        

        

        /// <summary>
        /// Priority 3 places this ahead of keep-alive, temperature and search requests (1) and
        /// behind login and queue clear (9).
        /// </summary>
        public void sendGetConfigurationMessage()
        {
            lock (_operationOnQueue)
            {
                response = new Reponse();
                response.Request = "<SETTINGS_GET>";
                response.message = null;
                response.status = 0;
                MessageQueue.Add(new MessageToSend
                {
                    response = response,
                    priority = 3,
                    messageToSend = "<SETTINGS_GET>",
                    isResponse = false
                }) ;
                sendingSleeping.Set();
            }
            
        }

        /// <summary>
        /// Timer handler that re-arms itself every requestForConnectionTime (2000 ms) until
        /// StopSending is set. It queues at priority 3, unlike the priority 1 used for the same
        /// request in startConnectionSearch.
        /// </summary>
        public void sendRequestForConnection(Object sender, EventArgs e)
        {
            if (!StopSending)
            {
                lock (_operationOnQueue) {
                    response = new Reponse();
                    response.message = null;
                    response.status = 0;
                    response.Request = "REQUEST_FOR_CONNECTION";
                    MessageQueue.Add(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = "REQUEST_FOR_CONNECTION",
                        isResponse = false
                    });
                    
                    sendingSleeping.Set();
                }
                sendRequestForConnectionTimmer.Start(requestForConnectionTime);
            }
        }

        /// <summary>
        /// Stores the PIN for later resends and queues "L" plus the PIN at priority 9. Its Reponse
        /// keeps the default status 0 and a null message.
        /// </summary>
        public void SendPIN(string pass)
        {
            password = pass;
            lock (_operationOnQueue)
            {
                response = new Reponse();
                response.Request = "USER_LOGIN";
                MessageQueue.Add(new MessageToSend
                {
                    response = response,
                    priority = 9,
                    messageToSend = "L" + pass,
                    isResponse = false
                });
                sendingSleeping.Set();
            }
        }

        /// <summary>
        /// Queues &lt;EXT_DEL&gt; at priority 9; OnReceive calls this when a reply to the head
        /// carries 0x51 as its data byte.
        /// </summary>
        public void ClearDeviceQueue()
        {
            lock (_operationOnQueue)
            {
                response = new Reponse();
                response.Request = "CLEAR_QUEUE";
                MessageQueue.Add(new MessageToSend
                {
                    response = response,
                    priority = 9,
                    messageToSend = "<EXT_DEL>",
                    isResponse = false
                });
                sendingSleeping.Set();
            }

        }

        /// <summary>
        /// Timer handler that re-arms itself while StopSending is false. Keep-alive is the only
        /// request that the no-data acknowledgement in OnReceive completes.
        /// </summary>
        public async void SendKeeepAlliveMessage(Object sender, EventArgs e)
        {
            if (!StopSending)
            {
                lock (_operationOnQueue)
                {
                    response = new Reponse();
                    response.message = null;
                    response.status = 0;
                    response.Request = "keepAllive";
                    MessageQueue.Add(new MessageToSend
                    {
                        response = response,
                        priority = 1,
                        messageToSend = "keepAllive",
                        isResponse = false
                    });
                    sendingSleeping.Set();
                }
                sendKeepAlliveTimmer.Start(keepAlliveTimmer);
            }
        }

        /// <summary>
        /// Reconnect path used by OnTimeOut. It reuses the existing sender thread, queue and
        /// timers, and replaces only the token and the receive thread.
        /// </summary>
        public async Task TryConnectAgain()
        {
            try
            {
                if (StopSending || ShutDownInProgress)
                {

                    // The finally block still runs on this early return and clears
                    // connectClientRunning, so Close is not left waiting.
                    return; ;
                };
                token = new CancellationTokenSource();

                await client.ConnectAsync(serverPort, serverUrl, device.GetSerialNumber, false, token.Token);


                if (client.IsConnected)
                {

                    receiveT = new Thread(() =>
                    {
                        client.Recieve(token.Token, usingOffline);

                    });
                    receiveT.Start();
                    // Online, the login is queued at priority 9 before the sender is released, so
                    // the sender sends the PIN before it resends a head of lower priority.
                    if(!usingOffline)SendPIN(password);
                    sendingDone.Set();
                    
                }
                else
                {
                    // If the reconnect fails, StopSending is set, so the released sender leaves
                    // its loop instead of resending.
                    StopSending = true;
                    new Thread(() =>
                    {
                        disconnected?.Invoke(device, EventArgs.Empty);
                    }).Start();
                    sendingDone.Set();
                }
            }
            catch (Exception ex)
            {
                return ;
            }
            finally
            {
                // Set on every exit path, including the early return and exceptions; this is what
                // ends the wait in Close.
                connectClientRunning = false;
            }
        }

        /// <summary>
        /// Timer handler that re-arms every 30 s while neither StopSending nor StopAskingForTemp is
        /// set. GetTemperatureValue contains no await, so it enqueues synchronously before the
        /// re-arm.
        /// </summary>
        public async void SendNewTempValue(Object sender, EventArgs e)
        {
            if (!StopSending && !StopAskingForTemp)
            {

                GetTemperatureValue();
                sendTemperatureTimmer.Start(temperatureRequestTime );
            }
        }

        public async Task GetTemperatureValue()
        {
            lock (_operationOnQueue) { 
                response = new Reponse();
                response.message = null;
                response.status = 0;
                response.Request = "T";
                MessageQueue.Add(new MessageToSend
                {
                    response = response,
                    priority = 1,
                    messageToSend = "T",
                    isResponse = false
                });
                sendingSleeping.Set();
            }
        }


        /// <summary>
        /// For callers that build their own MessageToSend. Setting isResponse to true makes the
        /// sender remove the message right after sending it, without waiting for a reply.
        /// </summary>
        public async Task AddToQueue(MessageToSend message)
        {
            lock (_operationOnQueue)
            {
                MessageQueue.Add(message);
                sendingSleeping.Set();
            }
        }
        // v jednom threade sendujem a v druhom wrapne receiem finishnuti
        private void startSending(CancellationToken token = default(CancellationToken))
        {
            // Body of sendingT. It loops until StopSending is set or the token is cancelled,
            // taking one head per pass and either waiting for its reply or sleeping until
            // something is enqueued.
            try
            {
                //sending
                string message = "";
                bool awaitResponse = true;
                while (!StopSending)
                {
                    // The reset comes before the queue check: anything enqueued after this point
                    // sets the event again, so the WaitOne below cannot miss it.
                    sendingSleeping.Reset();
                    lock (_operationOnQueue)
                    {
                        if (MessageQueue.Count > 0)
                        {
                            // OrderByDescending is a stable sort, so equal priorities keep their
                            // arrival order. Example: a keep-alive (1), <SETTINGS_GET> (3) and a
                            // PIN (9), queued in that order, are sent as PIN, settings,
                            // keep-alive.
                            MessageQueue = MessageQueue.OrderByDescending((x) => x.priority).ToList();
                            message = MessageQueue[0].messageToSend;
                            awaitResponse = !MessageQueue[0].isResponse;
                        }
                    }
                    // Cancellation leaves through the catch blocks below, and the finally then
                    // clears SendingInProgress, which Close waits on.
                    token.ThrowIfCancellationRequested();
                    if (!string.IsNullOrEmpty(message))
                    {
                        if (awaitResponse)
                        {
                            // The head stays queued while the sender waits. The reply handler
                            // removes it, while a first timeout or a reconnect only releases the
                            // wait, so the same head is sent again.
                            sendingDone.Reset();
                            timmer.Start(timeoutPeriod);
                            client.SendAsync(message);
                            sendingDone.WaitOne();
                        }
                        else
                        {
                            client.SendAsync(message);
                            lock (_operationOnQueue)
                            {
                                if (MessageQueue.Count > 0) MessageQueue.RemoveAt(0);
                            }
                        }
                        // Cleared so that when the queue is empty on the next pass, the loop
                        // sleeps instead of sending the old text again.
                        message = "";
                    }
                    else sendingSleeping.WaitOne();
                    
                }


            }
            catch (OperationCanceledException ex)
            {
                
            }
            catch (ObjectDisposedException ex)
            {
                
            }
            catch (Exception ex)
            {
               
            }
            finally
            {
                // Cleared however the loop ends; Close busy-waits on this before joining the
                // thread.
                SendingInProgress = false;
            }

        }

        /// <summary>
        /// Escalates by NumberOfError. Example with DontRepeatMessages false: the first timeout
        /// (0→1) just resends the head; the second and third (1→2, 2→3) report the head with status
        /// -1 and reconnect; the fourth does a full Close and raises disconnected. With
        /// DontRepeatMessages true, the second timeout already closes. A handled reply resets the
        /// count to 0.
        /// </summary>
        private async void OnTimeOut(object sender, EventArgs e)
        {

            try
            {
                if (NumberOfError == 0)
                {
                    NumberOfError++;
                    sendingDone.Set();
                }
                else if (NumberOfError < 3 && !DontRepeatMessages)
                {
                    NumberOfError++;
                    lock (_lockCancellationToken)
                    {
                        // Close(true) cancels only the connection and the receive loop; the
                        // sender, queue and timers stay for the reconnect.
                        Close(true);
                    }

                    if (ShutDownInProgress) return;

                    lock (_operationOnQueue)
                    {
                        // The timed-out head is reported with status -1 and no message, but it
                        // stays in the queue, so the sender can send it again after the reconnect.
                        sendingReponse = MessageQueue.ElementAt(0).response;
                    }
                    
                    sendingReponse.status = -1;
                    sendingReponse.message = null;
                    receivedNewMessage?.Invoke(sendingReponse, EventArgs.Empty);

                    // When deviceNotFound has a subscriber, the failure is reported to it instead
                    // of reconnecting.
                    if (deviceNotFound != null)
                    {
                        deviceNotFound(null, EventArgs.Empty);
                    }
                    else
                    {
                        ConnectClientRunning = true;
                        await TryConnectAgain();
                    }
                }
                else
                {
                    lock (_lockCancellationToken)
                    {
                        Close();
                       
                    }

                    new Thread(() =>
                    {
                        disconnected?.Invoke(device, EventArgs.Empty);
                    }).Start();
                

                    if (ShutDownInProgress) return;
                }

            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// With insideOfClient true, only the connection is cancelled and the receive thread
        /// joined. Otherwise everything is torn down: timers disposed, sender stopped and joined,
        /// queue nulled, handlers removed, client disposed. After a full close, later calls return
        /// at once.
        /// </summary>
        public void Close( bool insideOfClient = false)
        {
            lock (_lockCancellationToken)
            {
                if (ShutDownInProgress)
                {
                    return;
                }
                // A repeated inside close returns once the token is already cancelled, so
                // overlapping timeouts do not cancel twice.
                if (insideOfClient && token.IsCancellationRequested )
                {
                    return;
                }
                while (ConnectClientRunning) ;

                // Before cancelling, it busy-waits for a running reconnect to finish; after
                // cancelling, it busy-waits until the client reports it is disconnected, all while
                // holding _lockCancellationToken.
                token.Cancel();

                while (client.IsConnected) ;
                if (!insideOfClient)
                {
                    // Set first, so OnTimeOut and TryConnectAgain stop early and later Close calls
                    // return immediately.
                    ShutDownInProgress = true;
                    timmer.tmrComm.Stop();
                    timmer.tmrComm.Close();
                    timmer.tmrComm.Dispose();
                    timmer = null;


                    if (stopSendingToken != null)
                    {
                        // The flag ends the loop, and the two Sets wake the sender whether it is
                        // waiting for a reply or for work. The code then waits for
                        // SendingInProgress to clear and joins the thread.
                        stopSendingToken.Cancel();
                        StopSending = true;
                        sendingDone.Set();
                        sendingSleeping.Set();
                        while (SendingInProgress) ;
                    }

                    if (sendingT != null)
                    {
                        sendingT.Join();
                        sendingT = null;
                    }
                   
                }
                while (client.IsReceiving) ;
                if (receiveT != null)
                {
                    receiveT.Join();
                    receiveT = null;
                }
                if (!insideOfClient)
                {
                    if (sendTemperatureTimmer != null)
                    {
                        sendTemperatureTimmer.tmrComm.Stop();
                        sendTemperatureTimmer.tmrComm.Close();
                        sendTemperatureTimmer.tmrComm.Dispose();
                        sendTemperatureTimmer = null;
                    }

                    if (sendRequestForConnectionTimmer != null)
                    {
                        sendRequestForConnectionTimmer.tmrComm.Stop();
                        sendRequestForConnectionTimmer.tmrComm.Close();
                        sendRequestForConnectionTimmer.tmrComm.Dispose();
                        sendRequestForConnectionTimmer = null;
                    }
                    if (sendKeepAlliveTimmer != null)
                    {
                        sendKeepAlliveTimmer.tmrComm.Stop();
                        sendKeepAlliveTimmer.tmrComm.Close();
                        sendKeepAlliveTimmer.tmrComm.Dispose();
                        sendKeepAlliveTimmer = null;
                    }
                   


                  
                        // The queue is set to null here, so any enqueue after a full Close throws.
                        lock (_operationOnQueue) {
                            MessageQueue.Clear();
                            MessageQueue = null; }


                    try
                    {
                        if (successfullyconnectedT != null )
                        {
                            successfullyconnectedT = null;
                        }
                        if (errorConnectionT != null )
                        {
                            errorConnectionT = null;
                        }
             
                    }
                    catch (Exception ex)
                    {
                    }
                    // Both receive handlers are removed because the constructor attached one or
                    // the other, depending on offline.
                    client.OnDisconnected -= OnDisconect;
                    client.OnDataReceived -= OnReceive;
                    client.OnDataReceived -= OfflineReceive;
            
                     client.Dispose();
                }
            }
        }

        /// <summary>
        /// Offline mode has no framing: an exact match with responseInLocalNetwork completes the
        /// head and raises deviceFound, and any other data raises deviceNotFound.
        /// </summary>
        private void OfflineReceive(object sender, byte[] array)
        {
            if (array.SequenceEqual(responseInLocalNetwork))
            {
                timmer.tmrComm.Stop();
                // If the timer had already expired, OnTimeOut has handled this message, so a late
                // reply is ignored; OnReceive applies the same check.
                if (timmer.Timedout) return;
                lock (_operationOnQueue)
                {
                    // if queue is not empty
                    if (MessageQueue.Count > 0)
                    {
                        MessageQueue.RemoveAt(0);
                        sendingDone.Set();
                        sendingSleeping.Set();
                    }
                }
                NumberOfError = 0;
                deviceFound?.Invoke(null, EventArgs.Empty);
            }
            else
            {
                NumberOfError = 0;
                deviceNotFound?.Invoke(null, EventArgs.Empty);
            }
        }


        static byte[] len;
        static UInt16 lenght;
        static char responseRequest;
        static byte[] actualData;

        static object _lockReceiving = new object();
        /// <summary>
        /// Frames are a 2-byte length, a type byte at index 6, and then lenght - 5 payload bytes
        /// from index 7. Reply frames complete or re-queue the head; the other handled type is
        /// reported on its own.
        /// </summary>
        private void OnReceive(object sender, byte[] array)
        {
            lock (_lockReceiving)
            {
                try
                {


                    // The length arrives most significant byte first; reversing it gives
                    // BitConverter the order it reads on little-endian hosts. Example: bytes 00 06
                    // give lenght 6, so actualData is the single byte at index 7, and lenght 5
                    // gives an empty payload.
                    len = AsyncTcpClient.SubArray(array, 0, 2);
                    Array.Reverse(len);
                    lenght = BitConverter.ToUInt16(len, 0);
                    responseRequest = (char)array[6];
                    actualData = AsyncTcpClient.SubArray(array, 7, lenght - 5);
                    Console.WriteLine("Received:" + Encoding.ASCII.GetString(actualData));
                    lock (_operationOnQueue)
                    {
                        // A fresh Reponse is used when the queue is empty, so the branches below
                        // always have an object to fill.
                        sendingReponse = new Reponse();
                        if (MessageQueue.Count > 0)
                        {
                            sendingReponse = MessageQueue[0].response;
                        }
                    }
                    // A reply type with no data: if the head is a keep-alive, this completes it;
                    // otherwise the timeout restarts and the handler keeps waiting for the real
                    // reply.
                    if (array[6] == 0x41 && lenght == 5)
                    {
                        timmer.tmrComm.Stop();                     
                        if (timmer.Timedout) return;                   
                      
                            
                        if (sendingReponse.Request.ToString().Equals("keepAllive"))
                        {

                            lock (_operationOnQueue)
                            {

                                if (MessageQueue.Count > 0) MessageQueue.RemoveAt(0);

                            }
                            
                            sendingDone.Set();
                        }
                        else
                        {
                            timmer.Start(timeoutPeriod);
                        }

                    }
                    else if (array[6] == 0x41 && lenght == 6 && array[7] == 0x46)
                    {
                        // With no stored password this reply is ignored, and the timer, still
                        // running, will time out the head.
                        if (string.IsNullOrEmpty(password))
                        {
                            return;
                        }
                        timmer.tmrComm.Stop();
                        if (timmer.Timedout) return;
                        NumberOfError = 0;
                        // Lowering the head to 8 puts the queued PIN (9) ahead of it at the next
                        // sort, and the Set makes the sender continue. Example: a <SETTINGS_GET>
                        // head at 3 becomes 8, so the PIN is sent first and then the settings
                        // request again.
                        lock (_operationOnQueue)
                        {
                            if (MessageQueue.Count > 0) MessageQueue[0].priority = 8;
                        }
                        SendPIN(password);
                        sendingDone.Set();
                    }
                    else if (array[6] == 0x41 && lenght == 6 && array[7] == 0x51)
                    {
                        if (string.IsNullOrEmpty(password))
                        {
                            return;
                        }
                        timmer.tmrComm.Stop();
                       
                        
                        if (timmer.Timedout) return;
                        NumberOfError = 0;
                        lock (_operationOnQueue)
                        {
                            // Same pattern as the login case: the head drops to 7, so the
                            // priority-9 queue clear goes first and the head is sent again after
                            // it.
                            if (MessageQueue.Count > 0) MessageQueue[0].priority = 7;
                        }
                        ClearDeviceQueue();
                        sendingDone.Set();
                    }
                    else if (array[6] == 0x41 && lenght == 6)
                    {
                        // Any other single data byte ends the exchange with status End, and that
                        // byte becomes the message.
                        sendingReponse.status = (int)TerminalAdapter.STATUS.End;
                        sendingReponse.message = actualData;
                        timmer.tmrComm.Stop();
                        if (timmer.Timedout) return;
                        receivedNewMessage?.Invoke(sendingReponse, EventArgs.Empty);
                        NumberOfError = 0;
                       
                        lock (_operationOnQueue)
                        {
                            if (MessageQueue.Count > 0)
                            {
                                MessageQueue.RemoveAt(0);

                                sendingDone.Set();
                            }
                        }
                    }
                    
                    else if (array[6] == 0x41 && lenght > 6)
                    {
                        // Longer payloads complete the head with status Success and carry the full
                        // data.
                        sendingReponse.status = (int)TerminalAdapter.STATUS.Success;
                        sendingReponse.message = actualData;
                        timmer.tmrComm.Stop();
                        if (timmer.Timedout) return;
                        receivedNewMessage?.Invoke(sendingReponse, EventArgs.Empty);
                        NumberOfError = 0;
                        lock (_operationOnQueue)
                        {
                            if (MessageQueue.Count > 0)
                            {
                                MessageQueue.RemoveAt(0);
                                sendingDone.Set();
                            }
                        }
                    }
                    else if (array[6] == 0x53)
                    {

                        // This type touches neither the queue nor the timer; it is reported as a
                        // new Reponse whose Request is empty.
                        newMessageReceiveReponse = new Reponse();
                        newMessageReceiveReponse.Request = "";
                        newMessageReceiveReponse.status = (int)TerminalAdapter.STATUS.Success;
                        newMessageReceiveReponse.message = actualData;
                        receivedNewMessage?.Invoke(newMessageReceiveReponse, EventArgs.Empty);
                    
                    }
                }catch(Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Raised on the thread that AsyncTcpClient uses for OnDisconnected, with disconnected
        /// first and then deviceNotFound.
        /// </summary>
        private void OnDisconect(object sender, EventArgs e)
        {
            disconnected?.Invoke(device, EventArgs.Empty);
            deviceNotFound?.Invoke(null, EventArgs.Empty);
        }
    }




    /// <summary>
    /// One-shot timeout around System.Timers.Timer. Start sets the period and clears Timedout; on
    /// expiry Timedout is set before OnTimeOut is raised, so a receive handler that stops the timer
    /// can tell whether the timeout already fired.
    /// </summary>
    public class MyTimmer
    {
        volatile bool timedout;
        byte command;

        public event EventHandler OnTimeOut;

        public bool Timedout
        {
            get
            {
                lock (_locker) { return timedout; }
            }
            set
            {
                lock (_locker) { timedout = value; }
            }
        }

        public byte Command
        {
            get
            {
                lock (_lock) { return command; }
            }
            set
            {
                lock (_lock) { command = value; }
            }
        }

        public System.Timers.Timer tmrComm = new System.Timers.Timer();
        object _locker = new object();

        object _lock = new object();


        // Constructor
        public MyTimmer(int interval)
        {
            timedout = false;

            // With AutoReset false, each Start fires at most once; the interval set here is
            // replaced by the period passed to every Start.
            tmrComm.AutoReset = false;
            tmrComm.Enabled = false;
            tmrComm.Interval = 1000;
            // Add OnTimedEvent handler to be called when the interval has elapsed.
            tmrComm.Elapsed += OnTimedCommEventWorkingThread;
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so OnTimeOut handlers run
        /// alongside the sender and receive threads.
        /// </summary>
        public void OnTimedCommEventWorkingThread(System.Object source,
                                          System.Timers.ElapsedEventArgs e)
        {
            Timedout = true;
            tmrComm.Stop();
            OnTimeOut?.Invoke(this, EventArgs.Empty);
        }

        public void Start(double timeoutperiod)
        {
            // The timer is stopped before the new period is set, so an expiry from the previous
            // period cannot follow this Start.
            tmrComm.Stop();

            tmrComm.Interval = timeoutperiod;
            Timedout = false;

            tmrComm.Start();
        }
    }
}
