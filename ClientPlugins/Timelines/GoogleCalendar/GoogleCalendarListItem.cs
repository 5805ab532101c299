/*
 * Represents one calendar choice in a check list; Id, Title and the color string are plain
 * properties, and only IsChecked notifies bindings when it changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public string Id { get; set; }

        public string Title { get; set; }

        public string Color { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // Unchanged values return early, so no event fires.
                if (isChecked == value) return;
                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The empty delegate keeps PropertyChanged non-null for OnPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
