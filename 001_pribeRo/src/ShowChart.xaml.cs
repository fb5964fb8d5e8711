/*
 * Loads the measurements of one signal from one device through a REST service and plots them in a
 * Syncfusion chart for today, the last seven days or the last month. The day range is fetched in a
 * single awaited request on the UI thread. The week and month ranges run on a worker that requests
 * one day at a time, posts each progress step to the main thread and waits on the static event
 * until that animation finishes before the next request. The three range buttons are disabled
 * together while a load runs. IsLoadingDataInProgress and the shared token let Cancel stop a
 * worker load before the page closes.
 */
using pribeRo.Services;
using pribeRo.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

// Prikaz grafova svih merenja za izabrani uredjaj za tri interval
// Zaobilazifc bagovi pri prikazu iOS-u
namespace pribeRo
{
    public partial class ShowChart : ContentPage
    {

        /// <summary>
        /// serialNumber and signal are passed unchanged to every GetDataAsync call to pick which
        /// device and signal are requested.
        /// </summary>
        RestService service; string serialNumber; string signal;
        ObservableCollection<ChartData> observableCollection;

        /// <summary>
        /// Set under _lockExit when a load starts and cleared when it ends; BtnCancel_Clicked polls
        /// it to decide when the page may close.
        /// </summary>
        volatile bool IsLoadingDataInProgress;
        /// <summary>
        /// Created once in the constructor and shared by every worker load, so after Cancel it
        /// stays cancelled.
        /// </summary>
        CancellationTokenSource token;

        /// <summary>
        /// Static, so all ShowChart instances share it; the worker resets it before posting each
        /// progress animation and blocks on it until the animation or a cancellation sets it.
        /// </summary>
        public static ManualResetEvent SetProgressBar = new ManualResetEvent(false);
        /// <summary>
        /// _lock guards the enabled state of the three range buttons and _lockExit guards
        /// IsLoadingDataInProgress; both are static and shared across pages.
        /// </summary>
        static Object _lock = new Object(); static Object _lockExit = new Object();

        public ShowChart() { InitializeComponent(); }

        public ShowChart(string serialNumber, string Signal)
        {
            this.serialNumber = serialNumber; this.signal = Signal;
            service = new RestService();
            InitializeComponent();

            btnDay.Clicked += BtnDay_Clicked;
            btnWeek.Clicked += BtnWeek_Clicked;
            btnMonth.Clicked += BtnMonth_Clicked;
            btnCancel.Clicked += BtnCancel_Clicked;
            BindingContextChanged += ShowChart_BindingContextChanged;
            IsLoadingDataInProgress = false;
            token = new CancellationTokenSource();
           
            // On iOS the chart initializer obtained through DependencyService runs before the page
            // is used.
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                DependencyService.Get<IChartInit>().Init();
        }

        /// <summary>
        /// Cancels once, then rechecks every 200 ms and pops the page only after the loader has
        /// cleared IsLoadingDataInProgress. The wait does not hold the UI thread, which the day
        /// load needs to finish.
        /// </summary>
        private async void BtnCancel_Clicked(object sender, EventArgs e)
        {
            while (true)
            {
                lock(_lockExit)
                {
                    if (!IsLoadingDataInProgress) break;
                    if (!token.IsCancellationRequested) token.Cancel();
                }
                await Task.Delay(200);
            }
            await Navigation.PopModalAsync();
        }

