using System.Text.Json.Serialization;

namespace SolleRia.Windows.Models;

public sealed class DeviceRegistrationResponse : ApiResponseBase
{
    public long DeviceRegistrationId { get; set; }
}

public sealed class NotificationSyncResponse : ApiResponseBase
{
    public long LastNotificationId { get; set; }
    public string AccessState { get; set; } = "Active";
    public string AccessMessage { get; set; } = "";
    public List<AppNotification> Notifications { get; set; } = [];
}

public sealed class AppNotification
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>
    /// Blank for a plain notice; otherwise a command such as "reload", "lock" or "force-logout".
    /// </summary>
    public string RuntimeCommand { get; set; } = "";
    /// <summary>
    /// Blank or unparseable means the notification never expires.
    /// </summary>
    public string ExpiresAtUtc { get; set; } = "";
}

public sealed class SessionStateResponse : ApiResponseBase
{
    public bool MustRelogin { get; set; }
    public string AccessState { get; set; } = "Active";
    public string AccessMessage { get; set; } = "";
    public string ServiceStatus { get; set; } = "";
    public string EntitlementEndsAtUtc { get; set; } = "";
    // Both counts are read by SessionStateAsync, which accepts a number, a string or null.
    /// <summary>
    /// -1 marks that no live count was received; zero is a real count of no connections.
    /// </summary>
    [JsonIgnore]
    public int ActiveConnections { get; set; } = -1;
    [JsonIgnore]
    public int MaxConnections { get; set; }
    /// <summary>
    /// Null means the server gave no verdict, which differs from an explicit false.
    /// </summary>
    public bool? CanConnect { get; set; }
    public bool ConnectionLimitReached { get; set; }
    public bool CurrentDeviceConnected { get; set; }
    public string ConnectionMessage { get; set; } = "";

    [JsonIgnore]
    public bool HasLiveConnectionUsage => ActiveConnections >= 0 || CanConnect.HasValue || ConnectionLimitReached;
}
