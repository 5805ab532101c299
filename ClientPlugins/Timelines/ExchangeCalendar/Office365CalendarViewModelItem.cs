/*
 * Represents one selectable calendar row for a bound list: Id, Name and CalendarColor are plain
 * settable properties, while IsChecked raises PropertyChanged so a bound check box and the code
 * reading the list see the same value.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar {
    public class Office365CalendarViewModelItem : INotifyPropertyChanged {
        private bool isChecked;

        public string Id { get; set; }
        public string Name { get; set; }
        public Color CalendarColor { get; set; }

        public bool IsChecked {
            get => this.isChecked;
            set {
                // Assigning the current value returns early and raises no event.
                if (this.isChecked == value)
                {
                    return;
                }
                this.isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        protected void OnPropertyChanged(string propertyName) {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The empty delegate subscriber lets OnPropertyChanged invoke the event without a null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
