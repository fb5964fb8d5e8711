/*
 * Stores one device's settings as a sqlite-net table row and acts as a Xamarin.Forms binding
 * source. Nearly every setter stores its field and raises PropertyChanged with the property's own
 * name. Properties marked Ignore are not mapped to columns and live only in memory, so they reset
 * whenever a device is loaded. Picture data is kept as Base64 text in Image: ImageStream fills it
 * from a stream, and ImageSource turns it back into something displayable or falls back to a
 * bundled icon chosen by DeviceAvailable. Setters that feed a computed or mirrored property also
 * raise that property's notification, so both refresh together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using Xamarin.Forms;
using SQLite;

namespace pribeRo
{
    public class Device : IObject, INotifyPropertyChanged
    {
        int _id;
        /// <summary>
        /// Because of AutoIncrement, sqlite-net leaves Id out of the insert and writes the
        /// generated key back into it afterwards.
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

        int _rowId;
        /// <summary>
        /// Unique makes the table reject a second row with the same RowId, so a duplicate insert
        /// throws instead of adding a copy; RowId is separate from the generated Id.
        /// </summary>
        [Unique]
        public int RowId
        {
            get { return _rowId; }

            set
            {
                _rowId = value;
                OnPropertyChanged("RowId");
            }
        }

        /// <summary>
        /// Starts at 0 for a new object; nothing in this class increments it.
        /// </summary>
        int versionNumber = 0;
        public int VersionNumber
        {
            get { return versionNumber; }
            set
            {
                versionNumber = value;
                OnPropertyChanged("VersionNumber");
            }
        }

        string _serverURL;
        /// <summary>
        /// Unlike the other stored properties, setting ServerURL raises no PropertyChanged, so a
        /// binding sees a new value only when it reads the property again.
        /// </summary>
        public string ServerURL
        {
            get { return _serverURL; }
            set
            {
                _serverURL = value;
            }
        }
        string _name;
        public string Name
        {
            get { return _name; }

            // Writing Name also overwrites the Sign field and raises both notifications, so Sign
            // follows every rename; setting Sign later changes only Sign.
            set
            {
                _name = value;
                _sign = value;
                OnPropertyChanged("Name");
                OnPropertyChanged("Sign");
            }
        }

        string _description;
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        string _serialNumber;
        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                _serialNumber = value;
                OnPropertyChanged("SerialNumber");
            }
        }

        string _login;
        public string Login
        {
            get { return _login; }
            set
            {
                _login = value;
                OnPropertyChanged("Login");
            }
        }

        int _useAuth;
        public int UseAuth
        {
            get { return _useAuth; }
            set
            {
                _useAuth = value;
                OnPropertyChanged("UseAuth");
            }
        }

        int _contrast;
        public int Contrast
        {
            get { return _contrast; }
            set
            {
                _contrast = value;
                OnPropertyChanged("Contrast");
            }
        }

        int _ifc;
        public int IFC
        {
            get { return _ifc; }
            set
            {
                _ifc = value;
                OnPropertyChanged("IFC");
            }
        }

        int _typeId;
        /// <summary>
        /// Only TypeId is stored for the device's type; Type and TypeList below are not columns,
        /// and nothing in this class fills them from it.
        /// </summary>
        public int TypeId
        {
            get { return _typeId; }
            set
            {
                _typeId = value;
                OnPropertyChanged("TypeId");
            }
        }


        DeviceType _type;
        /// <summary>
        /// Ignore keeps this object out of the table, so a device read from the database has a null
        /// Type until code assigns one.
        /// </summary>
        [Ignore]
        public DeviceType Type
        {
            get { return _type; }
            set
            {
                _type = value;
                OnPropertyChanged("Type");
            }
        }

        List<DeviceType> _typeList;
        [Ignore]
        public List<DeviceType> TypeList
        {
            get { return _typeList; }
            set
            {
                _typeList = value;
                OnPropertyChanged("TypeList");
            }
        }


        string _ipAddressEthernet;
        public string IPAddressEthernet
        {
            get { return _ipAddressEthernet; }
            set
            {
                _ipAddressEthernet = value;
                OnPropertyChanged("IPAddressEthernet");
            }
        }

        int _tcpPort;
        public int TcpPort
        {
            get { return _tcpPort; }
            set
            {
                _tcpPort = value;
                OnPropertyChanged("TcpPort");
            }
        }



        /// <summary>
        /// Picture data as Base64 text, stored as an ordinary column; ImageStream writes it and
        /// ImageSource reads it.
        /// </summary>
        string _image;
        public string Image
        {
            get { return _image; }

            // Also raises ImageSource, because that property is computed from Image and has no
            // setter of its own to notify.
            set
            {
                _image = value;
                OnPropertyChanged("Image");
                OnPropertyChanged("ImageSource");
            }
        }

        /// <summary>
        /// Computed on every read. With an image, the factory lambda decodes Image into a fresh
        /// MemoryStream each time the framework asks for a stream, so text that is not valid Base64
        /// throws FormatException only then, not when Image is set.
        /// </summary>
        [Ignore]
        public ImageSource ImageSource
        {
            get
            {
                if (Image != null)
                    return ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(Image)));
                else {
                    // Without an image, DeviceAvailable picks the icon: 1 gives house_red.png, 2
                    // gives house_green.png, and 0 or any other value gives house.png.
                    if (DeviceAvailable == 1)
                        return ImageSource.FromFile("house_red.png");
                    else if (DeviceAvailable == 2)
                        return ImageSource.FromFile("house_green.png");
                    else return ImageSource.FromFile("house.png");
                }
                    
            }
        }

        /// <summary>
        /// Defaults to 0, which selects house.png; it is not saved, so every device loaded from the
        /// database starts at 0 again.
        /// </summary>
        int deviceAvailable = 0;
        [Ignore]
        public int DeviceAvailable
        {
            get { return deviceAvailable; }
            set
            {
                deviceAvailable = value;
                OnPropertyChanged("DeviceAvailable");
                // Notifies ImageSource so a bound image swaps the fallback icon when this changes;
                // while Image is set, the picture shown stays the same.
                OnPropertyChanged("ImageSource");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the handler to a local first, so a subscriber that detaches between the null
        /// check and the call cannot cause a null invocation; with no subscribers nothing is
        /// raised.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
                changed(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Write-only input for Image. It reads the given stream from its current position to the
        /// end, buffers the bytes, and assigns their Base64 text through Image, so both Image and
        /// ImageSource notifications fire. The stream is neither rewound nor disposed here, and a
        /// null value throws.
        /// </summary>
        [Ignore]
        public Stream ImageStream
        {
            set
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    value.CopyTo(ms);
                    byte[] imageAsBytes = ms.ToArray();
                    Image = Convert.ToBase64String(imageAsBytes);
                }
            }
        }

        [Ignore]
        public bool IsConnected { get; set; }

        [Ignore]
        public string GetSerialNumber
        {
            // Formats SerialNumber as 8 uppercase hex digits in big-endian order. On a
            // little-endian platform, "258" parses to 0x00000102 and GetBytes gives 02 01 00 00.
            // Reverse turns that into 00 00 01 02, and ToString gives "00-00-01-02", which is
            // returned as "00000102". The input "-1" yields "FFFFFFFF". A null or empty serial
            // returns "".
            get
            {
                if (String.IsNullOrEmpty(SerialNumber))
                    return "";
                // Int32.Parse throws FormatException for non-numeric text and OverflowException
                // outside the Int32 range, so the serial must be a decimal integer that fits 32
                // bits.
                byte[] data = BitConverter.GetBytes(Int32.Parse(SerialNumber));
                Array.Reverse(data);
                return BitConverter.ToString(data).Replace("-", "");
            }
        }

        int _dhcp_w;
        /// <summary>
        /// Like the settings that follow, the setter stores the value as given, with no range
        /// check, and raises PropertyChanged under its own name.
        /// </summary>
        public int Dhcp_w
        {
            get { return _dhcp_w; }
            set
            {
                _dhcp_w = value;
                OnPropertyChanged("Dhcp_w");
            }
        }
        int _dhcp_e;
        public int Dhcp_e
        {
            get { return _dhcp_e; }
            set
            {
                _dhcp_e = value;
                OnPropertyChanged("Dhcp_e");
            }
        }
        int _gsm;
        public int Gsm
        {
            get { return _gsm; }
            set
            {
                _gsm = value;
                OnPropertyChanged("Gsm");
            }
        }
        int _ictm;
        public int Ictm
        {
            get { return _ictm; }
            set
            {
                _ictm = value;
                OnPropertyChanged("Ictm");
            }
        }
        int _roam;
        public int Roam
        {
            get { return _roam; }
            set
            {
                _roam = value;
                OnPropertyChanged("Roam");
            }
        }
        

        string _maskE;
        public string MaskE
        {
            get { return _maskE; }
            set
            {
                _maskE = value;
                OnPropertyChanged("MaskE");
            }
        }

        string _gateE;
        public string GateE
        {
            get { return _gateE; }
            set
            {
                _gateE = value;
                OnPropertyChanged("GateE");
            }
        }

        string _prim_DNS;
        public string Prim_DNS
        {
            get { return _prim_DNS; }
            set
            {
                _prim_DNS = value;
                OnPropertyChanged("Prim_DNS");
            }
        }

        string _sec_DNS;
        public string Sec_DNS
        {
            get { return _sec_DNS; }
            set
            {
                _sec_DNS = value;
                OnPropertyChanged("Sec_DNS");
            }
        }

        string _devnm_E;
        public string Devnm_E
        {
            get { return _devnm_E; }
            set
            {
                _devnm_E = value;
                OnPropertyChanged("Devnm_E");
            }
        }

        int _enc_w;
        public int Enc_w
        {
            get { return _enc_w; }
            set
            {
                _enc_w = value;
                OnPropertyChanged("Enc_w");
            }
        }

        string _ipAddressWifi;
        public string IpAddressWifi
        {
            get { return _ipAddressWifi; }
            set
            {
                _ipAddressWifi = value;
                OnPropertyChanged("IpAddressWifi");
            }
        }

        string _maskW;
        public string MaskW
        {
            get { return _maskW; }
            set
            {
                _maskW = value;
                OnPropertyChanged("MaskW");
            }
        }

        string _gateW;
        public string GateW
        {
            get { return _gateW; }
            set
            {
                _gateW = value;
                OnPropertyChanged("GateW");
            }
        }

        string _prim_DNS_W;
        public string Prim_DNS_W
        {
            get { return _prim_DNS_W; }
            set
            {
                _prim_DNS_W = value;
                OnPropertyChanged("Prim_DNS_W");
            }
        }

        string _sec_DNS_W;
        public string Sec_DNS_W
        {
            get { return _sec_DNS_W; }
            set
            {
                _sec_DNS_W = value;
                OnPropertyChanged("Sec_DNS_W");
            }
        }

        string _devnm_W;
        public string Devnm_W
        {
            get { return _devnm_W; }
            set
            {
                _devnm_W = value;
                OnPropertyChanged("Devnm_W");
            }
        }

        string _pass;
        public string Pass
        {
            get { return _pass; }
            set
            {
                _pass = value;
                OnPropertyChanged("Pass");
            }
        }

        string _ssid;
        public string Ssid
        {
            get { return _ssid; }
            set
            {
                _ssid = value;
                OnPropertyChanged("Ssid");
            }
        }

        int _port_c;
        int _sessionTimeoutServer;
        public int SessionTimeoutServer
        {
            get { return _sessionTimeoutServer; }
            set
            {
                _sessionTimeoutServer = value;
                OnPropertyChanged("SessionTimeoutServer");
            }
        }

        int _sessiontimeoutClient;
        public int SessiontimeoutClient
        {
            get { return _sessiontimeoutClient; }
            set
            {
                _sessiontimeoutClient = value;
                OnPropertyChanged("SessiontimeoutClient");
            }
        }

        int _tcpPortClient;
        public int TcpPortClient
        {
            get { return _tcpPortClient; }
            set
            {
                _tcpPortClient = value;
                OnPropertyChanged("TcpPortClient");
            }
        }
        string _ip_c;
        public string Ip_c
        {
            get { return _ip_c; }
            set
            {
                _ip_c = value;
                OnPropertyChanged("Ip_c");
            }
        }

        int _tm_h;
        public int Tm_h
        {
            get { return _tm_h; }
            set
            {
                _tm_h = value;
                OnPropertyChanged("Tm_h");
            }
        }

        int _tm_con;
        public int Tm_con
        {
            get { return _tm_con; }
            set
            {
                _tm_con = value;
                OnPropertyChanged("Tm_con");
            }
        }

        string _sign;
        public string Sign
        {
            get { return _sign; }
            // Set directly, Sign diverges from Name until the next Name assignment overwrites it
            // again.
            set
            {
                _sign = value;
                OnPropertyChanged("Sign");
            }
        }

        
        int _rest;
        public int Rest
        {
            get { return _rest; }
            set
            {
                _rest = value;
                OnPropertyChanged("Rest");
            }
        }

    }
}
