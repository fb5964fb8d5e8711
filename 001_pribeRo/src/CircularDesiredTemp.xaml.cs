/*
 * Shows a modal page for choosing a desired temperature on a circular gauge, with plus and minus
 * buttons, a slider handler and a close control, all editing the shared `logic` object's `TSet`.
 * Closing the page by tap, the hardware back button or the custom back action raises
 * `DeviceChanged` with the `logic` object as sender and then pops the modal. A toolbar item opens
 * a `TemperatureSettings` modal, and the static `CanClickOnNavigation` flag blocks further opens
 * until that page reports back through `AfterTemperatureSettings` or
 * `AfterTemperatureSettingsDismiss`. `OnSizeAllocated` moves the gauge and buttons inside
 * `gridControl` between a portrait and a landscape arrangement.
 */
using System;
using Syncfusion.SfGauge.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CircularDesiredTemp : BackButtonContentPage
    {

        /// <summary>
        /// These three locks are static, so they are shared by every instance of this page. The
        /// property below uses its own lock, separate from the one the back handlers hold while
        /// they test and set the flag.
        /// </summary>
        private static object _lockBackButtonDescriber = new object();
        private static object _lockBackButtonPressed = new object();
        private static object _lockNavigation = new object();

        /// <summary>
        /// Set while a back press is being handled, so a repeated press returns early instead of
        /// raising `DeviceChanged` and popping a second time.
        /// </summary>
        private volatile bool backButtonPressed;
        public bool BackButtonPressed
        {
            get { lock (_lockBackButtonDescriber) { return this.backButtonPressed; } }
            set { lock (_lockBackButtonDescriber) { this.backButtonPressed = value; } }
        }

        Logic logic;
        string deviceSerial;
        /// <summary>
        /// Static fields, so their values carry over between instances; the constructor resets
        /// both.
        /// </summary>
        static volatile bool NeedToSendNewConfiguration;
        static volatile bool CanClickOnNavigation = false;

        TapGestureRecognizer tapGestureRecognizer;

        /// <summary>
        /// Both handlers are called only when they are non-null. `DeviceChanged` receives the
        /// `BindingContext`, which is the `logic` object.
        /// </summary>
        public EventHandler DeviceChanged;
        public EventHandler UserDissmis;


        public CircularDesiredTemp(string deviceSerial, Logic templogic)
        {
            logic = templogic;

            BindingContext = logic;

            InitializeComponent();

            // Re-enables the toolbar item in case an earlier instance left the shared flag
            // cleared.
            NeedToSendNewConfiguration = false;
            CanClickOnNavigation = true;

            // ovdje cemo unijeti podatak na toolbar koji poziva i omogucuje postavku korisnickih parametara
            ToolbarItems.Add(new ToolbarItem("Postavke", "settings.png", () =>
            {
                // The check and the clear happen under one lock, so a second tap made before the
                // settings page reports back does nothing. Either settings callback sets the flag
                // again.
                lock (_lockNavigation)
                {
                    if (!CanClickOnNavigation)
                        return;

                    CanClickOnNavigation = false;
                }

                // If `logic` is null, no page opens and the flag is restored, so the item stays
                // usable.
                if (logic != null)
                {
                    var settingsPage = new TemperatureSettings(logic, deviceSerial);
                    settingsPage.UserDissmis = new EventHandler(AfterTemperatureSettingsDismiss);
                    settingsPage.DeviceChanged = new EventHandler(AfterTemperatureSettings);

                    settingsPage.BindingContext = BindingContext;
                    Navigation.PushModalAsync(settingsPage);
                }
                else
                    CanClickOnNavigation = true;

            }));

            Title = "Podešavanje temperature";

            // override back button logic
            if (EnableBackButtonOverride)
            {
                // override onbackbuttonpressed
                CustomBackButtonAction = async () =>
                {
                    // Same re-entry guard as `OnBackButtonPressed`: only the first press runs the
                    // notify-and-pop sequence until the flag is cleared.
                    lock (_lockBackButtonPressed)
                    {
                        if (this.BackButtonPressed)
                            return;

                        this.BackButtonPressed = true;
                    }

                    if (DeviceChanged != null)
                        DeviceChanged(BindingContext, EventArgs.Empty);

                    Navigation.PopModalAsync();
                    BackButtonPressed = false;
                };
            }

            // `btnClose` gets a tap recognizer rather than a click handler; its handler is
            // attached in `OnAppearing`.
            tapGestureRecognizer = new TapGestureRecognizer();
            btnClose.GestureRecognizers.Add(tapGestureRecognizer);
        }

        /// <summary>
        /// Handlers are attached here and detached in `OnDisappearing`. This keeps one subscription
        /// at a time when the page reappears, for example after the settings modal closes.
        /// </summary>
        protected override void OnAppearing()
        {
            tapGestureRecognizer.Tapped += BtnSave_Clicked;

            btnPlus.Clicked += BtnPlus_Clicked;
            btnMinus.Clicked += BtnMinus_Clicked;

            base.OnAppearing();
        }

        void BtnMinus_Clicked(object sender, EventArgs e)
        {
            // Lowers by one only while the result stays at or above `MinScale`. With `MinScale` 5:
            // 6 becomes 5, then 5 < 6 and it stops.
            if (logic.TSet >= logic.MinScale + 1)
                logic.TSet = logic.TSet - 1;
        }

        void BtnPlus_Clicked(object sender, EventArgs e)
        {
            // The mirror rule for the upper bound. With `MaxScale` 30: 29 becomes 30, then 30 > 29
            // and it stops.
            if (logic.TSet <= logic.MaxScale - 1)
                logic.TSet = logic.TSet + 1;
        }

        void BtnCancel_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        void BtnSave_Clicked(object sender, EventArgs e)
        {
            // stop btn clicking multiple
            btnClose.IsEnabled = false;
            if (DeviceChanged != null)
                DeviceChanged(BindingContext, EventArgs.Empty);

            Navigation.PopModalAsync();
        }

        protected override void OnDisappearing()
        {
            btnPlus.Clicked -= BtnPlus_Clicked;
            btnMinus.Clicked -= BtnMinus_Clicked;

            tapGestureRecognizer.Tapped -= BtnSave_Clicked;

            base.OnDisappearing();
        }

        /// <summary>
        /// Called by the settings page when it reports a change. It marks that a new configuration
        /// is pending and allows the toolbar item again.
        /// </summary>
        void AfterTemperatureSettings(object sender, EventArgs e)
        {
            NeedToSendNewConfiguration = true;
            CanClickOnNavigation = true;
        }

        void AfterTemperatureSettingsDismiss(object sender, EventArgs e)
        {
            CanClickOnNavigation = true;
        }

        /// <summary>
        /// The cast truncates the slider value, so 21.7 becomes 21.
        /// </summary>
        void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            logic.TSet = (int)e.NewValue;
        }

        // to prevent exception: PopAsync is not supported globally when using Modal pages. Please use PopModalAsync.
        protected override bool OnBackButtonPressed()
        {
            // Returning true for a press that arrives while one is already running stops the
            // platform from handling it as well.
            lock (_lockBackButtonPressed)
            {
                if (this.BackButtonPressed)
                    return true;

                this.BackButtonPressed = true;
            }


            if (DeviceChanged != null)
                DeviceChanged(BindingContext, EventArgs.Empty);

            Navigation.PopModalAsync();
            // The base call runs after the modal pop, and its result is ignored; the flag is
            // cleared afterwards so a later press works again.
            base.OnBackButtonPressed();
            BackButtonPressed = false;

            // The modal is already popped, so the platform must not go back a second time.
            return true;
        }


        // Screen rotation

        double width = 0.0;
        double height = 0.0;

        /// <summary>
        /// The `width` and `height` fields start at 0, so the first real allocation always applies
        /// a layout. Later calls rearrange only when both dimensions differ from the stored ones,
        /// as in a rotation from 400x800 to 800x400.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (width != this.width && height != this.height)
            {
                this.width = width;
                this.height = height;

                // check orientation
                if (width > height) // landscape
                {
                    // In landscape the gauge takes one column across all four rows, leaving column
                    // 1 for the controls.
                    Grid.SetRowSpan(circularGauge, 4);
                    Grid.SetColumnSpan(circularGauge, 1);

                    gridControl.Children.Remove(btnMinus);
                    // Both buttons share cell (column 1, row 1); the `Start` and `End` horizontal
                    // options set below place them at opposite edges.
                    gridControl.Children.Add(btnMinus, 1, 1);

                    gridControl.Children.Remove(btnPlus);
                    gridControl.Children.Add(btnPlus, 1, 1);

                    gridControl.Children.Remove(btnClose);
                    gridControl.Children.Add(btnClose, 1, 3);
                    Grid.SetColumnSpan(btnClose, 1);

                    // Only the landscape branch changes corner radius, so after a rotation back to
                    // portrait the radius stays 0.
                    btnMinus.CornerRadius = 0;
                    btnMinus.Margin = new Thickness(10, 0, 10, 0);
                    btnMinus.HorizontalOptions = LayoutOptions.Start;

                    btnPlus.CornerRadius = 0;
                    btnPlus.Margin = new Thickness(10, 0, 10, 0);
                    btnPlus.HorizontalOptions = LayoutOptions.End;
                }
                else // portrait
                {
                    // In portrait the gauge spans both columns over two rows. The buttons sit side
                    // by side in row 2 and the close control spans row 3.
                    Grid.SetRowSpan(circularGauge, 2);
                    Grid.SetColumnSpan(circularGauge, 2);

                    btnMinus.HorizontalOptions = LayoutOptions.Center;
                    btnMinus.Margin = new Thickness(10, 0, 10, 0);
                    gridControl.Children.Remove(btnMinus);
                    gridControl.Children.Add(btnMinus, 0, 2);

                    btnPlus.HorizontalOptions = LayoutOptions.Center;
                    btnPlus.Margin = new Thickness(10, 0, 10, 0);
                    gridControl.Children.Remove(btnPlus);
                    gridControl.Children.Add(btnPlus, 1, 2);

                    gridControl.Children.Remove(btnClose);
                    gridControl.Children.Add(btnClose, 0, 3);
                    Grid.SetColumnSpan(btnClose, 2);
                }
            }
        }
    }

}