        private async void BtnDay_Clicked(object sender, EventArgs e)
        {
            lock (_lock)
            {
                // Only btnDay is checked because all three buttons are toggled together, so a
                // disabled btnDay means a load is running and this click is ignored.
                if (!btnDay.IsEnabled) return;
                btnDay.IsEnabled = btnWeek.IsEnabled = btnMonth.IsEnabled = false;
                progressBar.Progress = 0; 
            }
            // The selected range gets a black border 4 wide and the other two buttons lose theirs.
            btnDay.BorderWidth = 4; btnDay.BorderColor = Color.Black;
            btnWeek.BorderWidth = btnMonth.BorderWidth = 0;

            lock (_lockExit) IsLoadingDataInProgress = true;
            // Requires BindingContext to be a ViewModel, or the cast throws; clearing first keeps
            // the previous range's points from mixing with the new ones.
            if (((ViewModel)BindingContext).Data != null &&
                ((ViewModel)BindingContext).Data.Count > 0)
            { ((ViewModel)BindingContext).Data.Clear(); }

            // Podaci se cekaju da se popune dok je progress bar vidljiv
            List<ChartData> data = await service.GetDataAsync(serialNumber, signal, 
                DateTime.Now.Date.ToString("yyyy-MM-dd"), DateTime.Now.Date.ToString("yyyy-MM-dd"));
            
            // Today's date was passed as both bounds, so one day was requested. With no data the
            // flag is cleared, the bar animates to full without being awaited and the buttons are
            // enabled again.
            if (data == null || data.Count == 0)
            {
                
                lock (_lockExit)  IsLoadingDataInProgress = false;
                lock (_lock)
                {
                    progressBar.ProgressTo(1, 500, Easing.Linear);
                    btnDay.IsEnabled = btnWeek.IsEnabled = btnMonth.IsEnabled = true;
                }
                return;
            }
            // Awaited so the bar reaches full before the points are added.
            await progressBar.ProgressTo(1, 500, Easing.Linear);

            data.ForEach(((ViewModel)BindingContext).Data.Add);
            // Each axis bound is padded by 20 units, so values from 15 to 40 give an axis from -5
            // to 60.
            double dataMin = data.Min(x => x.Value);
            double dataMax = data.Max(x => x.Value);
            ((NumericalAxis)sfchart.SecondaryAxis).Minimum = dataMin - 20; ((NumericalAxis)sfchart.SecondaryAxis).Maximum = dataMax + 20;
            // Invokes the chart's private UpdateArea(bool) through reflection to force a redraw;
            // the null-conditional skips the call if no such method is found.
            sfchart.GetType().GetMethod("UpdateArea", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                        null, new Type[] { typeof(bool) }, null)?.Invoke(sfchart, new object[] { true });
            
            lock (_lock) { btnDay.IsEnabled = btnWeek.IsEnabled = btnMonth.IsEnabled = true; }

            lock (_lockExit) IsLoadingDataInProgress = false;
            
        }

        private void BtnWeek_Clicked(object sender, EventArgs e)
        {
            lock (_lock)
            {
                // As in the day handler, a disabled btnDay means a load is already running.
                if (!btnDay.IsEnabled) return;
                btnDay.IsEnabled = btnWeek.IsEnabled = btnMonth.IsEnabled = false;
                progressBar.Progress = 0;
            }
            btnWeek.BorderWidth = 4; btnWeek.BorderColor = Color.Black;
            btnDay.BorderWidth = btnMonth.BorderWidth = 0;

            lock (_lockExit) IsLoadingDataInProgress = true;
            if (((ViewModel)BindingContext).Data != null &&
                ((ViewModel)BindingContext).Data.Count > 0)
            {
                  
                ((ViewModel)BindingContext).Data.Clear();
                sfchart.GetType().GetMethod("UpdateArea", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                            null, new Type[] { typeof(bool) }, null);
            }

            // Siri interval u kojem se prikazuju podaci
            DateTime dateTimeFrom = DateTime.Now.AddDays(-7);
            // The week range starts seven days before now; GetDataAndShow walks it one calendar
            // day at a time.
            DateTime dateTimeUntil = DateTime.Now;

            // StartNew with the page token does not start the work if cancellation came first;
            // because GetDataAndShow is async void, the started task ends at its first await and
            // is not observed here.
            Task.Factory.StartNew(() => { GetDataAndShow(dateTimeFrom, dateTimeUntil); }, token.Token).ConfigureAwait(true);
        }

        private void BtnMonth_Clicked(object sender, EventArgs e)
        {
            lock (_lock)
            {
                if (!btnDay.IsEnabled) return;
                btnDay.IsEnabled = btnWeek.IsEnabled = btnMonth.IsEnabled = false;
                progressBar.Progress = 0;
            }
            btnMonth.BorderWidth = 4; btnMonth.BorderColor = Color.Black;
            btnDay.BorderWidth = btnWeek.BorderWidth = 0;

            lock (_lockExit) IsLoadingDataInProgress = true;
            if (((ViewModel)BindingContext).Data != null &&
                ((ViewModel)BindingContext).Data.Count > 0)
            {
                ((ViewModel)BindingContext).Data.Clear();
                sfchart.GetType().GetMethod("UpdateArea", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                            null, new Type[] { typeof(bool) }, null);
            }

            // Siri interval u kojem se prikazuju podaci
            DateTime dateTimeFrom = DateTime.Now.AddMonths(-1);
            // The month range is the same walk, starting one calendar month before now.
            DateTime dateTimeUntil = DateTime.Now;

            Task.Factory.StartNew(() => { GetDataAndShow(dateTimeFrom, dateTimeUntil); }, token.Token).ConfigureAwait(true);
        }

