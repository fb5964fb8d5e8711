/*
 * Describes one type entry stored in SQLite. Each setter raises PropertyChanged so bound views
 * refresh. It has the same layout as InputOutputSubType, without the type link and the icon.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Forms;

namespace pribeRo
{
    public class InputOutputType : IObject, INotifyPropertyChanged
    {
        #region Private variables

        private int _id;
        private int _rowId;
        private string _name;
        private string _description;
        private bool _selected;

        #endregion

        #region Property

        [PrimaryKey]
        [AutoIncrement]
        public int Id
        {
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
            get => _id;
        }

        /// <summary>
        /// Unique adds an index, so each RowId can occur only once in the table, independent of the
        /// auto-increment Id.
        /// </summary>
        [Unique]
        public int RowId
        {
            set
            {
                _rowId = value;
                OnPropertyChanged("RowId");
            }
            get => _rowId;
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

        /// <summary>
        /// Stored as a column, because it carries no Ignore attribute.
        /// </summary>
        public bool Selected
        {
            set
            {
                _selected = value;
                OnPropertyChanged("Selected");
            }
            get => _selected;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler to a local before the null check and raises nothing when there are no
        /// subscribers.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
