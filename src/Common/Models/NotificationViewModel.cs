namespace Bratalor.Central.Store.Domain.Common.Models;

/// <summary>
/// A message for the user; Duration is in milliseconds and LogMessage goes to the log only.
/// </summary>
public class NotificationViewModel
{
    public MessageSeverityEnum Severity { get; set; }

    public string Summary { get; set; }

    public string Detail { get; set; }

    public string LogMessage { get; set; }

    public int Duration { get; set; }
}
