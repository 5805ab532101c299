// Stand-in for the Office 365 calendar library's models: calendars, events and the mailbox time zone.
namespace ManicTime.Office365Calendar.Models;

public class Office365CalendarData
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string? Color { get; set; }
    public bool IsDefault { get; set; }
}

public class Office365TimeZone
{
    public string TimeZone { get; set; }
}

public class Office365CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public bool IsAllDay { get; set; }
    public Office365DateTimeTimeZone Start { get; set; }
    public Office365DateTimeTimeZone End { get; set; }
    public Office365Location? Location { get; set; }
    public List<string>? Categories { get; set; }
}

public class Office365DateTimeTimeZone
{
    public DateTime DateTime { get; set; }
    public string? TimeZone { get; set; }
}

public class Office365Location
{
    public string? DisplayName { get; set; }
}
