/*
 * Drives the single-page wizard step that creates or edits a Google Calendar timeline in a WPF
 * view. To create a timeline, the authorize command gets OAuth credentials under a key made fresh
 * for this instance and then loads the calendar list. To edit one, loading the view fetches the
 * list with the timeline's stored key and checks its saved calendars. When the wizard advances,
 * the checked calendar ids are written onto a new or existing timeline on the UI thread and passed
 * to the wizard state. The credential, the cancellation source and the calendar list are shared
 * across these steps, so a new timeline can only be saved after authorization has produced a
 * credential.
 */
using System.Linq;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google;
using Google.Apis.Auth.OAuth2;
using System.Threading;
using System.Windows.Threading;
using System;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService _googleCalendarService;
        private string _title;
        private bool _connectionStatusVisible;
        private Exception _error;
        private GoogleCalendarListItem[] _calendarList;
        private bool _calendarListVisible;
        private string _connectionErrorHelpTopic;
        private UserCredential _credential;
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Created once per view model. It keys the credential request and the calendar lookup for
        /// a new timeline, and it becomes that timeline's TimelineKey, so all three steps must
        /// happen on the same instance.
        /// </summary>
        private readonly string SecretId = Guid.NewGuid().ToString();

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;

            Name = Translation.Current["Plugin_GoogleTimeline_Name"];
            Title = Translation.Current["Plugin_GoogleTimeline_Name"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(OnAuthorizeClicked);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public DelegateCommand AuthorizeCommand { get; private set; }

        public string Title
        {
            get => _title;
            set
            {
                if (_title == value) return;
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => _connectionStatusVisible;
            set
            {
                if (_connectionStatusVisible == value) return;
                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful is computed rather than stored, so its bindings are
                // refreshed whenever the status panel is shown or hidden.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get => _error;
            set
            {
                if (_error == value) return;
                _error = value;
                // Each new exception is shown to the user through the window host before bindings
                // are notified. Assigning the same exception again does nothing.
                ViewHelper.ShowError(WindowHost, _error);
                OnPropertyChanged(nameof(Error));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get => _calendarList;
            set
            {
                if (_calendarList == value) return;
                _calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get => _calendarListVisible;
            set
            {
                if (_calendarListVisible == value) return;
                _calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => _connectionErrorHelpTopic;
            set
            {
                if (_connectionErrorHelpTopic == value) return;
                _connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool ConnectionSuccessful
        {
            get
            {
                // Because && binds tighter than ?:, this is false only when there is neither an
                // edited timeline nor a credential. Otherwise it counts as success when no error
                // is recorded.
                return State.EditedTimeline == null && _credential == null ? false : Error == null;
            }
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["Plugin_GoogleTimeline_Name"]
                    : State.EditedTimeline.DisplayName;
                try
                {
                    await Refresh();
                }
                catch (Exception exception)
                {
                    Error = exception;
                }
            }

            // Editing reuses the existing timeline's key, so authorizing is enabled only when
            // creating a new timeline.
            AuthorizeCommand.CanExecute = State.EditedTimeline == null;
        }

        private async void OnAuthorizeClicked()
        {
            // Cancellation is ignored without a message, while any other failure clears the
            // credential and reports the error. In every case the calendar list is still requested
            // below.
            try
            {
                IsRefreshing = true;
                _tokenSource = new CancellationTokenSource();
                ShowCancelButton = true;
                await AuthorizeAndSetAsync(_tokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                _credential = null;
                Error = exception;
            }
            finally
            {
                // Reset in finally so the cancel button and busy state clear even when
                // authorization throws, and so OnCancel finds no token source left to cancel.
                ShowCancelButton = false;
                IsRefreshing = false;
                _tokenSource = null;
            }

            try
            {
                await Refresh();
            }
            catch (Exception exception)
            {
                Error = exception;
            }
            // The page state is re-announced and the connection status shown once the authorize
            // attempt and the refresh have both finished.
            OnPropertyChanged(nameof(IsLastPage));
            ConnectionStatusVisible = true;
        }

        private async Task<bool> AuthorizeAndSetAsync(CancellationToken ct)
        {
            _credential = await _googleCalendarService.GetCredentialsAsync(SecretId, ct);
            // Stores the credential in the field that ConnectionSuccessful and MoveToNextPage
            // read. The returned flag reports whether one was obtained.
            return _credential != null;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Runs on a thread-pool task, which then blocks on Dispatcher.Invoke until
            // MoveToNextPage finishes on the UI thread, because that method changes bound
            // properties and wizard state.
            return await Task.Factory.StartNew(() =>
            {
                return PreloadProperties();
            });
        }

        private async Task Refresh()
        {
            // Editing looks up calendars with the timeline's stored key. Creating uses SecretId,
            // the same key passed when authorizing.
            CalendarList = await _googleCalendarService.GetCalendarList(State.EditedTimeline != null
                ? ((GoogleCalendarTimeline)State.EditedTimeline).TimelineKey
                : SecretId);
            // Restores the saved selection. For example, with CalendarsToShow holding ids a and b
            // and a returned list of a and c, only a is checked.
            if (State.EditedTimeline != null && ((GoogleCalendarTimeline)State.EditedTimeline).CalendarsToShow != null)
            {
                foreach (var calendarListItem in CalendarList)
                    if (((GoogleCalendarTimeline)State.EditedTimeline).CalendarsToShow.Contains(calendarListItem.Id))
                        calendarListItem.IsChecked = true;
            }
            CalendarListVisible = true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // No page follows this one; IsLastPage below also reports it as the last page.
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }

        protected override void OnCancel()
        {
            // Acts only while an authorization is in progress, and the close request is sent only
            // in that case.
            if (_tokenSource != null)
            {
                _tokenSource.Cancel();
                _tokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private bool MoveToNextPage()
        {
            // Hidden first so that a failed selection check can show the status again with its
            // error.
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline cannot be saved without the credential obtained through the
                // authorize command.
                if (_credential == null)
                    return false;
                timeline = (GoogleCalendarTimeline)_timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "Customizable.Main.CalendarTimeline");
                timeline.TimelineKey = SecretId;
                timeline.SourceAddress = "";
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }
            // An empty title falls back to the plugin's translated name. The update interval is
            // fixed at five minutes.
            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Plugin_GoogleTimeline_Name"];
            timeline.UpdateInterval = TimeSpan.FromMinutes(5);

            // A list that was never loaded counts as empty, so it fails the selection check below.
            var selectedCalendarIds = (CalendarList ?? Array.Empty<GoogleCalendarListItem>())
                .Where(c => c.IsChecked)
                .Select(c => c.Id)
                .ToArray();

            if (!selectedCalendarIds.Any())
            {
                // The exception text is a translation key, and returning false keeps the wizard on
                // this page.
                Error = new ArgumentException("Plugin_GoogleTimeline_MustSelectAtLeastOneCalendar");
                ConnectionStatusVisible = true;
                return false;
            }

            timeline.CalendarsToShow = selectedCalendarIds;

            // New timelines are added to the wizard state and edited ones are updated, so the same
            // object is never added twice.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }
            return true;
        }

        private bool PreloadProperties()
        {
            // Dispatcher.Invoke blocks the calling background thread and returns the result of
            // MoveToNextPage.
            return Application.Current.Dispatcher.Invoke(LoadPropertiesOnUiThread);
        }

        private bool LoadPropertiesOnUiThread()
        {
            return MoveToNextPage();
        }
    }
}
