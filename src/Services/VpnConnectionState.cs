/*
 * Public VPN connection states; Disconnected is first and so the default value.
 */
namespace SolleRia.Windows.Services;

public enum VpnConnectionState
{
    Disconnected,
    Preparing,
    Connecting,
    Connected,
    Disconnecting,
    Failed
}
