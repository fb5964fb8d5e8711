/*
 * Shows the OneSignal tags the device is subscribed to as a list, where each tag key is the hex
 * form of a device serial and each value is "1" or "0" for active or inactive. Every reload
 * follows the same steps: reset waitForTags, clear obsTags, fetch the tags from OneSignal, pass
 * them to ReceivedTags, which fills obsTags and sets the event, then bind obsTags to the list.
 * Adding a device goes through the DeviceIdInsert modal, whose DeviceChanged callback sends a new
 * tag. Edit and delete send tag changes, then reload. On iOS the reload after a change waits 20
 * seconds behind a spinner, while other platforms reload at once.
 */
using OneSignalSDK.Xamarin;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OneSignalTags : ContentPage
	{
		/// <summary>
		/// Shared by all instances, so the check-and-set on isToolBarClicked is atomic across every
		/// open page.
		/// </summary>
		private static object _lockToolbarItem = new object();

		private static object _lockImportIntoDB = new object();

		#region Class fields
		/// <summary>
		/// ReceivedTags and ReceivedTagsEditDataSource set this before they return, so every
		/// WaitOne after them returns at once.
		/// </summary>
		private ManualResetEvent waitForTags = new ManualResetEvent(false);
		private List<OneSignalTag> tags;
		/// <summary>
		/// Bound as the list's ItemsSource and refilled in place on each reload.
		/// </summary>
		private ObservableCollection<OneSignalTag> obsTags;

		// Ovi flag-ovi sprienčavaju dvoklik na dugme i tako i posljedice neregularnog ponašanja
		private bool isToolBarClicked;
		#endregion

		#region Class constructor

		public OneSignalTags()
		{
			InitializeComponent();

			obsTags = new ObservableCollection<OneSignalTag>();
			Title = "Trenutno ste pretplaćeni na";
			Appearing += OneSignalTags_Appearing;
			// Opens the device-serial modal, and the flag lets only one open at a time until that
			// modal disappears.
			ToolbarItems.Add(new ToolbarItem("Dodaj", "plusSmall.png", () =>
			{
				lock(_lockToolbarItem)
				{
					if(isToolBarClicked)
					{
						return;
					} else {
						isToolBarClicked = true;
					}
				}

				// On iOS the Appearing reload is detached while the modal is open and reattached
				// when the modal disappears.
				if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
				{
					Appearing -= OneSignalTags_Appearing;
				}

				DeviceIdInsert modalFrm = new DeviceIdInsert();
				modalFrm.ShowOnlyDeviceSerialField();
				// The modal passes a GetDeviceObject as sender, which AfterModalConnect casts.
				modalFrm.DeviceChanged = new System.EventHandler(AfterModalConnect);
				modalFrm.Disappearing += (sender, obj) =>
				{
					// Dozvoljavamo ponovni otvaranje prozora
					isToolBarClicked = false;

					if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
					{
						Appearing += OneSignalTags_Appearing;
					}
				};

				Navigation.PushModalAsync(modalFrm);

			}));

			btnClose.Clicked += async (sender, e) =>
			{
				await Navigation.PopModalAsync();
			};

			// Clearing notifications is offered only off iOS.
			if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
			{
				btnClearNotification.IsVisible = false;
				btnClearNotification.IsEnabled = false;
			} else {
				btnClearNotification.Clicked += btnClearNotification_Clicked;
			}
		}
		#endregion

		#region Class methods
		/// <summary>
		/// Need this to make the iPhone X fit properly with the rest of the screen (when it is need to adjust the
		/// content view of the grid) cause we have swiping up feature!
		/// </summary>
		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
			{
				var safe = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<Xamarin.Forms.PlatformConfiguration.iOS>());

				ContentGrid.Margin = new Thickness(0, safe.Top, 0, safe.Bottom);
			}
		}

		/// <summary>
		/// Subscribes to a device already known to the local database, and otherwise shows a toast
		/// and stops without sending a tag.
		/// </summary>
		private async void AfterModalConnect(object sender, EventArgs e)
		{
			try
			{
				GetDeviceObject gdo = (GetDeviceObject)sender;

				if (App.Db.GetDeviceBySerialNumber(gdo.id) != null)
				{
					// The bytes are reversed so the hex reads most significant byte first on a
					// little-endian device; a four-byte id of 258 becomes key "00000102".
					var bytes = BitConverter.GetBytes(gdo.id);
					Array.Reverse(bytes);
					var hex = BitConverter.ToString(bytes);

					await OneSignal.Default.SendTag(hex.Replace("-", ""), "1");
				} else {
					DependencyService.Get<IToast>().ShortAlert("Da bi se pretplatili na alarme uređaja potrebno je najprije dohvatiti konfiguraciju uređaja!");
					return;
				}
				
				// iOS shows the spinner and reloads later through AfterProgressBar, while other
				// platforms reload immediately.
				if(Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
				{
					progressBar.IsRunning = true;

					progressBar.IsVisible = true;

					Task.Factory.StartNew(AfterProgressBar);
				} else {
					waitForTags.Reset();
					obsTags.Clear();

					ReceivedTags(await OneSignal.Default.GetTags());

					waitForTags.WaitOne();

					if (obsTags == null)
					{
						obsTags = new ObservableCollection<OneSignalTag>();
					}

					OneSignalListArray.ItemsSource = obsTags;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		private void AfterProgressBar()
		{
			// Runs on a pool thread, then moves to the main thread because it touches UI controls.
			Thread.Sleep(20000);
			Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
			{
				try
				{
					progressBar.IsRunning = false;

					progressBar.IsVisible = false;

					waitForTags.Reset();
					obsTags.Clear();

					ReceivedTags(await OneSignal.Default.GetTags());

					waitForTags.WaitOne();

					if (obsTags == null)
					{
						obsTags = new ObservableCollection<OneSignalTag>();
					}

					OneSignalListArray.ItemsSource = obsTags;
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			});
		}

		private void btnClearNotification_Clicked(object sender, EventArgs e)
		{
			OneSignal.Default.ClearOneSignalNotifications();
		}

		/// <summary>
		/// The list is rebound only when at least one tag came back.
		/// </summary>
		private async void OneSignalTags_Appearing(object sender, EventArgs e)
		{
			waitForTags.Reset();
			obsTags.Clear();

			ReceivedTags(await OneSignal.Default.GetTags());

			waitForTags.WaitOne();

			if (obsTags != null && obsTags.Count > 0)
			{
				OneSignalListArray.ItemsSource = obsTags;
			}
		}

		/// <summary>
		/// Callback funkcija putem koje se dobavljaju informacije o notifikacijama za koje je uređaj subscribe-an.
		/// </summary>
		public void ReceivedTags(Dictionary<string, object> keyValues)
		{
			// Rebuilds the list from scratch, so callers clear obsTags first or entries would be
			// duplicated.
			lock (_lockImportIntoDB)
			{
				tags = new List<OneSignalTag>();

				OneSignalTag tag = null;

				int counter = 1;

				foreach (var pair in keyValues)
				{
					tag = new OneSignalTag();
					// Ids are positions starting at 1 and follow the dictionary's enumeration
					// order.
					tag.Id = counter++;
					tag.SavedName = pair.Key;
					// The hex key goes back to decimal for display, so "00000102" shows as "258";
					// a key that isn't hex throws FormatException.
					tag.TagName = int.Parse(pair.Key, NumberStyles.HexNumber).ToString();
					tag.Active = int.Parse(pair.Value.ToString());

					tags.Add(tag);
				}

				if (tags != null && tags.Count > 0)
				{
					tags.ForEach(obsTags.Add);
				}

				waitForTags.Set();
			}
		}

		/// <summary>
		/// Callback funkcija putem koje se dobavljaju informacije o notifikacijama za koje je uređaj subscribe-an.
		/// </summary>
		public void ReceivedTagsEditDataSource(Dictionary<string, object> keyValues)
		{
			// Updates Active on the existing items without rebuilding, so the list keeps its order
			// and items.
			object val = null;

			foreach (OneSignalTag item in obsTags)
			{
				if (keyValues.TryGetValue(item.SavedName, out val))
				{
					item.Active = int.Parse(val.ToString());
				}
				else
				{
					// A tag no longer returned by OneSignal is shown as inactive rather than
					// removed.
					item.Active = 0;
				}
			}

			waitForTags.Set();
		}

		/// <summary>
		/// Handler za proces editovanja (u ovom slučaju se radi o prozoru sa preferencijama, tako da je moguće
		/// mijenjati aktivnost konfigurisanih aktivnosti.
		/// </summary>
		public async void OnEdit(object sender, EventArgs e)
		{
			// Toggles the tag: Active 1 sends "0", and any other value sends "1".
			OneSignalTag oneSignalTag = (OneSignalTag)((MenuItem)sender).CommandParameter;
			await OneSignal.Default.SendTag(oneSignalTag.SavedName, oneSignalTag.Active == 1 ? "0" : "1");

			waitForTags.Reset();
			ReceivedTagsEditDataSource(await OneSignal.Default.GetTags());
			waitForTags.WaitOne();
		}

		/// <summary>
		/// Handler za brisanje notifikacije (dakle, moguće je izbrisati konfigurisani alarm).
		/// </summary>
		public async void OnDelete(object sender, EventArgs e)
		{
			// After deletion the list is reloaded the same way as after adding a device.
			OneSignalTag oneSignalTag = (OneSignalTag)((MenuItem)sender).CommandParameter;
			await OneSignal.Default.DeleteTag(oneSignalTag.SavedName);

			if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
			{
				progressBar.IsRunning = true;

				progressBar.IsVisible = true;

				Task.Factory.StartNew(AfterProgressBar);
			}
			else
			{
				waitForTags.Reset();
				obsTags.Clear();

				ReceivedTags(await OneSignal.Default.GetTags());

				waitForTags.WaitOne();

				if (obsTags == null)
				{
					obsTags = new ObservableCollection<OneSignalTag>();
				}

				OneSignalListArray.ItemsSource = obsTags;
			}
		}
		#endregion
	}
}
