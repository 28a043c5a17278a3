/*
 * Unknown comes first, so it is the default value of this internal enum.
 */
namespace SolleRia.Windows.Services;

internal enum OpenVpnLogState
{
    Unknown,
    Connecting,
    Connected,
    Failed,
    Exited
}
