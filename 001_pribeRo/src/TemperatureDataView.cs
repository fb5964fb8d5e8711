/*
 * Holds a minimum, a maximum and a pointer value for binding, plus the pointer as text in degrees
 * Celsius. Each setter raises PropertyChanged, and setting PointerValue also refreshes its
 * formatted text.
 */
using Syncfusion.SfGauge.XForms;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
    class TemperatureDataView : INotifyPropertyChanged
    {
        private double pointerValue;
        private double minimumValue;
        private double maximumValue;
        public double MinimumValue
        {
            // The minimum has no default, so an unset minimum stays 0.
            get => minimumValue;
            set
            {
                minimumValue = value;
                OnPropertyChanged("MinimumValue");
            }
        }
        public double MaximumValue
        {
            get
            {
                // A stored 0 reads as 30, so an unset range shows as 0 to 30.
                if (maximumValue == 0)
                {
                    return 30;
                }
                return maximumValue;

            }
            set
            {
                maximumValue = value;
                OnPropertyChanged("MaximumValue");
            }
        }
        public double PointerValue
        {
            get => pointerValue;
            set
            {
                pointerValue = value;
                OnPropertyChanged("PointerValue");
                // PointerValueInTemp is built from PointerValue, so it is announced too.
                OnPropertyChanged("PointerValueInTemp");
            }
        }
        public string PointerValueInTemp
        {
            get
            {
                // double.ToString follows the current culture. For example, 22.5 becomes "22.5
                // °C", or "22,5 °C" under a comma-decimal culture.
                return PointerValue.ToString() + " °C";
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
            {
                changed(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
