/*
 * A stack layout carrying a bindable integer id that re-raises a long-press event on request.
 * Whatever detects the press calls triggerEvent, which queues the event onto the main thread so
 * handlers may touch UI.
 */
using System;
using Xamarin.Forms;

namespace pribeRo
{
    public class StackLayoutLongPress : StackLayout
    {
        public event EventHandler MyOnLongPress;
        public int IdToSend
        {
            get { return (int)GetValue(IdToSendProperty); }
            set { SetValue(IdToSendProperty, value); }
        }

        private static void OnIdToSendPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
        }

        public void triggerEvent(object sender, EventArgs e)
        {
            // The null check runs when the queued call executes, so handlers removed before then
            // are skipped.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => MyOnLongPress?.Invoke(sender, e));
        }

        /// <summary>
        /// Defaults to 0; the change callback does nothing.
        /// </summary>
        public static readonly BindableProperty IdToSendProperty =
                                            BindableProperty.Create(nameof(IdToSend), typeof(int), typeof(StackLayoutLongPress), 0, BindingMode.OneWay,
                                                propertyChanged: OnIdToSendPropertyChanged);
    }
}
