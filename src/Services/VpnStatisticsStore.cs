/*
 * Keeps VPN session statistics for the statistics page and saves them as statistics.json under the
 * user's local application data folder. The store listens to the VpnManager it is given. Connected
 * records the start time and clears the saved byte counts, and PropertyChanged copies the live
 * byte counters. Disconnected adds the session length to today's total, updates the longest
 * session, drops days older than 45 days and saves. Public readers show live values while a
 * session is running and the saved values otherwise. Every mutation of the data happens under one
 * lock, and any failure to read or write the file falls back quietly.
 */
using System.IO;
using System.Text.Json;

namespace SolleRia.Windows.Services;

/// <summary>
/// Persists normal VPN usage only. It never records destination domains or packets.
/// It may remember the last server IP/protocol in the current user profile so the
/// statistics page is labelled even after the UI is restarted.
/// </summary>
public sealed class VpnStatisticsStore
{
    private readonly string _path;
    private readonly VpnManager _vpn;
    /// <summary>
    /// Lock taken for every change to _data and by most readers. The byte-count properties read
    /// without it.
    /// </summary>
    private readonly object _gate = new();
    private StatisticsData _data;

    public VpnStatisticsStore(VpnManager vpn)
    {
        _vpn = vpn;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolleRia");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "statistics.json");
        _data = Load();
        // The file may hold null for the dictionary, and the code below indexes it without
        // checking.
        _data.DailySeconds ??= new Dictionary<string, long>();

        // A start time left from a session that is not connected now is dropped without being
        // counted, so a closed app does not add its whole downtime to a day.
        if (!_vpn.IsConnected && _data.ActiveStartUtc is not null)
        {
            _data.ActiveStartUtc = null;
            SaveNoThrow();
        }

        // The handlers stay attached for the life of the store, and nothing here removes them.
        vpn.Connected += (_, _) => OnConnected();
        vpn.Disconnected += (_, _) => OnDisconnected();
        vpn.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(VpnManager.BytesReceived) or nameof(VpnManager.BytesSent))
            {
                lock (_gate)
                {
                    // Negative counter values are clamped to 0 before they are kept.
                    _data.LastDownloadBytes = Math.Max(0, vpn.BytesReceived);
                    _data.LastUploadBytes = Math.Max(0, vpn.BytesSent);
                }
            }
        };
    }

    public void SetServer(string? ipAddress, string? protocol)
    {
        lock (_gate)
        {
            _data.IpAddress = ipAddress?.Trim() ?? "";
            // A blank protocol is stored as "OpenVPN", and a null IP address becomes empty text.
            _data.Protocol = string.IsNullOrWhiteSpace(protocol) ? "OpenVPN" : protocol.Trim();
            SaveNoThrow();
        }
    }

    /// <summary>
    /// Current normal tunnel counters.
    /// </summary>
    public long DownloadBytes => !_vpn.IsConnected && !_vpn.IsConnecting
        ? Math.Max(0, _data.LastDownloadBytes)
        : Math.Max(0, _vpn.BytesReceived);
    /// <summary>
    /// While the VPN is connecting or connected, this reads the live counter. Otherwise it returns
    /// the last value saved at the last byte update or disconnect.
    /// </summary>
    public long UploadBytes => !_vpn.IsConnected && !_vpn.IsConnecting
        ? Math.Max(0, _data.LastUploadBytes)
        : Math.Max(0, _vpn.BytesSent);
    public string IpAddress { get { lock (_gate) return _data.IpAddress ?? ""; } }
    public string Protocol { get { lock (_gate) return string.IsNullOrWhiteSpace(_data.Protocol) ? "OpenVPN" : _data.Protocol; } }
    public long CurrentSeconds
    {
        get
        {
            lock (_gate)
            {
                // Returns 0 whenever there is no live connection, even if a start time is still
                // stored.
                if (!_vpn.IsConnected || _data.ActiveStartUtc is null)
                    return 0;
                return Math.Max(0, (long)(DateTimeOffset.UtcNow - _data.ActiveStartUtc.Value).TotalSeconds);
            }
        }
    }
    /// <summary>
    /// Includes the running session: with 3600 stored and 4000 elapsed now, it returns 4000. The
    /// lock can be re-entered, so calling CurrentSeconds inside it is allowed.
    /// </summary>
    public long LongestSeconds { get { lock (_gate) return Math.Max(_data.LongestSeconds, CurrentSeconds); } }

    public long[] LastSevenDaysSeconds()
    {
        lock (_gate)
        {
            var result = new long[7];
            // Index 0 is six days ago and index 6 is today. Keys are local dates in the format
            // yyyy-MM-dd.
            var start = DateTime.Today.AddDays(-6);
            for (var i = 0; i < 7; i++)
            {
                var key = start.AddDays(i).ToString("yyyy-MM-dd");
                if (_data.DailySeconds.TryGetValue(key, out var seconds))
                    result[i] = Math.Max(0, seconds);
            }

            // The running session is added to today only if it started today. One started at 23:00
            // and still open at 01:00 adds nothing here. When it ends, its full 7200 seconds go to
            // the day of disconnection.
            if (_vpn.IsConnected && _data.ActiveStartUtc is not null)
            {
                var localStart = _data.ActiveStartUtc.Value.ToLocalTime();
                if (localStart.Date == DateTimeOffset.Now.Date)
                    result[6] += Math.Max(0, (long)(DateTimeOffset.UtcNow - _data.ActiveStartUtc.Value).TotalSeconds);
            }
            return result;
        }
    }

    private void OnConnected()
    {
        lock (_gate)
        {
            // An existing start time is kept, so a repeated Connected event does not restart the
            // timer.
            _data.ActiveStartUtc ??= DateTimeOffset.UtcNow;
            _data.LastDownloadBytes = 0;
            _data.LastUploadBytes = 0;
            SaveNoThrow();
        }
    }

    private void OnDisconnected()
    {
        lock (_gate)
        {
            // Saves the final counters, so that DownloadBytes and UploadBytes still show them
            // after the disconnect.
            _data.LastDownloadBytes = Math.Max(0, _vpn.BytesReceived);
            _data.LastUploadBytes = Math.Max(0, _vpn.BytesSent);
            if (_data.ActiveStartUtc is not null)
            {
                var seconds = Math.Max(0, (long)(DateTimeOffset.UtcNow - _data.ActiveStartUtc.Value).TotalSeconds);
                // The whole session goes to the day it ended. For example, 600 seconds already
                // stored plus a 300-second session gives 900.
                if (seconds > 0)
                {
                    var key = DateTime.Today.ToString("yyyy-MM-dd");
                    _data.DailySeconds.TryGetValue(key, out var existing);
                    _data.DailySeconds[key] = existing + seconds;
                    _data.LongestSeconds = Math.Max(_data.LongestSeconds, seconds);
                }
            }
            // The start is cleared so that the next Connected event records a new time.
            _data.ActiveStartUtc = null;
            PruneOldDays();
            SaveNoThrow();
        }
    }

    private StatisticsData Load()
    {
        // A missing file, unreadable JSON or a JSON null all give fresh, empty statistics.
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<StatisticsData>(File.ReadAllText(_path)) ?? new() : new(); }
        catch { return new(); }
    }
    private void PruneOldDays()
    {
        // Ordinal string comparison works because zero-padded yyyy-MM-dd keys sort in date order.
        // ToList copies the keys before any are removed.
        var cutoff = DateTime.Today.AddDays(-45).ToString("yyyy-MM-dd");
        foreach (var key in _data.DailySeconds.Keys.Where(k => string.CompareOrdinal(k, cutoff) < 0).ToList())
            _data.DailySeconds.Remove(key);
    }
    private void SaveNoThrow()
    {
        // Write errors are ignored, and the in-memory data stays current until the next save.
        try { File.WriteAllText(_path, JsonSerializer.Serialize(_data)); } catch { }
    }

    private sealed class StatisticsData
    {
        public DateTimeOffset? ActiveStartUtc { get; set; }
        public long LongestSeconds { get; set; }
        public long LastDownloadBytes { get; set; }
        public long LastUploadBytes { get; set; }
        public string IpAddress { get; set; } = "";
        public string Protocol { get; set; } = "OpenVPN";
        public Dictionary<string, long> DailySeconds { get; set; } = new();
    }
}
