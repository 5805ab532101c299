namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    // The Client ID is used by the application to uniquely identify itself to the v2.0 authentication endpoint.
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    public const string ReplyUri = "http://localhost";

    // Graph scopes: https://developer.microsoft.com/en-us/graph/docs/concepts/permissions_reference
    public static string[] GraphScopes = { "Files.ReadWrite", "Calendars.ReadWrite", "OnlineMeetings.ReadWrite", "<additional-scope>" };
}
