/*
 * Describes a device type as a sqlite-net row that also notifies bindings: each setter stores its
 * value and raises PropertyChanged with the property name. The registered input and output counts
 * are plain integers with no range checks, so zero or negative values are stored as given.
 */
using SQLite;

namespace pribeRo
{
    public class DeviceType : IObject, System.ComponentModel.INotifyPropertyChanged
    {

        int _id;
        /// <summary>
        /// sqlite-net omits Id from the insert and writes the generated key back afterwards.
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
        /// Unique makes the table reject a second type with the same RowId, so such an insert or
        /// update throws; RowId is independent of the generated Id.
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

        string _name;
        public string Name
        {
            get { return _name; }

            set
            {
                _name = value;
                OnPropertyChanged("Name");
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

        int _registratedNumberOfInputs;
        public int RegistratedNumberOfInputs
        {
            get { return _registratedNumberOfInputs; }
            set
            {
                _registratedNumberOfInputs = value;
                OnPropertyChanged("RegistratedNumberOfInputs");
            }
        }

        int _registratedNumberOfOutputs;
        public int RegistratedNumberOfOutputs
        {
            get { return _registratedNumberOfOutputs; }
            set
            {
                _registratedNumberOfOutputs = value;
                OnPropertyChanged("RegistratedNumberOfOutputs");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // The local copy guards against the last subscriber detaching between the check and
            // the call; with no subscribers nothing is raised.
            System.ComponentModel.PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
                changed(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }


    }
}
