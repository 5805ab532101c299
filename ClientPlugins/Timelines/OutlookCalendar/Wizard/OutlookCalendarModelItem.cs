/*
 * Pairs one Outlook calendar folder with a checked flag for the wizard's selection list, raising
 * change notifications for binding.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard {
    public class OutlookCalendarModelItem : INotifyPropertyChanged {
        private bool isChecked;
        private OutlookCalendarFolder outlookCalendarFolder;

        public bool IsChecked {
            get => this.isChecked;
            set {
                // Skipping an unchanged value avoids raising events that would trigger redundant
                // binding updates.
                if (this.isChecked == value)
                {
                    return;
                }
                this.isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
        public OutlookCalendarFolder OutlookCalendarFolder {
            get { return this.outlookCalendarFolder; }
            set {
                // Same guard as IsChecked, using the folder type's == comparison.
                if (this.outlookCalendarFolder == value) return;
                this.outlookCalendarFolder = value;
                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }

        protected void OnPropertyChanged(string propertyName) {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starting with an empty handler keeps PropertyChanged non-null, so OnPropertyChanged can
        /// invoke it without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
