using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[Collection("servers")]
public class ExchangeCalendarTests
{
    private static readonly DateTime Day = new(2026, 3, 10);

    /// <summary>
    /// SelectedCalendars names cal-work only, so the Home calendar's Dentist event, which lies
    /// inside the test day, must not show up.
    /// </summary>
    private static string Office365Timeline(string token) =>
        $$$"""{"type": "ManicTime/ExchangeCalendar", "properties": {"SourceTypeName": "ManicTime/ExchangeCalendar", "AccessToken": "{{{token}}}", "ValidUntilUtc": "2099-01-01T00:00:00Z", "SerializedTokenCache": [], "SelectedCalendars": ["cal-work"]}}""";

    private static string EwsTimeline(string password) =>
        $$$"""{"type": "ManicTime/ExchangeCalendar", "properties": {"SourceTypeName": "ManicTime/ExchangeCalendar", "PropName_Api_Username": "old.user", "PropName_Authentication_Password": "{{{PlainPE.E(password)}}}"}}""";

    [Fact]
    public void DayViewShowsTheChosenCalendarsEventsOfTheDayClippedToIt()
    {
        var host = TestHost.Start();
        var (activities, error) = TestHost.LoadDay(host, TestHost.Timeline(host, Office365Timeline("good-token")), Day, Day.AddDays(1));

        Assert.Null(error);
        Assert.Equal(
            ["10 09:00-10 09:30 Standup [Room 1] (Team) [Work]", "10 00:00-11 00:00 Holiday [Work]", "10 23:00-11 00:00 Night deploy [Work]"],
            activities.Select(TestHost.Describe));
        // The all-day Holiday is expected as an inactive activity.
        Assert.False(activities[1].IsActive);
    }

    [Fact]
    public void ActivitySearchShowsEachDaysEvents()
    {
        var host = TestHost.Start();
        var timeline = TestHost.Timeline(host, Office365Timeline("good-token"));
        // Days are counted from the Unix epoch. Day is day 20522, so the search covers days 20521
        // to 20523 with both ends included, as Day after on the last day shows.
        int DayNumber(DateTime d) => (d - DateTime.UnixEpoch).Days;

        var activities = host.ActivityFetchers["ManicTime/ExchangeCalendar"]
            .Enumerate(timeline, DayNumber(Day.AddDays(-1)), DayNumber(Day.AddDays(1)), "", DefaultNodeBehavior.Include)
            .Select(TestHost.Describe).ToArray();

        // Night deploy crosses midnight and is expected once for each day it touches, each part
        // clipped to its day.
        Assert.Equal(
            ["09 09:00-09 10:00 Day before [Work]", "10 09:00-10 09:30 Standup [Room 1] (Team) [Work]", "10 00:00-11 00:00 Holiday [Work]",
             "10 23:00-11 00:00 Night deploy [Work]", "11 00:00-11 01:00 Night deploy [Work]", "11 14:00-11 15:00 Day after [Work]"],
            activities);
    }

    [Fact]
    public void WithoutChosenCalendarsTheDefaultCalendarShowsUnderOneExchangeGroup()
    {
        var host = TestHost.Start();
        // With no chosen calendar only the default cal-work is read: its three events of the day,
        // all under a group named Exchange rather than Work.
        var json = Office365Timeline("good-token").Replace("\"SelectedCalendars\": [\"cal-work\"]", "\"SelectedCalendars\": []");
        var (activities, _) = TestHost.LoadDay(host, TestHost.Timeline(host, json), Day, Day.AddDays(1));

        Assert.Equal(3, activities.Length);
        Assert.All(activities, a => Assert.Equal("Exchange", a.Group.DisplayName));
    }

    [Fact]
    public void AWrongTokenIsTheLoadersError()
    {
        var host = TestHost.Start();
        var (_, error) = TestHost.LoadDay(host, TestHost.Timeline(host, Office365Timeline("bad-token")), Day, Day.AddDays(1));

        Assert.Contains("401", error.GetBaseException().Message);
    }

    [Fact]
    public void OldAccountDayViewComesOverEws()
    {
        var host = TestHost.Start();
        var (activities, error) = TestHost.LoadDay(host, TestHost.Timeline(host, EwsTimeline("secret")), Day, Day.AddDays(1));

        Assert.Null(error);
        Assert.Equal(["10 00:00-11 00:00 Offsite [Exchange]", "10 10:00-10 11:00 Review [Room 2] (Work, Q1) [Exchange]"], activities.Select(TestHost.Describe));

        (_, error) = TestHost.LoadDay(host, TestHost.Timeline(host, EwsTimeline("wrong")), Day, Day.AddDays(1));
        Assert.Contains("unauthorized", error.GetBaseException().Message);
    }
}

