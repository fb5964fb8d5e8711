/*
 * Holds one logic entry as a row that sqlite-net stores, and as an object that views can bind to.
 * Every property without [Ignore] maps to a column. Nearly every setter stores its field and then
 * raises PropertyChanged with the property's name. Integer flags such as Invert through Invert8
 * and Active have [Ignore] bool twins that share the same field, and only 1 counts as true. Some
 * setters also announce values computed from them: ImageSourceTempSettings after Control,
 * PointerValueInTemp after TSet, and HalfMaxScale after either scale. Lists and selections for
 * inputs, temperature sensors and outputs are kept only in memory.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace pribeRo
{
    /// <summary>
    /// Each setter names its event with a string literal equal to the property name. If a property
    /// is renamed, its literal must change too, or bindings to it stop refreshing.
    /// </summary>
    public class Logic : IObject, INotifyPropertyChanged
    {
        private int _id;
        private int _rowId;
        private int _logicType;
        private int _deviceId;
        private int _index;
        private int _invert;
        private int _signal;
        private int _debouncing;
        private int _timeout;
        private int _reporting;
        private int _type;
        private string _message;
        private string _name;
        private string _description;
        private float _t1;
        private float _t2;
        private float _tDelta;
        private int _timeoutActive;
        private int _timeoutInactive;
        private int _algorithm;
        private int _control;
        private int _controlInput;
        private int _controlType;
        private float _tSet;
        private int _controlOutput;
        private float _th;
        private int _num;
        private string _f1;
        private string _f2;
        private string _f3;
        /// <summary>
        /// These fields back [Ignore] properties, so they are never columns. As reference fields
        /// they start as null until a caller assigns them.
        /// </summary>
        private InputOutput _selectedInput;
        private List<InputOutput> _inputList;

        private InputOutput _selectedTempSenz;
        private List<InputOutput> _tempSenz;

        private InputOutput _selectedOutput;
        private List<InputOutput> _outputList;

        /// <summary>
        /// There are seven more copies each of Invert, Debouncing, Timeout, ControlInput and
        /// ControlOutput, numbered 2 to 8. With the unnumbered ones, that gives eight slots per
        /// setting.
        /// </summary>
        private int _invert2;
        private int _invert3;
        private int _invert4;
        private int _invert5;
        private int _invert6;
        private int _invert7;
        private int _invert8;

        private int _debouncing2;
        private int _debouncing3;
        private int _debouncing4;
        private int _debouncing5;
        private int _debouncing6;
        private int _debouncing7;
        private int _debouncing8;

        private int _timeout2;
        private int _timeout3;
        private int _timeout4;
        private int _timeout5;
        private int _timeout6;
        private int _timeout7;
        private int _timeout8;

        private int _controlInput2;
        private int _controlInput3;
        private int _controlInput4;
        private int _controlInput5;
        private int _controlInput6;
        private int _controlInput7;
        private int _controlInput8;

        private int _controlOutput2;
        private int _controlOutput3;
        private int _controlOutput4;
        private int _controlOutput5;
        private int _controlOutput6;
        private int _controlOutput7;
        private int _controlOutput8;
        /// <summary>
        /// Active_B reads this field as a flag, where only 1 means true.
        /// </summary>
        private int _active;
        private int _ds;

        /// <summary>
        /// A value of zero in either scale field counts as unset. The getters then return 15 and 30
        /// instead.
        /// </summary>
        private double _minScale;
        private double _maxScale;
        /// <summary>
        /// CurrentTempValue and CurrentTempValueString both read this one field and return it
        /// unchanged.
        /// </summary>
        private string _currentTempValue;

        /// <summary>
        /// Because of AutoIncrement, SQLite picks the key on insert rather than taking the value
        /// held here.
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
        /// <summary>
        /// RowId and the plain int properties below accept any int with no range check. The setter
        /// only stores the value and raises the event.
        /// </summary>
        public int RowId
        {
            get { return _rowId; }
            set
            {
                _rowId = value;
                OnPropertyChanged("RowId");
            }
        }
        public int LogicType
        {
            get { return _logicType; }
            set
            {
                _logicType = value;
                OnPropertyChanged("LogicType");
            }
        }

        public int DeviceId
        {
            get { return _deviceId; }
            set
            {
                _deviceId = value;
                OnPropertyChanged("DeviceId");
            }
        }
        public int Index
        {
            get { return _index; }
            set
            {
                _index = value;
                OnPropertyChanged("Index");
            }
        }
        /// <summary>
        /// This is the stored 0/1 column. InvertB is a bool view over the same field.
        /// </summary>
        public int Invert
        {
            get { return _invert; }
            set
            {
                _invert = value;
                OnPropertyChanged("Invert");
            }
        }

        /// <summary>
        /// [Ignore] keeps this bool out of the table, so only the int field behind Invert is
        /// stored.
        /// </summary>
        [Ignore]
        public bool InvertB
        {
            get {
                // Only 1 reads as true. Values such as 0, 2 or -1 in the stored int all read as
                // false.
                if (_invert == 1)
                    return true;
                else
                    return false;
            }
            set
            {
                // Writes 1 or 0 straight into _invert without going through the Invert setter, so
                // the event raised here is InvertB's, not Invert's.
                if (value)
                    _invert = 1;
                else
                    _invert = 0;
                OnPropertyChanged("InvertB");
            }
        }
        public int Signal
        {
            get { return _signal; }
            set
            {
                _signal = value;
                OnPropertyChanged("Signal");
            }
        }
        public int Debouncing
        {
            get { return _debouncing; }
            set
            {
                _debouncing = value;
                OnPropertyChanged("Debouncing");
            }
        }
        public int Timeout
        {
            get { return _timeout; }
            set
            {
                _timeout = value;
                OnPropertyChanged("Timeout");
            }
        }
        public int Reporting
        {
            get { return _reporting; }
            set
            {
                _reporting = value;
                OnPropertyChanged("Reporting");
            }
        }
        public int Type
        {
            get { return _type; }
            set
            {
                _type = value;
                OnPropertyChanged("Type");
            }
        }

        /// <summary>
        /// sqlite-net declares this column with a length of 32. SQLite itself does not enforce
        /// declared lengths, so longer strings are stored as given.
        /// </summary>
        [MaxLength(32)]
        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }


        /// <summary>
        /// A new file-based source is built on every read. It is always the same image, whatever
        /// the record's state.
        /// </summary>
        [Ignore]
        public ImageSource ImageSource
        {
            get
            {
                return ImageSource.FromFile("cube.png");
            }
        }


        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }
        /// <summary>
        /// T1 and T2 are the thresholds that GetTempAlarmDescription's texts compare the measured
        /// temperature against.
        /// </summary>
        public float T1
        {
            get { return _t1; }
            set
            {
                _t1 = value;
                OnPropertyChanged("T1");
            }
        }
        public float T2
        {
            get { return _t2; }
            set
            {
                _t2 = value;
                OnPropertyChanged("T2");
            }
        }
        public float TDelta
        {
            get { return _tDelta; }
            set
            {
                _tDelta = value;
                OnPropertyChanged("TDelta");
            }
        }
        public int TimeoutActive
        {
            get { return _timeoutActive; }
            set
            {
                _timeoutActive = value;
                OnPropertyChanged("TimeoutActive");
            }
        }
        public int TimeoutInactive
        {
            get { return _timeoutInactive; }
            set
            {
                _timeoutInactive = value;
                OnPropertyChanged("TimeoutInactive");
            }
        }
        public int Algorithm
        {
            get { return _algorithm; }
            set
            {
                _algorithm = value;
                OnPropertyChanged("Algorithm");
            }
        }
        /// <summary>
        /// Control also decides which image ImageSourceTempSettings returns.
        /// </summary>
        public int Control
        {
            get { return _control; }
            set
            {
                _control = value;
                OnPropertyChanged("Control");
                // ImageSourceTempSettings is computed from Control, so its bindings are told to
                // read it again.
                OnPropertyChanged("ImageSourceTempSettings");
            }
        }

        public int ControlInput
        {
            get { return _controlInput; }
            set
            {
                _controlInput = value;
                OnPropertyChanged("ControlInput");
            }
        }
        public int ControlType
        {
            get { return _controlType; }
            set
            {
                _controlType = value;
                OnPropertyChanged("ControlType");
            }
        }
        /// <summary>
        /// TSet is stored as a float. PointerValueInTemp turns it into text with a unit.
        /// </summary>
        public float TSet
        {
            get { return _tSet; }
            set
            {
                _tSet = value;
                OnPropertyChanged("TSet");
                // PointerValueInTemp formats TSet, so it is announced along with it.
                OnPropertyChanged("PointerValueInTemp");
            }
        }
        public int ControlOutput
        {
            get { return _controlOutput; }
            set
            {
                _controlOutput = value;
                OnPropertyChanged("ControlOutput");
            }
        }

        public float Th
        {
            get { return _th; }
            set
            {
                _th = value;
                OnPropertyChanged("Th");
            }
        }

        public int Num
        {
            get { return _num; }
            set
            {
                _num = value;
                OnPropertyChanged("Num");
            }
        }
        public string F1
        {
            get { return _f1; }
            set
            {
                _f1 = value;
                OnPropertyChanged("F1");
            }
        }
        public string F2
        {
            get { return _f2; }
            set
            {
                _f2 = value;
                OnPropertyChanged("F2");
            }
        }
        public string F3
        {
            get { return _f3; }
            set
            {
                _f3 = value;
                OnPropertyChanged("F3");
            }
        }

        /// <summary>
        /// [Ignore] keeps the selected input and the lists below out of the table. They hold
        /// in-memory values only.
        /// </summary>
        [Ignore]
        public InputOutput SelectedInput
        {
            get
            {
                return _selectedInput;
            }
            set
            {
                _selectedInput = value;
                OnPropertyChanged("SelectedInput");
            }
        }

        /// <summary>
        /// Assigning a new list raises InputsList. Adding to or removing from the current list in
        /// place raises nothing, because List&lt;T&gt; sends no change notifications.
        /// </summary>
        [Ignore]
        public List<InputOutput> InputsList
        {
            get
            {
                return _inputList;
            }
            set
            {
                _inputList = value;
                OnPropertyChanged("InputsList");
            }
        }

        /// <summary>
        /// The selected sensor is separate from TempList. Nothing here checks that it is one of
        /// that list's items.
        /// </summary>
        [Ignore]
        public InputOutput SelectedTempSenz
        {
            get
            {
                return _selectedTempSenz;
            }
            set
            {
                _selectedTempSenz = value;
                OnPropertyChanged("SelectedTempSenz");
            }
        }

        [Ignore]
        public List<InputOutput> TempList
        {
            get
            {
                return _tempSenz;
            }
            set
            {
                _tempSenz = value;
                OnPropertyChanged("TempList");
            }
        }

        [Ignore]
        public InputOutput SelectedOutput
        {
            get
            {
                return _selectedOutput;
            }
            set
            {
                _selectedOutput = value;
                OnPropertyChanged("SelectedOutput");
            }
        }

        [Ignore]
        public List<InputOutput> OutputList
        {
            get
            {
                return _outputList;
            }
            set
            {
                _outputList = value;
                OnPropertyChanged("OutputList");
            }
        }

        /// <summary>
        /// This is a plain auto-property: it is not stored and raises no PropertyChanged. Bindings
        /// will not see it change after they first read it.
        /// </summary>
        [Ignore]
        public int TypeOfCommandSended { get; set; }

        /// <summary>
        /// Invert2 through Invert8 are stored columns. Each one is followed by an [Ignore] bool
        /// twin over the same field.
        /// </summary>
        public int Invert2
        {
            get { return _invert2; }
            set
            {
                _invert2 = value;
                OnPropertyChanged("Invert2");
            }
        }
        /// <summary>
        /// Works the same way as InvertB, but over _invert2. A stored 1 reads as true, anything
        /// else as false.
        /// </summary>
        [Ignore]
        public bool InvertB2
        {
            get
            {
                if (_invert2 == 1)
                    return true;
                else
                    return false;
            }
            set
            {
                // The setter writes only 1 or 0. It raises InvertB2's event, not Invert2's.
                if (value)
                    _invert2 = 1;
                else
                    _invert2 = 0;
                OnPropertyChanged("InvertB2");
            }
        }

        public int Invert3
        {
            get { return _invert3; }
            set
            {
                _invert3 = value;
                OnPropertyChanged("Invert3");
            }
        }

        /// <summary>
        /// Bool view of _invert3. Only a stored 1 is true.
        /// </summary>
        [Ignore]
        public bool InvertB3
        {
            get
            {
                if (_invert3 == 1)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value)
                    _invert3 = 1;
                else
                    _invert3 = 0;
                OnPropertyChanged("InvertB3");
            }
        }
        public int Invert4
        {
            get { return _invert4; }
            set
            {
                _invert4 = value;
                OnPropertyChanged("Invert4");
            }
        }
        /// <summary>
        /// Bool view of _invert4. Writing true stores 1 and writing false stores 0.
        /// </summary>
        [Ignore]
        public bool InvertB4
        {
            get
            {
                if (_invert4 == 1)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value)
                    _invert4 = 1;
                else
                    _invert4 = 0;
                OnPropertyChanged("InvertB4");
            }
        }
        public int Invert5
        {
            get { return _invert5; }
            set
            {
                _invert5 = value;
                OnPropertyChanged("Invert5");
            }
        }

        /// <summary>
        /// Bool view of _invert5, built the same way as the other InvertB properties.
        /// </summary>
        [Ignore]
        public bool InvertB5
        {
            get
            {
                if (_invert5 == 1)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value)
                    _invert5 = 1;
                else
                    _invert5 = 0;
                OnPropertyChanged("InvertB5");
            }
        }

        public int Invert6
        {
            get { return _invert6; }
            set
            {
                _invert6 = value;
                OnPropertyChanged("Invert6");
            }
        }

        /// <summary>
        /// Bool view of _invert6. A stored 2 would read as false here.
        /// </summary>
        [Ignore]
        public bool InvertB6
        {
            get
            {
                if (_invert6 == 1)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value)
                    _invert6 = 1;
                else
                    _invert6 = 0;
                OnPropertyChanged("InvertB6");
            }
        }

        public int Invert7
        {
            get { return _invert7; }
            set
            {
                _invert7 = value;
                OnPropertyChanged("Invert7");
            }
        }

        /// <summary>
        /// Bool view of _invert7. It shares its field with Invert7, so the stored column follows
        /// this toggle.
        /// </summary>
        [Ignore]
        public bool InvertB7
        {
            get
            {
                if (_invert7 == 1)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value)
                    _invert7 = 1;
                else
                    _invert7 = 0;
                OnPropertyChanged("InvertB7");
            }
        }

        public int Invert8
        {
            get { return _invert8; }
            set
            {
                _invert8 = value;
                OnPropertyChanged("Invert8");
            }
        }

        /// <summary>
        /// Bool view of _invert8, the last of the eight invert slots.
        /// </summary>
        [Ignore]
        public bool InvertB8
        {
            get
            {
                if (_invert8 == 1)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value)
                    _invert8 = 1;
                else
                    _invert8 = 0;
                OnPropertyChanged("InvertB8");
            }
        }

        /// <summary>
        /// Debouncing2 to Debouncing8 are stored ints with no range check, so any int value is kept
        /// as given.
        /// </summary>
        public int Debouncing2
        {
            get { return _debouncing2; }
            set
            {
                _debouncing2 = value;
                OnPropertyChanged("Debouncing2");
            }
        }
        public int Debouncing3
        {
            get { return _debouncing3; }
            set
            {
                _debouncing3 = value;
                OnPropertyChanged("Debouncing3");
            }
        }
        public int Debouncing4
        {
            get { return _debouncing4; }
            set
            {
                _debouncing4 = value;
                OnPropertyChanged("Debouncing4");
            }
        }
        public int Debouncing5
        {
            get { return _debouncing5; }
            set
            {
                _debouncing5 = value;
                OnPropertyChanged("Debouncing5");
            }
        }
        public int Debouncing6
        {
            get { return _debouncing6; }
            set
            {
                _debouncing6 = value;
                OnPropertyChanged("Debouncing6");
            }
        }
        public int Debouncing7
        {
            get { return _debouncing7; }
            set
            {
                _debouncing7 = value;
                OnPropertyChanged("Debouncing7");
            }
        }
        public int Debouncing8
        {
            get { return _debouncing8; }
            set
            {
                _debouncing8 = value;
                OnPropertyChanged("Debouncing8");
            }
        }
        /// <summary>
        /// Timeout2 to Timeout8 are stored ints with no validation. Each one raises only its own
        /// event.
        /// </summary>
        public int Timeout2
        {
            get { return _timeout2; }
            set
            {
                _timeout2 = value;
                OnPropertyChanged("Timeout2");
            }
        }
        public int Timeout3
        {
            get { return _timeout3; }
            set
            {
                _timeout3 = value;
                OnPropertyChanged("Timeout3");
            }
        }
        public int Timeout4
        {
            get { return _timeout4; }
            set
            {
                _timeout4 = value;
                OnPropertyChanged("Timeout4");
            }
        }
        public int Timeout5
        {
            get { return _timeout5; }
            set
            {
                _timeout5 = value;
                OnPropertyChanged("Timeout5");
            }
        }
        public int Timeout6
        {
            get { return _timeout6; }
            set
            {
                _timeout6 = value;
                OnPropertyChanged("Timeout6");
            }
        }
        public int Timeout7
        {
            get { return _timeout7; }
            set
            {
                _timeout7 = value;
                OnPropertyChanged("Timeout7");
            }
        }
        public int Timeout8
        {
            get { return _timeout8; }
            set
            {
                _timeout8 = value;
                OnPropertyChanged("Timeout8");
            }
        }
        /// <summary>
        /// ControlInput2 to ControlInput8 are stored ints. Nothing here ties them to InputsList or
        /// SelectedInput.
        /// </summary>
        public int ControlInput2
        {
            get { return _controlInput2; }
            set
            {
                _controlInput2 = value;
                OnPropertyChanged("ControlInput2");
            }
        }
        public int ControlInput3
        {
            get { return _controlInput3; }
            set
            {
                _controlInput3 = value;
                OnPropertyChanged("ControlInput3");
            }
        }
        public int ControlInput4
        {
            get { return _controlInput4; }
            set
            {
                _controlInput4 = value;
                OnPropertyChanged("ControlInput4");
            }
        }
        public int ControlInput5
        {
            get { return _controlInput5; }
            set
            {
                _controlInput5 = value;
                OnPropertyChanged("ControlInput5");
            }
        }
        public int ControlInput6
        {
            get { return _controlInput6; }
            set
            {
                _controlInput6 = value;
                OnPropertyChanged("ControlInput6");
            }
        }
        public int ControlInput7
        {
            get { return _controlInput7; }
            set
            {
                _controlInput7 = value;
                OnPropertyChanged("ControlInput7");
            }
        }
        public int ControlInput8
        {
            get { return _controlInput8; }
            set
            {
                _controlInput8 = value;
                OnPropertyChanged("ControlInput8");
            }
        }
        /// <summary>
        /// ControlOutput2 to ControlOutput8 are stored ints. Nothing here ties them to OutputList
        /// or SelectedOutput.
        /// </summary>
        public int ControlOutput2
        {
            get { return _controlOutput2; }
            set
            {
                _controlOutput2 = value;
                OnPropertyChanged("ControlOutput2");
            }
        }
        public int ControlOutput3
        {
            get { return _controlOutput3; }
            set
            {
                _controlOutput3 = value;
                OnPropertyChanged("ControlOutput3");
            }
        }
        public int ControlOutput4
        {
            get { return _controlOutput4; }
            set
            {
                _controlOutput4 = value;
                OnPropertyChanged("ControlOutput4");
            }
        }
        public int ControlOutput5
        {
            get { return _controlOutput5; }
            set
            {
                _controlOutput5 = value;
                OnPropertyChanged("ControlOutput5");
            }
        }
        public int ControlOutput6
        {
            get { return _controlOutput6; }
            set
            {
                _controlOutput6 = value;
                OnPropertyChanged("ControlOutput6");
            }
        }

        public int ControlOutput7
        {
            get { return _controlOutput7; }
            set
            {
                _controlOutput7 = value;
                OnPropertyChanged("ControlOutput7");
            }
        }
        public int ControlOutput8
        {
            get { return _controlOutput8; }
            set
            {
                _controlOutput8 = value;
                OnPropertyChanged("ControlOutput8");
            }
        }
        /// <summary>
        /// This is the stored 0/1 column behind Active_B.
        /// </summary>
        public int Active
        {
            get { return _active; }
            set
            {
                _active = value;
                OnPropertyChanged("Active");
            }
        }

        /// <summary>
        /// [Ignore] bool view of _active. The setter writes 1 or 0 and raises only Active_B's
        /// event.
        /// </summary>
        [Ignore]
        public bool Active_B
        {
            get
            {
                if (_active == 1)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value)
                    _active = 1;
                else
                    _active = 0;
                OnPropertyChanged("Active_B");
            }
        }
        /// <summary>
        /// DS is a stored int that is passed through unchanged.
        /// </summary>
        public int DS
        {
            get { return _ds; }
            set
            {
                _ds = value;
                OnPropertyChanged("DS");
            }
        }

        /// <summary>
        /// [Ignore] read-only text chosen by Algorithm. Each of the values 0 to 3 gives a fixed
        /// text that compares the measured temperature with T1, or with the range [T1, T2].
        /// </summary>
        [Ignore]
        public string GetTempAlarmDescription
        {
            get
            {
                string opis = "";

                // Any Algorithm value outside 0 to 3 matches no case, so the initial empty string
                // is returned. For example, Algorithm 4 gives an empty description.
                switch (Algorithm)
                {
                    case 0:
                        opis = "Izmjerena temp. veća od T1(min)"; break;
                    case 1:
                        opis = "Izmjerena temp. manja od T1(min)"; break;
                    case 2:
                        opis = "Izmjerena temp. nije element [T1(min),T2(max)]"; break;
                    case 3:
                        opis = "Izmjerena temp. je element [T1(min),T2(max)]"; break;
                }
                return opis;
            }
        }

        //Temperature settings:
        public double MinScale
        {
            // A stored 0 reads as 15. Because 0 is the unset marker, a minimum of exactly 0 cannot
            // be shown: setting MinScale to 0 reads back as 15.
            get
            {
                if (_minScale == 0)
                {
                    return 15;
                }
                else
                {
                    return _minScale;
                }
            }
            set
            {
                _minScale = value;
                OnPropertyChanged("MinScale");
                // HalfMaxScale depends on the minimum too, so its binding is refreshed here.
                OnPropertyChanged("HalfMaxScale");
            }
        }
        public double MaxScale
        {
            get
            {
                // A stored 0 reads as 30, so a new record shows a 15 to 30 scale until both values
                // are set.
                if (_maxScale == 0)
                {
                    return 30;
                }
                else
                {
                    return _maxScale;
                }
            }
            set
            {
                _maxScale = value;
                // HalfMaxScale uses the maximum, so its binding is refreshed together with
                // MaxScale.
                OnPropertyChanged("MaxScale");
                OnPropertyChanged("HalfMaxScale");
            }
        }
        /// <summary>
        /// [Ignore] midpoint of the scale. It is computed on each read and never stored.
        /// </summary>
        [Ignore]
        public double HalfMaxScale
        {
            get
            {
                // An unset maximum returns 22 whatever the minimum is. For example, min 20 with
                // max 0 still gives 22.
                if (_maxScale == 0)
                {
                    return 22;
                }
                else
                {
                    // Uses the shown minimum, so an unset one counts as 15: min 16, max 28 gives
                    // 22, and min 0 (shown as 15), max 30 gives 22.5.
                    return (_maxScale + MinScale) / 2;
                }
            }
        }

        /// <summary>
        /// [Ignore] text for TSet with a degree-Celsius unit. float.ToString uses the current
        /// culture, so 21.5 shows as "21,5 °C" under a comma-decimal culture.
        /// </summary>
        [Ignore]
        public string PointerValueInTemp
        {
            get
            {
                return TSet.ToString() + " °C";
            }
        }

        /// <summary>
        /// [Ignore] image picked from Control. Control 0 gives the freezing image, and any other
        /// value, such as 1 or 2, gives the heating image.
        /// </summary>
        [Ignore]
        public ImageSource ImageSourceTempSettings
        {
            get
            {
                if (Control == 0)
                {
                    return ImageSource.FromFile("freezing.png");
                }
                else
                {
                    return ImageSource.FromFile("heating.png");
                }
            }
        }

        /// <summary>
        /// This is the current temperature kept as text. It is stored and returned exactly as set,
        /// with no parsing or unit added.
        /// </summary>
        public string CurrentTempValue
        {
            get
            {
                return _currentTempValue;
            }
            set
            {
                _currentTempValue = value;
                // CurrentTempValueString reads the same value, so its bindings are refreshed too.
                OnPropertyChanged("CurrentTempValue");
                OnPropertyChanged("CurrentTempValueString");
            }
        }

        /// <summary>
        /// Read-only twin of CurrentTempValue with no setter. It changes only through
        /// CurrentTempValue's setter, which raises this name as well.
        /// </summary>
        public string CurrentTempValueString
        {
            get
            {
                return _currentTempValue;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local first means a subscriber removed between the null
            // check and the call cannot cause a null reference.
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
            {
                changed(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
