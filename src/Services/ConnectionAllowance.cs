/*
 * Represents whether a connection may be opened, with a dialog title and text for refusals, plus
 * an exception that carries the same title and limit flag.
 */
using System;

namespace SolleRia.Windows.Services;

/// <summary>
/// Allowed and Denied keep the defaults of zero max and -1 active.
/// </summary>
public sealed record ConnectionAllowance(
    bool CanConnect,
    bool IsLimit,
    string Title,
    string Message,
    int MaxConnections = 0,
    int ActiveConnections = -1)
{
    public static ConnectionAllowance Allowed() => new(true, false, "", "");
    public static ConnectionAllowance Denied(string message) => new(false, false, "Connection unavailable", LocalizationService.PublicText(message));
    /// <summary>
    /// A blank or whitespace message falls back to an upgrade prompt instead of being localized.
    /// </summary>
    public static ConnectionAllowance Limited(int max, int active, string message)
        => new(false, true, "Reached limitation", string.IsNullOrWhiteSpace(message) ? "Please upgrade your plan." : LocalizationService.PublicText(message), max, active);
}

public sealed class ConnectionLimitException : Exception
{
    public string DialogTitle { get; }
    public bool IsLimit { get; }

    public ConnectionLimitException(string title, string message, bool isLimit)
        : base(message)
    {
        DialogTitle = title;
        IsLimit = isLimit;
    }
}
