/*
 * A bindable item that pairs a tag string with an image source. Each setter raises PropertyChanged
 * with its own property name only when the new value differs from the stored one, so assigning the
 * same value again sends no event.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace ImageMap
{
    public class SelectImageItemViewModel : INotifyPropertyChanged 
    {
        private string _tag;
        public string Tag
        {
            get { return _tag; }
            set
            {
                if (value != _tag)
                {
                    _tag = value;
                    NotifyPropertyChanged("Tag");
                }
            }
        }

        private ImageSource _img;
        public ImageSource Img
        {
            get { return _img; }
            set
            {
                // ImageSource is compared by reference, so assigning a different object that shows
                // the same picture still raises the event.
                if (value != _img)
                {
                    _img = value;
                    NotifyPropertyChanged("Img");
                }
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            // Does nothing when no handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
