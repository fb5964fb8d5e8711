/*
 * Holds one input, output or temperature point as a record that is stored in SQLite and bound to
 * Xamarin.Forms views. Each settable property stores its backing field and then raises
 * PropertyChanged so bound controls refresh. Some setters also raise the name of a computed
 * property, so that property refreshes too. Properties marked Ignore are not columns. They either
 * compute colors, layout options and images from stored values such as TypeId, ImageNumber and
 * CurrentStateImage, or hold object lists for editing. Custom state images are kept as base64
 * strings, filled through write-only Stream setters and decoded again only when an image is
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Forms;

namespace pribeRo
{
    /// <summary>
    /// No setter compares the new value with the old one, so PropertyChanged fires on every
    /// assignment, even a repeated one. Listeners must tolerate duplicate events.
    /// </summary>
    public class InputOutput : IObject, INotifyPropertyChanged
    {
        /// <summary>
        /// TypeId values: 1 output, 2 input, 3 temperature sensor.
        /// </summary>
        public enum TYPE
        {
            /// <summary>
            /// TypeId is compared with these members after a cast, for example (int)TYPE.TEMP is 3.
            /// A TypeId outside 1 to 3 fails every comparison and takes the non-temperature
            /// branches below.
            /// </summary>
            OUTPUT = 1,
            INPUT = 2,
            TEMP = 3
        }

        #region Private variables

        private int _id;
        private int _iid;
        private int _rowId;
        private int _deviceId;
        private string _name;
        private string _description;
        private string _address;
        private string _rsAddress;
        private string _currentStateImage;
        private string _imageUnknownState;
        private string _imageInactiveState;
        private string _imagePendingState;
        private string _imageActiveState;
        /// <summary>
        /// Holds a TYPE value as a plain int. Nothing in this class limits it to 1, 2 or 3.
        /// </summary>
        private int _typeId;
        private int _subTypeId;
        private int _timeout;
        /// <summary>
        /// Selects a built-in icon in ImageSource: 0 through 32 map to files, 33 selects an icon by
        /// type, and any other number yields null.
        /// </summary>
        private int _imageNumber;
        private string _currentStateValue;
        private DateTime _lastStateChangedDateTime;

        /// <summary>
        /// The notification thresholds and hysteresis values are only stored and bound here. No
        /// member of this class reads them.
        /// </summary>
        private float _notifyIfValueEquals;
        private float _notifyIfValueBelow;
        private float _notifyIfValueAbove;
        private TimeSpan _notificationTimeHysteresis;
        private float _notificationValueHysteresis;

        /// <summary>
        /// The alert settings mirror the notification block with an extra AlertOnChange int. Like
        /// those settings, they are only stored and bound in this class.
        /// </summary>
        private int _alertOnChange;
        private float _alertIfValueEquals;
        private float _alertIfValueBelow;
        private float _alertIfValueAbove;
        private TimeSpan _alertTimeHisteresis;
        private float _alertValueHisteresis;

        private int _positionIndexInApp;
        private int _active;
        private float _correctionValue;
        /// <summary>
        /// Starts at -1, so a freshly constructed object already carries the value that the
        /// DefaultValue attribute on OnActivateLock names.
        /// </summary>
        private int _OnActivateLock = -1;
        private int _signal;
        /// <summary>
        /// The Type and SubType objects and their lists are kept next to the stored TypeId and
        /// SubTypeId ints. No setter here copies an id from an object or the other way round.
        /// </summary>
        private InputOutputType _type;
        private List<InputOutputType> _typeList;
        private InputOutputSubType _subType;
        private List<InputOutputSubType> _subTypeList;

        /// <summary>
        /// Not persisted, because their properties carry Ignore. They exist only for views that
        /// bind to them.
        /// </summary>
        private InputOutput _selectedOutput;
        private List<InputOutput> _outputList;
        #endregion

        #region Property

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The event is copied to a local before the null check, so a subscriber that is removed
        /// between the check and the call cannot cause a null invocation. With no subscribers,
        /// nothing is raised.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// AutoIncrement lets SQLite assign the key on insert. Until then a new object keeps the
        /// int default of 0.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id
        {
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
            get => _id;
        }

        public int RowId
        {
            set
            {
                _rowId = value;
                OnPropertyChanged("RowId");
            }
            get => _rowId;
        }

        public int IID
        {
            set
            {
                _iid = value;
                OnPropertyChanged("IID");
            }
            get => _iid;
        }

        public int DeviceId
        {
            set
            {
                _deviceId = value;
                OnPropertyChanged("DeviceId");
            }
            get => _deviceId;
        }

        /// <summary>
        /// NotNull makes the column reject null. DefaultValue is the System.ComponentModel
        /// attribute; the -1 a new object actually starts with comes from the field initializer.
        /// </summary>
        [NotNull]
        [DefaultValue(-1)]
        public int OnActivateLock
        {
            set
            {
                _OnActivateLock = value;
                OnPropertyChanged("OnActivateLock");
            }
            get => _OnActivateLock;
        }

        /// <summary>
        /// Ignore keeps this property and the list below out of the SQLite table.
        /// </summary>
        [Ignore]
        public InputOutput SelectedOutput
        {
            set
            {
                _selectedOutput = value;
                OnPropertyChanged("SelectedOutput");
            }
            get => _selectedOutput;
        }

        [Ignore]
        public List<InputOutput> OutputList
        {
            set
            {
                _outputList = value;
                OnPropertyChanged("OutputList");
            }
            get => _outputList;
        }

        public string Name
        {
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
            get => _name;
        }

        public string Description
        {
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
            get => _description;
        }

        public string RsAddress
        {
            set
            {
                _rsAddress = value;
                OnPropertyChanged("RsAddress");
            }
            get => _rsAddress;
        }

        public string Address
        {
            set
            {
                _address = value;
                OnPropertyChanged("Address");
            }
            get => _address;
        }


        /// <summary>
        /// The setter also raises CurrentBackGroundColor, because that color is computed from this
        /// string and has no setter of its own to announce changes.
        /// </summary>
        public string CurrentStateImage
        {
            set
            {
                _currentStateImage = value;
                OnPropertyChanged("CurrentStateImage");
                OnPropertyChanged("CurrentBackGroundColor");
            }
            get => _currentStateImage;
        }

        [Ignore]
        public Color CurrentBackGroundColor
        {
            get
            {
                try
                {
                    // The state is text that is parsed on every read. "1" gives Yellow, "2" a hex
                    // color, "3" Blue and "4" Red. Any other integer, such as "5" or "0", leaves
                    // Color.Default.
                    var val = int.Parse(this.CurrentStateImage);
                    var retValue = Color.Default;
                    switch (val)
                    {
                        case 1:
                            retValue = Color.Yellow;
                            break;
                        case 2:
                            retValue = Color.FromHex("#515151");
                            break;
                        case 3:
                            retValue = Color.Blue;
                            break;
                        case 4:
                            retValue = Color.Red;
                            break;
                    }

                    return retValue;
                }
                catch (Exception e)
                {
                    // A null or non-numeric string makes int.Parse throw, and that path also
                    // returns Color.Default, so this getter never throws.
                    return Color.Default;
                }
            }
        }

        /// <summary>
        /// Temperature points (TypeId 3) align to Start. Every other TypeId, including values
        /// outside the enum, is centered.
        /// </summary>
        [Ignore] public LayoutOptions AlignInputOutputHorizontal
        {
            get
            {
                if (this.TypeId == (int)TYPE.TEMP)
                    return LayoutOptions.Start;
                return LayoutOptions.Center;
            }
        }

        /// <summary>
        /// Uses the same TypeId rule as the horizontal alignment above.
        /// </summary>
        [Ignore] public LayoutOptions AlignInputOutputVertical
        {
            get
            {
                if (this.TypeId == (int)TYPE.TEMP)
                    return LayoutOptions.Start;
                return LayoutOptions.Center;
            }
        }

        /// <summary>
        /// True only when TypeId is 3.
        /// </summary>
        [Ignore] public bool IsVisibleValue
        {
            get
            {
                if (this.TypeId == (int)TYPE.TEMP)
                    return true;
                return false;
            }
        }

        [Ignore] public ImageSource ImageSourceSettings
        {
            // Builds a new ImageSource for the same file on every read.
            get { return ImageSource.FromFile("settings.png"); }
        }

        /// <summary>
        /// Not stored. It starts false and changes only through the setter below, which notifies
        /// bound views.
        /// </summary>
        private bool isVisibleSettings = false;
        [Ignore] public bool IsVisibleSettings
        {
            get { return isVisibleSettings; }
            set
            {
                isVisibleSettings = value;
                OnPropertyChanged("IsVisibleSettings");
            }
        }

        /// <summary>
        /// The setter raises ImageSource before ImageNumber, because the computed image depends on
        /// this number.
        /// </summary>
        public int ImageNumber
        {
            get => _imageNumber;
            set
            {
                _imageNumber = value;
                OnPropertyChanged("ImageSource");
                OnPropertyChanged("ImageNumber");
            }
        }

        [Ignore]
        public ImageSource ImageSource
        {
            get
            {
                // Number 33, or any temperature point, picks an icon by type alone: TypeId 1 gives
                // controller.png, 3 gives temp.png, anything else (for example input 2) gives
                // or2.png. A temperature point therefore ignores ImageNumber entirely.
                if (this.ImageNumber == 33 || this.TypeId == (int)TYPE.TEMP)
                {
                    if (this.TypeId == (int)TYPE.OUTPUT)
                    {
                        return ImageSource.FromFile("controller.png");
                    }
                    else if (this.TypeId == (int)TYPE.TEMP)
                        return ImageSource.FromFile("temp.png");
                    else
                    {
                        return ImageSource.FromFile("or2.png");
                    }
                }
                else
                {
                    
                    // For all other cases the switch maps 0 through 32 to bundled files. ret stays
                    // null for numbers outside that range, such as -1 or 40, so the property
                    // returns null.
                    ImageSource ret = null;
                    switch (this.ImageNumber)
                    {
                        case 0:
                            ret = ImageSource.FromFile("zaruljaUpaljena.png");
                            break;
                        case 1:
                            ret = ImageSource.FromFile("rolloOpen.png");
                            break;
                        case 2:
                            ret = ImageSource.FromFile("rolloClosed.png");
                            break;
                        case 3:
                            ret = ImageSource.FromFile("door.png");
                            break;
                        case 4:
                            ret = ImageSource.FromFile("heating.png");
                            break;
                        case 5:
                            ret = ImageSource.FromFile("freezing.png");
                            break;
                        case 6:
                            ret = ImageSource.FromFile("consumers.png");
                            break;
                        case 7:
                            ret = ImageSource.FromFile("flood.png");
                            break;
                        case 8:
                            ret = ImageSource.FromFile("ulaz.png");
                            break;
                        case 9:
                            ret = ImageSource.FromFile("noPower.png");
                            break;
                        case 10:
                            ret = ImageSource.FromFile("CO2.png");
                            break;
                        case 11:
                            ret = ImageSource.FromFile("elektricni_bojler.png");
                            break;
                        case 12:
                            ret = ImageSource.FromFile("hladnjak.png");
                            break;
                        case 13:
                            ret = ImageSource.FromFile("kava.png");
                            break;
                        case 14:
                            ret = ImageSource.FromFile("lampa_stojeca.png");
                            break;
                        case 15:
                            ret = ImageSource.FromFile("LED_osvjetljenje.png");
                            break;
                        case 16:
                            ret = ImageSource.FromFile("navodnjavanje.png");
                            break;
                        case 17:
                            ret = ImageSource.FromFile("plin.png");
                            break;
                        case 18:
                            ret = ImageSource.FromFile("pokretna_ograda.png");
                            break;
                        case 19:
                            ret = ImageSource.FromFile("pozar.png");
                            break;
                        case 20:
                            ret = ImageSource.FromFile("prisutnost_napona.png");
                            break;
                        case 21:
                            ret = ImageSource.FromFile("rampa.png");
                            break;
                        case 22:
                            ret = ImageSource.FromFile("rashladna_komora.png");
                            break;
                        case 23:
                            ret = ImageSource.FromFile("ruter.png");
                            break;
                        case 24:
                            ret = ImageSource.FromFile("stropna_lampa.png");
                            break;
                        case 25:
                            ret = ImageSource.FromFile("temperatura_podrum.png");
                            break;
                        case 26:
                            ret = ImageSource.FromFile("ulazna_vrata_2_krila.png");
                            break;
                        case 27:
                            ret = ImageSource.FromFile("uticnica.png");
                            break;
                        case 28:
                            ret = ImageSource.FromFile("alarm.png");
                            break;
                        case 29:
                            ret = ImageSource.FromFile("power.png");
                            break;
                        case 30:
                            ret = ImageSource.FromFile("puls.png");
                            break;
                        case 31:
                            ret = ImageSource.FromFile("timer.png");
                            break;
                        case 32:
                            ret = ImageSource.FromFile("wifi.png");
                            break;
                }
                    return ret;
                }
            }
        }

        /// <summary>
        /// The stored string is base64 image bytes. Setting it also raises ImageSourceUnknownState
        /// so that the decoded image is rebuilt.
        /// </summary>
        public string ImageUnknownState
        {
            set
            {
                _imageUnknownState = value;
                OnPropertyChanged("ImageUnknownState");
                OnPropertyChanged("ImageSourceUnknownState");
            }
            get => _imageUnknownState;
        }

        [Ignore]
        public ImageSource ImageSourceUnknownState
        {
            get
            {
                // A null string falls back to a bundled file. The decoding runs inside the stream
                // factory, so invalid base64 throws FormatException only when the image is loaded,
                // not when this getter runs.
                if (this.ImageUnknownState != null)
                {
                    return ImageSource.FromStream(() =>
                    {
                        var image = Convert.FromBase64String(ImageUnknownState);
                        return new MemoryStream(image);
                    });
                }
                else
                {
                    return ImageSource.FromFile("zaruljaNedefinirano.png");
                }
            }
        }

        /// <summary>
        /// Write-only. It copies the given stream from its current position to its end, encodes the
        /// bytes as base64 and assigns them through ImageUnknownState so both of its notifications
        /// fire. The stream is not disposed here, and a null value throws.
        /// </summary>
        [Ignore]
        public Stream UnknownStateStream
        {
            set
            {
                using (var memstream = new MemoryStream())
                {
                    value.CopyTo(memstream);
                    var bytes = memstream.ToArray();
                    this.ImageUnknownState = Convert.ToBase64String(bytes);
                }
            }
        }

        /// <summary>
        /// Follows the unknown-state pattern: the setter also raises the ImageSource property that
        /// decodes this string.
        /// </summary>
        public string ImageInactiveState
        {
            set
            {
                _imageInactiveState = value;
                OnPropertyChanged("ImageInactiveState");
                OnPropertyChanged("ImageSourceInactiveState");
            }
            get => _imageInactiveState;
        }

        [Ignore]
        public ImageSource ImageSourceInactiveState
        {
            get
            {
                // Without stored data, the inactive state uses its own bundled file.
                if (this.ImageInactiveState != null)
                {
                    return ImageSource.FromStream(() =>
                    {
                        var image = Convert.FromBase64String(ImageInactiveState);
                        return new MemoryStream(image);
                    });
                }
                else
                {
                    return ImageSource.FromFile("zaruljaUgasena.png");
                }
            }
        }

        /// <summary>
        /// Fills ImageInactiveState the same way UnknownStateStream fills the unknown image.
        /// </summary>
        [Ignore] public Stream InactiveStateStream
        {
            set
            {
                using (var memstream = new MemoryStream())
                {
                    value.CopyTo(memstream);
                    var bytes = memstream.ToArray();
                    this.ImageInactiveState = Convert.ToBase64String(bytes);
                }
            }
        }

        /// <summary>
        /// Stores the pending image as base64 and raises ImageSourcePendingState along with its own
        /// name.
        /// </summary>
        public string ImagePendingState
        {
            set
            {
                _imagePendingState = value;
                OnPropertyChanged("ImagePendingState");
                OnPropertyChanged("ImageSourcePendingState");
            }
            get => _imagePendingState;
        }

        [Ignore]
        public ImageSource ImageSourcePendingState
        {
            get
            {
                // With no pending image stored, this falls back to the same file as the unknown
                // state.
                if (this.ImagePendingState != null)
                {
                    return ImageSource.FromStream(() =>
                    {
                        var image = Convert.FromBase64String(ImagePendingState);
                        return new MemoryStream(image);
                    });
                }
                else
                {
                    return ImageSource.FromFile("zaruljaNedefinirano.png");
                }
            }
        }

        /// <summary>
        /// Encodes the stream into ImagePendingState, reading from the stream's current position to
        /// its end.
        /// </summary>
        [Ignore]
        public Stream PendingStateStream
        {
            set
            {
                using (var memstream = new MemoryStream())
                {
                    value.CopyTo(memstream);
                    var bytes = memstream.ToArray();
                    this.ImagePendingState = Convert.ToBase64String(bytes);
                }
            }
        }

        /// <summary>
        /// Stores the active image as base64 and raises ImageSourceActiveState along with its own
        /// name.
        /// </summary>
        public string ImageActiveState
        {
            set
            {
                _imageActiveState = value;
                OnPropertyChanged("ImageActiveState");
                OnPropertyChanged("ImageSourceActiveState");
            }
            get => _imageActiveState;
        }

        [Ignore]
        public ImageSource ImageSourceActiveState
        {
            get
            {
                // The fallback here is the same file that ImageNumber 0 selects in ImageSource.
                if (this.ImageActiveState != null)
                {
                    return ImageSource.FromStream(() =>
                    {
                        var image = Convert.FromBase64String(ImageActiveState);
                        return new MemoryStream(image);
                    });
                }
                else
                {
                    return ImageSource.FromFile("zaruljaUpaljena.png");
                }
            }
        }

        /// <summary>
        /// Encodes the stream into ImageActiveState, reading from the stream's current position to
        /// its end.
        /// </summary>
        [Ignore]
        public Stream ActiveStateStream
        {
            set
            {
                using (var memstream = new MemoryStream())
                {
                    value.CopyTo(memstream);
                    var bytes = memstream.ToArray();
                    this.ImageActiveState = Convert.ToBase64String(bytes);
                }
            }
        }

        /// <summary>
        /// The setter raises only TypeId, although ImageSource, both alignment properties and
        /// IsVisibleValue are computed from it. After changing TypeId on a bound item, those names
        /// can be raised through TriggerPropertyChanged.
        /// </summary>
        public int TypeId
        {
            set
            {
                _typeId = value;
                OnPropertyChanged("TypeId");
            }
            get => _typeId;
        }

        /// <summary>
        /// Not stored. Setting it leaves TypeId unchanged.
        /// </summary>
        [Ignore]
        public InputOutputType Type
        {
            set
            {
                _type = value;
                OnPropertyChanged("Type");
            }
            get => _type;
        }

        [Ignore]
        public List<InputOutputType> TypeList
        {
            set
            {
                _typeList = value;
                OnPropertyChanged("TypeList");
            }
            get => _typeList;
        }

        /// <summary>
        /// Stored as an int. SubType below is its unstored object counterpart and is set
        /// separately.
        /// </summary>
        public int SubTypeId
        {
            set
            {
                _subTypeId = value;
                OnPropertyChanged("SubTypeId");
            }
            get => _subTypeId;
        }

        [Ignore]
        public InputOutputSubType SubType
        {
            set
            {
                _subType = value;
                OnPropertyChanged("SubType");
            }
            get => _subType;
        }

        [Ignore]
        public List<InputOutputSubType> SubTypeList
        {
            set
            {
                _subTypeList = value;
                OnPropertyChanged("SubTypeList");
            }
            get => _subTypeList;
        }

        public int Timeout
        {
            set
            {
                _timeout = value;
                OnPropertyChanged("Timeout");
            }
            get => _timeout;
        }


        /// <summary>
        /// Stored as text. The background color comes from CurrentStateImage, not from this value.
        /// </summary>
        public string CurrentStateValue
        {
            set
            {
                _currentStateValue = value;
                OnPropertyChanged("CurrentStateValue");
            }
            get => _currentStateValue;
        }

        public int Signal
        {
            set
            {
                _signal = value;
                OnPropertyChanged("Signal");
            }
            get => _signal;
        }

        /// <summary>
        /// Raises PropertyChanged for any name passed in, including computed properties whose
        /// inputs changed without notifying them. The name is not checked against real properties.
        /// </summary>
        public void TriggerPropertyChanged(string name)
        {
            OnPropertyChanged(name);
        }


        /// <summary>
        /// Assigning this only stores the time and notifies. No setter in this class updates it
        /// when a state value changes.
        /// </summary>
        public DateTime LastStateChangedDateTime
        {
            set
            {
                _lastStateChangedDateTime = value;
                OnPropertyChanged("LastStateChangedDateTime");
            }
            get => _lastStateChangedDateTime;
        }

        /// <summary>
        /// Equals, Below and Above are independent floats with no unset marker, so a threshold of 0
        /// cannot be told apart from one that was never set.
        /// </summary>
        public float NotifyIfValueEquals
        {
            set
            {
                _notifyIfValueEquals = value;
                OnPropertyChanged("NotifyIfValueEquals");
            }
            get => _notifyIfValueEquals;
        }

        public float NotifyIfValueBelow
        {
            set
            {
                _notifyIfValueBelow = value;
                OnPropertyChanged("NotifyIfValueBelow");
            }
            get => _notifyIfValueBelow;
        }

        public float NotifyIfValueAbove
        {
            set
            {
                _notifyIfValueAbove = value;
                OnPropertyChanged("NotifyIfValueAbove");
            }
            get => _notifyIfValueAbove;
        }

        /// <summary>
        /// A TimeSpan that is never assigned stays TimeSpan.Zero.
        /// </summary>
        public TimeSpan NotificationTimeHysteresis
        {
            set
            {
                _notificationTimeHysteresis = value;
                OnPropertyChanged("NotificationTimeHysteresis");
            }
            get => _notificationTimeHysteresis;
        }

        public float NotificationValueHysteresis
        {
            set
            {
                _notificationValueHysteresis = value;
                OnPropertyChanged("NotificationValueHysteresis");
            }
            get => _notificationValueHysteresis;
        }

        /// <summary>
        /// Kept as an int rather than a bool, so any integer is accepted and stored.
        /// </summary>
        public int AlertOnChange
        {
            set
            {
                _alertOnChange = value;
                OnPropertyChanged("AlertOnChange");
            }
            get => _alertOnChange;
        }

        public float AlertIfValueEquals
        {
            set
            {
                _alertIfValueEquals = value;
                OnPropertyChanged("AlertIfValueEquals");
            }
            get => _alertIfValueEquals;
        }

        public float AlertIfValueBelow
        {
            set
            {
                _alertIfValueBelow = value;
                OnPropertyChanged("AlertIfValueBelow");
            }
            get => _alertIfValueBelow;
        }

        public float AlertIfValueAbove
        {
            set
            {
                _alertIfValueAbove = value;
                OnPropertyChanged("AlertIfValueAbove");
            }
            get => _alertIfValueAbove;
        }

        /// <summary>
        /// The spelling of AlertTimeHisteresis and AlertValueHisteresis is also the column name and
        /// the string raised to bindings. Renaming either one changes the stored column and the
        /// notified name.
        /// </summary>
        public TimeSpan AlertTimeHisteresis
        {
            set
            {
                _alertTimeHisteresis = value;
                OnPropertyChanged("AlertTimeHisteresis");
            }
            get => _alertTimeHisteresis;
        }

        public float AlertValueHisteresis
        {
            set
            {
                _alertValueHisteresis = value;
                OnPropertyChanged("AlertValueHisteresis");
            }
            get => _alertValueHisteresis;
        }

        /// <summary>
        /// Stored as a plain int. Nothing here checks it for uniqueness or range.
        /// </summary>
        public int PositionIndexInApp
        {
            set
            {
                _positionIndexInApp = value;
                OnPropertyChanged("PositionIndexInApp");
            }
            get => _positionIndexInApp;
        }

        /// <summary>
        /// Kept as an int rather than a bool.
        /// </summary>
        public int Active
        {
            set
            {
                _active = value;
                OnPropertyChanged("Active");
            }
            get => _active;
        }

        /// <summary>
        /// Only stored. No getter in this class applies it to CurrentStateValue.
        /// </summary>
        public float CorrectionValue
        {
            set
            {
                _correctionValue = value;
                OnPropertyChanged("CorrectionValue");
            }
            get => _correctionValue;
        }

        #endregion

        /// <summary>
        /// A plain auto-property: it is not stored and raises no PropertyChanged, so bound views do
        /// not see its changes.
        /// </summary>
        [Ignore]
        public int TypeOfCommandSended { get; set; }
    }
}