        private async void GetDataAndShow(DateTime dateTimeFrom, DateTime dateTimeUntil)
        {
            // Starts as default so the finally can dispose it even when an exception occurs before
            // Register returns; disposing a default registration does nothing.
            CancellationTokenRegistration registration = default;
            try
            {
                // The callback sets the event when the token is cancelled, so a WaitOne below
                // returns even if the posted progress animation never signals it. It is removed
                // when this load ends.
                registration = token.Token.Register(()=> { ShowChart.SetProgressBar.Set(); }); // da bi se izbeglo DeadLock pri koriscenju Cancel() metode

                // Whole days between the bounds set the step, so a seven-day range moves the bar
                // about 0.143 per fetched day.
                double daysInterval = (dateTimeUntil - dateTimeFrom).Days;
                double progressBarStep = (1 / daysInterval);
                double totalProgressBar = 0;

                List<ChartData> data = new List<ChartData>();
                DateTime currentDateTime = dateTimeFrom;

                // Each pass gives one date as both bounds; a null result adds nothing but still
                // advances the bar.
                while (currentDateTime <= dateTimeUntil && !token.IsCancellationRequested)
                {
                    List<ChartData> tmp = await service.GetDataAsync(serialNumber, signal, 
                        currentDateTime.Date.ToString("yyyy-MM-dd"), currentDateTime.Date.ToString("yyyy-MM-dd"));
                    if (tmp != null )  data.AddRange(tmp);
                    
                    totalProgressBar += progressBarStep;

                    // Reset before posting, so the WaitOne below waits for this step's animation
                    // rather than returning at once on an earlier Set.
                    ShowChart.SetProgressBar.Reset();

                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async()=> 
                    {
                        await progressBar.ProgressTo(totalProgressBar, 250, Easing.Linear);
                        ShowChart.SetProgressBar.Set();
                    });
                    // On cancellation this throws; the catch returns quietly and the finally
                    // clears IsLoadingDataInProgress, which lets BtnCancel_Clicked close the page.
                    token.Token.ThrowIfCancellationRequested();
                    // Blocks the worker thread, not the UI thread, so requests follow the pace of
                    // the progress animation.
                    ShowChart.SetProgressBar.WaitOne();

                    currentDateTime = currentDateTime.AddDays(1);
                }
                
                
                // With nothing collected, only the bar and the buttons are restored, posted to the
                // main thread because this code runs on the worker.
                if (data == null || data.Count == 0)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        progressBar.ProgressTo(1, 500, Easing.Linear);
                        lock (_lock) { btnDay.IsEnabled = btnWeek.IsEnabled = btnMonth.IsEnabled = true; }
                    });
                    return;
                }
                
                // Collection and axis changes are posted to the main thread and use the same
                // padding and reflective redraw as the day load.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    data.ForEach(((ViewModel)BindingContext).Data.Add);
                    double dataMin = data.Min(x => x.Value);
                    double dataMax = data.Max(x => x.Value);
                    ((NumericalAxis)sfchart.SecondaryAxis).Minimum = dataMin - 20; ((NumericalAxis)sfchart.SecondaryAxis).Maximum = dataMax + 20;
                    sfchart.GetType().GetMethod("UpdateArea", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                                null, new Type[] { typeof(bool) }, null)?.Invoke(sfchart, new object[] { true });
                    // The points were already copied into the ViewModel collection, so clearing
                    // this local list leaves the chart's data intact.
                    data.Clear();
                    lock (_lock) { btnDay.IsEnabled = btnWeek.IsEnabled = btnMonth.IsEnabled = true; }
                });
            }
            catch(Exception)
            { return; }
            finally { lock (_lockExit) IsLoadingDataInProgress = false; registration.Dispose(); }
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Only writes 0 to the console.
        /// </summary>
        private void ShowChart_BindingContextChanged(object sender, EventArgs e)
        { Console.WriteLine(0); }

        protected override void OnSizeAllocated(double width, double height)

        {
            base.OnSizeAllocated(width, height);

            // On iOS the content grid takes top and bottom margins equal to the safe-area insets,
            // so it stays inside the safe area.
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                var insets = On<iOS>().SafeAreaInsets();
                ContentGrid.Margin = new Thickness(0, insets.Top, 0, insets.Bottom);
            }
        }
    }
}
