/*
 * Builds the wizard page that sets up an Exchange Online calendar timeline. It signs in, fetches
 * the account's calendars and, when an existing timeline is being edited, pre-checks the calendars
 * saved before. When the user moves on, the form values, credentials and checked calendar ids are
 * written into a new or the edited timeline, which is then added to or updated in the wizard
 * state. The connection test and OnCancel share one cancellation source, which exists only while a
 * test is running. Validation is moved onto the UI dispatcher because it sets bound properties and
 * can show a message box.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        /// <summary>
        /// Set only when an existing timeline is loaded for editing; its negation is the first
        /// argument of the silent token refresh.
        /// </summary>
        private bool _loaded;
        private DelegateCommand _testConnectionCommand;
        private string _updateInterval;
        private string _title;
        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;
        private bool _noCalendarsSelectedMessageVisible;
        private string _connectionErrorHelpTopic;
        private bool _calendarListVisible;
        private Office365CalendarViewModelItem[] _calendarList;
        /// <summary>
        /// Non-null only while TestConnection is running, which lets OnCancel tell whether there is
        /// anything to cancel.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public DelegateCommand TestConnectionCommand { get => _testConnectionCommand; set { _testConnectionCommand = value; } }

        /// <summary>
        /// Holds a whole number of seconds as text; validation resets it to "300" when it is empty
        /// or not an integer.
        /// </summary>
        public string UpdateInterval { get => _updateInterval; set { if (_updateInterval != value) { _updateInterval = value; OnPropertyChanged(nameof(UpdateInterval)); } } }

        public string Title { get => _title; set { if (_title != value) { _title = value; OnPropertyChanged(nameof(Title)); } } }

        public bool ConnectionStatusVisible { get => _connectionStatusVisible; set { if (_connectionStatusVisible == value) return; _connectionStatusVisible = value; OnPropertyChanged(nameof(ConnectionStatusVisible)); } }

        public bool IsAuthSuccess { get => _isAuthSuccess; set { if (_isAuthSuccess == value) return; _isAuthSuccess = value; OnPropertyChanged(nameof(IsAuthSuccess)); } }

        public Exception Error { get => _error; set { if (_error == value) return; _error = value; OnPropertyChanged(nameof(Error)); } }
            
        public bool NoCalendarsSelectedMessageVisible { get => _noCalendarsSelectedMessageVisible; set { if (_noCalendarsSelectedMessageVisible == value) return; _noCalendarsSelectedMessageVisible = value; OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible)); } }

        public string ConnectionErrorHelpTopic { get => _connectionErrorHelpTopic; set { if (_connectionErrorHelpTopic != value) { _connectionErrorHelpTopic = value; OnPropertyChanged(nameof(ConnectionErrorHelpTopic)); } } }

        public bool CalendarListVisible { get => _calendarListVisible; set { if (_calendarListVisible == value) return; _calendarListVisible = value; OnPropertyChanged(nameof(CalendarListVisible)); } }

        /// <summary>
        /// The change check compares array references, so ticking an item's IsChecked does not
        /// raise a change for this property.
        /// </summary>
        public Office365CalendarViewModelItem[] CalendarList { get => _calendarList; set { if (_calendarList == value) return; _calendarList = value; OnPropertyChanged(nameof(CalendarList)); } }

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalendarService)
        {
            _timelineFactory = timelineFactory;
            _credentials = credentials;
            _authentication = authentication;
            _office365CalendarService = office365CalendarService;
            Name = Translation.Current["Exchange Online"];
            Title = Translation.Current["Exchange Online"];
            // 300 seconds is five minutes, the same fallback used by both validation methods.
            UpdateInterval = "300";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Only runs when editing; a new timeline keeps the constructor defaults and waits for
            // the user to start the test.
            if (State.EditedTimeline != null)
            {
                // The cast throws if the edited timeline is not an ExchangeCalendarTimeline.
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Exchange Online Calendar"] : State.EditedTimeline.DisplayName;
                // TotalSeconds of a five-minute interval gives "300"; the invariant culture keeps
                // the text independent of the user's locale.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                if (timeline.AccessToken != null)
                {
                    // Loads the stored token into the shared credentials before the test below
                    // runs.
                    _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

                _loaded = true;

                // TestConnection is async void and is not awaited, so _loaded must already be true
                // when it reads it.
                TestConnection();

                // This runs once the test reaches its first await; the failure path in
                // TestConnection sets CanExecute back to true.
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// Exceptions are caught inside, because an async void method has no caller that could
        /// observe them.
        /// </summary>
        private async void TestConnection()
        {
            // Clear previous connection attempt output
            Error = null;

            // Disable the checkmark
            ConnectionStatusVisible = false;

            // Disable the warning
            NoCalendarsSelectedMessageVisible = false;
            
            // The outer finally resets the busy and cancel UI whether the attempt succeeds or
            // fails.
            try
            {
                try
                {
                    IsRefreshing = true;

                    // A fresh source is created for each attempt so that OnCancel cancels only the
                    // current one.
                    _cancellationTokenSource = new CancellationTokenSource();

                    ShowCancelButton = true;

                    // The argument is true for a new timeline and false when editing.
                    // ConfigureAwait(false) lets the rest of the method run off the UI thread.
                    await _authentication.RefreshTokenSilentlyAsync(!_loaded, _cancellationTokenSource.Token)
                        .ConfigureAwait(continueOnCapturedContext: false);

                    await GetCalendarCollectionAsync()
                        .ConfigureAwait(continueOnCapturedContext: false);

                    // Reached only when both the refresh and the calendar fetch complete without
                    // throwing.
                    IsAuthSuccess = true;
                }
                catch (Exception ex)
                {
                    Error = ex;

                    // A dispatcher is needed because, after ConfigureAwait(false), this code may
                    // be on a thread-pool thread.
                    var dispatcher = Application.Current.Dispatcher;

                    dispatcher.Invoke(() => TestConnectionCommand.CanExecute = true);

                    IsAuthSuccess = false;
                    CalendarListVisible = false;
                    // Together with Error, this shows the failure status; on success the status
                    // stays hidden.
                    ConnectionStatusVisible = true;
                    ApplicationLog.WriteError(ex);
                }
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // With the field cleared, a later OnCancel does nothing until the next test
                // starts.
                _cancellationTokenSource = null;
            }
        }

        private async Task GetCalendarCollectionAsync()
        {
            // Null for a new timeline, so no calendars are pre-checked.
            var editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;

            // Get all the calendars from the Exchange server
            CalendarList = await _office365CalendarService.GetCalendarViewModelItems();

            // Select the checkboxes next to all the calendars which the user selected in the past
            if (editedTimeline != null && editedTimeline.SelectedCalendars != null)
            {
                // Matches by id: with saved ids {a, c} and fetched calendars a, b and c, only a
                // and c end up checked.
                CalendarList.Each(d =>
                {
                    if (editedTimeline.SelectedCalendars.Contains(d.Id))
                    {
                        d.IsChecked = true;
                    }
                });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// Task.Run keeps the wizard's caller off the UI thread, and the helper then blocks on
        /// Dispatcher.Invoke so that validation itself runs on the UI thread.
        /// </summary>
        public override Task<bool> CanMoveToNextPage() => Task.Run(CanMoveToNextPageHelper);

        private bool CanMoveToNextPageHelper() => Application.Current.Dispatcher.Invoke(CanMoveToNextPageHelperNoThreadGuarantee);

        /// <summary>
        /// For example, "" or "abc" is reset to "300", while "600" is kept.
        /// </summary>
        private bool CanMoveToNextPageHelperNoThreadGuarantee()
        {
            // Ensure that the interval between updates is valid
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
            {
                UpdateInterval = "300";
            }

            // On success this has already added or updated the timeline in the wizard state.
            if (IsCurrentStateValid())
            {
                return true;
            }

            // Do not let the user continue if the connection settings failed
            ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;

            // False keeps the wizard on this page. The line above shows the connection status
            // unless the failure was an empty calendar selection.
            return false;
        }

        private int GetTimelineColor()
        {
            // An edited timeline keeps its own colour; a new one gets RGB (61, 90, 165).
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            }

            return ColorHelper.RgbValuesToColor(61, 90, 165);
        }

        /// <summary>
        /// Copies the form and credential values onto the timeline, then requires at least one
        /// checked calendar. Any exception, such as CalendarList still being null because no test
        /// succeeded, is turned into Error and a false result.
        /// </summary>
        private bool IsCurrentStateValid()
        {
            try
            {
                ExchangeCalendarTimeline timeline;

                // A new timeline is created through the factory and given the source type name.
                if (State.EditedTimeline == null)
                {
                    // Create a new timeline
                    timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, nameof(ExchangeCalendarTimeline));

                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                // Update display name
                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Exchange Online Calendar"];

                // Update timeline name to be display name and interval
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 300 : int.Parse(UpdateInterval));

                // The credential expiry is stored as an ISO 8601 string.
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);

                timeline.Color = GetTimelineColor();

                timeline.AccessToken = _credentials.AccessToken;

                ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("SerializedTokenCache", out var _);
                ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("TokenCache", out var _);

                // Create new cache prop
                if (_credentials.SerializedTokenCache != null)
                {
                    // Each element of the credential cache is cast to int before it is stored on
                    // the timeline.
                    timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                }

                timeline.SourceAddress = "";
                timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

                // For an edited timeline, the assignments above have already changed the state's
                // object, even if this check fails.
                var selectedCalendars = CalendarList.Where(d => d.IsChecked).ToArray();

                if (!selectedCalendars.Any())
                {
                    // The flag lets CanMoveToNextPageHelperNoThreadGuarantee keep the connection
                    // status hidden for this case.
                    NoCalendarsSelectedMessageVisible = true;
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["Please select calendars"], Translation.Current["Missing configuration"], MessageButtons.Ok);
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;

                // Only ids are persisted; these are what GetCalendarCollectionAsync matches
                // against when the timeline is edited again.
                timeline.SelectedCalendars = selectedCalendars.Select(d => d.Id).ToArray();

                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline); // Adding a new timeline
                }
                else
                {
                    State.UpdateTimeline(timeline); // Updating an existing timeline
                }

                return true;
            }
            catch (Exception ex)
            {
                // Marks authentication as failed so that the page shows the error instead of
                // moving on.
                IsAuthSuccess = false;
                Error = ex;
                return false;
            }
        }

        /// <summary>
        /// This is the only page, so there is no next page and IsLastPage is true.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Does nothing when no test is running. Otherwise it cancels and disposes the source,
            // then closes the wizard with a Cancel result.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
