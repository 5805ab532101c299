/*
 * Runs a single wizard page that adds an Outlook calendar timeline or edits an existing one. On
 * load it copies the title and category choice from the edited timeline, if any, and lists
 * Outlook's calendar folders; if listing fails the list is hidden and the exception kept in Error.
 * When the wizard asks to advance, validation runs on the UI thread, refuses an empty selection
 * with a message, and otherwise writes title, categories and the chosen folders into a new or the
 * edited timeline and passes it to the wizard state. GetNextPage returns null and IsLastPage is
 * true, so this page finishes the wizard.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private string _title;
        /// <summary>
        /// A new timeline uses categories by default; an edited one overwrites this on load.
        /// </summary>
        private bool _useCategories = true;
        private Exception _error;
        private bool _calendarListVisible;
        /// <summary>
        /// Starts empty, so validation sees no selection rather than null when listing the folders
        /// fails.
        /// </summary>
        private OutlookCalendarModelItem[] _calendarList = new OutlookCalendarModelItem[0];

        public string Title { get => _title; set { if (_title != value) { _title = value; OnPropertyChanged(nameof(Title)); } } }

        public bool UseCategories { get => _useCategories; set { if (_useCategories == value) return; _useCategories = value; OnPropertyChanged(nameof(UseCategories)); } }

        public Exception Error { get => _error; set { if (_error == value) return; _error = value; OnPropertyChanged(nameof(Error)); } }

        public bool CalendarListVisible { get => _calendarListVisible; set { if (_calendarListVisible == value) return; _calendarListVisible = value; OnPropertyChanged(nameof(CalendarListVisible)); } }

        public OutlookCalendarModelItem[] CalendarList { get => _calendarList; set { if (_calendarList == value) return; _calendarList = value; OnPropertyChanged(nameof(CalendarList)); } }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            _timelineFactory = timelineFactory;
            // Name and Title start as the translated default, which OnViewLoaded replaces when
            // editing.
            Name = Translation.Current["Outlook Calendar"];
            Title = Translation.Current["Outlook Calendar"];
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Null when adding; a timeline of another type would make this cast throw.
            var editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            if (editedTimeline != null)
            {
                // An edited timeline with an empty name shows the translated default instead.
                Title = string.IsNullOrEmpty(editedTimeline.DisplayName) ? Translation.Current["Outlook Calendar"] : editedTimeline.DisplayName;
                UseCategories = editedTimeline.UseCategories;
            }

            try
            {
                // List Outlook's calendar folders, checking those the timeline already shows
                CalendarList = OutlookCalendarImporter.GetAllCalendarFolders()
                    .Select(folder => new OutlookCalendarModelItem
                    {
                        OutlookCalendarFolder = folder,
                        IsChecked = editedTimeline != null && editedTimeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
                    })
                    .ToArray();
                // The list is shown only after it was built successfully.
                CalendarListVisible = true;
            }
            catch (Exception ex)
            {
                // The exception is kept for the view and logged, and the list is hidden.
                Error = ex;
                CalendarListVisible = false;
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Task.Run leaves the calling thread, and Dispatcher.Invoke brings validation back to the
        /// UI thread, where the message box and the bound list must be used.
        /// </summary>
        public override Task<bool> CanMoveToNextPage() => Task.Run(() => Application.Current.Dispatcher.Invoke(IsCurrentStateValid));

        private bool IsCurrentStateValid()
        {
            var selectedFolders = CalendarList.Where(d => d.IsChecked).Select(d => d.OutlookCalendarFolder).ToArray();
            // With nothing checked, the timeline is not touched and the wizard stays on this page.
            if (!selectedFolders.Any())
            {
                ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["Please select calendars"], Translation.Current["Missing configuration"], MessageButtons.Ok);
                return false;
            }

            OutlookCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline is created only after the selection has passed the check above.
                timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, "Customizable.Main.CalendarTimeline");
                timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                timeline.SourceAddress = "";
            }
            else
            {
                timeline = (OutlookCalendarTimeline)State.EditedTimeline;
            }

            // An empty title falls back to the translated default.
            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Outlook Calendar"];
            timeline.UseCategories = UseCategories;
            // The calendar list is replaced as a whole, and colors are recomputed from folder
            // names on every save rather than kept from the edited timeline.
            timeline.OutlookCalendars = selectedFolders
                .Select(folder => new OutlookCalendar
                {
                    Name = folder.Name,
                    Color = RandomColorGenerator.GetRandomColor(folder.Name),
                    OutlookCalendarId = folder.Id
                })
                .ToList();

            // The same null check as above decides whether the timeline is added or updated.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            // true lets the wizard move on, which ends it since this is the last page.
            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // No further page follows this one.
            return null;
        }

        public override bool IsLastPage => true;
    }
}
