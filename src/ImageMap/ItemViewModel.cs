/*
 * View model for a single key/value row, with a read-only flag, for data binding. Each setter
 * stores a new value and raises PropertyChanged with the property's name only when the value
 * actually differs, which avoids needless binding updates.
 */
using System;
using System.ComponentModel;

namespace ImageMap
{
    public class ItemViewModel : INotifyPropertyChanged
    {
        private string _key;

        public string Key
        {
            get
            {
                return _key;
            }
            set
            {
                // String inequality compares contents, so assigning an equal string raises no
                // event.
                if (value != _key)
                {
                    _key = value;
                    NotifyPropertyChanged("Key");
                }
            }
        }

        private string _value;

        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (value != _value)
                {
                    _value = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }

        private bool _readOnly;

        public bool ReadOnly
        {
            get
            {
                return _readOnly;
            }
            set
            {
                if (value != _readOnly)
                {
                    _readOnly = value;
                    NotifyPropertyChanged("ReadOnly");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when at least one handler is attached.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
