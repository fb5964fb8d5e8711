/*
 * Runs a single-client TCP server that accepts one device connection at a time, wraps outgoing
 * commands in length-prefixed frames, and matches incoming frames to the command at the head of a
 * priority queue. StartListening blocks in an accept loop. AcceptCallback builds a SocketHandler,
 * a receive thread and a sending thread for each connection, replacing any earlier one. The
 * sending thread sends the highest-priority message and waits on sendingDone until
 * onReceiveFromSocket handles a reply or OnTimeOut retries. Most state is static behind per-flag
 * locks, so all instances share it; closeListener tears down one connection, or the whole
 * listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace pribeRo
{
	public class AsynchronousSocketListener
	{
		// Thread signal.  
		public static ManualResetEvent allDone = new ManualResetEvent(false);
		/// <summary>
		/// Fixed TCP port, bound on the first address resolved for the host name; Listen(1) allows
		/// a backlog of one pending connection.
		/// </summary>
		private const int listeningPort = 32345;
		/// <summary>
		/// Passed to timmer for each awaited reply; three expiries retry the head command and a
		/// fourth fails it (see OnTimeOut).
		/// </summary>
		const int timeoutPeriod = 10000;
		/// <summary>
		/// Interval after which SendNewTempValue queues a temperature request and restarts its own
		/// timer.
		/// </summary>
		const int temperatureRequestTime = 30000;
		/// <summary>
		/// The one live connection; non-null means a client is attached, and AcceptCallback closes
		/// it before installing a new one.
		/// </summary>
		static SocketHandler sHandler;
		static Socket listenerSocket;
		/// <summary>
		/// Pending outgoing messages; startSending re-sorts it by descending priority and always
		/// works on index 0, which the receive handler and OnTimeOut treat as the command awaiting
		/// a reply. Every access goes through _operationOnQueue.
		/// </summary>
		List<MessageToSend> MessageQueue;

		// Events used to send signals
		static volatile object _locker = new object();
		/// <summary>
		/// Cleared in startSending's finally block; closeListener polls it to learn when the
		/// sending thread has left its loop.
		/// </summary>
		public bool SendingInProgress
		{
			get
			{
				lock (_locker)
				{
					return sendingInProgress;
				}
			}
			set
			{
				lock (_locker)
				{
					sendingInProgress = value;
				}
			}
		}
		static volatile bool sendingInProgress = false;
		/// <summary>
		/// Reset before each awaited send, and set when a reply removes or reorders the head, on a
		/// timeout retry, or on close, which releases the sending thread.
		/// </summary>
		static ManualResetEvent sendingDone = new ManualResetEvent(false);
		/// <summary>
		/// Wakes the idle sending thread; every enqueue sets it, and startSending resets it at the
		/// top of each pass before checking the queue.
		/// </summary>
		static ManualResetEvent sendingSleep = new ManualResetEvent(false);
		static volatile object _lockNeedToSendResponse = new object();
		public bool NeedToSendResponse
		{
			get
			{
				lock (_lockNeedToSendResponse)
				{
					return needToSendResponse;
				}
			}
			set
			{
				lock (_lockNeedToSendResponse)
				{
					needToSendResponse = value;
				}
			}
		}
		static volatile bool needToSendResponse = false;
		static volatile object _lockcloseListenerRunning = new object();
		/// <summary>
		/// True while closeListener is tearing down a handler; other close calls either return at
		/// once or spin until it clears.
		/// </summary>
		public bool CloseListenerRunning
		{
			get
			{
				lock (_lockcloseListenerRunning)
				{
					return closeListenerRunning;
				}
			}
			set
			{
				lock (_lockcloseListenerRunning)
				{
					closeListenerRunning = value;
				}
			}
		}

		static volatile bool closeListenerRunning = false;
		static volatile object _shutDownLock = new object();

		/// <summary>
		/// Once set by a full close, every later close returns immediately and AcceptCallback
		/// refuses new sockets; the accept loop ends after its current wait.
		/// </summary>
		public bool ShutDownInProgress
		{
			get
			{
				lock (_shutDownLock)
				{
					return shutDownInProgress;
				}
			}
			set
			{
				lock (_shutDownLock)
				{
					shutDownInProgress = value;
				}
			}
		}

		static volatile bool shutDownInProgress = false;
		CancellationTokenSource token;
		CancellationTokenSource stopSendingToken;
		object _lockNumberOfError = new object();
		volatile int numberOfError;
		/// <summary>
		/// Counts consecutive reply timeouts; any recognised reply resets it to zero, and
		/// onClientDisconnect only reconnects quietly while it is below three.
		/// </summary>
		public int NumberOfError
		{
			set
			{
				lock (_lockNumberOfError)
				{
					numberOfError = value;
				}
			}
			get
			{
				lock (_lockNumberOfError)
				{
					return numberOfError;
				}
			}
		}

		static object _lockStopSending = new object();
		static volatile bool stopSending = false;
		/// <summary>
		/// Ends the sending loop at its next check; set on close and cleared for each new
		/// connection.
		/// </summary>
		public bool StopSending
		{
			set
			{
				lock (_lockStopSending)
				{
					stopSending = value;
				}
			}
			get
			{
				lock (_lockStopSending)
				{
					return stopSending;
				}
			}
		}


		// Locks
		volatile object _lockSend = new object();
		object _lockTimeoutClose = new object();
		object _lockSendMessageToClient = new object();
		static object _operationOnQueue = new object();
		/// <summary>
		/// Serialises onReceiveFromSocket, because len, lenght and actualData are shared fields
		/// that overlapping receives would overwrite.
		/// </summary>
		static object _lockReceiving = new object();
		static volatile object _locktemp = new object();

		static volatile bool stopAskingForTemp = false;
		/// <summary>
		/// Checked by SendNewTempValue; once set, the temperature timer stops re-arming itself.
		/// </summary>
		public bool StopAskingForTemp
		{
			get
			{
				lock (_locktemp)
				{
					return stopAskingForTemp;
				}
			}
			set
			{
				lock (_locktemp)
				{
					stopAskingForTemp = value;
				}
			}
		}


		MyTimmer connectionTimmer;
		//Events
		public event EventHandler receivedNewMessage;
		public event EventHandler OnDisconected;
		public event EventHandler ErrorDurringSending;
		public event EventHandler successfullyConnected;
		static object _lockCommingConnection = new object();
		static object _gettingConnection = new object();
		/// <summary>
		/// Set while AcceptCallback is setting up a connection, so a concurrent accept is dropped;
		/// a full close spins until it clears.
		/// </summary>
		public bool InProgress
		{
			get
			{
				lock (_gettingConnection)
				{
					return inProgress;
				}
			}
			set
			{
				lock (_gettingConnection)
				{
					inProgress = value;
				}
			}
		}
		static bool inProgress = false;

		//Response
		/// <summary>
		/// Replaced with a new Reponse for every queued command, under _operationOnQueue: the
		/// temperature timer and the receive thread queue from their own threads.
		/// </summary>
		Reponse response;
		/// <summary>
		/// Carries each reply raised through receivedNewMessage, built from the head command's
		/// Request, or on a fourth timeout taken from the head itself.
		/// </summary>
		Reponse sendingResponse;
		/// <summary>
		/// Carries unsolicited messages, which have an empty Request so subscribers can tell them
		/// from replies.
		/// </summary>
		Reponse newMessageResponse;

		//Timmers
		static MyTimmer timmer;
		/// <summary>
		/// Re-armed by SendNewTempValue after every tick rather than repeating on its own.
		/// </summary>
		static MyTimmer sendTemperatureTimmer;

		/// <summary>
		/// Kept so the login can be sent again after a reconnect or when the device answers with
		/// AF.
		/// </summary>
		string password;
		/// <summary>
		/// Remote address of the last connection; a different address clears the queue and raises
		/// successfullyConnected.
		/// </summary>
		string lastIPAddress;


		/// <summary>
		/// Creates the queue and both timers and wires the temperature tick; the timers are static,
		/// so constructing a second instance replaces the first instance's timers.
		/// </summary>
		public AsynchronousSocketListener()
		{
			MessageQueue = new List<MessageToSend>();
			timmer = new MyTimmer(timeoutPeriod);
			token = new CancellationTokenSource();
			stopSendingToken = new CancellationTokenSource();
			sendTemperatureTimmer = new MyTimmer(temperatureRequestTime);
			sendTemperatureTimmer.OnTimeOut += SendNewTempValue;
			ShutDownInProgress = false;
			StopAskingForTemp = false;
			NumberOfError = 0;
			response = new Reponse();
			sendingResponse = new Reponse();
			newMessageResponse = new Reponse();
		}

		Device device;
		/// <summary>
		/// Blocks the calling thread for the life of the listener: it binds to the first resolved
		/// host address, then loops issuing one BeginAccept at a time. It returns when
		/// ShutDownInProgress is set or when socket setup throws.
		/// </summary>
		public void StartListening(Device device)
		{
			// Data buffer for incoming data.  
			byte[] bytes = new Byte[1024];

			// Establish the local endpoint for the socket.  
			this.device = device;
			// The reply-timeout handler is hooked here, so retries only happen once listening has
			// started.
			timmer.OnTimeOut += OnTimeOut;
			IPHostEntry ipHostInfo = null;

			try
			{
				ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
			}
			catch (SocketException)
			{
				ipHostInfo = Dns.GetHostByName("");
			}
			if (ipHostInfo == null)
			{
				return;
			}
			IPAddress ipAddress = ipHostInfo.AddressList[0];
			IPEndPoint localEndPoint = new IPEndPoint(ipAddress, listeningPort);

			// Create a TCP/IP socket.  
			try
			{
				Socket listener = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				listenerSocket = listener;
				// Bind the socket to the local endpoint and listen for incoming connections.  
				listener.Bind(localEndPoint);
				listener.Listen(1);


				// Each pass resets allDone, starts one accept and blocks until AcceptCallback sets
				// it, so only one accept is ever outstanding.
				while (!ShutDownInProgress)
				{
					// Set the event to nonsignaled state.  
					allDone.Reset();
					Thread.Sleep(100);

					// Start an asynchronous socket to listen for connections.  
					listener.BeginAccept(
						new AsyncCallback(AcceptCallback),
						listener);

					// Wait until a connection is made before continuing.  
					allDone.WaitOne();
				}
			}
			catch (Exception)
			{
				// A bind or listen that fails releases the socket it created.
				listenerSocket?.Close();
				listenerSocket = null;
				return;
			}
		}

		/// <summary>
		/// Queues the login as "L" followed by the PIN at priority 100, above every other priority
		/// used here, so startSending sends it next.
		/// </summary>
		public void SendPIN(string pass)
		{
			password = pass;
			lock (_operationOnQueue)
			{
				response = new Reponse();
				response.Request = "USER_LOGIN";
				MessageQueue.Add(new MessageToSend()
				{
					response = response,
					priority = 100,
					messageToSend = "L" + pass,
					isResponse = false
				});
				sendingSleep.Set();
			}
		}
		/// <summary>
		/// Runs on an I/O thread for each accepted socket. It drops the socket if setup is already
		/// running or shutting down, closes any previous handler, then starts fresh cancellation
		/// tokens, a receive thread and a sending thread. Every exit sets allDone so StartListening
		/// can accept again.
		/// </summary>
		public void AcceptCallback(IAsyncResult ar)
		{
			try
			{
				// The check and the set share _lockCommingConnection so two callbacks cannot both
				// pass.
				lock (_lockCommingConnection)
				{
					if (InProgress || ShutDownInProgress)
					{
						allDone.Set();
						return;
					}
					InProgress = true;
				}
				// Get the socket that handles the client request.  
				Socket listener = (Socket)ar.AsyncState;
				if (listener == null)
				{
					allDone.Set();
					return;
				}
				// End the operation.  
				Socket nSocket = listener.EndAccept(ar);
				// Read before the old handler is closed, so the address comparison and
				// successfullyConnected refer to the new peer.
				var remoteEP = nSocket.Connected ? nSocket.RemoteEndPoint as IPEndPoint : null;
				bool isResendPIN = false;
				if (sHandler != null)
				{
					// Closes only the old connection; onNewConnection true makes it wait for a
					// running close instead of returning, so the new handler is not installed
					// mid-teardown.
					closeListener(true, true);
					if (!InProgress || ShutDownInProgress)
					{
						allDone.Set();
						return;
					}
					// A reconnect from the same address keeps pending commands so they are resent;
					// a different address drops them.
					if (!string.IsNullOrEmpty(lastIPAddress))
					{
						if (remoteEP != null && !remoteEP.Address.ToString().Equals(lastIPAddress))
						{
							lock (_operationOnQueue)
							{
								MessageQueue.Clear();
							}
						}
					}
					// The old connection may have been logged in, so the new one must log in again
					// before anything else.
					isResendPIN = true;
				}

				lock (_lockCommingConnection)
				{
					if (ShutDownInProgress)
					{
						allDone.Set();
						return;
					}
					// New sources each time, since closeListener cancelled the previous ones.
					token = new CancellationTokenSource();
					stopSendingToken = new CancellationTokenSource();
					sHandler = new SocketHandler(nSocket);
					sHandler.OnDisconnected += onClientDisconnect;
					sHandler.OnDataReceived += onReceiveFromSocket;

					receiveT = new Thread(() =>
					{
						sHandler.Recieve(token.Token);
					});
					receiveT.Start();
					stopSendingToken = new CancellationTokenSource();
					StopSending = false;
					// Cancelling the send token on close also stops the temperature timer; the
					// exception is swallowed because the timer may already be disposed.
					stopSendingToken.Token.Register(() =>
					{
						try
						{
							sendTemperatureTimmer.tmrComm.Stop();
						}
						catch (Exception)
						{
						}
					});
					sendT = new Thread(() =>
					{
						startSending(stopSendingToken.Token);
					});
					sendT.Start();

					// closeListener waits on this flag, and startSending clears it when its loop
					// exits.
					SendingInProgress = true;

					if (isResendPIN)
					{
						SendPIN(password);
					}
				}

				if (remoteEP != null)
				{
					// Fires only for a first connection or an address change, on its own thread so
					// subscribers cannot hold up the accept path.
					if (string.IsNullOrEmpty(lastIPAddress) || !lastIPAddress.Equals(remoteEP.Address.ToString()))
					{
						lastIPAddress = remoteEP.Address.ToString();
						successFullyConnectedThread = new Thread(() =>
						{
							successfullyConnected?.Invoke(device, EventArgs.Empty);
						});
						successFullyConnectedThread.Start();
					}

				}

				InProgress = false;
				allDone.Set();
			}
			catch (Exception)
			{
				InProgress = false;
				allDone.Set();
			}

		}

		Thread receiveT;
		Thread sendT;
		Thread successFullyConnectedThread;

		/// <summary>
		/// Adds a message to a queue that will be sent.
		/// </summary>
		/// <returns>The queue.</returns>
		/// <param name="message">Message.</param>
		public async Task AddToQueue(MessageToSend message)
		{
			// Appends under the queue lock and wakes the sending thread; priority ordering is
			// applied only when startSending next runs.
			lock (_operationOnQueue)
			{
				MessageQueue.Add(message);
				sendingSleep.Set();
			}
		}

		/// <summary>
		/// Sends the response to server to keep the connection alive.
		/// </summary>
		void sendResponseToKeepAllive()
		{
			// Acknowledges with an empty payload and type byte 0x41, sent directly rather than
			// queued so it never waits behind a command awaiting its reply.
			lock (_lockSendMessageToClient)
			{
				sendMessageToClient("keepAllive", true); //isResponse true
			}
		}

		/// <summary>
		/// Clears the device message queue.
		/// </summary>
		public void ClearDeviceQueue()
		{
			// Queues "<EXT_DEL>" at priority 9, above temperature requests but below the login.
			lock (_operationOnQueue)
			{
				response = new Reponse();
				response.Request = "CLEAR_QUEUE";
				MessageQueue.Add(new MessageToSend()
				{
					response = response,
					priority = 9,
					messageToSend = "<EXT_DEL>",
					isResponse = false
				});
				sendingSleep.Set();
			}
		}
		byte[] len;
		ushort lenght;
		byte[] actualData;
		/// <summary>
		/// Callback when receive new data from server
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="array">Data.</param>
		void onReceiveFromSocket(Object sender, byte[] array)
		{
			// Parses one frame laid out as makeByteArrayForSend builds it: two length bytes, four
			// serial bytes, a type byte at index 6 and the payload from index 7. Type byte and
			// length choose whether the head command completes, is reordered for a retry, or
			// whether the frame is unsolicited.
			try
			{
				lock (_lockReceiving)
				{
					len = AsyncTcpClient.SubArray(array, 0, 2);
					Array.Reverse(len);
					// The length is big-endian on the wire, so reversing before BitConverter
					// decodes it on a little-endian host. It counts serial, type and payload
					// bytes, hence a payload of lenght - 5; a one-byte payload gives length 6.
					lenght = BitConverter.ToUInt16(len, 0);
					actualData = AsyncTcpClient.SubArray(array, 7, lenght - 5);
					// IN message keepAlive
					if (array[6] == 0x53 && lenght == 5)
					{
						// Type 0x53 with length 5 has no payload; it is answered at once without
						// touching the queue.
						Console.WriteLine("SERVER PRIMIO: KEEP ALLIVE");
						sendResponseToKeepAllive();
						return;
					}

					Console.WriteLine("SERVER PRIMIO:" + Encoding.ASCII.GetString(actualData).Trim());



					//IN message AF
					if (array[6] == 0x41 && lenght == 6 && array[7] == 0x46) //AF response
					{
						// Stopping the timer and then checking Timedout discards a reply that
						// arrived after the timeout had already fired.
						timmer.tmrComm.Stop();
						if (timmer.Timedout)
							return;
						NumberOfError = 0;
						lock (_operationOnQueue)
						{
							// The head stays queued but drops to priority 8 while the login (100)
							// is queued ahead of it, so the login is sent first and the head
							// afterwards.
							if (MessageQueue.Count > 0)
								MessageQueue[0].priority = 8;
						}
						SendPIN(password);
						// Releases the sending thread without removing the head, so its next pass
						// picks the login.
						sendingDone.Set();
					}

					//IN message AQ
					else if (array[6] == 0x41 && lenght == 6 && array[7] == 0x51) //AQ response
					{
						// Before any PIN is set, an AQ reply is ignored and the sending thread
						// waits until the timer expires.
						if (string.IsNullOrEmpty(password))
							return;
						timmer.tmrComm.Stop();
						if (timmer.Timedout)
							return;
						NumberOfError = 0;
						// Lowering the head to 7 lets the clear-queue command at 9 run first; the
						// head is retried after it.
						lock (_operationOnQueue)
						{
							if (MessageQueue.Count > 0)
								MessageQueue[0].priority = 7;
						}
						ClearDeviceQueue();
						sendingDone.Set();

					}

					//IN message A
					else if (array[6] == 0x41 && lenght == 6)
					{
						lock (_operationOnQueue)
						{
							if (MessageQueue.Count > 0)
							{
								sendingResponse = new Reponse();
								sendingResponse.Request = MessageQueue[0].response.Request;
							}
						}
						// A bare A has no data and ends the command with status End; an A with a
						// payload reports Success instead. Request is copied from the head before
						// the head is removed.
						sendingResponse.status = (int)TerminalAdapter.STATUS.End;
						sendingResponse.message = actualData;
						timmer.tmrComm.Stop();
						if (timmer.Timedout)
							return;
						// Subscribers see the reply before the head leaves the queue; sendingDone
						// is set only if an entry was removed.
						receivedNewMessage?.Invoke(sendingResponse, EventArgs.Empty);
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

					//IN message A + extension
					else if (array[6] == 0x41 && (lenght > 6))
					{
						lock (_operationOnQueue)
						{
							if (MessageQueue.Count > 0)
							{
								sendingResponse = new Reponse();
								sendingResponse.Request = MessageQueue[0].response.Request;
							}
						}
						sendingResponse.status = (int)TerminalAdapter.STATUS.Success;
						sendingResponse.message = actualData;
						timmer.tmrComm.Stop();
						if (timmer.Timedout)
							return;
						receivedNewMessage?.Invoke(sendingResponse, EventArgs.Empty);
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

					//IN message NOT RESPONSE
					else
					{
						// Any other frame was pushed by the device on its own: it is acknowledged
						// straight away and forwarded with an empty Request.
						NeedToSendResponse = true;
						sendResponseToKeepAllive();
						newMessageResponse = new Reponse();
						newMessageResponse.Request = "";
						newMessageResponse.status = (int)TerminalAdapter.STATUS.Success;
						newMessageResponse.message = actualData;
						receivedNewMessage?.Invoke(newMessageResponse, EventArgs.Empty);
					}
				}
			}
			catch (Exception)
			{
				// Any parse error, such as a frame too short for the index 6 read, is swallowed
				// and the frame dropped.
				NeedToSendResponse = false;
			}
		}

		/// <summary>
		/// Closes the listener.
		/// </summary>
		/// <param name="closeFromApp">If set to <c>true</c> closing from app.</param>
		/// <param name="onNewConnection">If set to <c>true</c> onNewConnection.</param>
		public async void closeListener(bool closeFromApp = false, bool onNewConnection = false)
		{
			// With closeFromApp false it shuts everything down: it marks shutdown, waits for any
			// accept in progress, disposes both timers, clears the queue and closes the listening
			// socket. With closeFromApp true it drops only the current connection. Being async
			// void, callers continue once the await on sHandler.Close yields.
			try
			{
				Console.WriteLine("closeListener: " + closeFromApp.ToString());
				lock (_lockTimeoutClose)
				{
					// After a full shutdown every close is a no-op.
					if (ShutDownInProgress) return;
					if (!closeFromApp)
						ShutDownInProgress = true;

					if (CloseListenerRunning && closeFromApp)
					{
						if (onNewConnection) //Cekaj da se oslobodi zakljucavanje jer mora da se salje pin.
						{
							while (CloseListenerRunning) ; //isti zakljucao a mi necemo da ga zatvaramo!!! cekaj da se oslobodi

						}
						else
							return;
					}

					if (CloseListenerRunning && !closeFromApp)
					{
						while (CloseListenerRunning) ; //Cekaj da se oslobodi zakljucavanje

					}

					// Set under _lockTimeoutClose; the handler teardown below runs outside that
					// lock, and this flag keeps other app closes out meanwhile.
					CloseListenerRunning = true;

					if (CloseListenerRunning && (!closeFromApp))
					{
						while (InProgress) ;
					}


					if (!closeFromApp)
					{

						#region CLEAN_TIMERS
						if (timmer != null)
						{
							timmer.tmrComm.Stop();
							timmer.tmrComm.Close();
							timmer.tmrComm.Dispose();
							timmer = null;
						}
						if (sendTemperatureTimmer != null)
						{
							sendTemperatureTimmer.tmrComm.Stop();
							sendTemperatureTimmer.tmrComm.Close();
							sendTemperatureTimmer.tmrComm.Dispose();
							sendTemperatureTimmer = null;
						}
						#endregion
						#region CLEAN_QUEUE
						lock (_operationOnQueue)
						{
							MessageQueue.Clear();
						}
						#endregion
						#region CLEAN_LISTENER_SOCKET
						try
						{
							if (listenerSocket != null)
							{
								listenerSocket.Shutdown(SocketShutdown.Both);
							}
						}
						catch (SocketException ex)
						{
							Console.WriteLine("LISTENER CLOSE Shutdown:" + ex.Message);
						}
						// The socket is null when listening never started.
						listenerSocket?.Close();
						listenerSocket?.Dispose();
						listenerSocket = null;
						// With the queue set to null, this instance cannot queue messages after a
						// full close.
						MessageQueue = null;
						#endregion
					}
				}
				#region SAFE_CLOSE_OF_HANDLER
				if (sHandler != null)
				{

					// The receive thread is cancelled and joined first so no reply can touch the
					// queue; only then is the sender flagged, cancelled and woken from whichever
					// WaitOne it is in.
					token.Cancel();
					receiveT.Join();
					receiveT = null;
					StopSending = true;
					NeedToSendResponse = false; //Stop sending responses from this object ( onReceiveFromSocket)

					stopSendingToken.Cancel();
					sendingDone.Set();
					sendingSleep.Set();
					int cnt = 0;
					// Pulses both events up to 100 times while SendingInProgress stays true; if
					// the sender is still flagged after the hundredth pulse it is interrupted,
					// otherwise it is joined.
					while (SendingInProgress && cnt < 100)
					{
						sendingDone.Set();
						sendingSleep.Set();
						cnt++;
					}
					if (cnt == 100)
					{
						try
						{
							sendT.Interrupt();
						}
						catch (Exception ex)
						{
							Console.WriteLine("LISTENER CLOSE interupt:" + ex.Message);
						}

					}
					else
						sendT.Join();
					sendT = null;
					// Handlers are detached before Close so a late frame or disconnect from the
					// old socket never reaches this listener.
					sHandler.OnDataReceived -= onReceiveFromSocket;
					sHandler.OnDisconnected -= onClientDisconnect;
					await sHandler.Close();
					sHandler = null;
				}
				CloseListenerRunning = false;
				#endregion
			}
			catch (Exception ex)
			{
				Console.WriteLine("LISTENER CLOSE:" + ex.Message);
				CloseListenerRunning = false;
				return;
			}
		}

		/// <summary>
		/// Raises the on time out event.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		void OnTimeOut(object sender, EventArgs e)
		{
			// Called when no reply came in time. Timeouts one to three raise NumberOfError and
			// release the sending thread, which resends the unchanged head; the fourth, with
			// NumberOfError already 3, drops the connection and reports the head with status -1
			// and no message.
			try
			{
				if (NumberOfError < 3)
				{
					NumberOfError++;
					sendingDone.Set();
					sendingSleep.Set();
				}
				else
				{
					lock (_operationOnQueue)
					{
						// The head's own Reponse is reused, so the subscriber sees the Request
						// that was originally queued.
						sendingResponse = MessageQueue.ElementAt(0).response;
					}
					closeListener(true);
					sendingResponse.status = -1;
					sendingResponse.message = null;
					receivedNewMessage?.Invoke(sendingResponse, EventArgs.Empty);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Callback when recieved info that server closed socket
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		async void onClientDisconnect(Object sender, EventArgs e)
		{
			// While fewer than three timeouts have piled up, a drop only closes this connection
			// and leaves the listener to accept a reconnect; otherwise, unless shutting down,
			// OnDisconected is raised.
			if (NumberOfError < 3 && !ShutDownInProgress && !CloseListenerRunning)
			{
				closeListener(true);
			}

			else if (!ShutDownInProgress)
				OnDisconected?.Invoke(sender, e);
		}

		/// <summary>
		/// Thread that sends message to the client
		/// </summary>
		/// <param name="token">Token.</param>
		void startSending(CancellationToken token = default(CancellationToken))
		{
			// Runs on the sending thread until StopSending or cancellation. Commands wait on
			// sendingDone for a reply or timeout and stay at the head until a reply removes them,
			// while response-type messages are removed right after sending. With nothing to send
			// it sleeps on sendingSleep.
			try
			{
				string mess = "";
				bool awaitResponse = true;
				while (!StopSending)
				{
					// Reset before the queue check, so an enqueue that lands after the check still
					// wakes the later WaitOne.
					sendingSleep.Reset();
					lock (_operationOnQueue)
					{
						if (MessageQueue.Count > 0)
						{
							// OrderByDescending is stable, so equal priorities keep arrival order.
							// Example: temperature at 1, then login at 100, then clear at 9 are
							// sent login, clear, temperature.
							MessageQueue = MessageQueue.OrderByDescending(x => x.priority).ToList();
							mess = MessageQueue[0].messageToSend;
							awaitResponse = !MessageQueue[0].isResponse;
						}
					}
					token.ThrowIfCancellationRequested();
					if (!string.IsNullOrEmpty(mess) && sHandler != null)
					{
						lock (_lockSendMessageToClient)
						{
							sendMessageToClient(mess, !awaitResponse);
						}
						// The timer starts after the send completes; the reply handler, OnTimeOut
						// or closeListener sets sendingDone.
						if (awaitResponse)
						{
							sendingDone.Reset();
							timmer.Start(timeoutPeriod);
							sendingDone.WaitOne();
						}
						else
						{
							lock (_operationOnQueue)
							{
								if (MessageQueue.Count > 0)
								{
									MessageQueue.RemoveAt(0);
								}
							}
						}
						// Cleared so that if the queue is empty on the next pass, the last message
						// is not sent again.
						mess = "";
					}
					else
					{
						sendingSleep.WaitOne();
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (ObjectDisposedException)
			{

			}
			catch (Exception)
			{
			}
			finally
			{
				// Cleared however the loop ended, so closeListener's wait can finish.
				SendingInProgress = false;
			}
		}

		/// <summary>
		/// Makes byte array for sending.
		/// </summary>
		/// <returns>The byte array for send.</returns>
		/// <param name="data">Data.</param>
		/// <param name="isResponse">If set to <c>true</c> is response.</param>
		byte[] byteToSend;
		byte[] length;
		/// <summary>
		/// Builds a frame of data.Length + 7 bytes: a big-endian length of data.Length + 5,
		/// sHandler's four serial-number bytes in reverse order, a type byte (0x41 for responses,
		/// 0x53 otherwise) and the payload. Example: "T" gives 8 bytes starting 0x00 0x06.
		/// </summary>
		byte[] makeByteArrayForSend(byte[] data, bool isResponse)
		{
			byteToSend = new byte[data.Length + 7];

			length = BitConverter.GetBytes((ushort)(data.Length + 5));
			byteToSend[0] = length[1];
			byteToSend[1] = length[0];

			for (int i = 0; i < 4; i++)
			{
				byteToSend[2 + i] = sHandler._serialNumberByte[3 - i];
			}

			if (isResponse)
			{
				byteToSend[6] = 0x41;
			}
			else
			{
				byteToSend[6] = 0x53;
			}

			//This is where we copy in the initial Array of comm. data into our new Byte array
			// starting at index position 7. 
			Array.Copy(data, 0, byteToSend, 7, data.Length);
			return byteToSend;
		}
		byte[] byteData;
		public void sendMessageToClient(string message, bool isResponse)
		{
			// Spins until the handler can send, throwing OperationCanceledException once the send
			// token is cancelled; the send itself is waited on, so this blocks the calling thread.
			while (!sHandler.CanSend) { stopSendingToken.Token.ThrowIfCancellationRequested(); } //wait till last thing is sent
			Console.WriteLine("SERVER ŠALJE:" + message+ ",RESPONSE:"+ isResponse.ToString());
			// The literal text "keepAllive" is sent as an empty payload, giving a length-5 frame.
			if (message.Equals("keepAllive"))
			{
				byteData = makeByteArrayForSend(new byte[0], isResponse);
				sHandler.SendAsync(byteData, stopSendingToken.Token).Wait();
			}
			else
			{
				byteData = makeByteArrayForSend(Encoding.ASCII.GetBytes(message), isResponse);
				sHandler.SendAsync(byteData, stopSendingToken.Token).Wait();
			}


		}

		/// <summary>
		/// Sends request for temperature value to client.
		/// </summary>
		/// <returns>The temperature value.</returns>
		public async Task GetTemperatureValue()
		{
			// Queues "T" at priority 1, the lowest used here, so it waits behind logins and
			// clear-queue commands; its reply arrives through receivedNewMessage with Request "T".
			lock (_operationOnQueue)
			{
				response = new Reponse();
				response.Request = "T";
				MessageQueue.Add(new MessageToSend()
				{
					response = response,
					priority = 1,
					messageToSend = "T"
				});
				sendingSleep.Set();
			}
		}

		/// <summary>
		/// Sends the new temperature value on timer.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		public async void SendNewTempValue(object sender, EventArgs e)
		{
			// The timer re-arms itself after each tick, so requests repeat every
			// temperatureRequestTime until sending stops or StopAskingForTemp is set.
			if (!StopSending && !StopAskingForTemp)
			{
				GetTemperatureValue();
				// Closing the link clears the timer, and a tick may already be on its way here.
				sendTemperatureTimmer?.Start(temperatureRequestTime);
			}
		}
	}
}