[Collection("servers")]
public class GoogleCalendarTests
{
    [Fact]
    public void ImporterReturnsTheAskedCalendarsEventsInTheWindow()
    {
        var host = TestHost.Start();
        var contentDir = Path.Combine(host.DataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar");
        // The token goes into the plugin's FileDataStore folder under key-1, the key that
        // GetEvents is given. A lifetime of 315360000 seconds is 3650 days, so the token is far
        // from expiring.
        new FileDataStore(contentDir, true).StoreAsync("key-1", new TokenResponse { AccessToken = "g-token", ExpiresInSeconds = 315360000, IssuedUtc = DateTime.UtcNow }).Wait();
        var importer = host.Services.GetRequiredService<GoogleCalendarImporter>();
        var from = new DateTime(2026, 3, 10);

        var activities = importer.GetEvents("key-1", () => new Group(), () => new Activity(), ["primary"], from, from.AddDays(1));

        // Only the asked primary calendar counts, so Not asked is absent, and Outside on the day
        // before drops out. Late is cut at midnight, and the date-only Trip spans the whole day
        // and is expected inactive. Here the location comes in parentheses, unlike the Exchange
        // lines.
        Assert.Equal(["10 12:00-10 13:00 Lunch (Cafe) [Me]", "10 23:30-11 00:00 Late [Me]", "10 00:00-11 00:00 Trip [Me]"], activities.Select(TestHost.Describe));
        Assert.False(activities[2].IsActive);

        new FileDataStore(contentDir, true).StoreAsync("key-2", new TokenResponse { AccessToken = "bad", ExpiresInSeconds = 315360000, IssuedUtc = DateTime.UtcNow }).Wait();
        Assert.Contains("401", Assert.ThrowsAny<Exception>(() => importer.GetEvents("key-2", () => new Group(), () => new Activity(), ["primary"], from, from.AddDays(1))).GetBaseException().Message);
    }

    [Fact]
    public void DayViewStopsAtTheHiddenPropertyKeyAsTheLoadersError()
    {
        var host = TestHost.Start();
        var timeline = TestHost.Timeline(host, """{"type": "ManicTime/GoogleCalendar", "properties": {"SourceTypeName": "ManicTime/GoogleCalendar", "TimelineKey": "key-1"}}""");

        // This host's fresh data folder holds no token under key-1; the test checks only that the
        // loader gives an error and no activities.
        var (activities, error) = TestHost.LoadDay(host, timeline, new DateTime(2026, 3, 10), new DateTime(2026, 3, 11));

        Assert.Null(activities);
        Assert.NotNull(error);
    }
}

public class OutlookGroupsTests
{
    [Fact]
    public void AnItemGoesToTheGroupOfItsFirstCategoryElseToTheDefault()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Red" }, new Group { DisplayName = "Blue" } };
        // Before a default group is set, GetGroup throws, even for a name that is in the
        // collection.
        Assert.Throws<Exception>(() => groups.GetGroup("Red"));

        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(calendar);

        // Categories are split on ';' and trimmed, and only the first one decides: " Blue ; Red"
        // gives Blue, while "Green; Red" gives the default although Red exists.
        Assert.Same(groups[1], groups.GetGroup(" Blue ; Red"));
        Assert.Same(calendar, groups.GetGroup("Green; Red"));
        Assert.Same(calendar, groups.GetGroup(""));

        var other = new Group { DisplayName = "Other" };
        // Setting a new default takes the previous default out of the collection; null, like an
        // empty string, yields the default.
        groups.SetDefaultGroup(other);
        Assert.DoesNotContain(calendar, groups);
        Assert.Same(other, groups.GetGroup(null));
    }

    [Fact]
    public void OutlookColoursMapToRgbAndUnknownOnesAreRefused()
    {
        // Indexes 0 through 25 map to colours, and 26 and -1, just outside that range, throw.
        Assert.Equal(ColorHelper.RgbValuesToColor(228, 204, 204), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(ColorHelper.RgbValuesToColor(213, 0, 0), OutlookGroups.MapOutlookColorToColor(10));
        Assert.Equal(ColorHelper.RgbValuesToColor(4, 137, 160), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}
