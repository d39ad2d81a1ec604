/*
 * Bindable view model for one collection entry: its name, a count and a text colour. Each setter
 * raises PropertyChanged only when the value actually changes, so XAML bindings refresh without
 * redundant updates.
 */
using System;
using System.ComponentModel;

namespace Zalrazo
{
    // Collection is list of book titles by publisher
    public class CollectionDisplay : INotifyPropertyChanged
    {
        private string collectionName;
        public string CollectionName
        {
            get
            {
                return this.collectionName;
            }
            set
            {
                if (this.collectionName != value)
                {
                    this.collectionName = value;
                    this.NotifyPropertyChanged("CollectionName");
                }
            }
        }

        private int count;
        public int Count
        {
            get
            {
                return this.count;
            }
            set
            {
                if (this.count != value)
                {
                    this.count = value;
                    this.NotifyPropertyChanged("Count");
                }
            }
        }

        /// <summary>
        /// Starts as opaque white in #RRGGBB form. It is stored as a string rather than a Brush, so
        /// whatever consumes it must convert it.
        /// </summary>
        private string textColor = "#FFFFFF";
        public string TextColor
        {
            get
            {
                return this.textColor;
            }
            set
            {
                if (textColor != value)
                {
                    this.textColor = value;
                    NotifyPropertyChanged("TextColor");
                }
            }
        }


        /// <summary>
        ///  This is necessary to bind to fields in XAML
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(String propName)
        {
            // The event is null when nothing is subscribed, hence the check. The name must match
            // the property exactly for a binding to refresh.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }


    }
}
