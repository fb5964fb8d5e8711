/*
 * Shows one device's inputs, outputs and temperature sensors as a tappable list, and sends all
 * device traffic through one background state machine. Toolbar items, taps, long presses, editor
 * callbacks and the back button only set currentAppState or the selected item or logic.
 * ApplicationStateMachine polls that state and calls App.nAdapter. Replies come back through the
 * adapter's receivedNewMessage event into OnReceiveParseAndUpdate, which parses the XML, updates
 * the tiles and the database, and sets the next state. The state, the selections, the flags and
 * the worker thread are static, so every instance of the page shares them. initList must run
 * before any tap or reply, because both look items up in the lists it loads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Syncfusion.ListView.XForms;
using System.Collections.ObjectModel;
using System.Xml;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ListOfInputsOutputs : BackButtonContentPage
	{
		/// <summary>
		/// States read by the worker loop. UI handlers set some of them and reply parsing sets
		/// others. A state with no case in ApplicationStateMachine, such as WaitingForAction or
		/// WaitingForResponse, makes the loop sleep and check again, so those states mean idle or
		/// waiting.
		/// </summary>
		private enum APPLICATION_STATE
		{
			StartRefreshing = 1,
			RefreshSucceeded = 2,
			RefreshError = 3,
			BackButtonPressed = 4,
			BackButtonInOfflinePressed = 5,
			Reconnect = 6,
			Disconnect = 7,
			StartGettingTemperature = 8,
			StopGettingTemperature = 9,
			SendNewStateOfInputOutput = 10,
			RemoveProgressBar = 11,
			GetLogic = 12,
			ReadingLogicSucceeded = 13,
			ReadingLogicFailed = 14,
			InitList = 15,
			ClearList = 16,
			HoldingInputOutput = 17,
			AskUserToTryConnecting = 18,
			WaitingForAction = 19,
			ExitThread = 20,
			LoginSucceeded = 21,
			LoginFailed = 22,
			WaitingForLogin = 23,
			StartModalForChangingTemp = 24,
			WaitingForResponse = 25,
			GetLogicChangeTemp = 26,
			SendLogic = 27,
			SendLogicSucceeded = 28,
			SendLogicFailed = 29,
			SendDb = 30,
			SendDbSucceeded = 31,
			SendDbFailed = 32,
			SendNewInputOutputConfiguration = 33,
			SendIOConfigurationSucceeded = 34,
			SendIoConfigurationFailed=35,
			SendNewStateOfInputOutputLongPress=36,
		};

		public System.EventHandler sendAllLogic;


		/// <summary>
		/// False while a logic configuration is in flight. closeConnection and OnBackButtonPressed
		/// read it through CanSendNewType to decide whether the adapter must be torn down.
		/// </summary>
		private static volatile bool canSendNewType;

		/// <summary>
		/// Reset to zero, with errorIndex and errorOccured, every time initList loads a device.
		/// </summary>
		private static volatile int currentIndex = 0;
		private static volatile int errorIndex = 0;

		private static volatile bool errorOccured = false;

		private volatile bool errorReadingTempLogicOccured = false;
		
		/// <summary>
		/// Each lock object guards one static flag through its matching property, so a read or
		/// write of that flag from the worker, network callbacks or the UI thread is serialized.
		/// </summary>
		private static volatile object _lockReadingCanSend = new object();
		private static volatile object _lockCurrentIndex = new object();
		private static volatile object _lockErrorIndex = new object();
		private static volatile object _lockError = new object();
		
		

		/// <summary>
		/// Rows loaded from the database for the selected device. Replies and long presses look
		/// items up here by signal and type or by Id.
		/// </summary>
		private List<InputOutput> listOfInputOutputs;

		private List<InputOutputType> listOfInputsOutputsType;

		private List<InputOutputSubType> listOfInputsOutputsSubType;

		/// <summary>
		/// Collection bound to the list view. initList fills it with the same objects as
		/// listOfInputOutputs, sorted, so a change made through either list shows on screen.
		/// </summary>
		public ObservableCollection<InputOutput> listOfOutputsInputs;

		public ObservableCollection<InputOutput> listOfOutputsInputs1;

		/// <summary>
		/// Reused for every reply. LoadXml replaces its previous content each time.
		/// </summary>
		private XmlDocument xmlReceive = new XmlDocument();

		private string messageReceive = "";

		/// <summary>
		/// Chooses the local Wi-Fi address over the server in the Reconnect case. It is refreshed
		/// from the adapter's usingOffline when temperature polling stops.
		/// </summary>
		bool isOffline = false;

		public Device selectedDevice;

		/// <summary>
		/// All logic rows for the device, loaded by initList. Incoming output states are matched
		/// against it to find the type-3 logic that an output drives.
		/// </summary>
		private static List<Logic> logicList;

		/// <summary>
		/// Joined in the BackButtonPressed case before the adapter is closed, so a send on that
		/// thread finishes first.
		/// </summary>
		private Thread sendNewTypeOfLogic;

		private static volatile object _lockWhileSendingInProcess = new object();

		/// <summary>
		/// Starts signalled. sendjustOneLogic resets it on entry and sets it again once the send
		/// and follow-up are done.
		/// </summary>
		private static ManualResetEvent sendingInProgress = new ManualResetEvent(true);

		/// <summary>
		/// sendjustOneLogic resets this before sending a logic and then blocks on it. Whatever sets
		/// it decides when that method continues.
		/// </summary>
		private static ManualResetEvent configurationDone = new ManualResetEvent(false);

		private static ManualResetEvent readTempLogicDone = new ManualResetEvent(false);

		

		


		//lock var

		//can trigger another tap
		private static volatile bool canPressAgain = true;
		/// <summary>
		/// _lockpress makes the check-and-clear of CanPressAgain atomic across tap and long press,
		/// so only one device action is started at a time.
		/// </summary>
		private static object _lockCanPressAgain = new object();
		private static object _lockpress = new object();

		private static volatile object _lock = new object();

		/// <summary>
		/// Cleared on every path out of the settings-mode tap handler and the alarm editor sheet.
		/// </summary>
		private static volatile bool isModalOpen = false;
		private static object _lockModalOpen = new object();

		private static object _lockBackButtonDescriber = new object();


		/// <summary>
		/// Set while OnBackButtonPressed runs, so a second press during that time is swallowed.
		/// </summary>
		private volatile bool backButtonPressed = false;
		private static object _lockBackButtonPressed = new object();

		/// <summary>
		/// Static and unlocked, so it applies to every page instance. When true the page is dimmed,
		/// cell taps and editor callbacks return early, and temperature polling is neither stopped
		/// nor restarted.
		/// </summary>
		private static bool offlineEnabled = false;

		private static object _lockSettingsIcon = new object();
		/// <summary>
		/// Toggled by the settings toolbar item. While true, a tap opens an editor for the tile
		/// instead of sending a new state to the device.
		/// </summary>
		private static volatile bool settingsActivated = false;
		/// <summary>
		/// Like the properties below it, this wraps one static field in its own lock.
		/// OfflineEnabled is the only one that reads and writes its field without a lock.
		/// </summary>
		public bool CanSendNewType
		{
			get
			{
				lock (_lockReadingCanSend)
				{
					return canSendNewType;
				}
			}
			set
			{
				lock (_lockReadingCanSend)
				{
					canSendNewType = value;
				}
			}
		}

		public int CurrentIndex
		{
			get
			{
				lock (_lockCurrentIndex)
				{
					return currentIndex;
				}
			}
			set
			{
				lock (_lockCurrentIndex)
				{
					currentIndex = value;
				}
			}
		}

		public int ErrorIndex
		{
			get
			{
				lock (_lockErrorIndex)
				{
					return errorIndex;
				}
			}
			set
			{
				lock (_lockErrorIndex)
				{
					errorIndex = value;
				}
			}
		}

		public bool ErrorOccured
		{
			get
			{
				lock (_lockError)
				{
					return errorOccured;
				}
			}
			set
			{
				lock (_lockError)
				{
					errorOccured = value;
				}
			}
		}

		public bool CanPressAgain
		{
			get
			{
				lock (_lockCanPressAgain)
				{
					return canPressAgain;
				}
			}
			set
			{
				lock (_lockCanPressAgain)
				{
					canPressAgain = value;
				}
			}
		}

		/// <summary>
		/// Uses _lockBackButtonDescriber for single reads and writes. OnBackButtonPressed also
		/// holds _lockBackButtonPressed around its check-then-set, so the test and the assignment
		/// happen as one step.
		/// </summary>
		public bool BackButtonPressed
		{
			get
			{
				lock (_lockBackButtonDescriber)
				{
					return backButtonPressed;
				}
			}
			set
			{
				lock (_lockBackButtonDescriber)
				{
					backButtonPressed = value;
				}
			}
		}

		public bool OfflineEnabled
		{
			get
			{
				return offlineEnabled;
			}
			set
			{
				offlineEnabled = value;
			}
		}

		public bool SettingsActivated
		{
			get
			{
				lock (_lockSettingsIcon)
				{
					return settingsActivated;
				}
			}
			set
			{
				lock (_lockSettingsIcon)
				{
					settingsActivated = value;
				}
			}
		}
		/// <summary>
		/// No lock guards it and it is written from the UI thread, network callbacks and the
		/// worker, so the last write wins. The worker reads it once per pass.
		/// </summary>
		private static APPLICATION_STATE currentAppState;

		/// <summary>
		/// The tile that the send states act on. Taps and long presses set it before they queue
		/// SendNewStateOfInputOutput or its long-press variant.
		/// </summary>
		private static volatile InputOutput selectedInputOutput = null;
		/// <summary>
		/// The logic being read or sent. Once it is set, it stays non-null, so closeConnection and
		/// a back press always tear down the connection from then on.
		/// </summary>
		private static volatile Logic selectedLogic = null;
		/// <summary>
		/// The item whose configuration is sent in SendNewInputOutputConfiguration. A rename or a
		/// detail edit sets it.
		/// </summary>
		private static volatile InputOutput changedInputOutput = null;


		/// <summary>
		/// Static, so at most one worker runs for all pages. OnAppearing starts a new one only
		/// after the last one has ended.
		/// </summary>
		private static Thread workerThread;

		/// <summary>
		/// Online page: adds refresh and settings items to the toolbar and hooks the back-button
		/// override so the worker shuts down before the page closes.
		/// </summary>
		public ListOfInputsOutputs()
		{
			InitializeComponent();
			
			this.ToolbarItems.Add(new ToolbarItem("Dodaj", "refresh.png", () =>
			{
				// Refresh only queues the state. The worker disables the list, sends the request
				// and waits for the status reply.
				currentAppState = APPLICATION_STATE.StartRefreshing;
			}));

			this.ToolbarItems.Add(new ToolbarItem("Postavke", "settings.png", () => //settings za promjenu imena senzora
			{
				// The new mode is pushed to each tile's IsVisibleSettings so tiles can show their
				// edit look. The null check covers a press before initList has built the list.
				SettingsActivated = !SettingsActivated;
				if (listOfOutputsInputs != null)
				{
					foreach (InputOutput i in listOfOutputsInputs)
					{
						i.IsVisibleSettings = SettingsActivated;
					}
				}
				if (SettingsActivated)
				{
					DependencyService.Get<IToast>().ShortAlert("Aktivirali ste mod postavki!");
				}
				else
				{
					DependencyService.Get<IToast>().ShortAlert("Deaktivirali ste mod postavki!");
				}
			}));

			// The back action queues BackButtonPressed and then blocks the calling thread until
			// the worker passes through BackButtonPressed, BackButtonInOfflinePressed and
			// ExitThread, which is at least two 50 ms sleeps. The window is closed only if a
			// worker was running.
			if (EnableBackButtonOverride)
			{
				CustomBackButtonAction = () =>
				{
					currentAppState = APPLICATION_STATE.BackButtonPressed;
					if (workerThread != null && workerThread.IsAlive == true)
					{
						workerThread.Join();
						CloseThisWindow();
					}

				};
			}

			// The base class may supply this hook. It is invoked only if set.
			InitCustomBackButtonAction?.Invoke();
		}

		/// <summary>
		/// Offline page: the toolbar gets an inert label. Going back skips adapter teardown because
		/// this page never owns a connection.
		/// </summary>
		public ListOfInputsOutputs(bool offline)
		{
			InitializeComponent();
			
			this.ToolbarItems.Add(new ToolbarItem("OFFLINE MODE", null, () =>
			{
				//do nothing
			}));
			
			if (EnableBackButtonOverride)
			{
				CustomBackButtonAction = async () =>
				{
					// Jumps straight to BackButtonInOfflinePressed, whose next pass sets
					// ExitThread, so the Join below returns after about two loop passes.
					currentAppState = APPLICATION_STATE.BackButtonInOfflinePressed;
					if (workerThread != null && workerThread.IsAlive == true)
					{
						workerThread.Join();
						CloseThisWindow();

					}
				};
			}

			InitCustomBackButtonAction?.Invoke();
		}
		
		

		/// <summary>
		/// Runs on the main thread because navigation must. It does nothing if the page is no
		/// longer visible.
		/// </summary>
		public void CloseThisWindow()
		{
			Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
			{
				if(this.IsVisible)
				{
					if(Navigation.ModalStack!= null && Navigation.ModalStack.Count>0)
					{
						// Pops one modal, so an editor left open over this page closes before the
						// page itself.
						await Navigation.PopModalAsync();
					}
					// Pops only if a ListOfInputsOutputs is on top of the stack, so a repeated
					// call, after the page has already gone, leaves the page beneath it in place.
					if(Navigation.NavigationStack[Navigation.NavigationStack.Count-1].GetType()==typeof(ListOfInputsOutputs))
					{
						await Navigation.PopAsync();
					}
				}
			});
		}




		/// <summary>
		/// Runs on its own thread and polls currentAppState every 50 ms. Event handlers only set
		/// the state and this loop does the work. Each case sets the next state before awaiting, so
		/// a response that arrives during the await is not overwritten, and before its toast or
		/// re-enabling the list, so a tap made as the page takes taps again is not overwritten.
		/// </summary>
		private async void ApplicationStateMachine()
		{
			while (true)
			{
				switch (currentAppState)
				{
					// The reply comes back as STATUS or GET_STATUS XML. parseXMLAndUpdateUI turns
					// WaitingForResponse into RefreshSucceeded, and a failed GET_STATUS sets
					// RefreshError.
					case APPLICATION_STATE.StartRefreshing:
						currentAppState = APPLICATION_STATE.WaitingForResponse;
						DisableListAndOpenProgressBar();
						await App.nAdapter.GetAllStatusRefresh();
						break;
					case APPLICATION_STATE.RefreshSucceeded:
						// After a pause, a successful refresh restarts temperature polling once
						// and clears the pause flag. Otherwise the page just goes idle.
						if (App.AppisInPause)
						{
							App.AppisInPause = false;
							currentAppState = APPLICATION_STATE.StartGettingTemperature;
						}
						else
						{
							currentAppState = APPLICATION_STATE.WaitingForAction;
						}
						EnableListAndRemoveProgressBar();
						break;
					case APPLICATION_STATE.RefreshError:
						currentAppState = APPLICATION_STATE.WaitingForAction;
						EnableListAndRemoveProgressBar();
						writeToUI("Greška prilikom ažuriranja podataka");
						break;
					case APPLICATION_STATE.BackButtonPressed:
						// Teardown on back. All four adapter handlers are removed before Close, so
						// a late reply or disconnect event no longer reaches this page. The shared
						// adapter is then nulled for the next page to rebuild.
						if (sendNewTypeOfLogic != null && sendNewTypeOfLogic.IsAlive)
						{
							sendNewTypeOfLogic.Join();
						}
						if (App.nAdapter != null)
						{
							App.nAdapter.receivedNewMessage -= OnReceive;
							App.nAdapter.disconnected -= onDisconected;
							App.nAdapter.errorDuringConnection -= onErrorDuringConnection;
							App.nAdapter.successfullyConnected -= onSuccessfullyConnected;
							App.nAdapter.Close();
							App.nAdapter = null;
							System.GC.Collect();
						}
						// Falls through to the offline back state, which ends the thread on the
						// next pass.
						currentAppState = APPLICATION_STATE.BackButtonInOfflinePressed;
						break;
					case APPLICATION_STATE.BackButtonInOfflinePressed:
						currentAppState = APPLICATION_STATE.ExitThread;
						break;
					case APPLICATION_STATE.Reconnect:
						// The old adapter is dropped the same way as on back, so only the new
						// adapter's events reach this page.
						if (App.nAdapter != null)
						{
							App.nAdapter.receivedNewMessage -= OnReceive;
							App.nAdapter.disconnected -= onDisconected;
							App.nAdapter.errorDuringConnection -= onErrorDuringConnection;
							App.nAdapter.successfullyConnected -= onSuccessfullyConnected;
							App.nAdapter.Close();
							App.nAdapter = null;
							System.GC.Collect();

						}
						currentAppState = APPLICATION_STATE.WaitingForLogin; //if error
						DisableListAndOpenProgressBar();
						// Settings row 1 holds the defaults. Online uses the device's own
						// ServerURL, or the default URL if that is empty, with TcpPort. Offline
						// uses the device's Wi-Fi address and the local-network port.
						var settings = App.Db.GetSettings(1);
						if (isOffline == false)
						{
							App.nAdapter = new NetworkAdapter(selectedDevice, string.IsNullOrEmpty(selectedDevice.ServerURL)? settings.ServerURL : selectedDevice.ServerURL, settings.TcpPort, false);
						}
						else
						{
							App.nAdapter = new NetworkAdapter(selectedDevice, selectedDevice.IpAddressWifi, settings.PortInLocalNetwork, true);
						}

						// onSuccessfullyConnected sends the PIN. The USER_LOGIN reply then sets
						// LoginSucceeded or LoginFailed, which replaces the WaitingForLogin set
						// above.
						App.nAdapter.receivedNewMessage += OnReceive;
						App.nAdapter.successfullyConnected += onSuccessfullyConnected;
						App.nAdapter.disconnected += onDisconected;
						App.nAdapter.errorDuringConnection += onErrorDuringConnection;
						await App.nAdapter.startConnection(isOffline, false);


						break;
					// A fresh refresh follows login. The pause flag is still set after a
					// Reconnect, so RefreshSucceeded also restarts temperature polling.
					case APPLICATION_STATE.LoginSucceeded:
						writeToUI("Ponovno spojen sa uređajem!");
						currentAppState = APPLICATION_STATE.StartRefreshing;
						break;
					// A wrong PIN shows a toast and leaves the page.
					case APPLICATION_STATE.LoginFailed:
						writeToUI("Pogrešan PIN!");
						currentAppState = APPLICATION_STATE.WaitingForAction;
						// Navigation runs on the UI thread.
						Xamarin.Forms.Device.BeginInvokeOnMainThread(() => Navigation.PopAsync());
						break;
					// The adapter is torn down and an alert is shown. ExitThread is set only after
					// the user presses OK, so any thread that joins the worker waits for that
					// press. If the adapter is already null, nothing changes here.
					case APPLICATION_STATE.Disconnect:
						if (App.nAdapter != null)
						{
							App.nAdapter.receivedNewMessage -= OnReceive;
							App.nAdapter.disconnected -= onDisconected;
							App.nAdapter.errorDuringConnection -= onErrorDuringConnection;
							App.nAdapter.successfullyConnected -= onSuccessfullyConnected;
							App.nAdapter.Close();
							App.nAdapter = null;
							System.GC.Collect();
							Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
							{
								await DisplayAlert("Greška", "Izgubljena veza sa uređajem", "OK");
								currentAppState = APPLICATION_STATE.ExitThread;
							});


						}
						break;
					// The adapter then polls temperatures and pushes values back as replies.
					case APPLICATION_STATE.StartGettingTemperature:
						if (App.nAdapter != null)
						{
							App.nAdapter.startGettingTempValue();
						}
						currentAppState = APPLICATION_STATE.WaitingForAction;
						break;
					// Runs when the page disappears. Only successfullyConnected is unsubscribed,
					// so replies and disconnect events still reach this page. isOffline is
					// recorded so a later Reconnect rebuilds the same kind of link.
					case APPLICATION_STATE.StopGettingTemperature:
						if (App.nAdapter != null)
						{
							App.nAdapter.stopGettingTempValue();
							App.nAdapter.successfullyConnected -= onSuccessfullyConnected;
							isOffline = App.nAdapter.usingOffline;
						}
						currentAppState = APPLICATION_STATE.WaitingForAction;
						break;
					// Tap on a tile. For an output, OnActivateLock names another output's signal,
					// with -1 meaning none. The press is refused unless that output shows image
					// "2", or both show "1". Example: the locked output shows "1" and the tapped
					// one "2", so the press is refused, the selection is cleared and taps are
					// allowed again.
					case APPLICATION_STATE.SendNewStateOfInputOutput:
						currentAppState = APPLICATION_STATE.WaitingForAction;
						Console.WriteLine("Šaljem za:" + selectedInputOutput.Name);
						if (selectedInputOutput != null && selectedInputOutput.TypeId == (int)InputOutput.TYPE.OUTPUT && App.nAdapter != null)
						{
							if(selectedInputOutput.OnActivateLock != -1)
							{
								var lockedInput = listOfInputOutputs.FirstOrDefault(x=>x.Signal == selectedInputOutput.OnActivateLock && x.TypeId == (int)InputOutput.TYPE.OUTPUT);
								if(int.Parse(lockedInput.CurrentStateImage) != 2 && !(int.Parse(selectedInputOutput.CurrentStateImage) == 1 && int.Parse(lockedInput.CurrentStateImage) == 1))
								{
									//zastita metu
									
									
									if (this.inputOutputsList.SelectedItem != null)
									{
										this.inputOutputsList.SelectedItem = null;
									}
									CanPressAgain = true;
									break;
								}
							}
							// Image "4" marks the tile as pending. Command type 1 makes
							// OnReceiveParseAndUpdate treat the reply as a state change and allow
							// taps again.
							selectedInputOutput.CurrentStateImage = "4";
							selectedInputOutput.TypeOfCommandSended = 1;
							await App.nAdapter.SendNewOutputState(selectedInputOutput);
							
						}
						else if (selectedInputOutput != null && selectedInputOutput.TypeId == (int)InputOutput.TYPE.TEMP && App.nAdapter != null)
						{
							// A temperature tile opens its type-3 logic. The first match becomes
							// selectedLogic and is read back from the device before the editor
							// opens. This local list shadows the static logicList.
							var logicList = App.Db.GetLogicForDeviceOfTypeAndSignal(selectedDevice.RowId, 3, selectedInputOutput.Signal).ToList();
							if (logicList != null && logicList.Count > 0)
							{
								selectedLogic = logicList[0];
								currentAppState = APPLICATION_STATE.GetLogic;
							}
							else
							{
								this.CanPressAgain = true;
							}
						}
						else
						{
							this.CanPressAgain = true;
						}
						break;
					// Long-press variant. It applies the same lock rule to outputs, but passes
					// true to SendNewOutputState and has no temperature branch.
					case APPLICATION_STATE.SendNewStateOfInputOutputLongPress:
						currentAppState = APPLICATION_STATE.WaitingForAction;
						Console.WriteLine("Šaljem za:" + selectedInputOutput.Name);
						if (selectedInputOutput != null && selectedInputOutput.TypeId == (int)InputOutput.TYPE.OUTPUT && App.nAdapter != null)
						{
							if (selectedInputOutput.OnActivateLock != -1)
							{
								var lockedInput = listOfInputOutputs.FirstOrDefault(x => x.Signal == selectedInputOutput.OnActivateLock && x.TypeId == (int)InputOutput.TYPE.OUTPUT);
								if (int.Parse(lockedInput.CurrentStateImage) != 2 && !(int.Parse(selectedInputOutput.CurrentStateImage) == 1 && int.Parse(lockedInput.CurrentStateImage) == 1))
								{
									//zastita metu


									if (this.inputOutputsList.SelectedItem != null)
									{
										this.inputOutputsList.SelectedItem = null;
									}
									CanPressAgain = true;
									break;
								}
							}
							selectedInputOutput.CurrentStateImage = "4";
							selectedInputOutput.TypeOfCommandSended = 1;
							await App.nAdapter.SendNewOutputState(selectedInputOutput,true);

						}
						else
						{
							this.CanPressAgain = true;
						}
						break;
					// The device is asked for the logic at selectedLogic.Index. The LOGIC reply is
					// parsed in parseXMLAndUpdateUI, which copies TSet and Control into
					// selectedLogic and sets ReadingLogicSucceeded.
					case APPLICATION_STATE.GetLogic:
						if (App.nAdapter != null) //ovo ce se izvrsiti kod upaljaca i motora, jer je korisnik pokrenuo opciju promjena temperature
						{
							DisableListAndOpenProgressBar();
							currentAppState = APPLICATION_STATE.WaitingForResponse;
							App.nAdapter.getLogic(2, selectedLogic.Index);
						}
						else
						{
							currentAppState = APPLICATION_STATE.WaitingForAction;
						}
						break;
					case APPLICATION_STATE.ReadingLogicSucceeded:
						// Reloaded from the database so the editor starts from the values just
						// stored. Only type 3 opens the temperature editor.
						selectedLogic =	App.Db.GetLogic(selectedLogic.Id);
						if (selectedLogic.LogicType == 3)
						{
							currentAppState = APPLICATION_STATE.StartModalForChangingTemp;
						}
						else
						{
							currentAppState = APPLICATION_STATE.WaitingForAction;
						}
						break;
					case APPLICATION_STATE.ReadingLogicFailed:
						currentAppState = APPLICATION_STATE.WaitingForAction;
						writeToUI("Greška prilikom dohvaćanja podataka, molimo pokušajte ponovno!");
						break;
					case APPLICATION_STATE.StartModalForChangingTemp:
						// If the page is hidden by then, the list is only re-enabled. Taps are
						// allowed again either way.
						if (this.IsVisible)
						{
							EnableListCloseProgressBarOpenLogicModal(OnChangedTemperature);
						}
						else
						{
							EnableListAndRemoveProgressBar();
						}

						CanPressAgain = true;
						currentAppState = APPLICATION_STATE.WaitingForAction;
						break;
					case APPLICATION_STATE.SendLogic:
						// The count of the device's logics of the same type is sent along with the
						// logic. Command type 2 routes the Logic reply to SendLogicSucceeded or
						// SendLogicFailed. With no adapter, the state stays SendLogic and this
						// case runs again on the next pass.
						if (App.nAdapter != null)
						{
							DisableListAndOpenProgressBar();
							CanSendNewType = false;
							int numberOfLogics = App.Db.GetLogicForDeviceOfType(selectedDevice.RowId, selectedLogic.LogicType).ToList().Count;
							selectedLogic.TypeOfCommandSended = 2;
							currentAppState = APPLICATION_STATE.WaitingForResponse;
							App.nAdapter.SendLogicConfiguration(selectedLogic, numberOfLogics);
						}
						break;
					case APPLICATION_STATE.SendLogicSucceeded:
						EnableListAndRemoveProgressBar();
						CanSendNewType = true;
						// Non-type-3 logic is followed by a database push. Example: LogicType 2
						// goes to SendDb, while LogicType 3 ends here with a toast.
						if (selectedLogic.LogicType != 3)
						{
							currentAppState = APPLICATION_STATE.SendDb;
						}
						else
						{
							currentAppState = APPLICATION_STATE.WaitingForAction;
							writeToUI("Postavke su uspješno pohranjene u uređaj!");
						}
						break;
					case APPLICATION_STATE.SendLogicFailed:
						currentAppState = APPLICATION_STATE.WaitingForAction;
						writeToUI("Greška prilikom pohranjivanja podataka u uređaj!");
						break;
					case APPLICATION_STATE.SendNewInputOutputConfiguration:
						// Command type 2 sends the reply to the configuration branch of
						// OnReceiveParseAndUpdate, where a status above zero counts as success.
						changedInputOutput.TypeOfCommandSended = 2;
						currentAppState = APPLICATION_STATE.WaitingForResponse;
						await App.nAdapter.SendNewInputOutputConfiguration(changedInputOutput);
						break;
					case APPLICATION_STATE.SendIOConfigurationSucceeded:
						CanPressAgain = true;
						// A saved configuration is followed by a database push, as after a
						// non-temperature logic.
						currentAppState = APPLICATION_STATE.SendDb;
						break;
					case APPLICATION_STATE.SendIoConfigurationFailed:
						// The toast is shown once and the page takes taps again, so the user can
						// try again.
						CanPressAgain = true;
						currentAppState = APPLICATION_STATE.WaitingForAction;
						writeToUI("Konfiguracija nije uspješno spremljena, molimo pokušajte ponovno!");
						break;
					case APPLICATION_STATE.SendDb:
						// The reply has request BAZA_SET, and a status above zero means success.
						currentAppState = APPLICATION_STATE.WaitingForResponse;
						App.nAdapter.SendNewDb(selectedDevice.RowId);
						break;
					case APPLICATION_STATE.SendDbSucceeded:
						currentAppState = APPLICATION_STATE.WaitingForAction;
						writeToUI("Konfiguracija uspješno spremljena!");
						break;
					case APPLICATION_STATE.SendDbFailed:
						currentAppState = APPLICATION_STATE.WaitingForAction;
						writeToUI("Konfiguracija nije uspješno spremljena, molimo pokušajte ponovno!");
						break;
					// Ends the thread. The next OnAppearing starts a new worker in
					// WaitingForAction.
					case APPLICATION_STATE.ExitThread:
						return;
				}

				// The 50 ms pause is the most time between a handler setting a state and the
				// worker acting on it.
				Thread.Sleep(50);
			}
		}

		

		/// <summary>
		/// Called from OnAppearing. After a pause the link is rebuilt; otherwise only temperature
		/// polling restarts, directly, so that a send an editor queued just before closing keeps its
		/// state. Offline pages do neither.
		/// </summary>
		public async void WakeUpFromPause()
		{
			if (!OfflineEnabled)
			{
				if (App.AppisInPause)
				{
					currentAppState = APPLICATION_STATE.Reconnect;
				}
				else
				{
					App.nAdapter?.startGettingTempValue();
				}
			}
		}

		protected override void OnAppearing()
		{
			if(OfflineEnabled)
			{
				// An offline page is drawn at half opacity.
				this.Opacity = 0.5;
			}
			base.OnAppearing();
			// One worker per process because workerThread is static. A new one starts only if the
			// previous thread has ended, and then idle, since the last page may have left ExitThread.
			if (workerThread == null || !workerThread.IsAlive == true)
			{
				currentAppState = APPLICATION_STATE.WaitingForAction;
				workerThread = new Thread(new ThreadStart(ApplicationStateMachine));
				workerThread.Start();
			}
			
			WakeUpFromPause();
		}

		/// <summary>
		/// Tap handler. In settings mode it offers editors chosen by tile kind and subtype.
		/// Otherwise it hands the tile to the worker. CanPressAgain, checked and cleared under
		/// _lockpress, lets only one action run at a time.
		/// </summary>
		private async void InputOutputsList_SelectionChanged(object sender, ItemSelectionChangedEventArgs e)
		{
			SfListView inputOutputsList = (SfListView)sender;
			DependencyService.Get<IVibrate>().Vibrate();
			lock (_lockpress)
			{
				// A null selection, or a tap while another action is pending, only clears the
				// selection.
				if (!CanPressAgain || inputOutputsList.SelectedItem == null)
				{
					inputOutputsList.SelectedItem = null;
					return;
				}

				CanPressAgain = false;
			}


			// Settings mode. Inputs use type-1 logic matched by signal. Outputs of subtype 1 use
			// type-6 logic and subtype 19 type-5 logic, both matched by controlled output. Subtype
			// 2 edits the tile itself. Temperature tiles use types 2 and 7.
			if (SettingsActivated)
			{

				InputOutput inputOutput = (InputOutput)inputOutputsList.SelectedItem;
				if (inputOutput != null)
				{
					if (inputOutput.TypeId == (int)InputOutput.TYPE.INPUT)
					{
						List<Logic> logicList = App.Db.GetLogicForDeviceOfTypeAndSignal(selectedDevice.RowId, 1, inputOutput.Signal).ToList();

						// With more than one logic, the sheet lists each logic name plus rename.
						// The chosen text is matched back by name, so of two logics with the same
						// name, the first one opens.
						if (logicList != null && logicList.Count > 1)
						{
							List<string> actions = new List<string>();
							for (int i = 0; i < logicList.Count; i++)
							{
								actions.Add(logicList[i].Name);
							}
							actions.Add("Promjena naziva");

							// The sheet returns the text of the cancel button when the user
							// cancels, which is why the result is compared with that text.
							string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, actions.ToArray());

							if (action.Equals("Odustani"))
							{
								isModalOpen = false;
								CanPressAgain = true;
								inputOutputsList.SelectedItem = null;
								return;
							}
							else if (action.Equals("Promjena naziva"))
							{
								ChangeNameIcon model = new ChangeNameIcon
								{
									BindingContext = inputOutput
								};
								model.DeviceChanged = OnChangingName;
								await Navigation.PushModalAsync(model);
							}
							else
							{
								for (int i = 0; i < logicList.Count; i++)
								{
									if (action.Equals(logicList[i].Name))
									{
										InputOutputLogic inputOutputLogic = new InputOutputLogic
										{
											BindingContext = logicList[i]
										};
										inputOutputLogic.DeviceChanged = OnChangedTemperature;
										await Navigation.PushModalAsync(inputOutputLogic);
										break;
									}
								}
							}

						}
						else if (logicList != null && logicList.Count == 1)
						{
							// With exactly one logic, the sheet lists that logic's name plus
							// rename, and picking the name opens logicList[0].
							List<string> actions = new List<string>();
							for (int i = 0; i < logicList.Count; i++)
							{
								actions.Add(logicList[i].Name);
							}
							actions.Add("Promjena naziva");

							string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, actions.ToArray());

							if (action.Equals("Odustani"))
							{
								isModalOpen = false;
								CanPressAgain = true;
								inputOutputsList.SelectedItem = null;
								return;
							}
							else if (action.Equals("Promjena naziva"))
							{
								ChangeNameIcon model = new ChangeNameIcon
								{
									BindingContext = inputOutput
								};
								model.DeviceChanged = OnChangingName;
								await Navigation.PushModalAsync(model);
							}
							else
							{
								InputOutputLogic inputOutputLogic = new InputOutputLogic
								{
									BindingContext = logicList[0]
								};
								inputOutputLogic.DeviceChanged = OnChangedTemperature;
								await Navigation.PushModalAsync(inputOutputLogic);
							}
						}
						else
						{
							// No logic is linked to this input, so rename is the only option.
							string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, "Promjena naziva");
							if (action.Equals("Odustani"))
							{
								isModalOpen = false;
								CanPressAgain = true;
								inputOutputsList.SelectedItem = null;
								return;
							}
							ChangeNameIcon model = new ChangeNameIcon
							{
								BindingContext = inputOutput
							};
							model.DeviceChanged = OnChangingName;
							await Navigation.PushModalAsync(model);
						}

						// PushModalAsync finishes once the editor is shown, so taps are allowed
						// again while it is still open. Its DeviceChanged callback later queues
						// the send.
						isModalOpen = false;
						CanPressAgain = true;
						inputOutputsList.SelectedItem = null;

					}
					else if (inputOutput.TypeId == (int)InputOutput.TYPE.OUTPUT && inputOutput.SubTypeId == 1)
					{
						// Created before the sheet and bound only once a logic is chosen.
						ResetLogic resetLogic = new ResetLogic();
						List<Logic> logicList = App.Db.GetLogicForDeviceOfTypeAndControlOutput(selectedDevice.RowId, 6, inputOutput.Signal).ToList();

						if (logicList != null && logicList.Count > 1)
						{
							List<string> actions = new List<string>();
							for (int i = 0; i < logicList.Count; i++)
							{
								actions.Add(logicList[i].Name);
							}
							actions.Add("Promjena naziva");

							string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, actions.ToArray());

							if (action.Equals("Odustani"))
							{
								isModalOpen = false;
								CanPressAgain = true;
								inputOutputsList.SelectedItem = null;
								return;
							}
							else if (action.Equals("Promjena naziva"))
							{
								ChangeNameIcon model = new ChangeNameIcon
								{
									BindingContext = inputOutput
								};
								model.DeviceChanged = OnChangingName;
								await Navigation.PushModalAsync(model);
							}
							else
							{
								for (int i = 0; i < logicList.Count; i++)
								{
									if (action.Equals(logicList[i].Name))
									{
										resetLogic.BindingContext = logicList[i];
										resetLogic.DeviceChanged = HandleInputOutputDetailChanged;
										await Navigation.PushModalAsync(resetLogic);
										break;
									}
								}
							}

						}
						else if (logicList != null && logicList.Count == 1)
						{
							List<string> actions = new List<string>();
							for (int i = 0; i < logicList.Count; i++)
							{
								actions.Add(logicList[i].Name);
							}
							actions.Add("Promjena naziva");

							string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, actions.ToArray());

							if (action.Equals("Odustani"))
							{
								isModalOpen = false;
								CanPressAgain = true;
								inputOutputsList.SelectedItem = null;
								return;
							}
							else if (action.Equals("Promjena naziva"))
							{
								ChangeNameIcon model = new ChangeNameIcon
								{
									BindingContext = inputOutput
								};
								model.DeviceChanged = OnChangingName;
								await Navigation.PushModalAsync(model);
							}
							else
							{
								resetLogic.BindingContext = logicList[0];
								resetLogic.DeviceChanged = HandleInputOutputDetailChanged;
								await Navigation.PushModalAsync(resetLogic);
							}
						}
						else
						{
							string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, "Promjena naziva");
							if (action.Equals("Odustani"))
							{
								isModalOpen = false;
								CanPressAgain = true;
								inputOutputsList.SelectedItem = null;
								return;
							}
							ChangeNameIcon model = new ChangeNameIcon
							{
								BindingContext = inputOutput
							};
							model.DeviceChanged = OnChangingName;
							await Navigation.PushModalAsync(model);
						}
						isModalOpen = false;
						CanPressAgain = true;
						inputOutputsList.SelectedItem = null;
					}
					else if (inputOutput.TypeId == (int)InputOutput.TYPE.OUTPUT && inputOutput.SubTypeId == 2)
					{
						// Subtype 2 binds the editor to the tile itself.
						// HandleInputOutputDetailChanged therefore receives an InputOutput and
						// saves it as a sensor, not as a logic.
						string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, "Promjena parametra", "Promjena naziva");
						if (action.Equals("Odustani"))
						{
							isModalOpen = false;
							CanPressAgain = true;
							inputOutputsList.SelectedItem = null;
							return;
						}
						else if (action.Equals("Promjena naziva"))
						{
							ChangeNameIcon model = new ChangeNameIcon
							{
								BindingContext = inputOutput
							};
							model.DeviceChanged = OnChangingName;
							await Navigation.PushModalAsync(model);
						}
						else
						{
							AskUserForTimeout askUserForTimeout = new AskUserForTimeout
							{
								BindingContext = inputOutput
							};
							askUserForTimeout.DeviceChanged = HandleInputOutputDetailChanged;
							await Navigation.PushModalAsync(askUserForTimeout);
							// This branch has no reset of its own. The common reset after the
							// branches allows taps again.
							isModalOpen = false;
						}


					}
					else if (inputOutput.TypeId == (int)InputOutput.TYPE.OUTPUT && inputOutput.SubTypeId == 19)
					{
						AskUserForTimeout askUserForTimeout = new AskUserForTimeout();
						// With no type-5 logic no sheet is shown, so the tap only resets the flags
						// below.
						List<Logic> logicList= App.Db.GetLogicForDeviceOfTypeAndControlOutput(selectedDevice.RowId, 5, inputOutput.Signal).ToList();

						if (logicList != null && logicList.Count > 1)
						{
							List<string> actions = new List<string>();
							for (int i = 0; i < logicList.Count; i++)
							{
								actions.Add(logicList[i].Name);
							}
							actions.Add("Promjena naziva");

							string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, actions.ToArray());

							if (action.Equals("Odustani"))
							{
								isModalOpen = false;
								CanPressAgain = true;
								inputOutputsList.SelectedItem = null;
								return;
							}
							else if (action.Equals("Promjena naziva"))
							{
								ChangeNameIcon model = new ChangeNameIcon
								{
									BindingContext = inputOutput
								};
								model.DeviceChanged = OnChangingName;
								await Navigation.PushModalAsync(model);
							}
							else
							{
								for (int i = 0; i < logicList.Count; i++)
								{
									if (action.Equals(logicList[i].Name))
									{
										askUserForTimeout.BindingContext = logicList[i];
										askUserForTimeout.DeviceChanged = HandleInputOutputDetailChanged;
										await Navigation.PushModalAsync(askUserForTimeout);
										break;
									}
								}
							}
						}
						else if(logicList != null && logicList.Count == 1)
						{
							// With a single logic the sheet offers a parameter change and rename,
							// and the parameter choice edits logicList[0].
							string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, "Promjena parametra", "Promjena naziva");

							if (action.Equals("Odustani"))
							{
								isModalOpen = false;
								CanPressAgain = true;
								inputOutputsList.SelectedItem = null;
								return;
							}else if (action.Equals("Promjena naziva"))
							{
								ChangeNameIcon model = new ChangeNameIcon
								{
									BindingContext = inputOutput
								};
								model.DeviceChanged = OnChangingName;
								await Navigation.PushModalAsync(model);
							}else
							{
								askUserForTimeout.BindingContext = logicList[0];
								askUserForTimeout.DeviceChanged = HandleInputOutputDetailChanged;
								await Navigation.PushModalAsync(askUserForTimeout);
							}
						}

						isModalOpen = false;
						CanPressAgain = true;
						inputOutputsList.SelectedItem = null;

					}
					else if (inputOutput.TypeId == (int)InputOutput.TYPE.TEMP)
					{
						// Four cases: no logic offers rename only, alarm logic alone opens the
						// alarm editor, logger logic alone offers chart and logger options, and
						// both offer everything.
						List<Logic> tempLogic = App.Db.GetLogicForDeviceOfTypeAndSignal(selectedDevice.RowId, 2, inputOutput.Signal).ToList();
						List<Logic> loggerLogic = App.Db.GetLogicForDeviceOfTypeAndSignal(selectedDevice.RowId, 7, inputOutput.Signal).ToList();

						if ((loggerLogic == null || loggerLogic.Count == 0) && (tempLogic == null || tempLogic.Count == 0))
						{
							string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, "Promjena naziva");

							if (action.Equals("Odustani"))
							{
								isModalOpen = false;
								CanPressAgain = true;
								inputOutputsList.SelectedItem = null;
								return;
							}
							ChangeNameIcon model = new ChangeNameIcon
							{
								BindingContext = inputOutput
							};
							model.DeviceChanged = OnChangingName;
							await Navigation.PushModalAsync(model);
						}
						else if (loggerLogic == null || loggerLogic.Count == 0)
						{
							// The helper is async void and not awaited, so the flags below are
							// reset while its sheet is still showing.
							ShowTempAlarmLogicEdit(tempLogic, inputOutput);
						}
						else if (tempLogic == null || tempLogic.Count == 0)
						{
							askForChart(loggerLogic, selectedDevice.SerialNumber, inputOutput.Signal.ToString(), inputOutput);
						}
						else
						{
							string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, "Logika/e logiranja temperature", "Prikaz grafa temperature", "Logika/e alarmiranja temperature", "Promjena naziva");
							
							switch (action)
							{
								case "Logika/e logiranja temperature":
									ShowTempLoggerLogicEdit(loggerLogic);
									break;
								case "Logika/e alarmiranja temperature":
									ShowTempAlarmLogicEdit(tempLogic, inputOutput);
									break;
								case "Prikaz grafa temperature":
									ShowChart chart = new ShowChart(selectedDevice.SerialNumber, inputOutput.Signal.ToString());
									await Navigation.PushModalAsync(chart);
									break;
								case "Promjena naziva":
									ChangeNameIcon model = new ChangeNameIcon
									{
										BindingContext = inputOutput
									};
									model.DeviceChanged = OnChangingName;
									await Navigation.PushModalAsync(model);
									break;
							}
						}

						isModalOpen = false;
						CanPressAgain = true;
						inputOutputsList.SelectedItem = null;
					}
					else
					{
						isModalOpen = false;
					}
				}
				else
				{
					isModalOpen = false;
				}
				// Every settings path that does not return early ends here, so taps are allowed
				// again even if an inner branch already reset the flag.
				CanPressAgain = true;
				inputOutputsList.SelectedItem = null;
			}
			else
			{
				// Normal mode. CanPressAgain stays false until the worker refuses the press or the
				// device reply arrives.
				selectedInputOutput = (InputOutput)inputOutputsList.SelectedItem;
				currentAppState = APPLICATION_STATE.SendNewStateOfInputOutput;
				if(inputOutputsList.SelectedItem!=null)
				{
					inputOutputsList.SelectedItem = null;
				}
			}
		}

		

		private void EnableListAndRemoveProgressBar()
		{
			// Marshalled to the main thread because the worker calls it.
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
			 {
				 inputOutputsList.IsEnabled = true;
				 progressBar.IsVisible = false;
				 progressBar.IsRunning = false;
			 });
		}

		private void DisableListAndOpenProgressBar()
		{
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
			 {
				 inputOutputsList.IsEnabled = false;
				 progressBar.IsVisible = true;
				 progressBar.IsRunning = true;
			 });
		}

		/// <summary>
		/// Fills the scale from stored desired-temperature settings for this device serial and
		/// logic RowId, if any, and copies the tile's current reading. Then, on the main thread, it
		/// opens the circular editor in its own navigation bar. Its DeviceChanged event runs the
		/// given handler, which queues SendLogic.
		/// </summary>
		private void EnableListCloseProgressBarOpenLogicModal(EventHandler action)
		{
			var tempSettings = App.Db.GetDesiredTemperatureSettingsDevice(selectedDevice.SerialNumber, selectedLogic.RowId);
			if (tempSettings != null)
			{
				selectedLogic.MinScale = tempSettings.Min;
				selectedLogic.MaxScale = tempSettings.Max;
			}

			if (selectedInputOutput != null)
			{
				selectedLogic.CurrentTempValue = selectedInputOutput.CurrentStateValue;
			}
			Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
			{
				inputOutputsList.IsEnabled = true;
				progressBar.IsVisible = false;
				progressBar.IsRunning = false;
				CircularDesiredTemp circularDesiredTemp = new CircularDesiredTemp(selectedDevice.SerialNumber, selectedLogic);
				circularDesiredTemp.DeviceChanged += action;
				circularDesiredTemp.Title = "Podešavanje temperature";
				NavigationPage modal = new NavigationPage(circularDesiredTemp)
				{
					BarBackgroundColor = Color.Black,
					BarTextColor = Color.White
				};
				// Pushed on the application's main page, not on this page's navigation.
				await Application.Current.MainPage.Navigation.PushModalAsync(modal);

			});

		}

		/// <summary>
		/// Blocks on DeviceList.cannOpenNexTView, which getAllNodesAndUpdate sets after a full
		/// status pass, and only then restores the list.
		/// </summary>
		private async Task removeProgressBar()
		{
			DeviceList.cannOpenNexTView.WaitOne();//ovo je za kasnije jer ce se iz Devices listi raditi cancellationSrc.Cancell, pa je bitno sacekat dok to ne zavrsi te otkaze GetStatusTread, tek onda mozemo doci do ovdje

			EnableListAndRemoveProgressBar();

		}


		/// <summary>
		/// Online pages queue the stop of temperature polling. OnAppearing restarts it through
		/// WakeUpFromPause.
		/// </summary>
		protected override void OnDisappearing()
		{
			if (!OfflineEnabled)
			{
				currentAppState = APPLICATION_STATE.StopGettingTemperature;
			}
			
			base.OnDisappearing();
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			// On iOS the list is inset by the safe-area top and bottom, so tiles stay clear of the
			// notch and the home indicator.
			if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
			{
				var safeInsets = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<Xamarin.Forms.PlatformConfiguration.iOS>());
				inputOutputsList.Margin = new Thickness(0, safeInsets.Top, 0, safeInsets.Bottom);
			}
		}

		/// <summary>
		/// Turns a cell tap into a selection on the parent list, which then raises the selection
		/// handler. Offline pages ignore it.
		/// </summary>
		private void OnCellTapped(object sender, EventArgs e)
		{
			if(OfflineEnabled)
			{
				return;
			}
			((ListView)((ViewCell)sender).Parent).SelectedItem = ((ViewCell)sender).BindingContext;
		}

		/// <summary>
		/// Editors pass the edited Logic as sender. It is saved and then queued for sending, with
		/// the reply handled by SendLogicSucceeded or SendLogicFailed.
		/// </summary>
		private void OnChangedTemperature(object sender, EventArgs e)
		{
			if (OfflineEnabled)
			{
				return;
			}

			selectedLogic = (Logic)sender;
			App.Db.UpdateLogic(selectedLogic);
			currentAppState = APPLICATION_STATE.SendLogic;
		}

		/// <summary>
		/// The renamed item is saved and then sent as a configuration. The reply then goes through
		/// SendIOConfigurationSucceeded to a database push.
		/// </summary>
		private void OnChangingName(object sender, EventArgs e)
		{
			if (OfflineEnabled)
			{
				return;
			}

			changedInputOutput = (InputOutput)sender;
			App.Db.UpdateInputOutput(changedInputOutput);
			currentAppState = APPLICATION_STATE.SendNewInputOutputConfiguration;
		}

		/// <summary>
		/// The sender's runtime type decides between saving a logic and saving a sensor. A save
		/// counts as successful when the update returns the item's Id. The user is then asked
		/// whether to push the change, and answering no keeps it only in the database.
		/// </summary>
		private async void HandleInputOutputDetailChanged(object sender, EventArgs e) //novi detalji senzora
		{
			if (OfflineEnabled)
			{
				return;
			}

			try
			{
				Logic logic = null;
				changedInputOutput = null;
				// An exact type check, so only a Logic itself takes the logic branch. Anything
				// else is cast to InputOutput, and a failed cast lands in the catch below.
				bool isLogic = sender.GetType() == typeof(Logic);

				if (isLogic)
				{
					logic = (Logic)sender;

					if (App.Db.UpdateLogic(logic) == logic.Id)
					{
						DependencyService.Get<IToast>().ShortAlert("Logika je uspješno modificirana!");
					}
					else
					{
						DependencyService.Get<IToast>().ShortAlert("Logika nije uspješno modificirana! Molimo pokušajte kasnije!");
						return;
					}
				}
				else
				{
					changedInputOutput = (InputOutput)sender;

					if (App.Db.UpdateInputOutput(changedInputOutput) == changedInputOutput.Id)
					{
						DependencyService.Get<IToast>().ShortAlert("Senzor je uspješno modificiran!");
					}
					else
					{
						DependencyService.Get<IToast>().ShortAlert("Senzor nije uspješno modificiran! Molimo pokušajte kasnije!");
						return;
					}
				}


				if (await DisplayAlert("Konfiguracija!", "Želite li poslati novu konfiguraciju u uređaj?", "Da", "Ne"))
				{
					if (isLogic)
					{
						selectedLogic = logic;
						currentAppState = APPLICATION_STATE.SendLogic;
					}
					else
					{
						currentAppState = APPLICATION_STATE.SendNewInputOutputConfiguration;
					}
				}
			}
			catch (Exception)
			{
				DependencyService.Get<IToast>().ShortAlert("Nešto je pošlo po zlu, molimo pokušajte ponovno!");
			}

		}



		/// <summary>
		/// Resets all press and send flags and settings mode, and reloads everything for the device
		/// from the database. Tiles appear in PositionIndexInApp order.
		/// </summary>
		public void initList(Device device)
		{
			CanSendNewType = true;
			CurrentIndex = 0;
			ErrorIndex = 0;
			ErrorOccured = false;
			CanPressAgain = true;
			SettingsActivated = false;
			selectedDevice = device;
			isModalOpen = false;

			logicList = new List<Logic>();
			logicList = App.Db.GetAllLogicForDevice(selectedDevice.RowId).ToList();

			listOfInputOutputs = App.Db.GetInputOutputsForDevice(selectedDevice.RowId).ToList();

			listOfInputsOutputsType = App.Db.GetInputOutputTypes().ToList();

			listOfInputsOutputsSubType = App.Db.GetInputOutputSubTypes().ToList();

			listOfOutputsInputs = new ObservableCollection<InputOutput>();

			// The sorted collection holds the same objects as listOfInputOutputs. Updates found by
			// signal lookups therefore change what the tiles show.
			listOfInputOutputs.OrderBy(i => i.PositionIndexInApp).ToList().ForEach(listOfOutputsInputs.Add);



			inputOutputsList.ItemsSource = listOfOutputsInputs;
		}

		/// <summary>
		/// Unbinds the list and empties the loaded lists. The logicList null check stands for all
		/// five because initList fills them together. Unless deleteNAdapter is false, the reply,
		/// error and disconnect handlers are removed, but the adapter stays open.
		/// </summary>
		public void clearList(bool deleteNAdapter=true)
		{
			inputOutputsList.ItemsSource = null;
			if (logicList != null)
			{
				logicList.Clear();
				listOfInputOutputs.Clear();
				listOfInputsOutputsType.Clear();
				listOfInputsOutputsSubType.Clear();
				listOfOutputsInputs.Clear();
				logicList = null;
				listOfInputOutputs = null;
				listOfInputsOutputsType = null;
				listOfInputsOutputsSubType = null;
				listOfOutputsInputs = null;
			}
			if (App.nAdapter != null & deleteNAdapter)
			{
				App.nAdapter.receivedNewMessage -= OnReceive;
				App.nAdapter.errorDuringConnection -= onErrorDuringConnection;
				App.nAdapter.disconnected -= onDisconected;
			}

		}


		/// <summary>
		/// A long press passes the item's Id to the gesture handler as its sender.
		/// </summary>
		private void ListView_ItemHolding(object sender, ItemHoldingEventArgs e)
		{
			if (e.ItemData != null)
			{
				InputOutput inputOutput = (InputOutput)e.ItemData;
				GesturesContentView_GestureRecognized(inputOutput.Id, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Only outputs of subtype 19 react to a long press. Every other item gives the press right
		/// back at once.
		/// </summary>
		private async void GesturesContentView_GestureRecognized(object sender, EventArgs e)
		{
			DependencyService.Get<IVibrate>().Vibrate();
			lock (_lockpress) //ne trebaju lockovi jer se sve poziva sa glavne da, ali cu stavit ipak
			{
				if (!CanPressAgain)
				{
					return;
				}

				CanPressAgain = false;
			}

			// The sender is an Id, boxed by ListView_ItemHolding and parsed back from its text.
			int id = int.Parse(sender.ToString());
			InputOutput inputOutput = listOfInputOutputs.FirstOrDefault(x => x.Id == id);

			if (inputOutput!=null && inputOutput.TypeId == (int)InputOutput.TYPE.OUTPUT && inputOutput.SubTypeId == 19)
			{
				selectedInputOutput = inputOutput;
				currentAppState = APPLICATION_STATE.SendNewStateOfInputOutputLongPress;
			}
			else
			{
				CanPressAgain = true;
			}

		}


		/// <summary>
		/// More than one alarm logic lists the names plus rename. A single one offers parameter or
		/// rename. None shows nothing. The alarm editor reports through OnChangedTemperature, which
		/// queues SendLogic.
		/// </summary>
		private async void ShowTempAlarmLogicEdit(List<Logic> alarmLogic, InputOutput inputOutput)
		{
			if (alarmLogic != null && alarmLogic.Count > 1)
			{
				List<string> actions = new List<string>();
				for (int i = 0; i < alarmLogic.Count; i++)
				{
					actions.Add(alarmLogic[i].Name);
				}
				actions.Add("Promjena naziva");

				string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, actions.ToArray());

				if (action.Equals("Odustani"))
				{
					return;
				}
				else if (action.Equals("Promjena naziva"))
				{
					ChangeNameIcon model = new ChangeNameIcon
					{
						BindingContext = inputOutput
					};
					model.DeviceChanged = OnChangingName;
					await Navigation.PushModalAsync(model);
				}
				else
				{
					for (int i = 0; i < alarmLogic.Count; i++)
					{
						if (action.Equals(alarmLogic[i].Name))
						{
							TempAlarmLogic tempAlarmLogic = new TempAlarmLogic
							{
								BindingContext = alarmLogic[i]
							};
							tempAlarmLogic.DeviceChanged = OnChangedTemperature;
							await Navigation.PushModalAsync(tempAlarmLogic);
							break;
						}
					}
				}

			}
			else if (alarmLogic != null && alarmLogic.Count == 1)
			{
				string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, "Promjena parametra", "Promjena naziva");
				if (action.Equals("Odustani"))
				{
					isModalOpen = false;
					return;
				}
				else if (action.Equals("Promjena naziva"))
				{
					ChangeNameIcon model = new ChangeNameIcon
					{
						BindingContext = inputOutput
					};
					model.DeviceChanged = OnChangingName;
					await Navigation.PushModalAsync(model);
				}
				else
				{
					TempAlarmLogic tempAlarmLogic = new TempAlarmLogic
					{
						BindingContext = alarmLogic[0]
					};
					tempAlarmLogic.DeviceChanged = OnChangedTemperature;
					await Navigation.PushModalAsync(tempAlarmLogic);
				}
			}
		}

		/// <summary>
		/// Used when a temperature sensor has logger logic but no alarm logic. The chart is opened
		/// for the device serial and the sensor's signal as text.
		/// </summary>
		private async void askForChart(List<Logic> loggerLogic, string serialNumber, string Signal, InputOutput inputOutput)
		{

			string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, "Logika/e logiranja temperature", "Prikaz grafa temperature", "Promjena naziva");

			switch (action)
			{
				case "Logika/e logiranja temperature":
					ShowTempLoggerLogicEdit(loggerLogic);
					break;
				case "Prikaz grafa temperature":
					ShowChart chart = new ShowChart(serialNumber, Signal);
					await Navigation.PushModalAsync(chart);
					break;
				case "Promjena naziva":
					ChangeNameIcon model = new ChangeNameIcon
					{
						BindingContext = inputOutput
					};
					model.DeviceChanged = OnChangingName;
					await Navigation.PushModalAsync(model);
					break;
			}

		}

		/// <summary>
		/// Before the logger editor opens, the logic's TempList gets the device's temperature
		/// sensors, freshly read from the database. An extra entry with signal 255 is placed first.
		/// </summary>
		private async void ShowTempLoggerLogicEdit(List<Logic> loggerLogic)
		{
			if (loggerLogic != null && loggerLogic.Count > 1)
			{
				List<string> actions = new List<string>();
				for (int i = 0; i < loggerLogic.Count; i++)
				{
					actions.Add(loggerLogic[i].Name);
				}
				
				string action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, actions.ToArray());

				if (action.Equals("Odustani"))
				{
					return;
				}
				else
				{
					for (int i = 0; i < loggerLogic.Count; i++)
					{
						if (action.Equals(loggerLogic[i].Name))
						{
							LoggerLogic tempLoggingLogic = new LoggerLogic();


							InputOutput spremanjeUcestalost = new InputOutput(); //za dodavanje stavke kada se ne logira
							spremanjeUcestalost.Signal = 255;
							spremanjeUcestalost.Name = "Ne koristi";
							spremanjeUcestalost.Description = "Ne koristi";
							
							loggerLogic[i].TempList = App.Db.GetInputOutputsForDevice(selectedDevice.RowId).ToList().Where(x => x.TypeId == (int)InputOutput.TYPE.TEMP).ToList();


							loggerLogic[i].TempList.Insert(0,spremanjeUcestalost); //stavljamo opciju da se ne sprema fajl
							
							tempLoggingLogic.BindingContext = loggerLogic[i];
							tempLoggingLogic.DeviceChanged = OnChangedTemperature;
							
							await Navigation.PushModalAsync(tempLoggingLogic);

							break;
						}
					}
				}

			}
			else if (loggerLogic != null && loggerLogic.Count == 1)
			{
				// The single-logic case opens the editor directly, with no sheet.
				LoggerLogic tempLoggingLogic = new LoggerLogic();

				InputOutput spremanjeUcestalost = new InputOutput(); //za dodavanje stavke kada se ne logira
				spremanjeUcestalost.Signal = 255;
				spremanjeUcestalost.Name = "Ne koristi";
				spremanjeUcestalost.Description = "Ne koristi";

				loggerLogic[0].TempList = App.Db.GetInputOutputsForDevice(selectedDevice.RowId).ToList().Where(x => x.TypeId == (int)InputOutput.TYPE.TEMP).ToList();


				loggerLogic[0].TempList.Insert(0, spremanjeUcestalost); //stavljamo opciju da se ne sprema fajl

				tempLoggingLogic.BindingContext = loggerLogic[0];
				tempLoggingLogic.DeviceChanged = OnChangedTemperature;

				await Navigation.PushModalAsync(tempLoggingLogic);
			}
		}

		#region ON_RECEIVE_TO_DO

		/// <summary>
		/// An async void wrapper so the adapter's event can await parsing. Exceptions are caught
		/// inside the parse method.
		/// </summary>
		public async void OnReceive(object sender, EventArgs e)
		{
			await OnReceiveParseAndUpdate(sender);

		}

		/// <summary>
		/// A non-success status is routed by what the request was. A success carries an ASCII XML
		/// body that parseXMLAndUpdateUI dispatches. Every exception is swallowed, so a malformed
		/// reply changes nothing.
		/// </summary>
		public async Task OnReceiveParseAndUpdate(object sender)
		{
			try
			{
				Reponse reponse = (sender as Reponse);

				if (reponse.status != (int)TerminalAdapter.STATUS.Success)
				{
					if (reponse.Request != null)
					{

						if (reponse.Request.GetType() == typeof(InputOutput))
						{
							InputOutput comming = (InputOutput)reponse.Request;
							InputOutput inputOutput = null;

							// First throws if the item is no longer listed, and the outer catch
							// drops the reply.
							inputOutput = listOfOutputsInputs.First(x => x.Id == comming.Id);

							switch (inputOutput.TypeOfCommandSended)
							{
								case 1: //poslali smo za stanje senzora da ga otpustimo, odgovor od centrale je:
									{
										Console.WriteLine("Dobio za:" + inputOutput.Name);
										CanPressAgain = true;
										// For a state command, End marks the command as finished.
										// A subtype-1 tile then shows image "3". A subtype-19 tile
										// shows "2" if its value is 0, otherwise "1", and keeps
										// its image if the value is empty.
										if (reponse.status == (int)TerminalAdapter.STATUS.End)
										{
											switch (inputOutput.SubTypeId)
											{
												case 1:
													inputOutput.CurrentStateImage = "3";
													break;
												case 19:
													if (!String.IsNullOrEmpty(inputOutput.CurrentStateValue))
													{
														if (int.Parse(inputOutput.CurrentStateValue) == 0)
														{
															inputOutput.CurrentStateImage = "2";
														}
														else
														{
															inputOutput.CurrentStateImage = "1";
														}
													}
													break;
											}
										}
										break;
									}
								case 2: //poslali smo za temp logiku, odgovor je:
									{
										CanPressAgain = true;
										// For a configuration send, a status above zero counts as
										// saved.
										if (reponse.status > 0)
										{
											currentAppState = APPLICATION_STATE.SendIOConfigurationSucceeded;
										}
										else
										{
											currentAppState = APPLICATION_STATE.SendIoConfigurationFailed;
										}
										break;
									}

							}
						}
						else if (reponse.Request.GetType() == typeof(Logic))
						{
							switch (((Logic)reponse.Request).TypeOfCommandSended)
							{

								case 2: //dobili odgovor da je poslana logika u centralu
									{
										// For a logic send, End means success and status 1 leaves
										// the state unchanged, so the worker keeps waiting. Any
										// other status fails.
										if (reponse.status == (int)TerminalAdapter.STATUS.End)
										{
											currentAppState = APPLICATION_STATE.SendLogicSucceeded;
										}
										else if (reponse.status != 1)
										{
											currentAppState = APPLICATION_STATE.SendLogicFailed;
										}
										break;
									}

							}
						}
						else if (reponse.Request.ToString().Equals("BAZA_SET"))
						{
							// The database push is identified by the request's text.
							if (reponse.status > 0)
							{
								currentAppState = APPLICATION_STATE.SendDbSucceeded;
							}
							else
							{
								currentAppState = APPLICATION_STATE.SendDbFailed;
							}
						}
						else if (reponse.Request.Equals("USER_LOGIN"))
						{
							// The first byte of the login reply decides. ASCII 'Y' is accepted,
							// and anything else is a wrong PIN.
							if (reponse.message[0] == 'Y')
							{
								currentAppState = APPLICATION_STATE.LoginSucceeded;
							}
							else
							{
								currentAppState = APPLICATION_STATE.LoginFailed;
							}
						}
						else if (reponse.Request.Equals("LOGIC_GET"))
						{
							// Only status -1 is treated as a failed logic read. Other statuses
							// leave the worker waiting.
							if (reponse.status == -1)
							{
								currentAppState = APPLICATION_STATE.ReadingLogicFailed;
								//pogreska pri citanju
							}
						}
						else if (reponse.Request != null && (string)reponse.Request == ("GET_STATUS"))
						{
							// A negative status on a status request ends the refresh with an error
							// toast.
							if (reponse.status < 0)
							{
								currentAppState = APPLICATION_STATE.RefreshError;
							}
						}
					}
				}


				else
				{
					//u reponse.message dobijemo poruku u bytovima
					//u reponse.request ispise koji je zahtjev stigao {STATUS, LOGIC_SET...}

					
					messageReceive = Encoding.ASCII.GetString(reponse.message);

					xmlReceive.LoadXml(messageReceive);
					
					
					parseXMLAndUpdateUI(xmlReceive, reponse.Request);
				}
			}
			catch (Exception)
			{
			}
		}

		private async Task updateOutputAndInput(XmlNode parentNode, bool tryOnView=true, bool getFromDB = false)
		{
			try
			{
				foreach (XmlNode node in parentNode.ChildNodes)
				{
					InputOutput inputOutput = null;

					XmlNode idNode = searchInNode(node, "ID");

					// A node without an ID child gets -1, which matches no item.
					int signalId = idNode != null ? int.Parse(idNode.InnerText) : -1;

					XmlNode stateNode = searchInNode(node, "ST");

					if (node.Name == "O") //trebali bi glasit "OUTPUS"
					{
						if (getFromDB)
						{
							inputOutput = App.Db.GetInputOutputBySignalId(App.nAdapter.device.RowId,signalId, (int)InputOutput.TYPE.OUTPUT);
						}
						else
						{
							inputOutput = listOfInputOutputs.FirstOrDefault(x => x.Signal == signalId && x.TypeId == (int)InputOutput.TYPE.OUTPUT);
						}
						
						if (inputOutput != null)
						{
							// A missing ST child counts as "0", so the tile shows image "2".
							inputOutput.CurrentStateValue = stateNode != null ? stateNode.InnerText : "0";
							inputOutput = changePhoto(inputOutput);

							if(tryOnView)
							{
								updateIfViewIsOn(inputOutput);
							}
						}
						// In database mode an output state also drives the temperature sensor
						// watched by the first type-3 logic controlling that output. Example:
						// output 4 reports 1, and a type-3 logic with ControlOutput 4 and Signal 2
						// makes temperature sensor 2 show image "1" and saves it.
						if(getFromDB)
						{
							List<Logic> logic = new List<Logic>();
							logic = App.Db.GetLogicForDeviceOfTypeAndControlOutput(App.nAdapter.device.RowId, 3, signalId).ToList();
							if (logic != null && logic.Count > 0)
							{
								Logic l = logic[0];
								InputOutput temperature = App.Db.GetInputOutputBySignalId(App.nAdapter.device.RowId, l.Signal, (int)InputOutput.TYPE.TEMP);
								if (temperature != null)
								{
									temperature = changePhotoTemp(temperature, stateNode != null ? stateNode.InnerText : "0");
									App.Db.UpdateInputOutput(temperature);

								}
							}

						}
						else
						{
							// In memory mode the same link is found in logicList, and only the
							// on-screen copy of the sensor is changed.
							if (logicList != null && logicList.Count > 0)
							{
								Logic logic = logicList.FirstOrDefault(x => x.ControlOutput == signalId && x.LogicType == 3);

								if (logic != null)
								{
									InputOutput tempOutput = listOfInputOutputs.FirstOrDefault(x => x.TypeId == (int)InputOutput.TYPE.TEMP && x.Signal == logic.Signal);

									if (tryOnView)
									{
										var tempOutputOnScreen = listOfOutputsInputs.First(x => x.Id == tempOutput.Id);
										if (tempOutputOnScreen != null)
										{
											tempOutputOnScreen = changePhotoTemp(tempOutputOnScreen, stateNode != null ? stateNode.InnerText : "0");
										}
									}
								}

							}
						}
						
					}

					if (node.Name == "I") //trebali bi glasit "INPUTS"
					{
						if (getFromDB)
						{
							inputOutput = App.Db.GetInputOutputBySignalId(App.nAdapter.device.RowId, signalId, (int)InputOutput.TYPE.INPUT);
						}
						else
						{
							inputOutput = listOfInputOutputs.FirstOrDefault(x => x.Signal == signalId && x.TypeId == (int)InputOutput.TYPE.INPUT);
						}
						
						if (inputOutput != null)
						{
							inputOutput.CurrentStateValue = stateNode != null ? stateNode.InnerText : "0";
							inputOutput = changePhoto(inputOutput);

							if (tryOnView)
							{
								updateIfViewIsOn(inputOutput);
							}
						}
					}

					if (node.Name == "TEMPS")//temps nema child nodes ali ima child inner text, dakle stvari su drugacije
					{
						// More than two children means a list of ID and value pairs, with each ID
						// followed by its reading. The value has commas turned into dots, is
						// parsed invariantly and is shown with one decimal in the current culture
						// plus °C. Example: 21,46 becomes 21.46, which shows as 21.5°C in an
						// English culture.
						if (node.ChildNodes.Count > 2) //all temps
						{
							XmlNode xmlNode = null;

							for (int i = 0; i < node.ChildNodes.Count; i++)
							{
								xmlNode = node.ChildNodes[i];
								if (xmlNode.Name == "ID")
								{
									signalId = int.Parse(xmlNode.InnerText);

									if (getFromDB)
									{
										inputOutput = App.Db.GetInputOutputBySignalId(App.nAdapter.device.RowId, signalId, (int)InputOutput.TYPE.TEMP);
									}
									else
									{
										inputOutput = listOfInputOutputs.FirstOrDefault(x => x.Signal == signalId && x.TypeId == (int)InputOutput.TYPE.TEMP);
									}

									if (inputOutput != null)
									{
										inputOutput.CurrentStateValue = i + 1 < node.ChildNodes.Count ? float.Parse(node.ChildNodes[i + 1].InnerText.Replace(",", "."), CultureInfo.InvariantCulture).ToString("n1") + "°C" : "0";
										// Each reading is written to the file logger and saved at
										// once, because only the last item of the list reaches the
										// save after the branches.
										Logger.WriteTofile(inputOutput.Name, inputOutput.CurrentStateValue);
										App.Db.UpdateInputOutput(inputOutput);
										if (tryOnView)
										{
											updateIfViewIsOn(inputOutput);
										}

									}
								}
							}
						}
						else //one temp
						{
							// A single reading uses the ID and ST found at the top of the loop.
							if (getFromDB)
							{
								inputOutput = App.Db.GetInputOutputBySignalId(App.nAdapter.device.RowId, signalId, (int)InputOutput.TYPE.TEMP);
							}
							else
							{
								inputOutput = listOfInputOutputs.FirstOrDefault(x => x.Signal == signalId && x.TypeId == (int)InputOutput.TYPE.TEMP);
							}

							if (inputOutput != null)
							{
								inputOutput.CurrentStateValue = stateNode != null ? float.Parse(stateNode.InnerText.Replace(",", "."), CultureInfo.InvariantCulture).ToString("n1") + "°C" : "0";
								if (tryOnView)
								{
									updateIfViewIsOn(inputOutput);
								}
							}
						}
					}

					// Saves whatever item this node produced. For a multi-reading TEMPS node that
					// is the last sensor, which is saved a second time.
					if (inputOutput != null)
					{
						App.Db.UpdateInputOutput(inputOutput);
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}

		}

		/// <summary>
		/// The output state, not the sensor's own value, sets the image: 1 gives "1", any other
		/// number "2". int.Parse throws on non-numeric text.
		/// </summary>
		private InputOutput changePhotoTemp(InputOutput temp, string newState)
		{
			if (int.Parse(newState) == 1)
			{
				temp.CurrentStateImage = "1";
			}
			else
			{
				temp.CurrentStateImage = "2";
			}

			return temp;
		}

		/// <summary>
		/// Same mapping, based on the item's own CurrentStateValue.
		/// </summary>
		private InputOutput changePhoto(InputOutput inputOutput)
		{
			if (int.Parse(inputOutput.CurrentStateValue) == 1)
			{
				inputOutput.CurrentStateImage = "1";
			}
			else
			{
				inputOutput.CurrentStateImage = "2";
			}

			return inputOutput;
		}

		/// <summary>
		/// Only when the page is visible. The on-screen copy gets the value. A non-temperature tile
		/// also gets image "1" or "2", while a temperature tile only gets "2" if it has no image
		/// yet. First throws if the item is not shown.
		/// </summary>
		private void updateIfViewIsOn(InputOutput inputOutput)
		{
			if (this.IsVisible == true)
			{
				InputOutput outputFromScreen = null;
				outputFromScreen = listOfOutputsInputs.First(x => x.Id == inputOutput.Id);
				if (outputFromScreen != null)
				{
					outputFromScreen.CurrentStateValue = inputOutput.CurrentStateValue;
					if (inputOutput.TypeId != (int)InputOutput.TYPE.TEMP)
					{
						if (int.Parse(inputOutput.CurrentStateValue) == 1)
						{
							outputFromScreen.CurrentStateImage = "1";
						}
						else
						{
							outputFromScreen.CurrentStateImage = "2";
						}
					}
					else
					{
						if (outputFromScreen.CurrentStateImage == null || outputFromScreen.CurrentStateImage.Length == 0)
						{
							outputFromScreen.CurrentStateImage = "2";
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the first direct child of nodes with that name, or null. The call into deeper
		/// nodes does not change the result.
		/// </summary>
		private XmlNode searchInNode(XmlNode nodes, string name)
		{
			foreach (XmlNode node in nodes.ChildNodes)
			{
				if (node.Name == name)
				{
					return node;
				}
				else if (nodes.ChildNodes.Count > 0)
				{
					searchInNode(node, name);
				}
			}

			return null;
		}

		/// <summary>
		/// Updates from the OUTPUTS and INPUTS containers and then from the root's own children,
		/// which is where a TEMPS node sits. A missing container makes its pass throw inside
		/// updateOutputAndInput, where the error is only logged. The event set at the end releases
		/// removeProgressBar.
		/// </summary>
		private async Task getAllNodesAndUpdate(XmlNode node, bool updateUI, bool getFromDb = false)
		{
			XmlNode outputs = searchInNode(node, "OUTPUTS"); //koristilo bi se za status
			await updateOutputAndInput(outputs, updateUI, getFromDb);

			XmlNode inputs = searchInNode(node, "INPUTS"); //koristilo bi se za status
			await updateOutputAndInput(inputs, updateUI, getFromDb);

			await updateOutputAndInput(node, updateUI, getFromDb);

			DeviceList.cannOpenNexTView.Set();
		}

		/// <summary>
		/// Dispatches on the root element and the request text. INFO and STATUS with request T
		/// update the list in memory. STATUS with request ? updates the database only. Any other
		/// STATUS, or GET_STATUS with request ?, completes a refresh. LOGIC with LOGIC_GET
		/// completes a logic read.
		/// </summary>
		public async void parseXMLAndUpdateUI(XmlDocument xmlDoc, object request)
		{
			XmlNode node = xmlDoc.FirstChild;

			switch (node.Name)
			{
				case "INFO":
					await updateOutputAndInput(node);
					break;
				case "STATUS":
					{
						if (request != null && (string)request == "?")
						{
							await getAllNodesAndUpdate(node, false, true);
						}
						else if (request != null && (string)request == "T")
						{
							await updateOutputAndInput(node);
						}
						else
						{
							// A refresh completes only if the worker is waiting, so a status that
							// was not asked for does not fake one. It still updates the tiles.
							if (currentAppState == APPLICATION_STATE.WaitingForResponse)
							{
								currentAppState = APPLICATION_STATE.RefreshSucceeded;
							}
							await getAllNodesAndUpdate(node, true);
						}
						break;
					}
				case "GET_STATUS":
					if (request != null && (string)request == "?")
					{
						if (currentAppState == APPLICATION_STATE.WaitingForResponse)
						{
							currentAppState = APPLICATION_STATE.RefreshSucceeded;
						}
						await getAllNodesAndUpdate(node, true);
					}
					break;
				case "LOGIC":
					{
						if (request != null && ((string)request).Equals("LOGIC_GET"))
						{
							// Only TSet and Control are taken from the parsed logic. The rest of
							// selectedLogic keeps its stored values.
							Logic parsedLogic = parseXmlAndGetLogic(xmlDoc, selectedDevice.RowId);
							if (parsedLogic != null && selectedLogic!=null)
							{
								
								selectedLogic.TSet = parsedLogic.TSet;
								selectedLogic.Control = parsedLogic.Control;
								App.Db.UpdateLogic(selectedLogic);
								currentAppState = APPLICATION_STATE.ReadingLogicSucceeded;
							}
							else
							{
								currentAppState = APPLICATION_STATE.ReadingLogicFailed;
								//error parsirajuci xml
							}
						}
						break;
					}
			}
		}
		/// <summary>
		/// Maps each child element of the root onto a Logic field and ignores unknown names.
		/// Decimal fields accept a comma or a dot. DT and ST both write Timeout, so the later one
		/// in the document wins.
		/// </summary>
		private Logic parseXmlAndGetLogic(XmlDocument xmlDoc, int deviceRowId)
		{
			Logic logic = new Logic();

			logic.DeviceId = deviceRowId;

			XmlNode rootNode = xmlDoc.ChildNodes[0];

			foreach (XmlNode node in rootNode.ChildNodes)
			{

				switch (node.LocalName)
				{
					case "SEL": logic.LogicType = int.Parse(node.InnerText) + 1; break; //jer je u XMLu na pocetku u node SEL, 0 za Reset dugme, 1 za Alarm
					case "IX": logic.Index = int.Parse(node.InnerText); break;
					case "ID": logic.RowId = int.Parse(node.InnerText); break;
					case "INV": logic.Invert = int.Parse(node.InnerText); break;
					case "DEB": logic.Debouncing = int.Parse(node.InnerText); break;
					case "DT": logic.Timeout = int.Parse(node.InnerText); break;
					case "REP": logic.Reporting = int.Parse(node.InnerText); break;
					case "TXT": logic.Message = node.InnerText; logic.Name = node.InnerText; break;
					case "ALG": logic.Algorithm = int.Parse(node.InnerText); break;
					case "T1": logic.T1 = float.Parse(node.InnerText.Replace(",", "."), CultureInfo.InvariantCulture); break;
					case "T2": logic.T2 = float.Parse(node.InnerText.Replace(",", "."), CultureInfo.InvariantCulture); break;
					case "Td": logic.TDelta = float.Parse(node.InnerText.Replace(",", "."), CultureInfo.InvariantCulture); break;
					case "AT": logic.TimeoutActive = int.Parse(node.InnerText); break;
					case "IT": logic.TimeoutInactive = int.Parse(node.InnerText); break;
					case "TS": logic.TSet = float.Parse(node.InnerText.Replace(",", "."), CultureInfo.InvariantCulture); break;
					case "OID": logic.ControlOutput = int.Parse(node.InnerText); break;
					case "TH": logic.Th = float.Parse(node.InnerText.Replace(",", "."), CultureInfo.InvariantCulture); break;
					case "NS": logic.Num = int.Parse(node.InnerText); break;
					case "IID":
						// The target depends on the LogicType parsed so far, so SEL must come
						// before IID. Example: SEL 0 gives type 1, and IID fills Signal. Without
						// SEL, or with a later type, IID fills ControlInput.
						if (logic.LogicType == 1)
						{
							logic.Signal = int.Parse(node.InnerText); break;
						}
						else
						{
							logic.ControlInput = int.Parse(node.InnerText); break;
						}
					case "ST": logic.Timeout = int.Parse(node.InnerText); break;
					case "CON": logic.Control = int.Parse(node.InnerText); break;
					case "CTY": logic.ControlType = int.Parse(node.InnerText); break;
					case "SIG": logic.Signal = int.Parse(node.InnerText); break;
				}
			}

			return logic;
		}


		/// <summary>
		/// Blocking form of the SendLogic path. It shows the progress bar, sends under
		/// _lockWhileSendingInProcess, and waits on configurationDone before restoring the list.
		/// Called on the UI thread, it would freeze the UI until that event is set. Types other
		/// than 3 are followed by a database push, just as in SendLogicSucceeded.
		/// </summary>
		public void sendjustOneLogic(Logic logic, int typeID)
		{
            sendingInProgress.Reset();
			if (App.nAdapter != null)
			{
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
				{
					progressBar.IsVisible = true;
					progressBar.IsRunning = true;
					inputOutputsList.IsEnabled = false;
				});

				lock (_lockWhileSendingInProcess)
				{
					CanSendNewType = false; //da se ne bi slalo novi typeState dok se sljedeci ne završi
					int numberOfLogics = App.Db.GetLogicForDeviceOfType(selectedDevice.RowId, typeID).ToList().Count;

					configurationDone.Reset();
					logic.TypeOfCommandSended = 2;

					App.nAdapter.SendLogicConfiguration(logic, numberOfLogics);

					configurationDone.WaitOne();
				}

				Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
				{
					progressBar.IsVisible = false;
					progressBar.IsRunning = false;
					inputOutputsList.IsEnabled = true;
				});

				CanSendNewType = true;
                if (typeID != 3)
				{
					App.nAdapter.SendNewDb(selectedDevice.RowId);
				}
				else
				{
					writeToUI("Postavke su uspješno pohranjene u uređaj!");
				}

				sendingInProgress.Set();
			}
		}

		#endregion





		/// <summary>
		/// Marshalled to the main thread because the worker and network callbacks call it.
		/// </summary>
		public void writeToUI(string message)
		{
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
			{
				DependencyService.Get<IToast>().ShortAlert(message);
			});
		}




		/// <summary>
		/// Clears the pause flag so a later refresh does not restart temperature polling. The
		/// prompt runs on a pool task because it joins the worker.
		/// </summary>
		public void onErrorDuringConnection(object sender, EventArgs e)
		{

			if (App.AppisInPause)
			{
				App.AppisInPause = false;
			}

			Task.Factory.StartNew(askUserToTryConnecting);

		}


		/// <summary>
		/// Tears down only if something is in flight or a logic was selected. It then blocks until
		/// the worker exits, which the Disconnect case allows only after the alert is dismissed.
		/// </summary>
		public void closeConnection()
		{
			if (!CanSendNewType || !CanPressAgain || selectedLogic != null)
			{
				currentAppState = APPLICATION_STATE.Disconnect;
				if (workerThread != null && workerThread.IsAlive == true)
				{
					workerThread.Join();
				}

			}
		}


		/// <summary>
		/// The lock makes the check-and-set of BackButtonPressed atomic, so a second press during
		/// this call returns true and is swallowed. Online pages queue teardown only if something
		/// is pending. Returning false lets the platform go back as usual.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			lock (_lockBackButtonPressed)
			{
				if (BackButtonPressed)
				{
					return true;
				}
				else
				{
					BackButtonPressed = true;
				}
			}

			if (!OfflineEnabled)
			{
				if (!CanSendNewType || !CanPressAgain || selectedLogic != null)
				{
					currentAppState = APPLICATION_STATE.BackButtonPressed;
				}
			}

			base.OnBackButtonPressed();
			BackButtonPressed = false;
			return false;
		}

		/// <summary>
		/// Runs the prompt on a pool task, since it blocks until the worker ends.
		/// </summary>
		public void onDisconected(object sender, EventArgs e)
		{
			Task.Factory.StartNew(askUserToTryConnecting);

		}

		/// <summary>
		/// Queues Disconnect, waits for the worker to exit after the user closes the alert, and
		/// then closes the page.
		/// </summary>
		public void askUserToTryConnecting()
		{
			currentAppState = APPLICATION_STATE.Disconnect;
			if (workerThread != null && workerThread.IsAlive == true)
			{
				workerThread.Join();
			}
			CloseThisWindow();
		}

		/// <summary>
		/// Once the link is up, the device's stored login is sent as the PIN. The USER_LOGIN reply
		/// then moves the worker to LoginSucceeded or LoginFailed.
		/// </summary>
		public async void onSuccessfullyConnected(object sender, EventArgs e)
		{
			App.nAdapter.SendPIN(selectedDevice.Login);
		}


	}
}
