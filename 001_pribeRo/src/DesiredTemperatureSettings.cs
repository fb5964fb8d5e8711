/*
 * Holds one desired temperature range (Min and Max) tied to a device and a logic entry. It is
 * stored as a SQLite row and raises PropertyChanged whenever a property is set, so bound
 * Xamarin.Forms views refresh.
 */
using System.ComponentModel;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Xamarin.Forms;
using SQLite;
using System.Runtime.CompilerServices;

namespace pribeRo
{
    public class DesiredTemperatureSettings : IObject, INotifyPropertyChanged
    {
        private int _id;
        /// <summary>
        /// SQLite assigns this key on insert because of AutoIncrement.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id
        {
            get { return _id; }
            set
            {
                _id = value;
                // Setters raise the event even when the value is unchanged. The name is a string
                // literal, so renaming a property means updating its string, or bindings stop
                // refreshing.
                OnPropertyChanged("Id");
            }
        }

        private int _deviceId;
        public int DeviceId
        {
            get { return _deviceId; }
            set
            {
                _deviceId = value;
                OnPropertyChanged("DeviceId");
            }
        }
        private string _deviceSerial;
        public string DeviceSerial
        {
            get { return _deviceSerial; }
            set
            {
                _deviceSerial = value;
                OnPropertyChanged("DeviceSerial");
            }
        }

        /// <summary>
        /// Together with DeviceSerial, this is the key that
        /// DBAdmin.GetDesiredTemperatureSettingsDevice searches on.
        /// </summary>
        private int _logicId;
        public int LogicId
        {
            get { return _logicId; }
            set
            {
                _logicId = value;
                OnPropertyChanged("LogicId");
            }
        }
        private int _min;
        public int Min
        {
            get { return _min; }
            set
            {
                _min = value;
                OnPropertyChanged("Min");
            }
        }
        private int _max;
        public int Max
        {
            get { return _max; }
            set
            {
                _max = value;
                OnPropertyChanged("Max");
            }
        }


        // Declare the PropertyChanged event
        public event PropertyChangedEventHandler PropertyChanged;

        // NotifyPropertyChanged will raise the PropertyChanged event passing the
        // source property that is being updated.
        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event field is null, so invoking it without this check would
            // throw NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
