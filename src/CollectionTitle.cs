/*
 * Bindable view model for a collection title that carries link text and the link's visibility.
 * Setters raise PropertyChanged only on a real change, so XAML bindings update without redundant
 * notifications.
 */
using System.ComponentModel;
using System.Windows;

namespace Zalrazo
{
    public class CollectionTitle : INotifyPropertyChanged
    {
        private string linkText;
        public string LinkText
        {
            get
            {
                return this.linkText;
            }
            set
            {
                if (this.linkText != value)
                {
                    this.linkText = value;
                    this.NotifyPropertyChanged("LinkText");
                }
            }
        }

        /// <summary>
        /// Starts at default(Visibility), which is Visible, so the link shows until something sets
        /// it otherwise.
        /// </summary>
        private Visibility linkVisibility;
        public Visibility LinkVisibility
        {
            get
            {
                return this.linkVisibility;
            }
            set
            {
                if (this.linkVisibility != value)
                {
                    this.linkVisibility = value;
                    this.NotifyPropertyChanged("LinkVisibility");
                }
            }
        }


        private string title;
        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                if (this.title != value)
                {
                    this.title = value;
                    this.NotifyPropertyChanged("Title");
                }
            }
        }


        /// <summary>
        ///  This is necessary to bind to fields in XAML
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            // Does nothing when there are no subscribers. propName must match the property name
            // exactly for bindings to refresh.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }


    }
}
