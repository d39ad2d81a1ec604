/*
 * Models a tree of books and their chapters, where each node carries a three-state check mark for
 * data binding. Setting IsChecked on a node pushes a true or false value down through all its
 * descendants, then recomputes each ancestor from its children, giving null when they disagree.
 * Initialize must run on the root once Children is filled. It wires every descendant's parent link
 * and flags it as a chapter, and without those links nothing propagates upward. Every public
 * setter raises PropertyChanged only when the value really changes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Zalrazo {
    public class ArchivedBookObject : INotifyPropertyChanged {
        public ArchivedBookObject Parent {
            get {
                return parent;
            }
            set {
                if (parent != value) {
                    parent = value;
                    NotifyPropertyChanged("Parent");
                }
            }
        }

        public ObservableCollection<ArchivedBookObject> Children {
            get {
                return children;
            }
        }

        public bool? IsChecked {
            get { return isChecked; }
            set { SetIsChecked(value, true, true); }
        }

        /// <summary>
        /// Children are updated with updateParent false so they don't each recompute this node
        /// mid-loop; the parent is recomputed once afterwards instead.
        /// </summary>
        void SetIsChecked(bool? value, bool updateChildren, bool updateParent) {
            // Stopping on an unchanged value ends the upward walk early and avoids duplicate
            // notifications.
            if (value == isChecked)
                return;

            isChecked = value;

            // A null (mixed) value is never pushed down, so children keep their own states.
            if (updateChildren && isChecked.HasValue) {
                foreach (ArchivedBookObject child in Children)
                    child.SetIsChecked(value, true, false);
            }

            if (updateParent && parent != null)
                parent.VerifyCheckState();

            NotifyPropertyChanged("IsChecked");
        }

        private void VerifyCheckState() {
            // Example: children true, true give true; true, false give null at the second child
            // and the loop stops. With no children the loop is skipped and the state stays null.
            bool? state = null;
            for (int i = 0; i < Children.Count; ++i) {
                bool? current = Children[i].IsChecked;
                if (i == 0) {
                    state = current;
                } else if (state != current) {
                    state = null;
                    break;
                }
            }
            // Updates upward only, because pushing the summary down would overwrite the children
            // it was derived from.
            SetIsChecked(state, false, true);
        }

        public void Initialize() {
            foreach (ArchivedBookObject child in Children) {
                // Fields are set directly, so no change notification is raised for Parent or
                // IsChapter here.
                child.parent = this;
                child.isChapter = true;
                child.Initialize();
            }
        }

        public string Title {
            get {
                return title;
            }
            set {
                if (title != value) {
                    title = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }

        public int BookId {
            get {
                return bookId;
            }
            set {
                if (bookId != value) {
                    bookId = value;
                    NotifyPropertyChanged("BookId");
                }
            }
        }

        public bool IsBookWithChapters {
            get {
                return isBookWithChapters;
            }
            set {
                if (isBookWithChapters != value) {
                    isBookWithChapters = value;
                    NotifyPropertyChanged("IsBookWithChapters");
                }
            }
        }

        public bool IsChapter {
            get {
                return isChapter;
            }
            set {
                if (isChapter != value) {
                    isChapter = value;
                    NotifyPropertyChanged("IsChapter");
                }
            }
        }

        private ObservableCollection<ArchivedBookObject> children = new ObservableCollection<ArchivedBookObject>();
        private bool? isChecked = false;
        private bool isBookWithChapters = false;
        private bool isChapter = false;

        private ArchivedBookObject parent;
        private string title;
        private int bookId;

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(String propName) {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
