/*
 * Bindable model for a shelf item that can hold chapter items of its own type. It exposes display
 * state to XAML through PropertyChanged, such as cover image, styles, visibilities, opacity, size
 * and download progress. After Children is filled, Initialize must be called. It marks each child
 * as a chapter of this book and copies the book title into it. It then takes the cover and
 * sequence from the first chapter, sets the chapter count, and greys the book out when no chapter
 * is enabled. Setters notify only on a real change, except DownloadProgress. The chapter flags and
 * the expired styling are written to fields directly and raise no events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;


namespace Zalrazo
{
    public class BookInfoObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Owning book. It stays null until a containing book's Initialize assigns it.
        /// </summary>
        private BookInfoObject parent;
        /// <summary>
        /// Created once and never replaced, so bindings to Children keep one instance. Adding or
        /// removing items does not rerun Initialize, so ChapterCount and the cover reflect the
        /// collection as of the last Initialize call.
        /// </summary>
        private ObservableCollection<BookInfoObject> children = new ObservableCollection<BookInfoObject>();
        public ObservableCollection<BookInfoObject> Children
        {
            get
            {
                return children;
            }
        }
        /// <summary>
        /// Works one level deep: chapters' own Children are not initialized. Each child gets this
        /// book's Title as it is at call time, so a later Title change is not copied. IsChapter and
        /// ParentBookTitle are set through fields, so already-bound chapters get no change event
        /// for them.
        /// </summary>
        public void Initialize()
        {
            foreach (BookInfoObject b in Children)
            {
                b.parent = this;
                b.isChapter = true;
                b.parentBookTitle = this.title;
            }
            UpdateChapterCountAndBookCover();
            SetExpiryBasedOnChildren();
        }

        /// <summary>
        /// The chapter that sorts first by CollectionSequence, then by Title, wins. For example,
        /// chapters (2,"A"), (1,"C") and (1,"B") give (1,"B"), so this book's CollectionSequence
        /// becomes 1. Cover and sequence go through the properties, so these do notify.
        /// </summary>
        private void UpdateChapterCountAndBookCover()
        {
            // FirstOrDefault gives null when there are no chapters; the book then keeps its own
            // cover and sequence.
            BookInfoObject firstChapter = Children.OrderBy(b => b.CollectionSequence).ThenBy(b => b.Title).FirstOrDefault();

            if (firstChapter != null)
            {
                SourceImage = firstChapter.SourceImage;
                CollectionSequence = firstChapter.CollectionSequence;
            }
            // Zero when there are no chapters.
            ChapterCount = Children.Count;
        }
        private void SetExpiryBasedOnChildren()
        {
            // All returns true for an empty collection, so a book with no chapters also gets the
            // expired look. With at least one enabled chapter nothing changes; this method never
            // re-enables a book.
            var isAllExpired = children.All(c => !c.IsButtonEnabled);

            if (isAllExpired)
            {
                // The resource lookup gives null if the key is missing, and the as cast gives null
                // if the resource is not a Style. Fields are set directly, so ImageStyle,
                // IsButtonEnabled and ListBoxItemOpacity raise no PropertyChanged here.
                imageStyle = Application.Current.Resources["BookCoverExpired"] as Style;
                isButtonEnabled = false;
                listBoxItemOpacity = 0.5;
            }
        }

        /// <summary>
        /// Returns the titles lowercased with the current culture, in collection order; for example
        /// "Intro" becomes "intro". Every child must have a non-null Title, since ToLower is called
        /// on it.
        /// </summary>
        public List<string> ChildrenTitles()
        {
            List<string> childrenTitles = new List<string>();
            foreach (BookInfoObject child in children)
            {
                childrenTitles.Add(child.Title.ToLower());
            }
            return childrenTitles;
        }

        #region Properties
        private string title;
        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                // Comparing before assigning means bindings hear only real changes. The same
                // pattern is used by every setter below except DownloadProgress.
                if (this.title != value)
                {
                    this.title = value;
                    this.NotifyPropertyChanged("Title");
                }
            }
        }

        private int bookId;
        public int BookId
        {
            get
            {
                return this.bookId;
            }
            set
            {
                if (this.bookId != value)
                {
                    this.bookId = value;
                    this.NotifyPropertyChanged("BookId");
                }
            }
        }

        /// <summary>
        /// False for a top-level book; the owning book's Initialize turns it on for each chapter.
        /// </summary>
        private bool isChapter = false;
        public bool IsChapter
        {
            get
            {
                return this.isChapter;
            }
            set
            {
                if (this.isChapter != value)
                {
                    this.isChapter = value;
                    this.NotifyPropertyChanged("IsChapter");
                }
            }
        }

        private string parentBookTitle;
        public string ParentBookTitle
        {
            get
            {
                return this.parentBookTitle;
            }
            set
            {
                if (this.parentBookTitle != value)
                {
                    this.parentBookTitle = value;
                    this.NotifyPropertyChanged("ParentBookTitle");
                }
            }
        }

        private double blackCoverWidth;
        public double BlackCoverWidth
        {
            get
            {
                return this.blackCoverWidth;
            }
            set
            {
                if (this.blackCoverWidth != value)
                {
                    this.blackCoverWidth = value;
                    this.NotifyPropertyChanged("BlackCoverWidth");
                }
            }
        }

        private double blackCoverHeight;
        public double BlackCoverHeight
        {
            get
            {
                return this.blackCoverHeight;
            }
            set
            {
                if (this.blackCoverHeight != value)
                {
                    this.blackCoverHeight = value;
                    this.NotifyPropertyChanged("BlackCoverHeight");
                }
            }
        }

        /// <summary>
        /// Like every Visibility field here, it starts at default(Visibility), which is Visible,
        /// until something sets it.
        /// </summary>
        private Visibility blackCoverVisibility;
        public Visibility BlackCoverVisibility
        {
            get
            {
                return this.blackCoverVisibility;
            }
            set
            {
                if (this.blackCoverVisibility != value)
                {
                    this.blackCoverVisibility = value;
                    this.NotifyPropertyChanged("BlackCoverVisibility");
                }
            }
        }

        /// <summary>
        /// Null until set; SetExpiryBasedOnChildren may assign the BookCoverExpired resource to it.
        /// </summary>
        private Style imageStyle;
        public Style ImageStyle
        {
            get
            {
                return this.imageStyle;
            }
            set
            {
                if (this.imageStyle != value)
                {
                    this.imageStyle = value;
                    this.NotifyPropertyChanged("ImageStyle");
                }
            }
        }

        /// <summary>
        /// For a book with chapters, Initialize replaces this with the first chapter's image.
        /// </summary>
        private ImageSource sourceImage;
        public ImageSource SourceImage
        {
            get
            {
                return this.sourceImage;
            }
            set
            {
                if (this.sourceImage != value)
                {
                    this.sourceImage = value;
                    this.NotifyPropertyChanged("SourceImage");
                }
            }
        }

        private ContextMenu imageContextMenu;
        public ContextMenu ImageContextMenu
        {
            get
            {
                return this.imageContextMenu;
            }
            set
            {
                if (this.imageContextMenu != value)
                {
                    this.imageContextMenu = value;
                    this.NotifyPropertyChanged("ImageContextMenu");
                }
            }
        }

        private Visibility cloudBackVisibility;
        public Visibility CloudBackVisibility
        {
            get
            {
                return this.cloudBackVisibility;
            }
            set
            {
                if (this.cloudBackVisibility != value)
                {
                    this.cloudBackVisibility = value;
                    this.NotifyPropertyChanged("CloudBackVisibility");
                }
            }
        }


        private Style cloudDoneStyle;
        public Style CloudDoneStyle
        {
            get
            {
                return this.cloudDoneStyle;
            }
            set
            {
                if (this.cloudDoneStyle != value)
                {
                    this.cloudDoneStyle = value;
                    this.NotifyPropertyChanged("CloudDoneStyle");
                }
            }
        }

        private Visibility cloudDoneVisibility;
        public Visibility CloudDoneVisibility
        {
            get
            {
                return this.cloudDoneVisibility;
            }
            set
            {
                if (this.cloudDoneVisibility != value)
                {
                    this.cloudDoneVisibility = value;
                    this.NotifyPropertyChanged("CloudDoneVisibility");
                }
            }
        }

        private Visibility progressBarVisibility;
        public Visibility ProgressBarVisibility
        {
            get
            {
                return this.progressBarVisibility;
            }
            set
            {
                if (this.progressBarVisibility != value)
                {
                    this.progressBarVisibility = value;
                    this.NotifyPropertyChanged("ProgressBarVisibility");
                }
            }
        }

        private Visibility crossBackVisibility;
        public Visibility CrossBackVisibility
        {
            get
            {
                return this.crossBackVisibility;
            }
            set
            {
                if (this.crossBackVisibility != value)
                {
                    this.crossBackVisibility = value;
                    this.NotifyPropertyChanged("CrossBackVisibility");
                }
            }
        }

        private Visibility crossForeVisibility;
        public Visibility CrossForeVisibility
        {
            get
            {
                return this.crossForeVisibility;
            }
            set
            {
                if (this.crossForeVisibility != value)
                {
                    this.crossForeVisibility = value;
                    this.NotifyPropertyChanged("CrossForeVisibility");
                }
            }
        }

        /// <summary>
        /// Starts true. A book's value is cleared by SetExpiryBasedOnChildren when every chapter's
        /// value is false.
        /// </summary>
        private bool isButtonEnabled = true;
        public bool IsButtonEnabled
        {
            get
            {
                return this.isButtonEnabled;
            }
            set
            {
                if (this.isButtonEnabled != value)
                {
                    this.isButtonEnabled = value;
                    this.NotifyPropertyChanged("IsButtonEnabled");
                }
            }
        }

        /// <summary>
        /// Set from Children.Count by Initialize.
        /// </summary>
        private int chapterCount;
        public int ChapterCount
        {
            get
            {
                return this.chapterCount;
            }
            set
            {
                if (this.chapterCount != value)
                {
                    this.chapterCount = value;
                    this.NotifyPropertyChanged("ChapterCount");
                }
            }
        }

        private Visibility chapterUivisibility;
        public Visibility ChapterUivisibility
        {
            get
            {
                return this.chapterUivisibility;
            }
            set
            {
                if (this.chapterUivisibility != value)
                {
                    this.chapterUivisibility = value;
                    this.NotifyPropertyChanged("ChapterUivisibility");
                }
            }
        }

        private double downloadProgress;
        public double DownloadProgress
        {
            get
            {
                return this.downloadProgress;
            }
            set
            {
                // Unlike the other setters, this one raises PropertyChanged on every assignment,
                // even when the value is unchanged.
                this.downloadProgress = value;
                this.NotifyPropertyChanged("DownloadProgress");
            }
        }

        private Visibility downloadIconVisibility;
        public Visibility DownloadIconVisibility
        {
            get
            {
                return this.downloadIconVisibility;
            }
            set
            {
                if (this.downloadIconVisibility != value)
                {
                    this.downloadIconVisibility = value;
                    this.NotifyPropertyChanged("DownloadIconVisibility");
                }
            }
        }

        private string cloudDoneIcon;
        public string CloudDoneIcon
        {
            get
            {
                return this.cloudDoneIcon;
            }
            set
            {
                if (this.cloudDoneIcon != value)
                {
                    this.cloudDoneIcon = value;
                    this.NotifyPropertyChanged("CloudDoneIcon");
                }
            }
        }

        /// <summary>
        /// Full opacity by default; the expired look halves it to 0.5.
        /// </summary>
        private double listBoxItemOpacity = 1;
        public double ListBoxItemOpacity
        {
            get
            {
                return this.listBoxItemOpacity;
            }
            set
            {
                // double.Equals treats NaN as equal to NaN, unlike !=, so assigning NaN twice
                // raises only one notification.
                if (!this.listBoxItemOpacity.Equals(value))
                {
                    this.listBoxItemOpacity = value;
                    this.NotifyPropertyChanged("ListBoxItemOpacity");
                }
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null, unlike the other string properties here.
        /// </summary>
        private string publisher = "";
        public string Publisher
        {
            get
            {
                return this.publisher;
            }
            set
            {
                if (this.publisher != value)
                {
                    this.publisher = value;
                    this.NotifyPropertyChanged("Publisher");
                }
            }
        }

        private string category;
        public string Category
        {
            get
            {
                return this.category;
            }
            set
            {
                if (this.category != value)
                {
                    this.category = value;
                    this.NotifyPropertyChanged("Category");
                }
            }
        }

        /// <summary>
        /// Sort key used when picking a book's first chapter. Initialize overwrites a book's own
        /// value with that chapter's.
        /// </summary>
        private int collectionSequence = 0;
        public int CollectionSequence
        {
            get
            {
                return this.collectionSequence;
            }
            set
            {
                if (!this.collectionSequence.Equals(value))
                {
                    this.collectionSequence = value;
                    this.NotifyPropertyChanged("CollectionSequence");
                }
            }
        }

        private int sizeInKB;
        public int SizeInKB
        {
            get
            {
                return this.sizeInKB;
            }
            set
            {
                if (this.sizeInKB != value)
                {
                    this.sizeInKB = value;
                    this.NotifyPropertyChanged("SizeInKB");
                }
            }
        }

        private Visibility expiredTextVisibility;
        public Visibility ExpiredTextVisibility
        {
            get
            {
                return this.expiredTextVisibility;
            }
            set
            {
                if (this.expiredTextVisibility != value)
                {
                    this.expiredTextVisibility = value;
                    this.NotifyPropertyChanged("ExpiredTextVisibility");
                }
            }
        }

        private string samples;
        public string Samples
        {
            get
            {
                return this.samples;
            }
            set
            {
                if (this.samples != value)
                {
                    this.samples = value;
                    this.NotifyPropertyChanged("Samples");
                }
            }
        }


        /// <summary>
        ///  This is necessary to bind to fields in XAML
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(String propName)
        {
            // The event is null when nothing is subscribed, hence the check. propName must match
            // the property name exactly for a binding to refresh.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        #endregion Properties
    }
}
