/*
 * Drives a device over one of two transports and turns each request into a text message for a send
 * queue. startConnection picks the transport. Online mode uses a ClientWraper aimed at serverUrl
 * and serverPort. Offline mode runs an AsynchronousSocketListener on its own thread next to a
 * second ClientWraper that runs a connection search. Every sender takes _lockResponseToSend,
 * rebuilds the shared xmlDoc or uses a fixed string, replaces the response field with a fresh
 * Reponse, and hands a MessageToSend to whichever transport usingOffline selects. Transport events
 * are re-raised through this class's own events. startConnection must run before any sender, and
 * Close must run last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace pribeRo
{
    /// <summary>
    /// Holds the transports of one mode at a time. wraper is set only by online startConnection.
    /// listener, threadListener and wraperOffline are set only by offline startConnection, so the
    /// other mode's members stay null. A sender must therefore be called only while usingOffline
    /// matches the mode that startConnection last started, because each sender dereferences the
    /// selected transport directly.
    /// </summary>
    public class NetworkAdapter
    {
        /// <summary>
        /// Raised from OnReceive with the transport's own sender and args passed through unchanged.
        /// Both the online client and the offline listener feed it, but the offline search client
        /// does not.
        /// </summary>
        public event EventHandler receivedNewMessage = null;
        /// <summary>
        /// Online mode raises this from Connected after the keep-alive thread is started. Offline
        /// mode hands the delegate stored here at startConnection time straight to the listener, so
        /// offline subscribers must attach before startConnection is called.
        /// </summary>
        public event EventHandler successfullyConnected = null;
        /// <summary>
        /// Raised by ConnectionError with the device as sender. Both the online client and the
        /// offline search client feed it; the listener does not.
        /// </summary>
        public event EventHandler errorDuringConnection = null;
        /// <summary>
        /// Raised by OnDisconect with the device as sender and EventArgs.Empty, whatever sender and
        /// args the transport passed.
        /// </summary>
        public event EventHandler disconnected = null;
        /// <summary>
        /// Serializes all senders. The shared xmlDoc is cleared and rebuilt, its text read with
        /// OuterXml, and response replaced, all inside this lock. Without it, two threads could
        /// append elements of different requests to one document, or one request could queue the
        /// other's text.
        /// </summary>
        object _lockResponseToSend = new object();
        /// <summary>
        /// The Reponse of the most recent request. Each sender replaces it, while the queued
        /// MessageToSend keeps its own reference to the object it was given, so an earlier
        /// request's object is not touched by a later one.
        /// </summary>
        Reponse response;
        /// <summary>
        /// One document shared by every XML builder. Each builder empties it first because
        /// XmlDocument accepts only one root element. The message text is captured as a string with
        /// OuterXml before the lock is released, so rebuilding the document for the next request
        /// does not change text already queued.
        /// </summary>
        XmlDocument xmlDoc = new XmlDocument();
        /// <summary>
        /// Supplies the serial for PING, is the sender of error and disconnect events, and is
        /// handed to the online client and the offline listener. sendNewConfiguration and SendNewDb
        /// build their payloads from other Device objects, not from this field.
        /// </summary>
        public Device device;
        public string serverUrl;
        public int serverPort;
        /// <summary>
        /// Runs listener.StartListening in offline mode. Close joins it, so Close waits until
        /// StartListening returns.
        /// </summary>
        Thread threadListener;
        /// <summary>
        /// Online client, created anew by each online startConnection.
        /// </summary>
        ClientWraper wraper;
        /// <summary>
        /// Offline search client. Only offlineConnectedClient and ConnectionError are attached to
        /// it.
        /// </summary>
        ClientWraper wraperOffline;
        AsynchronousSocketListener listener;
        /// <summary>
        /// Selects listener or wraper in every sender, in the temperature methods and in Close.
        /// startConnection overwrites it with its own offline argument.
        /// </summary>
        public bool usingOffline;
        /// <summary>
        /// Only stores its arguments and creates an empty Reponse; no connection starts here. The
        /// offline flag is the initial mode, which startConnection replaces with its own argument.
        /// </summary>
        public NetworkAdapter(Device device, string serverURL, int serverPORT, bool offline = false)
        {
            this.device = device;
            this.serverUrl = serverURL;
            this.serverPort = serverPORT;
            usingOffline = offline;
            response = new Reponse();
        }

        /// <summary>
        /// Contains no await, so it runs synchronously and returns an already completed task.
        /// Because offline defaults to false, calling it with no arguments selects online mode even
        /// when the constructor got offline = true. checkAvailableDevice only chooses which Prepare
        /// call the online client gets; the offline branch ignores it.
        /// </summary>
        public async Task startConnection(bool offline = false, bool checkAvailableDevice = false)
        {
            // Example: an adapter built with offline = true and started with startConnection()
            // ends up with usingOffline false and runs the online branch.
            if (offline != usingOffline)
            {
                usingOffline = offline;
            }
            if (!usingOffline)
            {
                // The offline argument is false on this branch, since usingOffline was just set
                // from it and this branch runs only when it is false.
                wraper = new ClientWraper(device, serverUrl, serverPort, offline);
                // Exactly one Prepare call runs before the connection starts, either the
                // check-available setup or the normal setup.
                if (checkAvailableDevice)
                {
                    wraper.PrepareConnectionForCheckAvailable();
                }
                else
                {
                    wraper.PrepareNormalConnection();
                }
                // Handlers are attached before wraper.startConnection, so any event raised during
                // the connection attempt already reaches this adapter.
                wraper.receivedNewMessage += OnReceive;
                // Success goes to Connected rather than straight to successfullyConnected, so the
                // keep-alive thread is started before subscribers are told.
                wraper.successfullyConnected += Connected;
                wraper.errorDuringConnection += ConnectionError;
                wraper.disconnected += OnDisconect;
                wraper.startConnection();
            }
            else
            {
                // Offline mode: a listener that receives device traffic, started first, followed
                // by a search client.
                listener = new AsynchronousSocketListener();
                // StartListening runs on a dedicated thread, which Close later joins.
                threadListener = new Thread(() => { listener.StartListening(device); });
                threadListener.Start();
                // Adds the delegate stored in successfullyConnected at this moment, a snapshot.
                // Handlers attached to this adapter afterwards are not in the listener's list, and
                // if nobody has subscribed yet the value is null and nothing is added. These
                // subscriptions are made after the listener thread has been started.
                listener.successfullyConnected += successfullyConnected;
                listener.receivedNewMessage += OnReceive;
                listener.OnDisconected += OnDisconect;
                // Blocks the calling thread for 500 ms between starting the listener thread and
                // creating the search client.
                Thread.Sleep(500);
                // This constructor takes no Device. Its success handler only logs once, and its
                // errors go through ConnectionError like the online client's.
                wraperOffline = new ClientWraper(serverUrl, serverPort, true);
                wraperOffline.successfullyConnected += offlineConnectedClient;
                wraperOffline.errorDuringConnection += ConnectionError;
                // Starts the search only after both of its handlers are attached.
                wraperOffline.startConnectionSearch();


            }

        }
        /// <summary>
        /// Clears the stop flag on the active transport, then calls SendNewTempValue on a new
        /// thread so the caller returns at once. The flag is cleared before the thread starts, so
        /// SendNewTempValue never starts while the value stopGettingTempValue left behind is still
        /// in place. Each call starts another thread.
        /// </summary>
        public void startGettingTempValue()
        {
            if (usingOffline)
            {
                listener.StopAskingForTemp = false;
                new Thread(() =>
                {
                    // Called with a null sender and EventArgs.Empty because SendNewTempValue has
                    // an event-handler signature but is invoked directly here.
                    listener.SendNewTempValue(null, EventArgs.Empty);
                }).Start();
            }
            else
            {
                wraper.StopAskingForTemp = false;
                new Thread(() =>
                {
                    wraper.SendNewTempValue(null, EventArgs.Empty);
                }).Start();
            }
        }
        /// <summary>
        /// Only sets StopAskingForTemp on the active transport. The thread started by
        /// startGettingTempValue is neither joined nor interrupted here.
        /// </summary>
        public void stopGettingTempValue()
        {
            if (usingOffline)
            {
                listener.StopAskingForTemp = true;
            }
            else
            {
                wraper.StopAskingForTemp = true;
            }
        }
        /// <summary>
        /// Detaches itself before logging, so it runs at most once per subscription. A new offline
        /// startConnection subscribes it again on a new search client.
        /// </summary>
        public void offlineConnectedClient(object sender, EventArgs args)
        {
            wraperOffline.successfullyConnected -= offlineConnectedClient;
            // Only logs. The offline success event that subscribers see comes from the listener
            // instead.
            Console.WriteLine("REQUEST_STARTED");
        }
        /// <summary>
        /// Online only: starts a keep-alive thread and then raises successfullyConnected with the
        /// transport's sender and args. In offline mode it does nothing, and offline
        /// startConnection never subscribes it.
        /// </summary>
        public void Connected(object sender, EventArgs args)
        {
            if (!usingOffline)
            {
                // The keep-alive call runs on its own thread so this event handler returns without
                // waiting for it.
                new Thread(() =>
                {
                    wraper.SendKeeepAlliveMessage(null, EventArgs.Empty);
                }).Start();
                // Raised right after the keep-alive thread is started, not after it finishes.
                successfullyConnected?.Invoke(sender, args);
            }
        }
        /// <summary>
        /// Replaces the transport's sender with device so that subscribers receive the device
        /// itself, while args pass through unchanged.
        /// </summary>
        public void ConnectionError(object sender, EventArgs args)
        {
            errorDuringConnection?.Invoke(device, args);
        }
        /// <summary>
        /// Queues the fixed &lt;SETTINGS_GET&gt; request at priority 3. It is marked async but
        /// contains no await, so all work happens before it returns, and callers get no task to
        /// await.
        /// </summary>
        public async void sendGetConfigurationMessage()
        {
            lock (_lockResponseToSend)
            {
                // A fresh Reponse for each request. Request holds the same tag that is sent,
                // status starts at 0 and message at null.
                response = new Reponse();

                response.Request = "<SETTINGS_GET>";
                response.message = null;
                response.status = 0;
                // usingOffline picks the queue: listener when offline, wraper otherwise. Both
                // paths build the same MessageToSend.
                if (usingOffline)
                {

                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = "<SETTINGS_GET>",
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = "<SETTINGS_GET>",
                        isResponse = false
                    });
                }
            }

        }
        /// <summary>
        /// Same pattern as sendGetConfigurationMessage with &lt;GET_ALL&gt;, queued at priority 6,
        /// which no other sender uses.
        /// </summary>
        public async void sendGetAllConfigurationMessage()
        {
            lock (_lockResponseToSend)
            {

                response = new Reponse();
                response.Request = "<GET_ALL>";
                response.message = null;
                response.status = 0;
                if (usingOffline)
                {

                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 6,
                        messageToSend = "<GET_ALL>",
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 6,
                        messageToSend = "<GET_ALL>",
                        isResponse = false
                    });
                }
            }
        }

        /// <summary>
        /// Sends the password wrapped in LOGIN tags at priority 3, on whichever transport is
        /// active.
        /// </summary>
        public async void sendNewPassword(string password)
        {
            lock (_lockResponseToSend)
            {

                response = new Reponse();
                // Request holds only the tag; the password goes into the message body alone,
                // escaped so that markup characters in it stay text.
                response.Request = "<LOGIN></LOGIN>";
                response.message = null;
                response.status = 0;
                if (usingOffline)
                {
                    // Example: password a<b&c is queued as <LOGIN>a&lt;b&amp;c</LOGIN>.
                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = "<LOGIN>" + SecurityElement.Escape(password) + "</LOGIN>",
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = "<LOGIN>" + SecurityElement.Escape(password) + "</LOGIN>",
                        isResponse = false
                    });
                }
            }

        }
        /// <summary>
        /// Serializes all device settings into one SETTINGS document and queues it at priority 3
        /// with Request SETTINGS_SET. The element order is the order of the statements below. The
        /// device parameter hides the device field, so every value comes from the argument, not
        /// from the adapter's own device.
        /// </summary>
        public async void sendNewConfiguration(Device device)
        {
            lock (_lockResponseToSend)
            {
                // XmlDocument allows a single root element, so the previous request's tree is
                // removed to keep the AppendChild below from throwing. On the first call
                // DocumentElement is null and nothing is removed.
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.RemoveAll();
                }
                XmlNode nodeSettings = xmlDoc.CreateElement("SETTINGS");
                xmlDoc.AppendChild(nodeSettings);
                XmlNode nodeConstrast = xmlDoc.CreateElement("CONTRAST");
                nodeConstrast.InnerText = device.Contrast.ToString();
                nodeSettings.AppendChild(nodeConstrast);
                XmlNode nodeIfc = xmlDoc.CreateElement("IFC");
                // IFC is sent one higher than stored: device.IFC 0 is sent as 1, and 2 is sent as
                // 3.
                nodeIfc.InnerText = (device.IFC + 1).ToString();
                nodeSettings.AppendChild(nodeIfc);
                XmlNode nodeDhcp_e = xmlDoc.CreateElement("DHCP_E");
                nodeDhcp_e.InnerText = device.Dhcp_e.ToString();
                nodeSettings.AppendChild(nodeDhcp_e);
                XmlNode nodeDhcp_w = xmlDoc.CreateElement("DHCP_W");
                nodeDhcp_w.InnerText = device.Dhcp_w.ToString();
                nodeSettings.AppendChild(nodeDhcp_w);
                XmlNode nodeGsm = xmlDoc.CreateElement("GSM");
                nodeGsm.InnerText = device.Gsm.ToString();
                nodeSettings.AppendChild(nodeGsm);
                XmlNode nodeIctm = xmlDoc.CreateElement("ICTM");
                nodeIctm.InnerText = device.Ictm.ToString();
                nodeSettings.AppendChild(nodeIctm);
                XmlNode nodeDevid = xmlDoc.CreateElement("DEVID");
                // DEVID falls back to 0 when SerialNumber is null; otherwise it carries the
                // GetSerialNumber value.
                nodeDevid.InnerText = device.SerialNumber == null ? "0" : device.GetSerialNumber;
                nodeSettings.AppendChild(nodeDevid);
                XmlNode nodeRoam = xmlDoc.CreateElement("ROAM");
                nodeRoam.InnerText = device.Roam.ToString();
                nodeSettings.AppendChild(nodeRoam);

                XmlNode nodeIp_e = xmlDoc.CreateElement("IP_E");
                // String settings map null to an empty element, so each tag is present in every
                // message. Text set through InnerText is escaped when OuterXml serializes it.
                nodeIp_e.InnerText = device.IPAddressEthernet == null ? "" : device.IPAddressEthernet;
                nodeSettings.AppendChild(nodeIp_e);
                XmlNode nodeMask_e = xmlDoc.CreateElement("MASK_E");
                nodeMask_e.InnerText = device.MaskE == null ? "" : device.MaskE;
                nodeSettings.AppendChild(nodeMask_e);
                XmlNode nodeGate_e = xmlDoc.CreateElement("GATE_E");
                nodeGate_e.InnerText = device.GateE == null ? "" : device.GateE;
                nodeSettings.AppendChild(nodeGate_e);
                XmlNode nodePrim_dns_e = xmlDoc.CreateElement("PRIM_DNS_E");
                nodePrim_dns_e.InnerText = device.Prim_DNS == null ? "" : device.Prim_DNS;
                nodeSettings.AppendChild(nodePrim_dns_e);
                XmlNode nodeSec_dns_e = xmlDoc.CreateElement("SEC_DNS_E");
                nodeSec_dns_e.InnerText = device.Sec_DNS == null ? "" : device.Sec_DNS;
                nodeSettings.AppendChild(nodeSec_dns_e);
                XmlNode nodeDevnm_E = xmlDoc.CreateElement("DEVNM_E");
                nodeDevnm_E.InnerText = device.Devnm_E == null ? "" : device.Devnm_E;
                nodeSettings.AppendChild(nodeDevnm_E);
                XmlNode nodeEnc_w = xmlDoc.CreateElement("ENC_W");
                nodeEnc_w.InnerText = device.Enc_w.ToString();
                nodeSettings.AppendChild(nodeEnc_w);
                XmlNode nodeIp_w = xmlDoc.CreateElement("IP_W");
                nodeIp_w.InnerText = device.IpAddressWifi == null ? "" : device.IpAddressWifi;
                nodeSettings.AppendChild(nodeIp_w);
                XmlNode nodeMask_w = xmlDoc.CreateElement("MASK_W");
                nodeMask_w.InnerText = device.MaskW == null ? "" : device.MaskW;
                nodeSettings.AppendChild(nodeMask_w);
                XmlNode nodeGate_w = xmlDoc.CreateElement("GATE_W");
                nodeGate_w.InnerText = device.GateW == null ? "" : device.GateW;
                nodeSettings.AppendChild(nodeGate_w);
                XmlNode nodePrim_dns_w = xmlDoc.CreateElement("PRIM_DNS_W");
                nodePrim_dns_w.InnerText = device.Prim_DNS_W == null ? "" : device.Prim_DNS_W;
                nodeSettings.AppendChild(nodePrim_dns_w);
                XmlNode nodeSec_dns_w = xmlDoc.CreateElement("SEC_DNS_W");
                nodeSec_dns_w.InnerText = device.Sec_DNS_W == null ? "" : device.Sec_DNS_W;
                nodeSettings.AppendChild(nodeSec_dns_w);
                XmlNode nodeDevnm_W = xmlDoc.CreateElement("DEVNM_W");
                nodeDevnm_W.InnerText = device.Devnm_W == null ? "" : device.Devnm_W;
                nodeSettings.AppendChild(nodeDevnm_W);
                XmlNode nodePass = xmlDoc.CreateElement("PASS");
                nodePass.InnerText = device.Pass == null ? "" : device.Pass;
                nodeSettings.AppendChild(nodePass);
                XmlNode nodeSsid = xmlDoc.CreateElement("SSID");
                nodeSsid.InnerText = device.Ssid == null ? "" : device.Ssid;
                nodeSettings.AppendChild(nodeSsid);
                XmlNode nodePort_s = xmlDoc.CreateElement("PORT_S");
                // Numeric settings are written with their own ToString, with no offset except IFC.
                nodePort_s.InnerText = device.TcpPort.ToString();
                nodeSettings.AppendChild(nodePort_s);
                XmlNode nodeTm_s = xmlDoc.CreateElement("TM_S");
                nodeTm_s.InnerText = device.SessionTimeoutServer.ToString();
                nodeSettings.AppendChild(nodeTm_s);
                XmlNode nodeTcpPortClient = xmlDoc.CreateElement("PORT_C");
                nodeTcpPortClient.InnerText = device.TcpPortClient.ToString();
                nodeSettings.AppendChild(nodeTcpPortClient);
                XmlNode nodeSessiontimeoutClient = xmlDoc.CreateElement("TM_C");
                nodeSessiontimeoutClient.InnerText = device.SessiontimeoutClient.ToString();
                nodeSettings.AppendChild(nodeSessiontimeoutClient);
                XmlNode nodeIp_c = xmlDoc.CreateElement("IP_C");
                nodeIp_c.InnerText = device.Ip_c == null ? "" : device.Ip_c;
                nodeSettings.AppendChild(nodeIp_c);
                XmlNode nodeTm_h = xmlDoc.CreateElement("TM_H");
                nodeTm_h.InnerText = device.Tm_h.ToString();
                nodeSettings.AppendChild(nodeTm_h);
                XmlNode nodeTm_con = xmlDoc.CreateElement("TM_CON");
                nodeTm_con.InnerText = device.Tm_con.ToString();
                nodeSettings.AppendChild(nodeTm_con);
                XmlNode nodeSign = xmlDoc.CreateElement("SIGN");
                nodeSign.InnerText = device.Sign == null ? "" : device.Sign;
                nodeSettings.AppendChild(nodeSign);
                XmlNode nodeRest = xmlDoc.CreateElement("REST");
                nodeRest.InnerText = device.Rest.ToString();
                nodeSettings.AppendChild(nodeRest);

                // Created after the document is finished and inside the same lock, so response and
                // xmlDoc always describe the same request when the lock is released.
                response = new Reponse();
                response.Request = "SETTINGS_SET";
                response.status = 0;
                response.message = null;
                if (usingOffline)
                {
                    // xmlDoc.OuterXml is evaluated here as a string, so the queued text stays
                    // fixed even though the next request clears xmlDoc.
                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
            }
        }


        /// <summary>
        /// Sends the stored input and output table as a BAZA document with an incremented version,
        /// at priority 3. The database reads run before the lock; the version update is written
        /// back inside it, before the message is queued. The local device is the row loaded by
        /// deviceRowId, so the version change applies to that object, not to the adapter's field.
        /// </summary>
        public async void SendNewDb(int deviceRowId)
        {
            // Both lists come from the same query run twice, each filtered by TypeId. Rows of any
            // other type are left out of the message.
            List<InputOutput> outputs = App.Db.GetInputOutputsForDevice(deviceRowId).ToList().Where(x => x.TypeId == (int)InputOutput.TYPE.OUTPUT).ToList();
            List<InputOutput> inputs = App.Db.GetInputOutputsForDevice(deviceRowId).ToList().Where(x => x.TypeId == (int)InputOutput.TYPE.INPUT).ToList();
            Device device = App.Db.GetDeviceByRowId(deviceRowId);
            lock (_lockResponseToSend)
            {
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.RemoveAll();
                }

                XmlNode nodebaza = xmlDoc.CreateElement("BAZA");
                xmlDoc.AppendChild(nodebaza);

                XmlNode nodeOutputs = xmlDoc.CreateElement("OS");
                nodebaza.AppendChild(nodeOutputs);

                // Each output becomes an O element holding D = Signal, an optional L, and IM =
                // ImageNumber, in list order. An empty list still emits OS, just with no children.
                for (int i = 0; i < outputs.Count; i++)
                {

                    XmlNode nodeOutput = xmlDoc.CreateElement("O");
                    nodeOutputs.AppendChild(nodeOutput);
                    XmlNode nodeD = xmlDoc.CreateElement("D");
                    nodeD.InnerText = outputs[i].Signal.ToString();
                    nodeOutput.AppendChild(nodeD);
                    // An OnActivateLock of -1 means no L element: an output with lock 2 emits
                    // <L>2</L>, while one with -1 emits none.
                    if (outputs[i].OnActivateLock != -1)
                    {
                        XmlNode nodeL = xmlDoc.CreateElement("L");
                        nodeL.InnerText = outputs[i].OnActivateLock.ToString();
                        nodeOutput.AppendChild(nodeL);
                    }

                    XmlNode nodeIM = xmlDoc.CreateElement("IM");
                    nodeIM.InnerText = outputs[i].ImageNumber.ToString();
                    nodeOutput.AppendChild(nodeIM);
                }

                XmlNode nodeInputs = xmlDoc.CreateElement("IS");
                nodebaza.AppendChild(nodeInputs);
                // Inputs carry only D and IM; they never get an L element.
                for (int i = 0; i < inputs.Count; i++)
                {

                    XmlNode nodeInput = xmlDoc.CreateElement("I");
                    nodeInputs.AppendChild(nodeInput);
                    XmlNode nodeD = xmlDoc.CreateElement("D");
                    nodeD.InnerText = inputs[i].Signal.ToString();
                    nodeInput.AppendChild(nodeD);


                    XmlNode nodeIM = xmlDoc.CreateElement("IM");
                    nodeIM.InnerText = inputs[i].ImageNumber.ToString();
                    nodeInput.AppendChild(nodeIM);


                }

                XmlNode nodeVersion = xmlDoc.CreateElement("V");
                // The version rises before sending: a stored 7 is sent as 8 and saved as 8.
                device.VersionNumber += 1;
                nodeVersion.InnerText = device.VersionNumber.ToString();
                nodebaza.AppendChild(nodeVersion);

                // Saved inside the lock and before AddToQueue, so the database already holds the
                // new version when the message is queued.
                App.Db.UpdateDevice(device);

                response = new Reponse();
                response.Request = "BAZA_SET";
                response.message = null;
                response.status = 0;
                if (usingOffline)
                {

                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
            }
        }
        /// <summary>
        /// Asks for one input by id at priority 3 with Request INPUT_GET. For id 5 the text is
        /// &lt;GET&gt;&lt;INPUT&gt;&lt;ID&gt;5&lt;/ID&gt;&lt;/INPUT&gt;&lt;/GET&gt;. Declared async
        /// Task without await, so the returned task is already complete.
        /// </summary>
        public async Task GetInput(int id)
        {
            lock (_lockResponseToSend)
            {
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.RemoveAll();
                }
                XmlNode nodeGet = xmlDoc.CreateElement("GET");
                xmlDoc.AppendChild(nodeGet);
                XmlNode nodeInput = xmlDoc.CreateElement("INPUT");
                nodeGet.AppendChild(nodeInput);
                XmlNode nodeId = xmlDoc.CreateElement("ID");
                nodeId.InnerText = id.ToString();
                nodeInput.AppendChild(nodeId);

                response = new Reponse();
                response.Request = "INPUT_GET";
                response.message = null;
                response.status = 0;
                if (usingOffline)
                {
                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }

            }
        }

        /// <summary>
        /// Sends PING followed directly by the device's serial with no separator, so serial 1234
        /// gives PING1234. Priority 10 is the highest number any sender in this class uses.
        /// </summary>
        public void AskIfDeviceIsConnected()
        {
            lock (_lockResponseToSend)
            {

                response = new Reponse();
                response.Request = "PING";
                response.message = null;
                response.status = 0;
                if (usingOffline)
                {

                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 10,
                        messageToSend = "PING" + device.GetSerialNumber,
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 10,
                        messageToSend = "PING" + device.GetSerialNumber,
                        isResponse = false
                    });
                }
            }


        }

        /// <summary>
        /// Unlike the other senders, hands the PIN to the transport's own SendPIN instead of
        /// queuing a MessageToSend. It still replaces response with a USER_LOGIN Reponse under the
        /// lock.
        /// </summary>
        public void SendPIN(string pass)
        {
            lock (_lockResponseToSend)
            {

                response = new Reponse();
                response.Request = "USER_LOGIN";
                response.status = 0;
                response.message = null;
                if (usingOffline)
                {
                    listener.SendPIN(pass);
                }
                else
                {
                    wraper.SendPIN(pass);
                }

            }

        }
        /// <summary>
        /// Same shape as GetInput with OUTPUT in place of INPUT: id 2 gives
        /// &lt;GET&gt;&lt;OUTPUT&gt;&lt;ID&gt;2&lt;/ID&gt;&lt;/OUTPUT&gt;&lt;/GET&gt;, with Request
        /// OUTPUT_GET at priority 3.
        /// </summary>
        public void GetOutput(int id)
        {

            lock (_lockResponseToSend)
            {
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.RemoveAll();
                }
                XmlNode nodeGet = xmlDoc.CreateElement("GET");
                xmlDoc.AppendChild(nodeGet);
                XmlNode nodeOutput = xmlDoc.CreateElement("OUTPUT");
                nodeGet.AppendChild(nodeOutput);
                XmlNode nodeId = xmlDoc.CreateElement("ID");
                nodeId.InnerText = id.ToString();
                nodeOutput.AppendChild(nodeId);
                response = new Reponse();
                response.status = 0;
                response.message = null;
                response.Request = "OUTPUT_GET";
                if (usingOffline)
                {
                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
            }
        }

        /// <summary>
        /// Fixed request &lt;BAZA?&gt;, used both as Request and as message text, at priority 3. No
        /// document is built, so xmlDoc is left as the previous request left it.
        /// </summary>
        public void sendGetDB()
        {
            lock (_lockResponseToSend)
            {
                response = new Reponse();
                response.status = 0;
                response.message = null;
                response.Request = "<BAZA?>";
                if (usingOffline)
                {
                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = "<BAZA?>",
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = "<BAZA?>",
                        isResponse = false
                    });
                }
            }
        }
        /// <summary>
        /// Asks for one temperature reading by id as GET/TEMP/ID, with Request TEMP_GET at priority
        /// 3.
        /// </summary>
        public void GetTemp(int id)
        {
            lock (_lockResponseToSend)
            {
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.RemoveAll();
                }
                XmlNode nodeGet = xmlDoc.CreateElement("GET");
                xmlDoc.AppendChild(nodeGet);
                XmlNode nodeTemp = xmlDoc.CreateElement("TEMP");
                nodeGet.AppendChild(nodeTemp);
                XmlNode nodeId = xmlDoc.CreateElement("ID");
                nodeId.InnerText = id.ToString();
                nodeTemp.AppendChild(nodeId);

                response = new Reponse();
                response.Request = "TEMP_GET";
                response.message = null;
                response.status = 0;
                if (usingOffline)
                {
                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
            }
        }

        /// <summary>
        /// Sends a LOGIC_GET element with SEL only and Request LOGIC_GET_COUNT. getLogic sends the
        /// same root with an extra IX and Request LOGIC_GET, so the missing IX is the only
        /// difference in the wire text.
        /// </summary>
        public void getLogicCount(int logicTypeId)
        {
            
            lock (_lockResponseToSend)
            {
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.RemoveAll();
                }
                XmlNode nodeGetLogic = xmlDoc.CreateElement("LOGIC_GET");
                xmlDoc.AppendChild(nodeGetLogic);
                XmlNode nodeSel = xmlDoc.CreateElement("SEL");
                // The int is sent unchanged: logicTypeId 2 gives <SEL>2</SEL>.
                // SendLogicConfiguration, by contrast, subtracts 1 from LogicType before writing
                // SEL.
                nodeSel.InnerText = logicTypeId.ToString() ?? "";
                nodeGetLogic.AppendChild(nodeSel);

                response = new Reponse();
                response.Request = "LOGIC_GET_COUNT";
                response.message = null;
                response.status = 0;
                if (usingOffline)
                {
                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
            }
        }

        /// <summary>
        /// Fetches one logic entry by type and index. logicTypeId 0 with index 3 gives
        /// &lt;LOGIC_GET&gt;&lt;SEL&gt;0&lt;/SEL&gt;&lt;IX&gt;3&lt;/IX&gt;&lt;/LOGIC_GET&gt;.
        /// </summary>
        public void getLogic(int logicTypeId, int index)
        {
            lock (_lockResponseToSend)
            {
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.RemoveAll();
                }
                XmlNode nodeGetLogic = xmlDoc.CreateElement("LOGIC_GET");
                xmlDoc.AppendChild(nodeGetLogic);
                XmlNode nodeSel = xmlDoc.CreateElement("SEL");
                nodeSel.InnerText = logicTypeId.ToString() ?? "";
                nodeGetLogic.AppendChild(nodeSel);
                XmlNode nodeIndex = xmlDoc.CreateElement("IX");
                nodeIndex.InnerText = index.ToString() ?? "";
                nodeGetLogic.AppendChild(nodeIndex);

                response = new Reponse();
                response.Request = "LOGIC_GET";
                response.message = null;
                response.status = 0;
                if (usingOffline)
                {

                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = xmlDoc.OuterXml,
                        isResponse = false
                    });
                }
            }
        }
        /// <summary>
        /// Sends the single character ? at priority 2 with Request ?.
        /// </summary>
        public void GetAllStatus()
        {
            lock (_lockResponseToSend)
            {
                response = new Reponse();
                response.Request = "?";
                response.message = null;
                response.status = 0;
                if (usingOffline)
                {

                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 2,
                        messageToSend = "?",
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 2,
                        messageToSend = "?",
                        isResponse = false
                    });
                }
            }
        }

        /// <summary>
        /// Sends the same ? text at the same priority as GetAllStatus; only the Request differs,
        /// GET_STATUS instead of ?, so code reading the Reponse can tell which method asked. Async
        /// Task without await, so it completes synchronously.
        /// </summary>
        public async Task GetAllStatusRefresh()
        {
            lock (_lockResponseToSend)
            {
                response = new Reponse();

                response.Request = "GET_STATUS";
                response.message = null;
                response.status = 0;
                if (usingOffline)
                {

                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 2,
                        messageToSend = "?",
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 2,
                        messageToSend = "?",
                        isResponse = false
                    });
                }
            }
        }

        //METHOD FOR OUTPUT SETTING
        public async Task SendNewOutputState(InputOutput inputOutput, bool secondTimeout = false)
        {

            // Three outcomes. An output whose subtype is not 19 gets an OUTPUT command; subtype 19
            // gets an EXT_CMD built from its timer logic; anything that is not an output sends
            // nothing at all. For subtypes 1 and 2 the new state is written into
            // inputOutput.CurrentStateValue before the message is queued.
            if (inputOutput.TypeId == (int)InputOutput.TYPE.OUTPUT && inputOutput.SubTypeId != 19)
            {
                lock (_lockResponseToSend)
                {
                    if (xmlDoc.DocumentElement != null)
                    {
                        xmlDoc.RemoveAll();
                    }
                    XmlNode nodeOutput = xmlDoc.CreateElement("OUTPUT");
                    xmlDoc.AppendChild(nodeOutput);
                    XmlNode nodeO = xmlDoc.CreateElement("O");
                    nodeOutput.AppendChild(nodeO);
                    XmlNode nodeId = xmlDoc.CreateElement("ID");
                    nodeId.InnerText = inputOutput.Signal.ToString();
                    nodeO.AppendChild(nodeId);
                    XmlNode nodeAct = xmlDoc.CreateElement("ACT");
                    // SubTypeId picks the action: 1 toggles with D, 2 pulses with T or switches
                    // off with D, 3 sends P alone. Any other subtype never appends ACT, so its
                    // message holds only the ID.
                    switch (inputOutput.SubTypeId)
                    {
                        case 1://DEFAULT
                            nodeAct.InnerText = "D";
                            nodeO.AppendChild(nodeAct);
                            XmlNode nodeSt = xmlDoc.CreateElement("ST");
                            // Empty or 0 becomes 1, any other number becomes 0: 0 gives 1 and 1
                            // gives 0. int.Parse throws FormatException for non-numeric text; the
                            // lock statement releases the lock as the exception leaves.
                            inputOutput.CurrentStateValue = string.IsNullOrEmpty(inputOutput.CurrentStateValue) || int.Parse(inputOutput.CurrentStateValue) == 0 ? "1" : "0";
                            nodeSt.InnerText = inputOutput.CurrentStateValue;
                            nodeO.AppendChild(nodeSt);
                            break;
                        case 2://PULSE
                            // A pulse output reported as 1 is switched off with a D command and ST
                            // 0, which is also stored. In any other state a T command with TM =
                            // Timeout is sent and CurrentStateValue stays unchanged. Example:
                            // state 0 with Timeout 5 gives <ACT>T</ACT><TM>5</TM>.
                            if (!string.IsNullOrEmpty(inputOutput.CurrentStateValue) && int.Parse(inputOutput.CurrentStateValue) == 1)
                            {//DEFAULT
                                nodeAct.InnerText = "D";
                                nodeO.AppendChild(nodeAct);
                                XmlNode nodeSt2 = xmlDoc.CreateElement("ST");
                                // The state is known to be 1 on this path, so the expression
                                // always yields 0.
                                inputOutput.CurrentStateValue = string.IsNullOrEmpty(inputOutput.CurrentStateValue) || int.Parse(inputOutput.CurrentStateValue) == 0 ? "1" : "0";
                                nodeSt2.InnerText = inputOutput.CurrentStateValue;
                                nodeO.AppendChild(nodeSt2);
                            }
                            else
                            {
                                nodeAct.InnerText = "T";
                                nodeO.AppendChild(nodeAct);
                                XmlNode nodeTm = xmlDoc.CreateElement("TM");
                                nodeTm.InnerText = inputOutput.Timeout.ToString();
                                nodeO.AppendChild(nodeTm);

                            }
                            break;
                        case 3://P-M
                            // P has no extra element and leaves CurrentStateValue alone.
                            nodeAct.InnerText = "P";
                            nodeO.AppendChild(nodeAct);
                            break;
                    }


                    response = new Reponse();
                    // Request holds the InputOutput object itself rather than a tag string.
                    response.Request = inputOutput;
                    response.status = 0;
                    response.message = null;
                    if (usingOffline)
                    {

                        listener.AddToQueue(new MessageToSend
                        {
                            response = response,
                            priority = 4,
                            messageToSend = xmlDoc.OuterXml,
                            isResponse = false
                        });
                    }
                    else
                    {
                        wraper.AddToQueue(new MessageToSend
                        {
                            response = response,
                            priority = 4,
                            messageToSend = xmlDoc.OuterXml,
                            isResponse = false
                        });
                    }
                }
            }
            else if (inputOutput.TypeId == (int)InputOutput.TYPE.OUTPUT && inputOutput.SubTypeId == 19)//SAMO TU JE ZA IMPLUS OUTPUT TIMER
            {
                // Subtype 19 is driven through logic. The lookup uses App.nAdapter.device.RowId
                // rather than this adapter's device field, logic type 5, and the output's Signal,
                // and it runs before the lock. An empty result queues nothing and leaves response
                // as it was.
                List<Logic> logics = App.Db.GetLogicForDeviceOfTypeAndControlOutput(App.nAdapter.device.RowId, 5, inputOutput.Signal).ToList();
                if (logics != null && logics.Count > 0)
                {
                    lock (_lockResponseToSend)
                    {
                        if (xmlDoc.DocumentElement != null)
                        {
                            xmlDoc.RemoveAll();
                        }
                        XmlNode nodeExtCmd = xmlDoc.CreateElement("EXT_CMD");
                        xmlDoc.AppendChild(nodeExtCmd);
                        XmlNode nodeId = xmlDoc.CreateElement("ID");
                        // Only the first matching logic is used, and its RowId is the ID in the
                        // command.
                        nodeId.InnerText = logics[0].RowId.ToString();
                        nodeExtCmd.AppendChild(nodeId);
                        XmlNode nodeCmd = xmlDoc.CreateElement("CMD");
                        // secondTimeout picks Timeout2 over Timeout: Timeout 30 gives START:30,
                        // while Timeout2 60 with secondTimeout gives START:60.
                        if (!secondTimeout)
                        {
                            nodeCmd.InnerText = "START:" + logics[0].Timeout;
                        }
                        else
                        {
                            nodeCmd.InnerText = "START:" + logics[0].Timeout2;
                        }
                        nodeExtCmd.AppendChild(nodeCmd);
                        response = new Reponse();
                        response.Request = inputOutput;
                        response.status = 0;
                        response.message = null;
                        if (usingOffline)
                        {

                            listener.AddToQueue(new MessageToSend
                            {
                                response = response,
                                priority = 4,
                                messageToSend = xmlDoc.OuterXml,
                                isResponse = false
                            });
                        }
                        else
                        {
                            wraper.AddToQueue(new MessageToSend
                            {
                                response = response,
                                priority = 4,
                                messageToSend = xmlDoc.OuterXml,
                                isResponse = false
                            });
                        }
                    }
                }
            }
        }

        //METHOD FOR LOGIC
        public void SendLogicConfiguration(Logic logic, int MaxNumberOfLogic)
        {
            // Serializes one logic rule into a LOGIC element and queues it at priority 2 with the
            // Logic as Request. The header is SEL = LogicType - 1, IX = logic.Index, ID = RowId
            // and NUM = MaxNumberOfLogic. The body depends on LogicType: below 4, 4, 6, 7, or any
            // other value. The overload below differs only in IX, NUM and its fallback layout.
            lock (_lockResponseToSend)
            {
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.RemoveAll();
                }
                XmlNode nodeLogic = xmlDoc.CreateElement("LOGIC");
                xmlDoc.AppendChild(nodeLogic);
                XmlNode nodeSel = xmlDoc.CreateElement("SEL");
                // Types are zero-based on the wire: LogicType 1 is sent as 0, LogicType 7 as 6.
                nodeSel.InnerText = (logic.LogicType - 1).ToString();
                nodeLogic.AppendChild(nodeSel);
                XmlNode nodeIx = xmlDoc.CreateElement("IX");
                nodeIx.InnerText = logic.Index.ToString();
                nodeLogic.AppendChild(nodeIx);
                XmlNode nodeId = xmlDoc.CreateElement("ID");
                nodeId.InnerText = logic.RowId.ToString();
                nodeLogic.AppendChild(nodeId);
                XmlNode nodeNum = xmlDoc.CreateElement("NUM");
                // This overload always sends the given count in NUM.
                nodeNum.InnerText = MaxNumberOfLogic.ToString();
                nodeLogic.AppendChild(nodeNum);
                





                // Types below 4, including 0 and negatives, share this long layout. DT and ST both
                // carry Timeout.
                if (logic.LogicType < 4)
                {
                    XmlNode nodeInv = xmlDoc.CreateElement("INV");
                    nodeInv.InnerText = logic.Invert.ToString();
                    nodeLogic.AppendChild(nodeInv);

                    XmlNode nodeDeb = xmlDoc.CreateElement("DEB");
                    nodeDeb.InnerText = logic.Debouncing.ToString();
                    nodeLogic.AppendChild(nodeDeb);
                    XmlNode nodeTim = xmlDoc.CreateElement("DT");
                    nodeTim.InnerText = logic.Timeout.ToString();
                    nodeLogic.AppendChild(nodeTim);

                    XmlNode nodeRep = xmlDoc.CreateElement("REP");
                    nodeRep.InnerText = logic.Reporting.ToString();
                    nodeLogic.AppendChild(nodeRep);
                    XmlNode nodeTyp = xmlDoc.CreateElement("TYP");
                    nodeTyp.InnerText = "0"; //Reporting type
                    nodeLogic.AppendChild(nodeTyp);
                    XmlNode nodeTxt = xmlDoc.CreateElement("TXT");
                    nodeTxt.InnerText = logic.Message;
                    nodeLogic.AppendChild(nodeTxt);

                    XmlNode nodeAlg = xmlDoc.CreateElement("ALG");
                    nodeAlg.InnerText = logic.Algorithm.ToString();
                    nodeLogic.AppendChild(nodeAlg);
                    XmlNode nodeT1 = xmlDoc.CreateElement("T1");
                    // ToString uses the current culture, so replacing commas keeps a dot as
                    // decimal separator: 21,5 on a comma culture becomes 21.5. The default format
                    // adds no group separators, so no other comma can appear.
                    nodeT1.InnerText = logic.T1.ToString().Replace(",", ".");
                    nodeLogic.AppendChild(nodeT1);
                    XmlNode nodeT2 = xmlDoc.CreateElement("T2");
                    nodeT2.InnerText = logic.T2.ToString().Replace(",", ".");
                    nodeLogic.AppendChild(nodeT2);
                    XmlNode nodeTd = xmlDoc.CreateElement("Td");
                    nodeTd.InnerText = logic.TDelta.ToString().Replace(",", ".");
                    nodeLogic.AppendChild(nodeTd);
                    XmlNode nodeAt = xmlDoc.CreateElement("AT");
                    nodeAt.InnerText = logic.TimeoutActive.ToString();
                    nodeLogic.AppendChild(nodeAt);
                    XmlNode nodeIt = xmlDoc.CreateElement("IT");
                    nodeIt.InnerText = logic.TimeoutInactive.ToString();
                    nodeLogic.AppendChild(nodeIt);
                    XmlNode nodeTs = xmlDoc.CreateElement("TS");
                    nodeTs.InnerText = logic.TSet.ToString().Replace(",", ".");
                    nodeLogic.AppendChild(nodeTs);
                    XmlNode nodeOid = xmlDoc.CreateElement("OID");
                    nodeOid.InnerText = logic.ControlOutput.ToString();
                    nodeLogic.AppendChild(nodeOid);
                    XmlNode nodeTh = xmlDoc.CreateElement("TH");
                    nodeTh.InnerText = logic.Th.ToString().Replace(",", ".");
                    nodeLogic.AppendChild(nodeTh);
                    XmlNode nodeNs = xmlDoc.CreateElement("NS");
                    nodeNs.InnerText = logic.Num.ToString();
                    nodeLogic.AppendChild(nodeNs);
                    XmlNode nodeIid = xmlDoc.CreateElement("IID");
                    // These five are created first and appended after the branch below, in the
                    // fixed order ST, CON, CTY, IID, SIG.
                    XmlNode nodeSt = xmlDoc.CreateElement("ST");
                    XmlNode nodeCon = xmlDoc.CreateElement("CON");
                    XmlNode nodeCty = xmlDoc.CreateElement("CTY");
                    XmlNode nodeSig = xmlDoc.CreateElement("SIG");
                    nodeSt.InnerText = logic.Timeout.ToString();
                    nodeCon.InnerText = logic.Control.ToString();
                    nodeCty.InnerText = logic.ControlType.ToString();
                    nodeIid.InnerText = logic.ControlInput.ToString();
                    // For type 1, SIG is fixed to 0 and IID carries logic.Signal, replacing the
                    // ControlInput set above. For the other types below 4, SIG carries Signal and
                    // IID keeps ControlInput.
                    if (logic.LogicType == 1)
                    {
                        nodeSig.InnerText = "0"; //Raising and falling edge signal
                        nodeIid.InnerText = logic.Signal.ToString(); //In this case is signal - the input id
                    }
                    else
                    {
                        nodeSig.InnerText = logic.Signal.ToString(); //Two is turning  and shutting off
                    }
                    nodeLogic.AppendChild(nodeSt);
                    nodeLogic.AppendChild(nodeCon);
                    nodeLogic.AppendChild(nodeCty);
                    nodeLogic.AppendChild(nodeIid);
                    nodeLogic.AppendChild(nodeSig);
                }
                else if (logic.LogicType == 4)
                {
                    // Type 4 has eight slots. Slot 1 uses the unsuffixed properties and slots 2 to
                    // 8 the numbered ones.
                    XmlNode nodeTxt = xmlDoc.CreateElement("TXT");
                    nodeTxt.InnerText = logic.Name;
                    nodeLogic.AppendChild(nodeTxt);
                    XmlNode nodeItem = null;
                    // For each i from 1 to 8 it appends DTi, OTi, INVi, IIDi and OIDi in that
                    // order, giving DT1 OT1 INV1 IID1 OID1 DT2 through OID8, 40 elements in all.
                    // The default cases cannot run because i stays within 1 to 8.
                    for (int i = 1; i < 9; i++)
                    {
                        // nodeItem is reused, but each CreateElement makes a new element after the
                        // previous one was appended, so no appended element is overwritten.
                        nodeItem = xmlDoc.CreateElement("DT" + (i).ToString());

                        switch (i)
                        {
                            case 1:
                                nodeItem.InnerText = logic.Debouncing.ToString();
                                break;
                            case 2:
                                nodeItem.InnerText = logic.Debouncing2.ToString();
                                break;
                            case 3:
                                nodeItem.InnerText = logic.Debouncing3.ToString();
                                break;
                            case 4:
                                nodeItem.InnerText = logic.Debouncing4.ToString();
                                break;
                            case 5:
                                nodeItem.InnerText = logic.Debouncing5.ToString();
                                break;
                            case 6:
                                nodeItem.InnerText = logic.Debouncing6.ToString();
                                break;
                            case 7:
                                nodeItem.InnerText = logic.Debouncing7.ToString();
                                break;
                            case 8:
                                nodeItem.InnerText = logic.Debouncing8.ToString();
                                break;
                            default:
                                break;
                        }
                        nodeLogic.AppendChild(nodeItem);
                        nodeItem = xmlDoc.CreateElement("OT" + (i).ToString());
                        switch (i)
                        {
                            case 1:
                                nodeItem.InnerText = logic.Timeout.ToString();
                                break;
                            case 2:
                                nodeItem.InnerText = logic.Timeout2.ToString();
                                break;
                            case 3:
                                nodeItem.InnerText = logic.Timeout3.ToString();
                                break;
                            case 4:
                                nodeItem.InnerText = logic.Timeout4.ToString();
                                break;
                            case 5:
                                nodeItem.InnerText = logic.Timeout5.ToString();
                                break;
                            case 6:
                                nodeItem.InnerText = logic.Timeout6.ToString();
                                break;
                            case 7:
                                nodeItem.InnerText = logic.Timeout7.ToString();
                                break;
                            case 8:
                                nodeItem.InnerText = logic.Timeout8.ToString();
                                break;
                            default:
                                break;
                        }
                        nodeLogic.AppendChild(nodeItem);
                        nodeItem = xmlDoc.CreateElement("INV" + (i).ToString());
                        switch (i)
                        {
                            case 1:
                                nodeItem.InnerText = logic.Invert.ToString();
                                break;
                            case 2:
                                nodeItem.InnerText = logic.Invert2.ToString();
                                break;
                            case 3:
                                nodeItem.InnerText = logic.Invert3.ToString();
                                break;
                            case 4:
                                nodeItem.InnerText = logic.Invert4.ToString();
                                break;
                            case 5:
                                nodeItem.InnerText = logic.Invert5.ToString();
                                break;
                            case 6:
                                nodeItem.InnerText = logic.Invert6.ToString();
                                break;
                            case 7:
                                nodeItem.InnerText = logic.Invert7.ToString();
                                break;
                            case 8:
                                nodeItem.InnerText = logic.Invert8.ToString();
                                break;
                            default:
                                break;
                        }
                        nodeLogic.AppendChild(nodeItem);
                        nodeItem = xmlDoc.CreateElement("IID" + (i).ToString());
                        switch (i)
                        {
                            case 1:
                                nodeItem.InnerText = logic.ControlInput.ToString();
                                break;
                            case 2:
                                nodeItem.InnerText = logic.ControlInput2.ToString();
                                break;
                            case 3:
                                nodeItem.InnerText = logic.ControlInput3.ToString();
                                break;
                            case 4:
                                nodeItem.InnerText = logic.ControlInput4.ToString();
                                break;
                            case 5:
                                nodeItem.InnerText = logic.ControlInput5.ToString();
                                break;
                            case 6:
                                nodeItem.InnerText = logic.ControlInput6.ToString();
                                break;
                            case 7:
                                nodeItem.InnerText = logic.ControlInput7.ToString();
                                break;
                            case 8:
                                nodeItem.InnerText = logic.ControlInput8.ToString();
                                break;
                            default:
                                break;
                        }
                        nodeLogic.AppendChild(nodeItem);
                        nodeItem = xmlDoc.CreateElement("OID" + (i).ToString());
                        switch (i)
                        {
                            case 1:
                                nodeItem.InnerText = logic.ControlOutput.ToString();
                                break;
                            case 2:
                                nodeItem.InnerText = logic.ControlOutput2.ToString();
                                break;
                            case 3:
                                nodeItem.InnerText = logic.ControlOutput3.ToString();
                                break;
                            case 4:
                                nodeItem.InnerText = logic.ControlOutput4.ToString();
                                break;
                            case 5:
                                nodeItem.InnerText = logic.ControlOutput5.ToString();
                                break;
                            case 6:
                                nodeItem.InnerText = logic.ControlOutput6.ToString();
                                break;
                            case 7:
                                nodeItem.InnerText = logic.ControlOutput7.ToString();
                                break;
                            case 8:
                                nodeItem.InnerText = logic.ControlOutput8.ToString();
                                break;
                            default:
                                break;
                        }
                        nodeLogic.AppendChild(nodeItem);
                    }
                }
                else if(logic.LogicType == 6)
                {
                    // Type 6 sends the name, the inactive and output timeouts, reporting, invert
                    // and a single output, in that order.
                    XmlNode nodeTxt = xmlDoc.CreateElement("TXT");
                    nodeTxt.InnerText = logic.Name;
                    nodeLogic.AppendChild(nodeTxt);
                    XmlNode nodeIt = xmlDoc.CreateElement("IT");
                    nodeIt.InnerText = logic.TimeoutInactive.ToString();
                    nodeLogic.AppendChild(nodeIt);
                    XmlNode nodeOt = xmlDoc.CreateElement("OT");
                    nodeOt.InnerText = logic.Timeout.ToString();
                    nodeLogic.AppendChild(nodeOt);
                    XmlNode nodeRep = xmlDoc.CreateElement("REP");
                    nodeRep.InnerText = logic.Reporting.ToString();
                    nodeLogic.AppendChild(nodeRep);
                    XmlNode nodeInv = xmlDoc.CreateElement("INV");
                    nodeInv.InnerText = logic.Invert.ToString();
                    nodeLogic.AppendChild(nodeInv);
                    XmlNode nodeOid = xmlDoc.CreateElement("OID");
                    nodeOid.InnerText = logic.ControlOutput.ToString();
                    nodeLogic.AppendChild(nodeOid);
                }
                else if(logic.LogicType == 7)
                {
                    // Type 7 sends ACTIVE, SIG, DS, REP and TXT. It is the only branch that maps a
                    // null Message to an empty TXT explicitly.
                    XmlNode nodeAct = xmlDoc.CreateElement("ACTIVE");
                    nodeAct.InnerText = logic.Active.ToString();
                    nodeLogic.AppendChild(nodeAct);
                    XmlNode nodeSig = xmlDoc.CreateElement("SIG");
                    nodeSig.InnerText = logic.Signal.ToString();
                    nodeLogic.AppendChild(nodeSig);
                    XmlNode nodeDS = xmlDoc.CreateElement("DS");
                    nodeDS.InnerText = logic.DS.ToString();
                    nodeLogic.AppendChild(nodeDS);
                    XmlNode nodeRep = xmlDoc.CreateElement("REP");
                    nodeRep.InnerText = logic.Reporting.ToString();
                    nodeLogic.AppendChild(nodeRep);
                    XmlNode nodeTxt = xmlDoc.CreateElement("TXT");
                    nodeTxt.InnerText = logic.Message == null ? "" : logic.Message.ToString();
                    nodeLogic.AppendChild(nodeTxt);
                }
                else
                {
                    // Every remaining type, such as 5 or anything above 7, uses this layout with
                    // two outputs, OID and OID2, and two output timeouts, OT and OTM2.
                    XmlNode nodeTxt = xmlDoc.CreateElement("TXT");
                    nodeTxt.InnerText = logic.Name;
                    nodeLogic.AppendChild(nodeTxt);
                    XmlNode nodeDt = xmlDoc.CreateElement("DT");
                    nodeDt.InnerText = logic.Debouncing.ToString();
                    nodeLogic.AppendChild(nodeDt);
                    XmlNode nodeOt = xmlDoc.CreateElement("OT");
                    nodeOt.InnerText = logic.Timeout.ToString();
                    nodeLogic.AppendChild(nodeOt);
                    XmlNode nodeOt2 = xmlDoc.CreateElement("OTM2");
                    nodeOt2.InnerText = (logic.Timeout2).ToString();
                    nodeLogic.AppendChild(nodeOt2);
                    XmlNode nodeInv = xmlDoc.CreateElement("INV");
                    nodeInv.InnerText = logic.Invert.ToString();
                    nodeLogic.AppendChild(nodeInv);
                    XmlNode nodeIid = xmlDoc.CreateElement("IID");
                    nodeIid.InnerText = logic.ControlInput.ToString();
                    nodeLogic.AppendChild(nodeIid);
                    XmlNode nodeOid = xmlDoc.CreateElement("OID");
                    nodeOid.InnerText = logic.ControlOutput.ToString();
                    nodeLogic.AppendChild(nodeOid);
                    XmlNode nodeOid2 = xmlDoc.CreateElement("OID2");
                    nodeOid2.InnerText = (logic.ControlOutput2).ToString();
                    nodeLogic.AppendChild(nodeOid2);
                }

                // Set after the element is complete. nodeLogic is the document root, so its
                // OuterXml is the whole request text.
                response = new Reponse();
                response.message = null;
                response.status = 0;
                response.Request = logic;
                if (usingOffline)
                {

                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 2,
                        messageToSend = nodeLogic.OuterXml,
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 2,
                        messageToSend = nodeLogic.OuterXml,
                        isResponse = false
                    });
                }
            }
        }

        //METHOD FOR LOGIC
        public void SendLogicConfiguration(Logic logic, int indexOfLogic, int MaxNumberOfLogic)
        {
            // Same layout as the overload above with two differences: IX comes from indexOfLogic
            // instead of logic.Index, and NUM carries the total only on the last index. Its
            // fallback branch sends no OTM2.
            lock (_lockResponseToSend)
            {
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.RemoveAll();
                }
                XmlNode nodeLogic = xmlDoc.CreateElement("LOGIC");
                xmlDoc.AppendChild(nodeLogic);
                XmlNode nodeSel = xmlDoc.CreateElement("SEL");
                nodeSel.InnerText = (logic.LogicType - 1).ToString();
                nodeLogic.AppendChild(nodeSel);
                XmlNode nodeIx = xmlDoc.CreateElement("IX");
                nodeIx.InnerText = indexOfLogic.ToString();
                nodeLogic.AppendChild(nodeIx);
                XmlNode nodeId = xmlDoc.CreateElement("ID");
                nodeId.InnerText = logic.RowId.ToString();
                nodeLogic.AppendChild(nodeId);
                XmlNode nodeNum = xmlDoc.CreateElement("NUM");
                // Example with MaxNumberOfLogic 3: indices 0 and 1 send NUM 0, and index 2 sends
                // NUM 3. With a maximum of 0 the test compares against -1, so a non-negative index
                // always sends 0.
                if (indexOfLogic == MaxNumberOfLogic - 1)
                {
                    nodeNum.InnerText = MaxNumberOfLogic.ToString();
                }
                else
                {
                    nodeNum.InnerText = 0.ToString();
                }
                nodeLogic.AppendChild(nodeNum);
                if (logic.LogicType < 4)
                {
                    XmlNode nodeInv = xmlDoc.CreateElement("INV");
                    nodeInv.InnerText = logic.Invert.ToString();
                    nodeLogic.AppendChild(nodeInv);

                    XmlNode nodeDeb = xmlDoc.CreateElement("DEB");
                    nodeDeb.InnerText = logic.Debouncing.ToString();
                    nodeLogic.AppendChild(nodeDeb);
                    XmlNode nodeTim = xmlDoc.CreateElement("DT");
                    nodeTim.InnerText = logic.Timeout.ToString();
                    nodeLogic.AppendChild(nodeTim);

                    XmlNode nodeRep = xmlDoc.CreateElement("REP");
                    nodeRep.InnerText = logic.Reporting.ToString();
                    nodeLogic.AppendChild(nodeRep);
                    XmlNode nodeTyp = xmlDoc.CreateElement("TYP");
                    nodeTyp.InnerText = 0.ToString(); //Reporting type
                    nodeLogic.AppendChild(nodeTyp);
                    XmlNode nodeTxt = xmlDoc.CreateElement("TXT");
                    nodeTxt.InnerText = logic.Message;
                    nodeLogic.AppendChild(nodeTxt);

                    XmlNode nodeAlg = xmlDoc.CreateElement("ALG");
                    nodeAlg.InnerText = logic.Algorithm.ToString();
                    nodeLogic.AppendChild(nodeAlg);
                    XmlNode nodeT1 = xmlDoc.CreateElement("T1");
                    nodeT1.InnerText = logic.T1.ToString().Replace(",", ".");
                    nodeLogic.AppendChild(nodeT1);
                    XmlNode nodeT2 = xmlDoc.CreateElement("T2");
                    nodeT2.InnerText = logic.T2.ToString().Replace(",", ".");
                    nodeLogic.AppendChild(nodeT2);
                    XmlNode nodeTd = xmlDoc.CreateElement("Td");
                    nodeTd.InnerText = logic.TDelta.ToString().Replace(",", ".");
                    nodeLogic.AppendChild(nodeTd);
                    XmlNode nodeAt = xmlDoc.CreateElement("AT");
                    nodeAt.InnerText = logic.TimeoutActive.ToString();
                    nodeLogic.AppendChild(nodeAt);
                    XmlNode nodeIt = xmlDoc.CreateElement("IT");
                    nodeIt.InnerText = logic.TimeoutInactive.ToString();
                    nodeLogic.AppendChild(nodeIt);
                    XmlNode nodeTs = xmlDoc.CreateElement("TS");
                    nodeTs.InnerText = logic.TSet.ToString().Replace(",", ".");
                    nodeLogic.AppendChild(nodeTs);
                    XmlNode nodeOid = xmlDoc.CreateElement("OID");
                    nodeOid.InnerText = logic.ControlOutput.ToString();
                    nodeLogic.AppendChild(nodeOid);
                    XmlNode nodeTh = xmlDoc.CreateElement("TH");
                    nodeTh.InnerText = logic.Th.ToString().Replace(",", ".");
                    nodeLogic.AppendChild(nodeTh);
                    XmlNode nodeNs = xmlDoc.CreateElement("NS");
                    nodeNs.InnerText = logic.Num.ToString();
                    nodeLogic.AppendChild(nodeNs);
                    XmlNode nodeIid = xmlDoc.CreateElement("IID");
                    XmlNode nodeSt = xmlDoc.CreateElement("ST");
                    XmlNode nodeCon = xmlDoc.CreateElement("CON");
                    XmlNode nodeCty = xmlDoc.CreateElement("CTY");
                    XmlNode nodeSig = xmlDoc.CreateElement("SIG");
                    nodeSt.InnerText = logic.Timeout.ToString();
                    nodeCon.InnerText = logic.Control.ToString();
                    nodeCty.InnerText = logic.ControlType.ToString();
                    nodeIid.InnerText = logic.ControlInput.ToString();
                    if (logic.LogicType == 1)
                    {
                        nodeSig.InnerText = 0.ToString(); //Raising and falling edge signal
                        nodeIid.InnerText = logic.Signal.ToString(); //In this case is signal - the input id
                    }
                    else
                    {
                        nodeSig.InnerText = logic.Signal.ToString(); //Two is turning  and shutting off
                    }
                    nodeLogic.AppendChild(nodeSt);
                    nodeLogic.AppendChild(nodeCon);
                    nodeLogic.AppendChild(nodeCty);
                    nodeLogic.AppendChild(nodeIid);
                    nodeLogic.AppendChild(nodeSig);
                }
                else if (logic.LogicType == 4)
                {
                    XmlNode nodeTxt = xmlDoc.CreateElement("TXT");
                    nodeTxt.InnerText = logic.Name;
                    nodeLogic.AppendChild(nodeTxt);
                    XmlNode nodeItem = null;
                    for (int i = 1; i < 9; i++)
                    {
                        nodeItem = xmlDoc.CreateElement("DT" + (i).ToString());

                        switch (i)
                        {
                            case 1:
                                nodeItem.InnerText = logic.Debouncing.ToString();
                                break;
                            case 2:
                                nodeItem.InnerText = logic.Debouncing2.ToString();
                                break;
                            case 3:
                                nodeItem.InnerText = logic.Debouncing3.ToString();
                                break;
                            case 4:
                                nodeItem.InnerText = logic.Debouncing4.ToString();
                                break;
                            case 5:
                                nodeItem.InnerText = logic.Debouncing5.ToString();
                                break;
                            case 6:
                                nodeItem.InnerText = logic.Debouncing6.ToString();
                                break;
                            case 7:
                                nodeItem.InnerText = logic.Debouncing7.ToString();
                                break;
                            case 8:
                                nodeItem.InnerText = logic.Debouncing8.ToString();
                                break;
                            default:
                                break;
                        }
                        nodeLogic.AppendChild(nodeItem);
                        nodeItem = xmlDoc.CreateElement("OT" + (i).ToString());
                        switch (i)
                        {
                            case 1:
                                nodeItem.InnerText = logic.Timeout.ToString();
                                break;
                            case 2:
                                nodeItem.InnerText = logic.Timeout2.ToString();
                                break;
                            case 3:
                                nodeItem.InnerText = logic.Timeout3.ToString();
                                break;
                            case 4:
                                nodeItem.InnerText = logic.Timeout4.ToString();
                                break;
                            case 5:
                                nodeItem.InnerText = logic.Timeout5.ToString();
                                break;
                            case 6:
                                nodeItem.InnerText = logic.Timeout6.ToString();
                                break;
                            case 7:
                                nodeItem.InnerText = logic.Timeout7.ToString();
                                break;
                            case 8:
                                nodeItem.InnerText = logic.Timeout8.ToString();
                                break;
                            default:
                                break;
                        }
                        nodeLogic.AppendChild(nodeItem);
                        nodeItem = xmlDoc.CreateElement("INV" + (i).ToString());
                        switch (i)
                        {
                            case 1:
                                nodeItem.InnerText = logic.Invert.ToString();
                                break;
                            case 2:
                                nodeItem.InnerText = logic.Invert2.ToString();
                                break;
                            case 3:
                                nodeItem.InnerText = logic.Invert3.ToString();
                                break;
                            case 4:
                                nodeItem.InnerText = logic.Invert4.ToString();
                                break;
                            case 5:
                                nodeItem.InnerText = logic.Invert5.ToString();
                                break;
                            case 6:
                                nodeItem.InnerText = logic.Invert6.ToString();
                                break;
                            case 7:
                                nodeItem.InnerText = logic.Invert7.ToString();
                                break;
                            case 8:
                                nodeItem.InnerText = logic.Invert8.ToString();
                                break;
                            default:
                                break;
                        }
                        nodeLogic.AppendChild(nodeItem);
                        nodeItem = xmlDoc.CreateElement("IID" + (i).ToString());
                        switch (i)
                        {
                            case 1:
                                nodeItem.InnerText = logic.ControlInput.ToString();
                                break;
                            case 2:
                                nodeItem.InnerText = logic.ControlInput2.ToString();
                                break;
                            case 3:
                                nodeItem.InnerText = logic.ControlInput3.ToString();
                                break;
                            case 4:
                                nodeItem.InnerText = logic.ControlInput4.ToString();
                                break;
                            case 5:
                                nodeItem.InnerText = logic.ControlInput5.ToString();
                                break;
                            case 6:
                                nodeItem.InnerText = logic.ControlInput6.ToString();
                                break;
                            case 7:
                                nodeItem.InnerText = logic.ControlInput7.ToString();
                                break;
                            case 8:
                                nodeItem.InnerText = logic.ControlInput8.ToString();
                                break;
                            default:
                                break;
                        }
                        nodeLogic.AppendChild(nodeItem);
                        nodeItem = xmlDoc.CreateElement("OID" + (i).ToString());
                        switch (i)
                        {
                            case 1:
                                nodeItem.InnerText = logic.ControlOutput.ToString();
                                break;
                            case 2:
                                nodeItem.InnerText = logic.ControlOutput2.ToString();
                                break;
                            case 3:
                                nodeItem.InnerText = logic.ControlOutput3.ToString();
                                break;
                            case 4:
                                nodeItem.InnerText = logic.ControlOutput4.ToString();
                                break;
                            case 5:
                                nodeItem.InnerText = logic.ControlOutput5.ToString();
                                break;
                            case 6:
                                nodeItem.InnerText = logic.ControlOutput6.ToString();
                                break;
                            case 7:
                                nodeItem.InnerText = logic.ControlOutput7.ToString();
                                break;
                            case 8:
                                nodeItem.InnerText = logic.ControlOutput8.ToString();
                                break;
                            default:
                                break;
                        }
                        nodeLogic.AppendChild(nodeItem);
                    }
                }
                else if (logic.LogicType == 6)
                {
                    XmlNode nodeTxt = xmlDoc.CreateElement("TXT");
                    nodeTxt.InnerText = logic.Name;
                    nodeLogic.AppendChild(nodeTxt);
                    XmlNode nodeIt = xmlDoc.CreateElement("IT");
                    nodeIt.InnerText = logic.TimeoutInactive.ToString();
                    nodeLogic.AppendChild(nodeIt);
                    XmlNode nodeOt = xmlDoc.CreateElement("OT");
                    nodeOt.InnerText = logic.Timeout.ToString();
                    nodeLogic.AppendChild(nodeOt);
                    XmlNode nodeRep = xmlDoc.CreateElement("REP");
                    nodeRep.InnerText = logic.Reporting.ToString();
                    nodeLogic.AppendChild(nodeRep);
                    XmlNode nodeInv = xmlDoc.CreateElement("INV");
                    nodeInv.InnerText = logic.Invert.ToString();
                    nodeLogic.AppendChild(nodeInv);
                    XmlNode nodeOid = xmlDoc.CreateElement("OID");
                    nodeOid.InnerText = logic.ControlOutput.ToString();
                    nodeLogic.AppendChild(nodeOid);
                }
                else if (logic.LogicType == 7)
                {
                    XmlNode nodeAct = xmlDoc.CreateElement("ACTIVE");
                    nodeAct.InnerText = logic.Active.ToString();
                    nodeLogic.AppendChild(nodeAct);
                    XmlNode nodeSig = xmlDoc.CreateElement("SIG");
                    nodeSig.InnerText = logic.Signal.ToString();
                    nodeLogic.AppendChild(nodeSig);
                    XmlNode nodeDS = xmlDoc.CreateElement("DS");
                    nodeDS.InnerText = logic.DS.ToString();
                    nodeLogic.AppendChild(nodeDS);
                    XmlNode nodeRep = xmlDoc.CreateElement("REP");
                    nodeRep.InnerText = logic.Reporting.ToString();
                    nodeLogic.AppendChild(nodeRep);
                    XmlNode nodeTxt = xmlDoc.CreateElement("TXT");
                    nodeTxt.InnerText = logic.Message == null ? "" : logic.Message.ToString();
                    nodeLogic.AppendChild(nodeTxt);
                }
                else
                {
                    // Unlike the first overload's fallback, no OTM2 element is sent, so Timeout2
                    // does not go out here, while OID2 still does.
                    XmlNode nodeTxt = xmlDoc.CreateElement("TXT");
                    nodeTxt.InnerText = logic.Name;
                    nodeLogic.AppendChild(nodeTxt);
                    XmlNode nodeDt = xmlDoc.CreateElement("DT");
                    nodeDt.InnerText = logic.Debouncing.ToString();
                    nodeLogic.AppendChild(nodeDt);
                    XmlNode nodeOt = xmlDoc.CreateElement("OT");
                    nodeOt.InnerText = logic.Timeout.ToString();
                    nodeLogic.AppendChild(nodeOt);
                    XmlNode nodeInv = xmlDoc.CreateElement("INV");
                    nodeInv.InnerText = logic.Invert.ToString();
                    nodeLogic.AppendChild(nodeInv);
                    XmlNode nodeIid = xmlDoc.CreateElement("IID");
                    nodeIid.InnerText = logic.ControlInput.ToString();
                    nodeLogic.AppendChild(nodeIid);
                    XmlNode nodeOid = xmlDoc.CreateElement("OID");
                    nodeOid.InnerText = logic.ControlOutput.ToString();
                    nodeLogic.AppendChild(nodeOid);
                    XmlNode nodeOid2 = xmlDoc.CreateElement("OID2");
                    nodeOid2.InnerText = (logic.ControlOutput2).ToString();
                    nodeLogic.AppendChild(nodeOid2);
                }
                response = new Reponse();
                response.message = null;
                response.status = 0;
                response.Request = logic;
                if (usingOffline)
                {

                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 2,
                        messageToSend = nodeLogic.OuterXml,
                        isResponse = false
                    });
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 2,
                        messageToSend = nodeLogic.OuterXml,
                        isResponse = false
                    });
                }
            }
        }


        /// <summary>
        /// Sends one I/O point's configuration under SET at priority 3, with the InputOutput as
        /// Request. The child tag follows TypeId: OUTPUT, INPUT, or TEMP for any other type. It is
        /// the only sender that waits on AddToQueue's task, and it does so inside the lock, so
        /// other senders block until that task completes. A failure in the task surfaces from Wait
        /// as an AggregateException.
        /// </summary>
        public async Task SendNewInputOutputConfiguration(InputOutput inputOutput)
        {
            lock (_lockResponseToSend)
            {
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.RemoveAll();
                }
                XmlNode nodeSET = xmlDoc.CreateElement("SET");
                xmlDoc.AppendChild(nodeSET);
                XmlNode nodeIO = null;
                if (inputOutput.TypeId == (int)InputOutput.TYPE.OUTPUT)
                {
                    nodeIO = xmlDoc.CreateElement("OUTPUT");
                }
                else if (inputOutput.TypeId == (int)InputOutput.TYPE.INPUT)
                {
                    nodeIO = xmlDoc.CreateElement("INPUT");
                }
                else
                {
                    nodeIO = xmlDoc.CreateElement("TEMP");
                }
                nodeSET.AppendChild(nodeIO);

                XmlNode nodeId = xmlDoc.CreateElement("ID");
                nodeId.InnerText = inputOutput.Signal.ToString();
                nodeIO.AppendChild(nodeId);
                // OID and IID are both filled from inputOutput.IID; only the tag name differs.
                // TEMP points take the IID branch.
                if (inputOutput.TypeId == (int)InputOutput.TYPE.OUTPUT)
                {
                    XmlNode nodeOID = xmlDoc.CreateElement("OID");
                    nodeOID.InnerText = inputOutput.IID.ToString();
                    nodeIO.AppendChild(nodeOID);
                }
                else //input
                {
                    XmlNode nodeIID = xmlDoc.CreateElement("IID");
                    nodeIID.InnerText = inputOutput.IID.ToString();
                    nodeIO.AppendChild(nodeIID);
                }
                XmlNode nodeADDR = xmlDoc.CreateElement("ADDR");
                // ADDR and NAME are strings set through InnerText, so the serializer escapes any
                // markup in them.
                nodeADDR.InnerText = inputOutput.RsAddress;
                nodeIO.AppendChild(nodeADDR);
                XmlNode nodeTM = xmlDoc.CreateElement("TM");
                nodeTM.InnerText = inputOutput.Timeout.ToString();
                nodeIO.AppendChild(nodeTM);
                XmlNode nodeName = xmlDoc.CreateElement("NAME");
                nodeName.InnerText = inputOutput.Name;
                nodeIO.AppendChild(nodeName);
                XmlNode nodeType = xmlDoc.CreateElement("TYPE");
                nodeType.InnerText = inputOutput.SubTypeId.ToString();
                nodeIO.AppendChild(nodeType);
                XmlNode nodeAPP = xmlDoc.CreateElement("APP_IX");
                nodeAPP.InnerText = inputOutput.PositionIndexInApp.ToString();
                nodeIO.AppendChild(nodeAPP);


                // Only TEMP points add OFFSET with a dot decimal separator, so -1,5 becomes -1.5,
                // and MAC taken from Address.
                if (inputOutput.TypeId == (int)InputOutput.TYPE.TEMP)
                {
                    XmlNode nodeOFFSET = xmlDoc.CreateElement("OFFSET");
                    nodeOFFSET.InnerText = inputOutput.CorrectionValue.ToString().Replace(",", ".");
                    nodeIO.AppendChild(nodeOFFSET);
                    XmlNode nodeMAC = xmlDoc.CreateElement("MAC");
                    nodeMAC.InnerText = inputOutput.Address;
                    nodeIO.AppendChild(nodeMAC);
                }
                response = new Reponse();
                response.Request = inputOutput;
                response.status = 0;
                response.message = null;
                if (usingOffline)
                {

                    // Wait blocks this thread, still holding the lock, until the queue's task
                    // completes.
                    listener.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = nodeSET.OuterXml,
                        isResponse = false
                    }).Wait();
                }
                else
                {
                    wraper.AddToQueue(new MessageToSend
                    {
                        response = response,
                        priority = 3,
                        messageToSend = nodeSET.OuterXml,
                        isResponse = false
                    }).Wait();
                }
            }
        }

        /// <summary>
        /// Detaches this adapter from the transports, closes them, and discards xmlDoc. Any
        /// exception is caught and printed, so a failure stops the remaining steps without reaching
        /// the caller. Calling it before startConnection, for example, ends at the first null
        /// transport. After Close the XML builders cannot run, since xmlDoc is null.
        /// </summary>
        public void Close()
        {
            try
            {
                if (usingOffline)
                {
                    // Handlers are detached before the transports close, so events raised while
                    // closing are not forwarded by this adapter.
                    listener.successfullyConnected -= successfullyConnected;
                    listener.receivedNewMessage -= OnReceive;
                    listener.OnDisconected -= OnDisconect;
                    wraperOffline.successfullyConnected -= offlineConnectedClient;
                    wraperOffline.errorDuringConnection -= ConnectionError;
                    wraperOffline.Close(false);
                    listener.closeListener(false, false);
                    // Join waits until StartListening returns after closeListener; the thread
                    // reference is then dropped.
                    threadListener.Join();
                    threadListener = null;
                }
                else
                {
                    wraper.receivedNewMessage -= OnReceive;
                    wraper.successfullyConnected -= Connected;
                    wraper.errorDuringConnection -= ConnectionError;
                    wraper.disconnected -= OnDisconect;
                    wraper.Close(false);
                }
                // Empties and then releases the shared document. Any XML builder called after this
                // point dereferences a null xmlDoc.
                if (xmlDoc != null && xmlDoc.DocumentElement != null)
                {
                    xmlDoc.RemoveAll();
                }
                xmlDoc = null;
            }catch(Exception e){
                Console.WriteLine("Network adapter close:" + e.Message);
            }
        }


        /// <summary>
        /// Forwards unchanged from both the online client and the listener.
        /// </summary>
        void OnReceive(object sender, EventArgs args)
        {
            receivedNewMessage?.Invoke(sender, args);
        }
        /// <summary>
        /// Forwards with device as sender and no args, from either the online client or the
        /// listener.
        /// </summary>
        void OnDisconect(object sender, EventArgs e)
        {
            disconnected?.Invoke(device, EventArgs.Empty);
        }

    }
}
