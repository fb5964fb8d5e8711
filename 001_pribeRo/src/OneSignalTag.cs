/*
 * Holds a named tag with an active flag, a saved name and an optional base64 image, for binding in
 * views. Each setter raises PropertyChanged for its own property. Active also announces
 * ActiveDescription, and Image also announces ImageSource, because both of those are computed from
 * the field on every read.
 */
using SQLite;
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace pribeRo
{
    class OneSignalTag : IObject, INotifyPropertyChanged
    {
        private int id;
        private string tagName;
        private int active;
        private string _image;
        private string savedName;

        public int Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
                OnPropertyChanged("Id");
            }
        }
        public string TagName
        {
            get
            {
                return tagName;
            }
            set
            {
                tagName = value;
                OnPropertyChanged("TagName");
            }
        }
        public int Active
        {
            get
            {
                return active;
            }
            set
            {
                active = value;
                OnPropertyChanged("Active");
                // ActiveDescription depends on Active, so its bindings are told to read it again.
                OnPropertyChanged("ActiveDescription");
            }
        }
        public string SavedName
        {
            get
            {
                return savedName;
            }
            set
            {
                savedName = value;
                OnPropertyChanged("SavedName");
            }
        }
        public string ActiveDescription
        {
            get
            {
                // Only 1 gives the subscribed label. Any other value, such as 0 or 2, gives the
                // not-subscribed label.
                if (Active == 1)
                {
                    return "Pretplaćeno";
                }
                else
                {
                    return "Nije pretplaćeno";
                }
            }
        }
        public string Image
        {
            get
            {
                return _image;
            }
            set
            {
                _image = value;
                OnPropertyChanged("Image");
                // ImageSource is decoded from Image, so it is announced whenever Image changes.
                OnPropertyChanged("ImageSource");
            }
        }

        public ImageSource ImageSource
        {
            get
            {
                // A null Image falls back to the bundled house image.
                if (Image != null)
                {
                    // Base64 is decoded inside the stream factory, so the bytes are converted each
                    // time the image source opens the stream. Text that is not valid base64 throws
                    // FormatException at that point, not inside this getter.
                    return ImageSource.FromStream(() => { return new System.IO.MemoryStream(Convert.FromBase64String(Image)); });
                }
                else
                {
                    return ImageSource.FromFile("house.png");
                }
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
