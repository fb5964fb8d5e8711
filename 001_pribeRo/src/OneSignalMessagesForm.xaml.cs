/*
 * Lists stored alarm messages from App.Db on a page, lets the user delete one message from a row
 * menu item or clear them all, and closes the modal page. OnAppearing attaches the button
 * handlers, reloads obsMessages from the database and binds it to the list, and OnDisappearing
 * detaches the handlers. messages holds the rows as last read, while obsMessages is the collection
 * the list shows. Both are changed together on delete and clear. The operationOnMessages flag
 * makes a clear or delete return at once while another one is marked as running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OneSignalMessagesForm : ContentPage
    {
        /// <summary>
        /// Stays null until the first load, because it is only assigned in GetMessagesFromDataBase.
        /// </summary>
        private List<OneSignalMessages> messages;
        private ObservableCollection<OneSignalMessages> obsMessages;
        /// <summary>
        /// The lock object is static, so every instance of the page shares it, but each instance
        /// has its own flag.
        /// </summary>
        volatile bool operationOnMessages;
        private static object _lockOperationOnMessages = new object();

        public OneSignalMessagesForm()
        {
            InitializeComponent();

            Title = "Poruke alarma";
            obsMessages = new ObservableCollection<OneSignalMessages>();
        }

        async void btnClose_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        void btnClearMessages_Clicked(System.Object sender, System.EventArgs e)
        {
            // The test and the set happen inside one lock, so two quick taps cannot both get past
            // it. The later tap returns without doing anything.
            lock (_lockOperationOnMessages)
            {
                if (operationOnMessages)
                    return;

                operationOnMessages = true;
            }

            App.Db.DeleteAllMessages();
            // Both lists are emptied before reloading because GetMessagesFromDataBase appends to
            // obsMessages rather than replacing its contents.
            messages.Clear();
            obsMessages.Clear();
            GetMessagesFromDataBase();

            // The flag is cleared under the same lock that guards the check.
            lock (_lockOperationOnMessages)
            {
                operationOnMessages = false;
            }
        }

        protected override void OnAppearing()
        {
            // Detached in OnDisappearing, so attached again each time the page is shown.
            btnClose.Clicked += btnClose_Clicked;
            btnClearMessages.Clicked += btnClearMessages_Clicked;
            // GetMessagesFromDataBase appends, so the shown list is emptied before it reloads.
            obsMessages.Clear();
            GetMessagesFromDataBase();
            OneSignalListArray.ItemsSource = obsMessages;
            // The flag is cleared on each appearance, so a new visit starts with no operation
            // marked as running.
            operationOnMessages = false;
            base.OnAppearing();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                // Only the top and bottom safe-area insets are applied, and the side margins stay
                // at 0.
                Thickness safeInsets = On<iOS>().SafeAreaInsets();
                ContentGrid.Margin = new Thickness(0.0, safeInsets.Top, 0.0, safeInsets.Bottom);
            }
        }

        protected override void OnDisappearing()
        {
            btnClose.Clicked -= btnClose_Clicked;
            btnClearMessages.Clicked -= btnClearMessages_Clicked;
            base.OnDisappearing();
        }

        public void GetMessagesFromDataBase()
        {
            // ToList builds a new list on every call, replacing the previous contents of messages.
            messages = App.Db.GetMessages().ToList();
            // When no messages are stored, obsMessages is left as it is.
            if (messages != null && messages.Count > 0)
                messages.ForEach(obsMessages.Add);
        }

        public async void OnDelete(object sender, EventArgs e)
        {
            lock (_lockOperationOnMessages)
            {
                if (operationOnMessages)
                    return;

                operationOnMessages = true;
            }

            var menu = (MenuItem)sender;
            var msg = (OneSignalMessages)menu.CommandParameter;
            // Only a return value of 1 counts as success. Any other value shows the failure toast
            // and leaves both lists unchanged.
            if (App.Db.DeleteMessage(msg.Id) == 1)
            {
                // The toast is posted to the main thread.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    DependencyService.Get<IToast>().ShortAlert("Poruka alarma uspješno obrisana!");
                });
                // msg is the row's CommandParameter, which is an item of obsMessages.
                // GetMessagesFromDataBase added the same instances from messages, so both Remove
                // calls target that object.
                messages.Remove(msg);
                obsMessages.Remove(msg);
            }
            else
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    DependencyService.Get<IToast>().ShortAlert("Poruka alarma nije obrisana! Molimo pokušajte ponovno!");
                });
            }

            // The flag is cleared after either outcome.
            lock (_lockOperationOnMessages)
            {
                operationOnMessages = false;
            }
        }
    }
}
