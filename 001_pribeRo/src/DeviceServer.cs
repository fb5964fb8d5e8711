/*
 * Maps one sqlite-net row that ties a device, by DeviceId and DeviceSerial, to a ServerURL, and
 * raises PropertyChanged from each setter so bound views refresh.
 */
using SQLite;

namespace pribeRo
{
    public class DeviceServer : IObject, System.ComponentModel.INotifyPropertyChanged
    {
        int _id;
        /// <summary>
        /// sqlite-net writes the generated key into Id after insert; DeviceId carries no constraint
        /// here, so several rows may share one device.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id
        {
            get { return _id; }

            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }

        int _deviceId;
        public int DeviceId
        {
            get { return _deviceId; }

            set
            {
                _deviceId = value;
                OnPropertyChanged("DeviceId");
            }
        }

        string _deviceSerial;
        public string DeviceSerial
        {
            get { return _deviceSerial; }
            set
            {
                _deviceSerial = value;
                OnPropertyChanged("DeviceSerial");
            }
        }

        string _serverUrl;
        public string ServerURL
        {
            get { return _serverUrl; }
            set
            {
                _serverUrl = value;
                OnPropertyChanged("ServerURL");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // The local copy keeps the null check and the invocation on the same delegate, even if
            // the last subscriber detaches in between.
            System.ComponentModel.PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
                changed(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

    }
}
