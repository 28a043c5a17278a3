/*
 * Runs an OpenVPN client session for the desktop app. ConnectAsync downloads and checks a server
 * profile, then rewrites it to read credentials from a temporary file. It starts the engine
 * through OpenVPN's Interactive Service pipe or, if that fails, as an elevated direct process.
 * MonitorManagementAsync and its log/adapter fallback then decide Connected or Failed from three
 * sources: the management socket, the engine's live log file and newly active VPN adapters. Those
 * decisions go through Mark* methods that run on the UI dispatcher. Shared fields record how the
 * engine was started (service PID and pipe, or a possibly restricted Process handle), and the stop
 * paths read them to choose how to terminate it; disconnects, unexpected exits and Dispose all
 * clear that state and delete the work folder.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolleRia.Windows.Infrastructure;
using SolleRia.Windows.Models;
using Application = System.Windows.Application;

namespace SolleRia.Windows.Services
{
    /// <summary>
    /// Monitoring runs on background tasks, while state changes are posted to the WPF dispatcher
    /// through Application.Current; when there is no current Application those posted updates
    /// simply do not happen.
    /// </summary>
    public sealed class VpnManager : ObservableObject, IDisposable
    {
        private VpnConnectionState _state = VpnConnectionState.Disconnected;
        private string _statusMessage = "Not connected";
        private string _lastDiagnostic = "";
        private long _bytesIn;
        private long _bytesOut;
        /// <summary>
        /// Holds a Process only for the elevated direct start and stays null when the Interactive
        /// Service launched the engine; it is disposed at the next ConnectAsync or in Dispose, not
        /// when a session ends.
        /// </summary>
        private Process? _process;
        /// <summary>
        /// True when the Interactive Service owns the engine; liveness checks then report the
        /// engine as still running, and stopping goes by _interactiveServicePid instead of
        /// _process.
        /// </summary>
        private bool _startedViaInteractiveService;
        /// <summary>
        /// Set when the Exited hook could not be attached to the direct process; after that,
        /// HasExited, WaitForExitAsync and Kill on _process are skipped, and the management socket,
        /// log and adapters are the only signals used.
        /// </summary>
        private bool _processHandleLimited;
        /// <summary>
        /// PID taken from the service's startup reply and possibly updated by later pipe messages;
        /// 0 means no PID is known, and the termination helpers then do nothing.
        /// </summary>
        private int _interactiveServicePid;
        /// <summary>
        /// Loopback management port of the current engine; it is reset to 0 when the attempt fails
        /// or ends, which makes DisconnectAsync skip the SIGTERM step.
        /// </summary>
        private int _managementPort;
        /// <summary>
        /// Per-attempt temp folder that holds auth.txt and profile.ovpn; CleanupFiles deletes it
        /// recursively and sets the field to null.
        /// </summary>
        private string? _workDir;
        /// <summary>
        /// Path read by every log probe; once CleanupFiles sets it to null, ReadOpenVpnTail returns
        /// an empty list and probes report Unknown.
        /// </summary>
        private string? _logPath;
        private CancellationTokenSource? _monitorCts;
        /// <summary>
        /// Becomes true at the first Connected evidence; it chooses between the "stopped
        /// unexpectedly" and "could not be established" wording, and it turns on the tunnel-loss
        /// timer in MonitorEngineLogFallbackAsync.
        /// </summary>
        private bool _connectedOnce;
        /// <summary>
        /// Index into the most recent log tail up to which lines were already copied into the
        /// diagnostic log; reset to 0 for each connection.
        /// </summary>
        private int _debuggedOpenVpnLineCount;
        /// <summary>
        /// Start of the current attempt, used for the seconds printed in every RESULT line.
        /// </summary>
        private DateTime _connectionAttemptStartedUtc;
        /// <summary>
        /// Signatures of VPN adapters that were already up just before the engine started; only
        /// signatures missing from this set count as evidence of this tunnel.
        /// </summary>
        private HashSet<string> _vpnInterfaceBaseline = new(StringComparer.OrdinalIgnoreCase);
        private NamedPipeClientStream? _interactiveServicePipe;
        private CancellationTokenSource? _interactiveServicePipeCts;
        private Task? _interactiveServiceReaderTask;
        /// <summary>
        /// Unlike _logPath, this survives CleanupFiles, so the pipe monitor can still report
        /// whether the live log exists and how large it is.
        /// </summary>
        private string _persistentLiveLogPath = "";
        /// <summary>
        /// Serializes appends to the two connection log files, since Diag is called both from the
        /// dispatcher and from background monitors.
        /// </summary>
        private readonly object _connectionLogSync = new();
        private string _connectionLastLogPath = "";
        private string _connectionHistoryLogPath = "";

        /// <summary>
        /// IsConnected and IsConnecting are derived from State, so their change notifications are
        /// raised here, and only when SetProperty reports an actual change.
        /// </summary>
        public VpnConnectionState State { get => _state; private set { if (SetProperty(ref _state, value)) { OnPropertyChanged(nameof(IsConnected)); OnPropertyChanged(nameof(IsConnecting)); } } }
        /// <summary>
        /// Both text properties store the PublicText form of the assigned value, so reading
        /// StatusMessage or LastDiagnostic back returns the converted text, not the raw input.
        /// </summary>
        public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, LocalizationService.PublicText(value)); }
        public string LastDiagnostic { get => _lastDiagnostic; private set => SetProperty(ref _lastDiagnostic, LocalizationService.PublicText(value)); }
        public long BytesReceived { get => _bytesIn; private set => SetProperty(ref _bytesIn, value); }
        public long BytesSent { get => _bytesOut; private set => SetProperty(ref _bytesOut, value); }
        public bool IsConnected => State == VpnConnectionState.Connected;
        /// <summary>
        /// Together with IsConnected this serves as ConnectAsync's re-entry guard, covering both
        /// the profile download (Preparing) and engine startup (Connecting).
        /// </summary>
        public bool IsConnecting => State is VpnConnectionState.Preparing or VpnConnectionState.Connecting;

        /// <summary>
        /// Raised only on a transition from another state into Connected, so repeated confirmations
        /// from the log, adapters or management socket do not raise it again.
        /// </summary>
        public event EventHandler? Connected;
        /// <summary>
        /// Raised when an attempt fails or the engine stops unexpectedly, and when a disconnect
        /// finishes from a state other than Disconnected.
        /// </summary>
        public event EventHandler? Disconnected;

        /// <summary>
        /// Returns once the engine is launched and monitoring has started, not when the tunnel is
        /// up; State and the Connected event report that later. Any startup error sets Failed,
        /// copies the engine log snapshot, deletes the work folder and rethrows as
        /// InvalidOperationException carrying the user-facing status text.
        /// </summary>
        public async Task ConnectAsync(VpnAccountResponse account, VpnServer server, SolleRiaApiClient api)
        {
            // A second call while a session is connecting or connected is ignored, not queued; a
            // call in the Failed state proceeds and starts a fresh attempt.
            if (IsConnected || IsConnecting) return;
            if (account == null || !account.HasUsableCredentials) throw new InvalidOperationException("VPN credentials are unavailable.");
            if (server == null) throw new InvalidOperationException("Choose a server first.");
            // A failed attempt leaves its work folder (with auth.txt) and log path behind; a retry
            // removes them first, so the old credentials and engine log do not linger.
            CleanupFiles();

            // The diagnostic log is opened before anything else, so every Diag call of this
            // attempt goes into the new files and RESULT timings are measured from this point.
            BeginConnectionDiagnosticLog(account, server);
            State = VpnConnectionState.Preparing;
            StatusMessage = "Loading secure profile…";
            LastDiagnostic = "";
            BytesReceived = BytesSent = 0;
            _connectedOnce = false;

            try
            {
                // Make sure the OpenVPN runtime is available.
                string openVpn = await OpenVpnRuntimeService.EnsureAvailableAsync(App.CurrentApp?.Config?.OpenVpnPath, message => Application.Current?.Dispatcher.BeginInvoke(new Func<string>(() => StatusMessage = message)));
                // ChooseCertificate returns null when no OpenVPN entry targets Windows or all
                // platforms, which ends the attempt before anything is downloaded.
                var cert = ChooseCertificate(server.Certificates);
                if (cert == null) throw new InvalidOperationException("This server has no Windows-compatible OpenVPN profile.");

                Diag($"[SolleRia] Certificate selected: id={cert.Id}, " +
                     $"name={cert.Name}, protocol={cert.Protocol}, " +
                     $"platform={cert.Platform}");

                // A non-positive account Id is sent as null.
                var payload = await api.CertificateAsync(server.Id, cert.Id,
                                                         account.Id > 0 ? account.Id : null);
                // A response flagged unsuccessful is still used if it carries either payload; the
                // call throws only when both are empty, using the server's message when it has
                // one.
                if (!payload.Success && string.IsNullOrWhiteSpace(payload.EncodedPayload) && string.IsNullOrWhiteSpace(payload.RawPayload))
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(payload.Message) ? "The server profile could not be downloaded." : payload.Message);

                // The hash check runs on the decoded bytes before they are turned into text, so it
                // covers exactly the bytes that were delivered.
                byte[] profileBytes = DecodePayload(payload);
                ValidateIntegrity(payload, profileBytes);
                string profile = Encoding.UTF8.GetString(profileBytes);

                // A new random folder per attempt keeps the files of separate attempts apart; the
                // 'N' format gives 32 hex digits without dashes.
                _workDir = Path.Combine(Path.GetTempPath(), "SolleRia", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_workDir);
                string authPath = Path.Combine(_workDir, "auth.txt");
                string configPath = Path.Combine(_workDir, "profile.ovpn");
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolleRia", "Logs");
                Directory.CreateDirectory(logDir);
                // The live log is kept at a fixed path outside the work folder and deleted before
                // launch, so probes cannot find an "Initialization Sequence Completed" or fatal
                // line left over from an earlier session.
                _persistentLiveLogPath = Path.Combine(logDir, "openvpn-live.log");
                _logPath = _persistentLiveLogPath;
                _debuggedOpenVpnLineCount = 0;
                try { if (File.Exists(_logPath)) File.Delete(_logPath); } catch { }

                // auth.txt holds the username on its first line and the password on its second,
                // written without a byte-order mark so the first line holds only the username
                // bytes.
                await File.WriteAllTextAsync(authPath, account.Username + "\r\n" + account.Password + "\r\n", new UTF8Encoding(false));

                // NormalizeProfile rejects profiles it will not run and points auth-user-pass at
                // authPath, so the engine reads credentials from this file.
                string normalizedProfile = NormalizeProfile(profile, authPath);
                await File.WriteAllTextAsync(configPath, normalizedProfile, new UTF8Encoding(false));
                Diag("[SolleRia] OpenVPN config-file paths escaped for Windows.");
                DebugProfileSummary(normalizedProfile);

                TryHide(authPath);
                TryHide(configPath);

                // Asks the OS for a free loopback port and passes it to the engine as its
                // management port; DisconnectAsync and MonitorManagementAsync both connect to it.
                _managementPort = ReserveLocalPort();
                Diag($"[SolleRia] Management endpoint reserved: 127.0.0.1:" +
                     $"{_managementPort}");
                string args;
                // --log sends all engine output to the live log that every probe reads; placing it
                // before --config captures errors raised while the profile itself is parsed.
                string engineLogArg = $"--log {Quote(_logPath)} --verb 4";
                // --auth-nocache and --auth-retry nointeract keep the engine from caching or
                // prompting for credentials; --management opens the loopback control port used for
                // state notices and SIGTERM.
                string baseArgs = $"--config {Quote(configPath)} " +
                                  $"--auth-nocache --auth-retry nointeract " +
                                  $"--management 127.0.0.1 {_managementPort}";
                args = $"{engineLogArg} {baseArgs}";
                Diag("[SolleRia] OpenVPN startup logging is enabled before profile parsing (--log before --config).");
                StatusMessage = "Starting VPN engine…";
                // The baseline is captured immediately before the engine starts, so a VPN adapter
                // already up (for example from another client) is not mistaken for this tunnel.
                _vpnInterfaceBaseline = CaptureVpnInterfaceSignatures();
                Diag($"[SolleRia] Active VPN adapter baseline count: " +
                     $"{_vpnInterfaceBaseline.Count}");
                try
                {
                    // Reading the file version is only for the diagnostic line; any failure falls
                    // back to logging the path alone.
                    var versionInfo = FileVersionInfo.GetVersionInfo(openVpn);
                    Diag($"[SolleRia] OpenVPN runtime: {openVpn} " +
                         $"version={versionInfo.FileVersion ?? versionInfo.ProductVersion ?? "unknown"}");
                }
                catch
                {
                    Diag("[SolleRia] OpenVPN runtime: " + openVpn);
                }
                Diag($"[SolleRia] OpenVPN live log: {_persistentLiveLogPath}");
                Diag("[SolleRia] OpenVPN argument order: --log --verb --config " +
                     "--auth-nocache --auth-retry --management");
                // The previous engine's Process is released first, so its handle and Exited hook
                // do not outlive its session.
                _process?.Dispose();
                // Returns null when the Interactive Service started the engine; the process is
                // then reached only through _interactiveServicePid and the service pipe.
                _process = await StartOpenVpnProcessAsync(openVpn, args, _workDir);
                // The Exited hook is only attached to a direct process; the service path has no
                // handle to hook.
                if (!_startedViaInteractiveService && _process != null)
                {
                    try
                    {
                        _process.EnableRaisingEvents = true;
                        // The handler discards the task; HandleProcessExitedAsync waits briefly
                        // and then posts ProcessExited to the dispatcher itself.
                        _process.Exited += (_, _) => _ = HandleProcessExitedAsync();
                    }
                    catch (Win32Exception ex)
                    {
                        // An elevated process started through the shell may expose a handle that
                        // cannot be queried; marking it limited keeps later code from touching
                        // HasExited or Kill on it.
                        _processHandleLimited = true;
                        Diag("[SolleRia] OpenVPN process handle is restricted; " +
                             "using management IPC only: " + ex.Message);
                    }
                    catch (InvalidOperationException ex)
                    {
                        _processHandleLimited = true;
                        Diag("[SolleRia] OpenVPN process handle unavailable; " +
                             "using management IPC only: " + ex.Message);
                    }
                }

                // Connecting is set only after a successful launch, so a failure above still goes
                // from Preparing straight to Failed.
                State = VpnConnectionState.Connecting;
                StatusMessage = "Connecting…";
                // Each attempt gets its own token; the monitor is not awaited, so ConnectAsync
                // returns while monitoring continues in the background.
                _monitorCts = new CancellationTokenSource();
                _ = MonitorManagementAsync(_managementPort, _monitorCts.Token);
            }
            catch (Exception ex)
            {
                State = VpnConnectionState.Failed;
                // A matching engine log line is preferred over the exception text because it
                // usually names the concrete engine error.
                string openVpnDiagnostic = ReadOpenVpnDiagnostic();
                LastDiagnostic = string.IsNullOrWhiteSpace(openVpnDiagnostic)
                    ? ex.Message
                    : openVpnDiagnostic;
                StatusMessage = string.IsNullOrWhiteSpace(LastDiagnostic)
                    ? "Connection failed"
                    : LastDiagnostic;
                Diag($"[SolleRia] RESULT: STARTUP FAILED after " +
                     $"{(DateTime.UtcNow - _connectionAttemptStartedUtc).TotalSeconds:F1}s. " +
                     $"Reason: {StatusMessage}");
                // The snapshot is taken before CleanupFiles, which clears _logPath; in the other
                // order the snapshot would find no lines.
                AppendOpenVpnSnapshotToConnectionDiagnostic();
                CleanupFiles();
                // The thrown message is the same text already in StatusMessage, with the original
                // exception kept as InnerException.
                throw new InvalidOperationException(StatusMessage, ex);
            }
        }

        /// <summary>
        /// Runs from any state except Disconnected, so after a failure it still clears leftover
        /// state and files; stopping is best effort and always ends in FinishDisconnected.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (State == VpnConnectionState.Disconnected) return;
            State = VpnConnectionState.Disconnecting;
            StatusMessage = "Disconnecting…";
            Diag("[SolleRia] Disconnect requested.");
            // Cancelling first ends the monitor loops, which return on cancellation instead of
            // probing the engine while it shuts down.
            _monitorCts?.Cancel();

            bool managementSignalSent = false;
            try
            {
                if (_managementPort > 0)
                {
                    // SIGTERM goes through the management port with a 2-second connect limit; any
                    // failure is swallowed and leaves managementSignalSent false, so the steps
                    // below choose a harder stop.
                    using var tcp = new TcpClient(AddressFamily.InterNetwork);
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await tcp.ConnectAsync(IPAddress.Loopback, _managementPort, timeout.Token);
                    using var stream = tcp.GetStream();
                    var bytes = Encoding.ASCII.GetBytes("signal SIGTERM\n");
                    await stream.WriteAsync(bytes);
                    await stream.FlushAsync();
                    managementSignalSent = true;
                }
            }
            catch { /* terminate below */ }

            // A Service-Interactive process can be owned by another desktop
            // session. If Service Interactive has already returned a PID, do
            // not merely ask it: attempt a PID-only termination immediately.
            if (_startedViaInteractiveService && !managementSignalSent)
                await TryTerminateInteractiveServiceProcessAsync();

            try
            {
                // For a direct process with a usable handle, the engine gets up to 4 seconds to
                // exit after the signal; on timeout or any error while waiting, its whole process
                // tree is killed.
                if (!_startedViaInteractiveService &&
                    !_processHandleLimited && _process != null &&
                    !_process.HasExited)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                    try { await _process.WaitForExitAsync(timeout.Token); }
                    catch { _process.Kill(entireProcessTree: true); }
                }
            }
            catch { }

            // Runs whether or not the engine was confirmed stopped, so State always ends at
            // Disconnected after this call.
            FinishDisconnected();
        }

        /// <summary>
        /// For up to 55 seconds it tries to attach to the management port while checking the engine
        /// log and adapters about every 250 ms, so it can confirm Connected without the socket. It
        /// ends by streaming management notices, by handing over to MonitorEngineLogFallbackAsync,
        /// or by terminating the engine and marking the attempt failed.
        /// </summary>
        private async Task MonitorManagementAsync(int port, CancellationToken ct)
        {
            TcpClient? tcp = null;
            Exception? lastError = null;
            var stopwatch = Stopwatch.StartNew();
            // nextLogProbe gates management connect attempts: the first one runs at once, later
            // ones about every 2 seconds, while the log and adapter checks above keep the 250 ms
            // pace.
            TimeSpan nextLogProbe = TimeSpan.Zero;
            int attempts = 0;
            Diag($"[SolleRia] Management monitor started on 127.0.0.1:{port}.");
            while (!ct.IsCancellationRequested && stopwatch.Elapsed < TimeSpan.FromSeconds(55))
            {
                // Small engines can finish before SolleRia could attach to the
                // management socket. Correlate the engine log and network stacks
                // without requiring management-interface.
                var logProbe = ProbeOpenVpnLog();
                // Connected evidence from the log does not end the loop; the monitor still tries
                // to attach so it can receive byte counts and EXITING notices.
                if (logProbe.State == OpenVpnLogState.Connected)
                {
                    MarkConnectedFromEngineLog();
                }
                else if (logProbe.State is OpenVpnLogState.Failed or
                         OpenVpnLogState.Exited)
                {
                    // A direct engine would keep retrying and could bring up a tunnel unseen.
                    TryTerminateDirectProcess();
                    MarkFailedFromEngineLog(logProbe.Message);
                    return;
                }

                // A newly active VPN adapter also counts as Connected, since some engines expose
                // the tunnel before the log shows completion.
                if (HasNewActiveVpnInterface())
                    MarkConnectedFromEngineLog();

                // Only a direct process with a readable handle can end the loop here; for the
                // service path IsTunnelProcessDefinitelyExited returns false.
                if (IsTunnelProcessDefinitelyExited())
                {
                    string diag = string.IsNullOrWhiteSpace(logProbe.Message)
                                  ? ReadOpenVpnDiagnostic()
                                  : logProbe.Message;
                    MarkFailedFromEngineLog(string.IsNullOrWhiteSpace(diag)
                        ? "The VPN engine exited before the tunnel connected."
                        : diag);
                    return;
                }

                if (stopwatch.Elapsed < nextLogProbe)
                {
                    try { await Task.Delay(250, ct); } catch (OperationCanceledException) { return; }
                    continue;
                }
                nextLogProbe = stopwatch.Elapsed + TimeSpan.FromSeconds(2);

                try
                {
                    attempts++;
                    // Each attempt uses a fresh TcpClient because a client whose connect failed or
                    // timed out cannot be reused.
                    tcp?.Dispose();
                    tcp = new TcpClient(AddressFamily.InterNetwork);
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Linking to ct lets a disconnect end the wait at once; otherwise each connect
                    // attempt is capped at 650 ms.
                    timeout.CancelAfter(TimeSpan.FromMilliseconds(650));
                    await tcp.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
                    if (tcp.Connected)
                    {
                        Diag($"[SolleRia] Management IPC connected after " +
                             $"{attempts} attempt(s), elapsed={stopwatch.Elapsed.TotalSeconds:F1}s.");
                        break;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    tcp?.Dispose();
                    return;
                }
                catch (OperationCanceledException ex)
                {
                    lastError = ex;
                    // Logs the first failure and every fifth one (attempts 1, 5, 10, 15…), which
                    // keeps the diagnostic log short during the 55-second wait.
                    if (attempts == 1 || attempts % 5 == 0)
                        Diag("[SolleRia] Management IPC not ready " +
                             $"(attempt {attempts}, elapsed={stopwatch.Elapsed.TotalSeconds:F1}s): " +
                             ex.Message);
                    tcp?.Dispose();
                    tcp = null;
                }
                catch (SocketException ex)
                {
                    lastError = ex;
                    if (attempts == 1 || attempts % 5 == 0)
                        Diag("[SolleRia] Management IPC not ready " +
                             $"(attempt {attempts}, elapsed={stopwatch.Elapsed.TotalSeconds:F1}s): " +
                             ex.Message);
                    tcp?.Dispose();
                    tcp = null;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    if (attempts == 1 || attempts % 5 == 0)
                        Diag("[SolleRia] Management IPC not ready " +
                             $"(attempt {attempts}, elapsed={stopwatch.Elapsed.TotalSeconds:F1}s): " +
                             ex.Message);
                    tcp?.Dispose();
                    tcp = null;
                }
                try { await Task.Delay(250, ct); } catch (OperationCanceledException) { return; }
            }

            // Reached after a successful attach; the loop has already ended, so the 55-second
            // limit no longer applies while notices are read.
            if (tcp != null && tcp.Connected)
            {
                using (tcp)
                {
                    using var stream = tcp.GetStream();
                    using var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, true);
                    // Management commands end in a single "\n", and AutoFlush sends each command
                    // as soon as it is written.
                    using var writer = new StreamWriter(stream, Encoding.ASCII, 4096, true) { AutoFlush = true, NewLine = "\n" };
                    try
                    {
                        // "state on" turns on >STATE notices, "bytecount 1" asks for >BYTECOUNT
                        // notices every second, and the bare "state" asks once for the current
                        // state, so an already connected engine is detected at once.
                        await writer.WriteLineAsync("state on");
                        await writer.WriteLineAsync("bytecount 1");
                        await writer.WriteLineAsync("state");
                        while (!ct.IsCancellationRequested)
                        {
                            // A null line means the engine closed the management socket, which
                            // ends the read loop without an exception.
                            string? line = await reader.ReadLineAsync(ct);
                            if (line == null) break;
                            ParseManagement(line);
                        }
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex)
                    {
                        Diag("[SolleRia] Management monitor ended: " + ex.Message);
                    }
                }

                if (ct.IsCancellationRequested) return;
                // A socket closed during a user disconnect is expected and needs no further
                // decision.
                var state = State;
                if (state == VpnConnectionState.Disconnecting ||
                    state == VpnConnectionState.Disconnected)
                    return;

                // Do not leave SolleRia monitoring a dead socket
                // forever when OpenVPN does not send EXITING.
                var finalProbe = ProbeOpenVpnLog();
                // The engine may close the socket without sending EXITING; the final log probe and
                // adapter check then decide between continuing as connected and failing.
                if (finalProbe.State == OpenVpnLogState.Connected ||
                    HasNewActiveVpnInterface())
                {
                    MarkConnectedFromEngineLog();
                    await MonitorEngineLogFallbackAsync(ct);
                }
                else
                {
                    MarkFailedFromEngineLog(
                        string.IsNullOrWhiteSpace(finalProbe.Message)
                        ? "The VPN engine stopped responding."
                        : finalProbe.Message);
                }
                return;
            }

            // Some real-world OpenVPN configurations expose a tunnel while their
            // management IPC remains unavailable. Never raise a false failure when
            // the engine already reports Connected or a new VPN adapter is active.
            var probe = ProbeOpenVpnLog();
            // Reached after 55 seconds without an attach, or after an early loop exit; State, the
            // log or a new adapter can each still show that the tunnel is up.
            if (State == VpnConnectionState.Connected ||
                probe.State == OpenVpnLogState.Connected ||
                HasNewActiveVpnInterface())
            {
                MarkConnectedFromEngineLog();
                Diag("[SolleRia] Tunnel is up without management IPC; using engine/network monitoring. " +
                     lastError?.Message);
                await MonitorEngineLogFallbackAsync(ct);
                return;
            }

            // The log probe's message is preferred, then the broader ReadOpenVpnDiagnostic search,
            // then the fixed timeout text below.
            string message = !string.IsNullOrWhiteSpace(probe.Message)
                ? probe.Message
                : ReadOpenVpnDiagnostic();
            if (string.IsNullOrWhiteSpace(message))
                message = "The VPN engine did not establish the tunnel within 55 seconds. Click Connect to retry.";
            Diag("[SolleRia] VPN connection timed out before tunnel confirmation. Management error: " +
                 lastError?.Message);

            // Interactive Service can return a PID before the tunnel is
            // connected. If the tunnel never comes up, that PID is still an
            // active VPN worker and the adapter must go down with it.
            if (_startedViaInteractiveService)
                await TryTerminateInteractiveServiceProcessAsync();
            else
                TryTerminateDirectProcess();

            // The engine is terminated before the failure is marked, so no tunnel can come up
            // after the UI already shows Failed.
            MarkFailedFromEngineLog(message);
        }

        /// <summary>
        /// Runs once a second after the tunnel is up without a readable management socket, until ct
        /// is cancelled or a failure is marked. Tunnel evidence is the log reporting Connected or a
        /// new VPN adapter; missing evidence counts as loss only after a connection was seen.
        /// </summary>
        private async Task MonitorEngineLogFallbackAsync(CancellationToken ct)
        {
            // DateTime.MinValue means evidence was present on the last check; any other value is
            // when evidence was first missed.
            DateTime noTunnelEvidenceSince = DateTime.MinValue;
            while (!ct.IsCancellationRequested)
            {
                var probe = ProbeOpenVpnLog();
                // A fatal or exit line after the last completion line means the engine gave up; it
                // is killed if direct before the failure is marked.
                if (probe.State is OpenVpnLogState.Failed or
                    OpenVpnLogState.Exited)
                {
                    TryTerminateDirectProcess();
                    MarkFailedFromEngineLog(probe.Message);
                    return;
                }

                // For a direct process with a readable handle, an exited engine fails the session
                // even if the adapter still looks up.
                if (IsTunnelProcessDefinitelyExited())
                {
                    MarkFailedFromEngineLog(string.IsNullOrWhiteSpace(probe.Message)
                        ? "The VPN engine stopped unexpectedly."
                        : probe.Message);
                    return;
                }

                bool tunnelPresent = HasNewActiveVpnInterface();
                if (probe.State == OpenVpnLogState.Connected || tunnelPresent)
                {
                    MarkConnectedFromEngineLog();
                    noTunnelEvidenceSince = DateTime.MinValue;
                }
                else if (_connectedOnce)
                {
                    // Example: evidence disappears, the first miss stores the time, and with
                    // 1-second polls the session is failed on the first check more than 8 seconds
                    // later, around the ninth miss; any returning evidence resets the timer.
                    if (noTunnelEvidenceSince == DateTime.MinValue)
                        noTunnelEvidenceSince = DateTime.UtcNow;
                    else if (DateTime.UtcNow - noTunnelEvidenceSince >
                             TimeSpan.FromSeconds(8))
                    {
                        MarkFailedFromEngineLog(
                            "The VPN tunnel is no longer active.");
                        break;
                    }
                }

                try { await Task.Delay(1000, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Reports exit only when a usable direct Process handle says so, or when HasExited throws
        /// ArgumentException; service-launched engines and other handle errors count as still
        /// running, so the monitors do not fail an attempt on an unreadable handle.
        /// </summary>
        private bool IsTunnelProcessDefinitelyExited()
        {
            if (_startedViaInteractiveService) return false;
            try
            {
                if (!_processHandleLimited && _process is not null)
                    return _process.HasExited;
            }
            catch (ArgumentException) { return true; }
            catch (Win32Exception) { return false; }
            catch (InvalidOperationException) { return false; }
            return false;
        }

        /// <summary>
        /// Does nothing for service-launched engines or when no Process exists, and skips Kill when
        /// the handle is limited; exceptions from a process that already exited are ignored.
        /// </summary>
        private void TryTerminateDirectProcess()
        {
            if (_startedViaInteractiveService || _process is null) return;
            try
            {
                if (!_processHandleLimited && !_process.HasExited)
                    _process.Kill(entireProcessTree: true);
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
            catch (InvalidOperationException)
            {
                // Raced with a normal exit.
            }
            catch (Win32Exception ex)
            {
                Diag("[SolleRia] Direct OpenVPN process could not be terminated " +
                     "through its process handle: " + ex.Message);
            }
        }

        /// <summary>
        /// Works by PID because the service path has no Process handle; GetProcessById throws
        /// ArgumentException when no such process runs, which counts as already stopped.
        /// </summary>
        private async Task TryTerminateInteractiveServiceProcessAsync()
        {
            if (!_startedViaInteractiveService || _interactiveServicePid <= 0) return;
            try
            {
                using var process = Process.GetProcessById(_interactiveServicePid);
                if (process.HasExited) return;
                // The whole tree is killed, then the call waits up to 4 seconds for the exit, so
                // callers continue with the engine most likely gone.
                process.Kill(entireProcessTree: true);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                try { await process.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException) { }
            }
            catch (ArgumentException)
            {
                // Already gone; PID was only a stale identifier.
            }
            catch (Exception ex)
            {
                Diag($"[SolleRia] Could not terminate Interactive-Service VPN PID " +
                     $"{_interactiveServicePid}: {ex.Message}");
            }
        }

        private bool HasNewActiveVpnInterface()
        {
            var current = CaptureVpnInterfaceSignatures();
            return current.Any(signature => !_vpnInterfaceBaseline.Contains(signature));
        }

        private static bool HasAnyActiveVpnInterface()
        {
            return CaptureVpnInterfaceSignatures().Count > 0;
        }

        /// <summary>
        /// Builds one "interfaceId|sorted,addresses" string per VPN-like adapter that is Up and has
        /// at least one tunnel-usable address.
        /// </summary>
        private static HashSet<string> CaptureVpnInterfaceSignatures()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Matches on name and description together, so an adapter renamed by the user
                    // is still found through its driver description.
                    if (!LooksLikeVpnInterface(nic.Name + " " + nic.Description)) continue;
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    // Addresses are sorted, so the same set of addresses always yields the same
                    // signature regardless of enumeration order.
                    var addresses = nic.GetIPProperties().UnicastAddresses
                        .Select(x => x.Address)
                        .Where(IsTunnelAddress)
                        .Select(x => x.ToString())
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    if (addresses.Length > 0)
                        result.Add($"{nic.Id}|{string.Join(",", addresses)}");
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Matches case-insensitive substrings of the driver families the engine may use; null
        /// counts as an empty string and matches nothing.
        /// </summary>
        private static bool LooksLikeVpnInterface(string value)
        {
            value ??= "";
            return value.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("TAP-Windows", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("Wintun", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("ovpn-dco", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("Data Channel Offload", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether an address shows that the adapter really carries a tunnel, so a VPN
        /// adapter holding only loopback, link-local or placeholder addresses is ignored.
        /// </summary>
        private static bool IsTunnelAddress(IPAddress address)
        {
            if (address == null ||
                IPAddress.IsLoopback(address))
                return false;

            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                // Accept any non-zero, non-link-local IPv4 address assigned
                // to a VPN adapter.
                var bytes = address.GetAddressBytes();
                if (bytes.Length != 4)
                    return false;
                if (bytes[0] == 169 && bytes[1] == 254)
                    return false;
                if (bytes[0] == 0)
                    return false;
                return true;
            }

            // IPv6 counts unless link-local, multicast or site-local; any other address family is
            // rejected.
            return address.AddressFamily == AddressFamily.InterNetworkV6 &&
                   !address.IsIPv6LinkLocal &&
                   !address.IsIPv6Multicast &&
                   !address.IsIPv6SiteLocal;
        }

        /// <summary>
        /// Posts the Connected transition to the dispatcher; it is ignored once a disconnect has
        /// begun, and repeated calls from the monitor loops leave State unchanged and do not raise
        /// Connected again.
        /// </summary>
        private void MarkConnectedFromEngineLog()
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (State == VpnConnectionState.Disconnected ||
                    State == VpnConnectionState.Disconnecting)
                    return;
                bool firstTransition = State != VpnConnectionState.Connected;
                // _connectedOnce is set on every call, which turns on the tunnel-loss timer in the
                // fallback monitor.
                _connectedOnce = true;
                LastDiagnostic = "";
                State = VpnConnectionState.Connected;
                StatusMessage = "Connected";
                Diag($"[SolleRia] RESULT: CONNECTED after " +
                     $"{(DateTime.UtcNow - _connectionAttemptStartedUtc).TotalSeconds:F1}s.");
                if (firstTransition)
                    Connected?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Posts the failure to the dispatcher; it is ignored when a disconnect is in progress or
        /// done, or when the attempt already failed, so only the first failure message is kept.
        /// </summary>
        private void MarkFailedFromEngineLog(string message)
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (State == VpnConnectionState.Disconnected ||
                    State == VpnConnectionState.Disconnecting ||
                    State == VpnConnectionState.Failed)
                    return;
                // An empty message falls back to ReadOpenVpnDiagnostic, and if that also finds
                // nothing, to wording chosen by _connectedOnce.
                string publicMessage = string.IsNullOrWhiteSpace(message)
                    ? ReadOpenVpnDiagnostic()
                    : LocalizationService.PublicText(message);
                LastDiagnostic = string.IsNullOrWhiteSpace(publicMessage)
                    ? (_connectedOnce
                        ? "The VPN connection stopped unexpectedly."
                        : "The VPN tunnel could not be established.")
                    : publicMessage;
                State = VpnConnectionState.Failed;
                StatusMessage = LastDiagnostic;
                Diag($"[SolleRia] RESULT: FAILED after " +
                     $"{(DateTime.UtcNow - _connectionAttemptStartedUtc).TotalSeconds:F1}s. " +
                     $"Reason: {LastDiagnostic}");
                // Marking Failed stops the monitors and clears the management port. A later
                // DisconnectAsync then skips the SIGTERM attempt. Work files stay until
                // DisconnectAsync, Dispose or the next ConnectAsync.
                _monitorCts?.Cancel();
                _managementPort = 0;
                AppendOpenVpnSnapshotToConnectionDiagnostic();
                // The live log is copied to openvpn-last.log while _logPath is still set, keeping
                // the failing session's log after the next attempt deletes the live log.
                PersistLastOpenVpnLog();
                // Closing the service pipe ends the service-side session of the failed engine.
                CloseInteractiveServicePipe();
                Disconnected?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Classifies the last 180 log lines by the position of the latest completion, hard failure
        /// and exit lines. Example: completion at index 10 and "process exiting" at 15 gives Exited
        /// with that line. A line containing "Exiting due to fatal error" also matches the
        /// hard-failure patterns, so both indexes are equal and the result is Failed.
        /// </summary>
        private (OpenVpnLogState State, string Message) ProbeOpenVpnLog()
        {
            var tail = ReadOpenVpnTail(180);
            MirrorOpenVpnLogToDebug(tail);
            // A missing or empty log gives Unknown, which no caller treats as connected or failed.
            if (tail.Count == 0) return (OpenVpnLogState.Unknown, "");

            int connectedAt = -1, hardFailAt = -1, processEndAt = -1;
            string failLine = "", endLine = "";
            for (int i = 0; i < tail.Count; i++)
            {
                string l = tail[i];
                if (l.Contains("Initialization Sequence Completed", StringComparison.OrdinalIgnoreCase))
                    connectedAt = i;
                if (IsHardOpenVpnFailure(l)) { hardFailAt = i; failLine = l; }
                if (l.Contains("Exiting due to fatal error", StringComparison.OrdinalIgnoreCase) ||
                    l.Contains("process exiting", StringComparison.OrdinalIgnoreCase) ||
                    l.Contains("SIGTERM[hard", StringComparison.OrdinalIgnoreCase))
                { processEndAt = i; endLine = l; }
            }
            // A failure or exit counts only if it comes after the latest completion line, so an
            // earlier failure followed by a successful reconnect still reads as Connected.
            int failure = Math.Max(hardFailAt, processEndAt);
            if (failure > connectedAt)
            {
                // When a line matches both groups, both indexes are equal and the hard-failure
                // line and the Failed state win.
                string line = hardFailAt >= processEndAt ? failLine : endLine;
                return (hardFailAt >= processEndAt ? OpenVpnLogState.Failed : OpenVpnLogState.Exited,
                        FormatOpenVpnDiagnostic(line));
            }
            if (connectedAt >= 0) return (OpenVpnLogState.Connected, "");
            // Reached only when there is no completion line and the latest failure is not after
            // it; with no completion line at all, a hard-failure line still reports Failed.
            if (hardFailAt >= 0) return (OpenVpnLogState.Failed, FormatOpenVpnDiagnostic(failLine));
            return (OpenVpnLogState.Connecting, "");
        }

        /// <summary>
        /// A line counts as a hard failure if it contains any of these substrings, ignoring case; a
        /// line that mentions ovpn-dco must also contain "error".
        /// </summary>
        private static bool IsHardOpenVpnFailure(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            return line.Contains("AUTH_FAILED", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("Options error:", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("Bad backslash", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("Unrecognized option or missing or extra parameter", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("Unrecognized option", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("Exiting due to fatal error", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("MANAGEMENT: Socket bind failed", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("Cannot open TUN/TAP", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("All TAP-Windows adapters", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("There are no TAP-Windows adapters", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("ERROR: could not read Auth username/password", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("Error opening configuration file", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("Cannot load certificate file", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("Cannot load private key file", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("TLS key negotiation failed", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("TLS Error:", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("Cannot resolve host address", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("Connection refused", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("No route to host", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("dco connect error", StringComparison.OrdinalIgnoreCase) ||
                   (line.Contains("ovpn-dco", StringComparison.OrdinalIgnoreCase) && line.Contains("error", StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Copies new tail lines into the diagnostic log and updates StatusMessage with the
        /// connecting stage. Lines are numbered within the current tail, so a stored count larger
        /// than the tail restarts copying at index 0.
        /// </summary>
        private void MirrorOpenVpnLogToDebug(System.Collections.Generic.IReadOnlyList<string> tail)
        {
            if (tail == null || tail.Count == 0) return;
            int start = _debuggedOpenVpnLineCount;
            if (start < 0 || start > tail.Count) start = 0;
            for (int i = start; i < tail.Count; i++)
            {
                string safe = SanitizeOpenVpnDebugLine(tail[i]);
                if (!string.IsNullOrWhiteSpace(safe)) Diag("[OpenVPN] " + safe);
            }
            _debuggedOpenVpnLineCount = tail.Count;

            // The stage is chosen from the last line only, checked in this order, and only while
            // State is Connecting; a last line matching none of them leaves the status unchanged.
            string last = tail[tail.Count - 1];
            if (State == VpnConnectionState.Connecting)
            {
                if (last.Contains("TCP connection established", StringComparison.OrdinalIgnoreCase) ||
                    last.Contains("UDP link remote", StringComparison.OrdinalIgnoreCase))
                    SetConnectingStatus("Securing connection…");
                else if (last.Contains("VERIFY OK", StringComparison.OrdinalIgnoreCase) ||
                         last.Contains("TLS:", StringComparison.OrdinalIgnoreCase))
                    SetConnectingStatus("Verifying secure tunnel…");
                else if (last.Contains("PUSH_REPLY", StringComparison.OrdinalIgnoreCase) ||
                         last.Contains("ASSIGN_IP", StringComparison.OrdinalIgnoreCase))
                    SetConnectingStatus("Configuring VPN…");
            }
        }

        /// <summary>
        /// Re-checks State on the dispatcher, so a stage text posted just before Connected or
        /// Failed cannot overwrite the final status.
        /// </summary>
        private void SetConnectingStatus(string value)
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (State == VpnConnectionState.Connecting)
                    StatusMessage = value;
            });
        }

        /// <summary>
        /// Replaces the per-attempt temp folder path with a placeholder before a line goes into the
        /// diagnostic log; with no work folder the line is returned unchanged.
        /// </summary>
        private string SanitizeOpenVpnDebugLine(string line)
        {
            string safe = line ?? "";
            try { if (!string.IsNullOrWhiteSpace(_workDir)) safe = safe.Replace(_workDir, "<SolleRia-temp>", StringComparison.OrdinalIgnoreCase); } catch { }
            return safe;
        }

        /// <summary>
        /// Reads the whole log and keeps its last non-blank lines in a queue capped at maxLines; a
        /// missing path, missing file or any read error gives an empty list.
        /// </summary>
        private List<string> ReadOpenVpnTail(int maxLines)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_logPath) || !File.Exists(_logPath)) return new List<string>();
                var queue = new Queue<string>(Math.Max(1, maxLines));
                // ReadWrite and Delete sharing let the running engine keep appending to the file,
                // and let the file be deleted while it is being read.
                using var stream = new FileStream(_logPath, FileMode.Open, FileAccess.Read,
                                                  FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8, true);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (queue.Count >= maxLines) queue.Dequeue();
                    if (!string.IsNullOrWhiteSpace(line)) queue.Enqueue(line);
                }
                return queue.ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Example: a 500-character line is trimmed and cut to its first 360 characters, then
        /// returned as "VPN connection failed: …" after PublicText; a blank line returns "".
        /// </summary>
        private static string FormatOpenVpnDiagnostic(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length > 360) line = line.Substring(0, 360);
            return string.IsNullOrWhiteSpace(line)
                ? ""
                : LocalizationService.PublicText("VPN connection failed: " + line);
        }

        /// <summary>
        /// Handles one management line: state lines, whether &gt;STATE notices or plain replies,
        /// move State through the dispatcher; &gt;BYTECOUNT updates the counters; authentication
        /// failures stop a direct engine and fail the attempt. Anything else is ignored.
        /// </summary>
        private void ParseManagement(string line)
        {
            // The answer to the bare "state" command carries no prefix: "time,NAME,…" lines, then
            // "END". Only those lines start with a digit.
            bool notice = line.StartsWith(">STATE:", StringComparison.OrdinalIgnoreCase);
            if (notice || (line.Length > 0 && char.IsDigit(line[0]) && line.Contains(',')))
            {
                // Example: ">STATE:<time>,CONNECTED,SUCCESS,…" loses its 7-character prefix,
                // splits on commas, and parts[1] gives "CONNECTED".
                var parts = (notice ? line[7..] : line).Split(',');
                string state = parts.Length > 1 ? parts[1].Trim().ToUpperInvariant() : "";
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    if (state == "CONNECTED")
                    {
                        bool first = State != VpnConnectionState.Connected;
                        _connectedOnce = true;
                        LastDiagnostic = "";
                        State = VpnConnectionState.Connected;
                        StatusMessage = "Connected";
                        if (first) Connected?.Invoke(this, EventArgs.Empty);
                    }
                    else if (state is "RECONNECTING" or "WAIT" or "AUTH" or "GET_CONFIG" or "ADD_ROUTES" or "ASSIGN_IP" or "TCP_CONNECT" or "RESOLVE")
                    {
                        // A state line read after the attempt failed must not bring it back.
                        if (State == VpnConnectionState.Failed) return;
                        State = VpnConnectionState.Connecting;
                        StatusMessage = "Connecting…";
                    }
                    else if (state == "EXITING" && State != VpnConnectionState.Disconnecting)
                    {
                        HandleUnexpectedExit();
                    }
                });
            }
            else if (line.StartsWith(">BYTECOUNT:", StringComparison.OrdinalIgnoreCase))
            {
                // Example: ">BYTECOUNT:1024,2048" drops its 11-character prefix and sets
                // BytesReceived 1024 and BytesSent 2048; a line where either number does not parse
                // is skipped.
                var parts = line[11..].Split(',');
                if (parts.Length >= 2 && long.TryParse(parts[0], out long input) && long.TryParse(parts[1], out long output))
                    Application.Current?.Dispatcher.BeginInvoke(() => { BytesReceived = input; BytesSent = output; });
            }
            else if (line.Contains("AUTH_FAILED", StringComparison.OrdinalIgnoreCase) ||
                     line.Contains("Verification Failed", StringComparison.OrdinalIgnoreCase))
            {
                // OpenVPN keeps retrying refused credentials, so the engine is stopped first.
                TryTerminateDirectProcess();
                MarkFailedFromEngineLog("VPN authentication failed. Verify the VPN credentials for this service.");
            }
        }

        /// <summary>
        /// Runs from the Process.Exited event on a worker thread; the dispatcher post puts the
        /// decision in order with the other state changes.
        /// </summary>
        private async Task HandleProcessExitedAsync()
        {
            // OpenVPN may write its final fatal diagnostic a few milliseconds
            // after the process handle is signaled. Give the file stream one
            // short chance to flush before deciding that the exit is silent.
            try { await Task.Delay(350); } catch { }
            Application.Current?.Dispatcher.BeginInvoke(ProcessExited);
        }

        /// <summary>
        /// An exit during or after a disconnect only completes the disconnect; after a failure
        /// nothing more is needed; any other exit is unexpected.
        /// </summary>
        private void ProcessExited()
        {
            if (State == VpnConnectionState.Disconnecting ||
                State == VpnConnectionState.Disconnected)
            {
                FinishDisconnected();
                return;
            }
            if (State == VpnConnectionState.Failed)
                return;
            HandleUnexpectedExit();
        }

        /// <summary>
        /// Fails the session with the best available diagnostic, resets all engine bookkeeping,
        /// closes the service pipe and deletes the work files; if the session already failed, only
        /// the file cleanup runs.
        /// </summary>
        private void HandleUnexpectedExit()
        {
            if (State == VpnConnectionState.Failed)
            {
                CleanupFiles();
                return;
            }

            string openVpnDiagnostic = ReadOpenVpnDiagnostic();
            LastDiagnostic = string.IsNullOrWhiteSpace(openVpnDiagnostic)
                ? (_connectedOnce
                    ? "The VPN connection stopped unexpectedly."
                    : "The VPN engine stopped before the tunnel connected.")
                : openVpnDiagnostic;

            State = VpnConnectionState.Failed;
            StatusMessage = LastDiagnostic;
            _monitorCts?.Cancel();
            _managementPort = 0;
            // These resets mean later stop paths will not try to kill by a stale PID or handle.
            _startedViaInteractiveService = false;
            _processHandleLimited = false;
            _interactiveServicePid = 0;
            CloseInteractiveServicePipe();
            CleanupFiles();
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Completes any stop path. Example: DisconnectAsync ends here and raises Disconnected;
        /// when the engine's Exited event arrives later, ProcessExited calls this again, finds
        /// State already Disconnected, and does not raise the event a second time.
        /// </summary>
        private void FinishDisconnected()
        {
            var previousState = State;
            _monitorCts?.Cancel();
            // The token source is disposed here rather than only cancelled, because no monitor of
            // this session should be reused.
            _monitorCts?.Dispose();
            _monitorCts = null;
            State = VpnConnectionState.Disconnected;
            StatusMessage = "Not connected";
            LastDiagnostic = "";
            _managementPort = 0;
            _startedViaInteractiveService = false;
            _processHandleLimited = false;
            _interactiveServicePid = 0;
            CloseInteractiveServicePipe();
            CleanupFiles();
            if (previousState != VpnConnectionState.Disconnected)
                Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps OpenVPN entries for Windows or all platforms, then orders Windows first and
        /// all-platform second. Example: [A platform "all", B platform "win64"] returns B; an entry
        /// with platform "linux" is never chosen.
        /// </summary>
        private static VpnCertificate? ChooseCertificate(IEnumerable<VpnCertificate>? certs)
        {
            if (certs == null) return null;
            return certs.Where(IsOpenVpn)
                        .Where(c => IsWindows(c.Platform) || IsAll(c.Platform))
                        .OrderByDescending(c => IsWindows(c.Platform))
                        .ThenByDescending(c => IsAll(c.Platform))
                        .FirstOrDefault();
        }

        /// <summary>
        /// Any one signal is enough: a protocol naming OpenVPN or "ovpn", a name containing
        /// "openvpn", or a download file ending in ".ovpn".
        /// </summary>
        private static bool IsOpenVpn(VpnCertificate c)
        {
            if (c == null) return false;
            var protocol = (c.Protocol ?? "").Trim().ToLowerInvariant();
            var name = (c.Name ?? "").Trim().ToLowerInvariant();
            var fileName = (c.DownloadFileName ?? "").Trim().ToLowerInvariant();
            return protocol is "openvpn" or "ovpn" || protocol.Contains("openvpn") ||
                   name.Contains("openvpn") || fileName.EndsWith(".ovpn");
        }

        /// <summary>
        /// Accepts any value containing "windows" plus four exact short forms; for example, "win32"
        /// does not match.
        /// </summary>
        private static bool IsWindows(string? p)
        {
            p = (p ?? "").Trim().ToLowerInvariant();
            return p.Contains("windows") || p is "win" or "win64" or "win-x64" or "win-arm64";
        }

        /// <summary>
        /// An empty or missing platform counts as all platforms.
        /// </summary>
        private static bool IsAll(string? p)
        {
            p = (p ?? "").Trim().ToLowerInvariant();
            return string.IsNullOrWhiteSpace(p) || p is "all" or "any" or "universal";
        }

        /// <summary>
        /// The base64 payload wins when both are present; the raw payload is taken as UTF-8 text.
        /// </summary>
        private static byte[] DecodePayload(CertificateResponse r)
        {
            if (!string.IsNullOrWhiteSpace(r.EncodedPayload))
            {
                try { return Convert.FromBase64String(r.EncodedPayload!.Trim()); }
                catch { throw new InvalidOperationException("The VPN profile returned invalid base64 content."); }
            }
            if (!string.IsNullOrWhiteSpace(r.RawPayload)) return Encoding.UTF8.GetBytes(r.RawPayload!);
            throw new InvalidOperationException("The VPN profile is empty.");
        }

        /// <summary>
        /// Uses Sha256, or Sha256Hex when Sha256 is blank; no value means no check. Non-hex
        /// characters are removed before comparing, so "AB:CD:…" with 32 byte pairs gives 64 digits
        /// and is compared. Any other digit count skips the comparison.
        /// </summary>
        private static void ValidateIntegrity(CertificateResponse r, byte[] bytes)
        {
            string expected = !string.IsNullOrWhiteSpace(r.Sha256) ? r.Sha256! : r.Sha256Hex!;
            if (string.IsNullOrWhiteSpace(expected)) return;
            string actual = Convert.ToHexString(SHA256.HashData(bytes));
            string normalized = new string(expected.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            if (normalized.Length == 64 && !string.Equals(actual, normalized, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("VPN profile integrity verification failed.");
        }

        /// <summary>
        /// Writes each active profile directive to the diagnostic log while leaving out inline
        /// block bodies, the remote host and the auth-user-pass argument; any error stops the
        /// summary without affecting the connection.
        /// </summary>
        private void DebugProfileSummary(string profile)
        {
            try
            {
                string inline = "";
                foreach (var raw in (profile ?? "").Replace("\r\n", "\n").Split('\n'))
                {
                    var l = raw.Trim();
                    if (l.Length == 0 || l.StartsWith('#') || l.StartsWith(';')) continue;
                    var lower = l.ToLowerInvariant();
                    // An opening tag logs the block name once, and lines up to the closing tag are
                    // skipped, so embedded keys and certificates never reach the log.
                    if (lower.StartsWith('<') && !lower.StartsWith("</"))
                    {
                        inline = InlineTagName(lower);
                        Diag($"[SolleRia] OVPN option: <{inline}>…</{inline}>");
                        continue;
                    }
                    if (lower.StartsWith("</")) { inline = ""; continue; }
                    if (!string.IsNullOrEmpty(inline)) continue;

                    var first = FirstToken(l);
                    if (first.Equals("auth-user-pass", StringComparison.OrdinalIgnoreCase))
                        Diag("[SolleRia] OVPN option: auth-user-pass <hidden>");
                    else if (first.Equals("remote", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "remote host.example 1194 udp" splits into four parts and is
                        // logged as "remote <server> 1194 udp"; a bare "remote host" logs "remote
                        // <server>".
                        var parts = l.Split(new[] { ' ', '\t' },
                                            StringSplitOptions.RemoveEmptyEntries);
                        string proto = parts.Length >= 4 ? parts[3] : "";
                        string port = parts.Length >= 3 ? parts[2] : "";
                        Diag($"[SolleRia] OVPN option: remote <server> {port} {proto}".TrimEnd());
                    }
                    else Diag("[SolleRia] OVPN option: " + l);
                }
            }
            catch { }
        }

        /// <summary>
        /// Validates the profile and rewrites it for this run: line endings are unified, directives
        /// it refuses end the attempt, removed options are dropped, credentials point at authPath,
        /// and auth-nocache plus cipher fallbacks are added when missing. The result uses CRLF line
        /// endings with a trailing newline.
        /// </summary>
        private string NormalizeProfile(string profile, string authPath)
        {
            if (string.IsNullOrWhiteSpace(profile))
                throw new InvalidOperationException("The VPN server configuration is empty.");

            // Trim does not remove the U+FEFF byte-order mark, so it is stripped separately.
            string text = profile.Replace("\r\n", "\n").Replace('\r', '\n').Trim().TrimStart('\uFEFF');
            var lowerConfig = text.ToLowerInvariant();
            // Both checks scan the whole text, including inline blocks, and an embedded <ca> block
            // also satisfies the CA check.
            if (!ContainsDirective(lowerConfig, "remote"))
                throw new InvalidOperationException("The VPN configuration does not contain a remote server.");
            if (!lowerConfig.Contains("<ca>") && !ContainsDirective(lowerConfig, "ca"))
                throw new InvalidOperationException("The VPN configuration does not contain a CA certificate.");

            var lines = new List<string>();
            bool authAdded = false, authNoCacheAdded = false,
                 dataCiphersAdded = false, dataCiphersFallbackAdded = false;
            string inlineTag = "";
            foreach (var rawLine in text.Split('\n'))
            {
                var line = rawLine.Trim();
                var lower = line.ToLowerInvariant();

                // The tag is tracked before the checks, so the opening tag line and the lines
                // inside a block skip the directive checks; the closing tag line resets the tag
                // and is checked as an ordinary line.
                if (lower.StartsWith('<') && !lower.StartsWith("</"))
                    inlineTag = InlineTagName(lower);
                else if (lower.StartsWith("</"))
                    inlineTag = "";

                // A profile with a script, plugin or management directive outside inline blocks
                // stops the connection rather than being edited.
                if (string.IsNullOrEmpty(inlineTag) && IsUnsafeDirective(lower))
                    throw new InvalidOperationException("The VPN configuration contains an unsupported script/plugin directive: " + FirstToken(line));

                // Listed options are dropped from the output and logged by name instead of
                // rejecting the profile.
                if (string.IsNullOrEmpty(inlineTag) && IsOpenVpn27RemovedClientDirective(lower))
                {
                    Diag("[SolleRia] Removed obsolete OpenVPN 2.7 profile option: " + FirstToken(line));
                    continue;
                }

                // Certificates and keys that refer to external files are rejected, because the
                // work folder contains only auth.txt and the profile.
                if (string.IsNullOrEmpty(inlineTag) && IsExternalCertificateDirective(line, out string bad))
                    throw new InvalidOperationException("The VPN configuration must embed " + bad + " certificate/key data inline.");

                // Any existing auth-user-pass line is replaced, whatever argument it had, so the
                // engine reads the credential file written by ConnectAsync.
                if (lower == "auth-user-pass" || lower.StartsWith("auth-user-pass "))
                {
                    lines.Add("auth-user-pass " + QuoteOpenVpnConfigPath(authPath));
                    authAdded = true;
                    continue;
                }
                if (lower == "auth-nocache") authNoCacheAdded = true;
                if (lower.StartsWith("data-ciphers ")) dataCiphersAdded = true;
                if (lower.StartsWith("data-ciphers-fallback ")) dataCiphersFallbackAdded = true;
                // Kept lines are written as they came in, untrimmed; only detection used the
                // trimmed lowercase copy.
                lines.Add(rawLine);
            }

            // A profile without auth-user-pass still gets one, so the credential file is used in
            // every case.
            if (!authAdded) lines.Add("auth-user-pass " + QuoteOpenVpnConfigPath(authPath));
            if (!authNoCacheAdded) lines.Add("auth-nocache");

            // OpenVPN 2.6 rejects classic AES-128-CBC unless it is negotiated through
            // data-ciphers. Keep a conservative fallback for older AES-CBC peers.
            if (lowerConfig.Contains("cipher aes-128-cbc"))
            {
                if (!dataCiphersAdded)
                    lines.Add("data-ciphers AES-256-GCM:AES-128-GCM:AES-128-CBC");
                if (!dataCiphersFallbackAdded)
                    lines.Add("data-ciphers-fallback AES-128-CBC");
            }

            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>
        /// Matches a whole line equal to the directive or starting with the directive and a space;
        /// for example, "remote-random" does not count as "remote", but "remote host 1194" does.
        /// </summary>
        private static bool ContainsDirective(string lowerConfig, string directive)
        {
            foreach (var line in lowerConfig.Split('\n'))
            {
                var t = line.Trim();
                if (t == directive || t.StartsWith(directive + " ")) return true;
            }
            return false;
        }

        /// <summary>
        /// Compares only the first token, so "persist-key" is dropped while a longer name that
        /// merely begins the same way is kept; comment lines never match.
        /// </summary>
        private static bool IsOpenVpn27RemovedClientDirective(string line)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#') || line.StartsWith(';'))
                return false;
            string directive = FirstToken(line).ToLowerInvariant();
            return directive is "persist-key"
                || directive is "ncp-disable"
                || directive is "windows-driver"
                || directive is "no-replay"
                || directive is "no-iv"
                || directive is "opt-verify"
                || directive is "max-routes"
                || directive is "prng"
                || directive is "http-proxy-retry"
                || directive is "http-proxy-timeout"
                || directive is "socks-proxy-retry";
        }

        /// <summary>
        /// Matches the first token of a non-comment line against the refused directives; the input
        /// is already lowercased by the caller.
        /// </summary>
        private static bool IsUnsafeDirective(string line)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#') || line.StartsWith(';')) return false;
            string d = FirstToken(line).ToLowerInvariant();
            return d is "script-security" or "up" or "down" or "route-up" or "ipchange" or "route-pre-down"
                  or "client-connect" or "plugin" or "client-disconnect"
                  or "management-client" or "learn-address" or "tls-verify" or "management" or "auth-user-pass-verify" or "management-external-key" or "management-external-cert";
        }

        /// <summary>
        /// Example: "cert client.crt" sets directive to "cert" and returns true; a bare "cert" or
        /// "cert &lt;…" is not reported.
        /// </summary>
        private static bool IsExternalCertificateDirective(string line, out string directive)
        {
            directive = "";
            string d = FirstToken(line).ToLowerInvariant();
            if (d is not ("ca" or "cert" or "key" or "tls-auth" or "tls-crypt" or "tls-crypt-v2")) return false;
            string arg = line.Length > d.Length ? line[d.Length..].Trim() : "";
            if (string.IsNullOrWhiteSpace(arg) || arg.StartsWith('<')) return false;
            directive = d;
            return true;
        }

        /// <summary>
        /// Splits on the first space or tab after trimming; for "remote host 1194" it returns
        /// "remote", and blank input returns "".
        /// </summary>
        private static string FirstToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var t = value.Trim();
            int i = t.IndexOfAny(new[] { ' ', '\t' });
            return i > 0 ? t[..i] : t;
        }

        /// <summary>
        /// Example: "&lt;tls-auth&gt;" gives "tls-auth"; "&lt;&gt;" or a name with other
        /// characters, such as "&lt;ca foo&gt;", gives "", and the line is then treated as a normal
        /// directive.
        /// </summary>
        private static string InlineTagName(string value)
        {
            int end = value.IndexOf('>');
            if (end <= 1) return "";
            string name = value[1..end].Trim();
            return name.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') ? name : "";
        }

        /// <summary>
        /// Returns the last of the final 120 log lines that contains any of the needles, formatted
        /// for display; the broad needles ("failed", "fatal", "Cannot ") mean an informational line
        /// can be chosen when nothing more specific appears.
        /// </summary>
        private string ReadOpenVpnDiagnostic()
        {
            try
            {
                var tail = ReadOpenVpnTail(120);
                if (tail.Count == 0) return "";

                var needles = new[]
                {
                    "AUTH_FAILED", "Options error", "Bad backslash", "Unrecognized option",
                    "missing or extra parameter", "Exiting due to fatal error",
                    "MANAGEMENT: Socket bind failed", "Cannot open TUN/TAP", "ERROR:",
                    "Cannot ", "failed", "fatal", "driver", "route addition failed"
                };

                var line = tail.LastOrDefault(x => needles.Any(n => x.Contains(n, StringComparison.OrdinalIgnoreCase)));
                if (string.IsNullOrWhiteSpace(line)) return "";
                return FormatOpenVpnDiagnostic(line);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Resets the start-mode fields, then tries the Interactive Service and, if that does not
        /// succeed, asks for an elevated direct start. The return value is null for the service
        /// path and the new Process otherwise; every other outcome throws.
        /// </summary>
        private async Task<Process?> StartOpenVpnProcessAsync(string openVpn, string args, string workingDirectory)
        {
            _startedViaInteractiveService = false;
            _processHandleLimited = false;
            _interactiveServicePid = 0;

            // Prefer OpenVPN's independent Service Interactive. When it is
            // installed and running, connecting requires no SolleRia UAC prompt
            // and no in-app elevated relaunch.
            if (await TryStartViaInteractiveServiceAsync(args, workingDirectory))
            {
                _startedViaInteractiveService = true;
                Diag("[SolleRia] Using OpenVPNServiceInteractive; no per-connect UAC elevation required.");
                return null;
            }

            // The runas verb works only through shell execution, which is why UseShellExecute is
            // true and no output is redirected.
            var psi = new ProcessStartInfo(openVpn, args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = workingDirectory,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            try
            {
                Diag("[SolleRia] OpenVPNServiceInteractive unavailable; requesting administrator fallback.");
                // Process.Start can return null with shell execution; that case falls through to
                // the generic exception below.
                var fallbackProcess = Process.Start(psi);
                if (fallbackProcess is not null)
                {
                    Diag($"[SolleRia] Elevated fallback OpenVPN started. PID=" +
                         $"{fallbackProcess.Id}; monitoring management IPC, engine " +
                         $"log and VPN adapter state.");
                    return fallbackProcess;
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                throw new InvalidOperationException("Administrator permission was cancelled and OpenVPNServiceInteractive is unavailable.", ex);
            }
            throw new InvalidOperationException("OpenVPNServiceInteractive is unavailable and SolleRia could not start OpenVPN.");
        }

        /// <summary>
        /// Any failure (no pipe within 3 seconds, an unreadable or non-zero reply, or a missing
        /// PID) returns false, so the caller falls back to elevation instead of failing.
        /// </summary>
        private async Task<bool> TryStartViaInteractiveServiceAsync(string args, string workingDirectory)
        {
            NamedPipeClientStream? pipe = null;
            try
            {
                // Any pipe left from an earlier session is closed first, so its reader task cannot
                // change _interactiveServicePid for the new engine.
                CloseInteractiveServicePipe();
                // Connects to \\.\pipe\openvpn\service on the local machine.
                pipe = new NamedPipeClientStream(".", "openvpn\\service", PipeDirection.InOut, PipeOptions.Asynchronous);
                // One 3-second budget covers connect, write and the startup reply together.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await pipe.ConnectAsync(timeout.Token);
                // Message mode lets ReadInteractiveServiceMessageAsync use IsMessageComplete to
                // find where each reply ends.
                pipe.ReadMode = PipeTransmissionMode.Message;

                // The filter is appended only on the service path; the direct start uses args
                // unchanged.
                string request = args + " --pull-filter ignore route-method";

                // The request is the working directory, the command line and an
                // empty stdin field, sent as UTF-16 strings.
                string payload = workingDirectory + "\0" + request + "\0\0";
                byte[] bytes = Encoding.Unicode.GetBytes(payload);
                await pipe.WriteAsync(bytes.AsMemory(0, bytes.Length), timeout.Token);
                await pipe.FlushAsync(timeout.Token);

                // Service Interactive replies with a hex error code, followed
                // by the OpenVPN PID when startup succeeded.
                string reply = await ReadInteractiveServiceMessageAsync(pipe, timeout.Token);
                if (!TryParseInteractiveServiceMessage(reply,
                        out uint errorCode, out long pid, out string serviceMessage))
                {
                    Diag("[SolleRia] OpenVPNServiceInteractive returned an unreadable startup response: " +
                         (reply ?? "").Replace("\r", " ").Replace("\n", " | "));
                    return false;
                }
                if (errorCode != 0)
                {
                    Diag($"[SolleRia] OpenVPNServiceInteractive rejected startup " +
                         $"0x{errorCode:X8}: {serviceMessage}");
                    return false;
                }
                // The PID is stored as int, so values above int.MaxValue are rejected like zero.
                if (pid <= 0 || pid > int.MaxValue)
                {
                    Diag("[SolleRia] OpenVPNServiceInteractive did not return a valid OpenVPN PID.");
                    return false;
                }

                _interactiveServicePid = (int)pid;
                // Service Interactive ties process lifetime to the named pipe.
                // Keep the pipe open for the complete VPN session and monitor
                // its replies.
                _interactiveServicePipe = pipe;
                // Setting the local to null hands ownership to the field, so the finally block
                // does not dispose the pipe that must stay open.
                pipe = null;
                _interactiveServicePipeCts = new CancellationTokenSource();
                _interactiveServiceReaderTask = MonitorInteractiveServicePipeAsync(
                    _interactiveServicePipe,
                    _interactiveServicePipeCts.Token);

                Diag($"[SolleRia] OpenVPN started through Interactive Service. " +
                     $"PID={pid}; service pipe kept open for the VPN session.");
                return true;
            }
            catch (OperationCanceledException)
            {
                Diag("[SolleRia] OpenVPNServiceInteractive startup timed out.");
                return false;
            }
            catch (Exception ex)
            {
                Diag("[SolleRia] OpenVPNServiceInteractive unavailable: " + ex.Message);
                return false;
            }
            finally
            {
                pipe?.Dispose();
            }
        }

        /// <summary>
        /// Reads one pipe message of up to about 64 KB as UTF-16 and trims trailing NUL, CR and LF;
        /// a pipe that closes before any data returns "", which ends the monitor loop.
        /// </summary>
        private static async Task<string> ReadInteractiveServiceMessageAsync(
            NamedPipeClientStream pipe, CancellationToken ct)
        {
            // A pipe message can be split across reads on a busy system. Do not
            // take the first buffer as the whole response; read until the
            // transport reports that this message is complete.
            using var response = new MemoryStream();
            var buffer = new byte[4096];
            do
            {
                int read = await pipe.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                if (read <= 0) break;
                response.Write(buffer, 0, read);
            } while (!pipe.IsMessageComplete && response.Length < 65536);
            return Encoding.Unicode.GetString(response.ToArray()).TrimEnd('\0', '\r', '\n');
        }

        /// <summary>
        /// Example: "0\n1F40\nProcess ID" gives errorCode 0, pid 8000 and message "Process ID".
        /// With only "0A\nsome text", the second line is not hex, so pid stays 0 and that line
        /// becomes the message. Returns false for blank input or a first line that is not hex.
        /// </summary>
        private static bool TryParseInteractiveServiceMessage(string reply,
            out uint errorCode, out long pid, out string message)
        {
            errorCode = uint.MaxValue;
            pid = 0;
            message = "";
            if (string.IsNullOrWhiteSpace(reply)) return false;

            var lines = Array.ConvertAll(reply.Replace("\r", "").Split('\n'), x => x.Trim())
                             .Where(x => x.Length > 0).ToArray();
            if (lines.Length == 0) return false;
            if (!TryParseHex(lines[0], out uint code)) return false;
            errorCode = code;
            if (lines.Length > 1 && TryParseHex(lines[1], out uint parsedPid))
                pid = parsedPid;
            if (lines.Length > 2) message = string.Join(" | ", lines.Skip(2));
            else if (lines.Length > 1 && pid == 0) message = string.Join(" | ", lines.Skip(1));
            return true;
        }

        /// <summary>
        /// Reads service messages after the startup reply until the pipe closes or is cancelled.
        /// Messages with code 0 are only logged and may update the PID; an error code fails the
        /// attempt only while it is still Preparing or Connecting, so errors after Connected are
        /// just logged.
        /// </summary>
        private async Task MonitorInteractiveServicePipeAsync(
            NamedPipeClientStream pipe, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested && pipe?.IsConnected == true)
                {
                    string message = await ReadInteractiveServiceMessageAsync(pipe, ct);
                    if (string.IsNullOrWhiteSpace(message)) break;
                    if (!TryParseInteractiveServiceMessage(message, out uint code,
                                                           out long pid, out string text))
                    {
                        Diag("[SolleRia] IService> " + message.Replace("\r", " ").Replace("\n", " | "));
                        continue;
                    }

                    // A later message may carry a PID; it replaces the stored one so termination
                    // targets the current engine.
                    if (pid > 0 && pid <= int.MaxValue) _interactiveServicePid = (int)pid;
                    if (code == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(text))
                            Diag("[SolleRia] IService> " + text);
                        continue;
                    }

                    string error = $"OpenVPN Interactive Service error " +
                                   $"0x{code:X8}" +
                                   (string.IsNullOrWhiteSpace(text) ? "." : ": " + text);
                    Diag("[SolleRia] " + error);

                    string diagnostic = error;
                    if (code == 0x20000000)
                    {
                        // Service Interactive returns only a generic code while the
                        // actual OpenVPN process exits. The engine log is the authoritative
                        // source: --log is supplied before --config, so even a fatal
                        // profile/TLS/certificate error is captured here. Allow the log a
                        // brief moment to flush after the successful pipe reply.
                        string resolved = "";
                        // For this code the log is polled up to 8 times, 250 ms apart, so at most
                        // about 2 seconds pass before the generic service error is used.
                        for (int retry = 0; retry < 8 && !ct.IsCancellationRequested; retry++)
                        {
                            try { await Task.Delay(250, ct); } catch (OperationCanceledException) { return; }

                            var probe = ProbeOpenVpnLog();
                            resolved = !string.IsNullOrWhiteSpace(probe.Message)
                                       ? probe.Message
                                       : ReadOpenVpnDiagnostic();
                            if (!string.IsNullOrWhiteSpace(resolved)) break;
                        }

                        if (!string.IsNullOrWhiteSpace(resolved))
                        {
                            diagnostic = resolved;
                            Diag("[SolleRia] OpenVPN startup failure resolved from engine log: " + resolved);
                        }
                        else
                        {
                            bool logExists = !string.IsNullOrWhiteSpace(_persistentLiveLogPath) &&
                                             File.Exists(_persistentLiveLogPath);
                            long logBytes = logExists ? new FileInfo(_persistentLiveLogPath).Length : 0;
                            Diag("[SolleRia] OpenVPN exited with code 1 before a diagnostic " +
                                 $"line could be read. openvpn-live.log exists={logExists}, bytes={logBytes}, path={_persistentLiveLogPath}");

                            if (!logExists)
                            {
                                Diag("[SolleRia] WARNING: --log was supplied before --config but OpenVPN still did not create the log. This points to an OpenVPN runtime/service launch problem before normal option processing.");
                            }
                        }
                    }

                    // Errors arriving after the session connected are only logged, leaving failure
                    // detection to the log and adapter monitors.
                    if (State == VpnConnectionState.Connecting ||
                        State == VpnConnectionState.Preparing)
                    {
                        MarkFailedFromEngineLog(diagnostic);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (IOException ex)
            {
                if (!ct.IsCancellationRequested)
                    Diag("[SolleRia] OpenVPN Interactive Service pipe ended: " + ex.Message);
            }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested)
                    Diag("[SolleRia] OpenVPN Interactive Service monitor ended: " + ex.Message);
            }
        }

        /// <summary>
        /// Cancels the reader, disposes the pipe and clears the fields; a second call finds nulls
        /// and does nothing, so every stop path can call it freely.
        /// </summary>
        private void CloseInteractiveServicePipe()
        {
            try { _interactiveServicePipeCts?.Cancel(); } catch { }
            try { _interactiveServicePipe?.Dispose(); } catch { }
            try { _interactiveServicePipeCts?.Dispose(); } catch { }
            _interactiveServicePipe = null;
            _interactiveServicePipeCts = null;
            _interactiveServiceReaderTask = null;
        }

        /// <summary>
        /// Accepts an optional "0x" prefix; for example, "0x1F40" and "1F40" both give 8000, and
        /// blank or non-hex text returns false.
        /// </summary>
        private static bool TryParseHex(string value, out uint number)
        {
            value = (value ?? "").Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                value = value[2..];
            return uint.TryParse(value, System.Globalization.NumberStyles.HexNumber,
                                 System.Globalization.CultureInfo.InvariantCulture, out number);
        }


        private static bool SupportsDisableDco(string openVpn)
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(openVpn);
                int major = info.FileMajorPart, minor = info.FileMinorPart;
                return major > 2 || (major == 2 && minor >= 6);
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies the live log to openvpn-last.log in the same folder, overwriting it, and skips
        /// the copy when both paths are the same file; errors are ignored.
        /// </summary>
        private void PersistLastOpenVpnLog()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_logPath) || !File.Exists(_logPath)) return;
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolleRia", "Logs");
                Directory.CreateDirectory(dir);
                string target = Path.Combine(dir, "openvpn-last.log");
                if (!string.Equals(Path.GetFullPath(_logPath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    File.Copy(_logPath, target, true);
            }
            catch { }
        }

        /// <summary>
        /// Starts a new attempt's trace: overwrites connection-last.log, creates a timestamped
        /// history file with the same header, and prunes older history files. The header lists IDs
        /// and the server name but no credentials; any error leaves logging as it was.
        /// </summary>
        private void BeginConnectionDiagnosticLog(VpnAccountResponse account,
                                                  VpnServer server)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "SolleRia", "Logs");
                Directory.CreateDirectory(dir);
                // This time is the zero point for every RESULT duration in this attempt.
                _connectionAttemptStartedUtc = DateTime.UtcNow;
                _connectionLastLogPath = Path.Combine(dir, "connection-last.log");
                _connectionHistoryLogPath = Path.Combine(dir,
                    $"connection-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");
                string version = App.CurrentApp?.Config?.Version ?? "unknown";
                var header =
                    "SolleRia Windows connection diagnostic\r\n" +
                    "======================================\r\n" +
                    $"Started local: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff zzz}\r\n" +
                    $"Started UTC:   {_connectionAttemptStartedUtc:yyyy-MM-dd HH:mm:ss.fff}Z\r\n" +
                    "App version:   " + version + "\r\n" +
                    "Windows:       " + Environment.OSVersion.VersionString + "\r\n" +
                    $".NET:          {Environment.Version}\r\n" +
                    $"64-bit app:    {Environment.Is64BitProcess}\r\n" +
                    $"Service ID:    {account?.Id ?? 0}\r\n" +
                    $"Server ID:     {server?.Id ?? 0}\r\n" +
                    "Server:        " + (server?.DisplayName ?? "unknown") + "\r\n" +
                    "Country:       " + server?.CountryCode + "\r\n" +
                    "Secrets:       username/password/private key/certificate bodies are NOT logged\r\n" +
                    "======================================\r\n";
                lock (_connectionLogSync)
                {
                    File.WriteAllText(_connectionLastLogPath, header, new UTF8Encoding(false));
                    File.WriteAllText(_connectionHistoryLogPath, header, new UTF8Encoding(false));
                }
                // Pruning runs after the new file exists, so the new file is one of the 20 kept.
                CleanupOldConnectionDiagnostics(dir);
                Diag("[SolleRia] Connection diagnostic log: " + _connectionLastLogPath);
                Diag("[SolleRia] Connection diagnostic history: " + _connectionHistoryLogPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Appends one timestamped line to both connection logs under the lock; before any attempt
        /// has opened a log, or on any I/O error, the message is dropped.
        /// </summary>
        private void Diag(string message)
        {
            message ??= "";
            try
            {
                if (string.IsNullOrWhiteSpace(_connectionLastLogPath)) return;
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {message}\r\n";
                lock (_connectionLogSync)
                {
                    File.AppendAllText(_connectionLastLogPath, line, new UTF8Encoding(false));
                    if (!string.IsNullOrWhiteSpace(_connectionHistoryLogPath))
                        File.AppendAllText(_connectionHistoryLogPath, line, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        /// <summary>
        /// Keeps the 20 newest history files by creation time and deletes the rest; for example, 23
        /// files lose their 3 oldest. connection-last.log is excluded because it also matches the
        /// pattern.
        /// </summary>
        private static void CleanupOldConnectionDiagnostics(string dir)
        {
            try
            {
                var files = Directory.EnumerateFiles(dir, "connection-*.log")
                                      .Where(x => !x.EndsWith("connection-last.log", StringComparison.OrdinalIgnoreCase))
                                      .Select(x => new FileInfo(x))
                                      .OrderByDescending(x => x.CreationTimeUtc)
                                      .Skip(20)
                                      .ToList();
                foreach (var old in files) { try { old.Delete(); } catch { } }
            }
            catch { }
        }

        /// <summary>
        /// Copies up to 250 sanitized log lines into the diagnostic log between marker lines; when
        /// no lines are available, it logs the path that was tried.
        /// </summary>
        private void AppendOpenVpnSnapshotToConnectionDiagnostic()
        {
            try
            {
                var tail = ReadOpenVpnTail(250);
                if (tail.Count == 0)
                {
                    Diag("[SolleRia] OpenVPN log snapshot: no lines available. path=" + (_logPath ?? "<none>"));
                    return;
                }

                Diag($"[SolleRia] ----- OpenVPN log snapshot ({tail.Count} line(s)) -----");
                foreach (var raw in tail)
                {
                    var safe = SanitizeOpenVpnDebugLine(raw);
                    if (!string.IsNullOrWhiteSpace(safe))
                        Diag("[OpenVPN-SNAPSHOT] " + safe);
                }
                Diag("[SolleRia] ----- End OpenVPN log snapshot -----");
            }
            catch (Exception ex)
            {
                Diag("[SolleRia] Could not append OpenVPN log snapshot: " + ex.Message);
            }
        }

        /// <summary>
        /// Binding port 0 makes the OS choose a free loopback port; the listener is stopped so the
        /// engine can bind that port itself.
        /// </summary>
        private static int ReserveLocalPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Example: C:\a b\x.ovpn becomes "C:\a b\x.ovpn" with its backslashes kept, and any inner
        /// double quote becomes \"; this form is used on the engine's command line.
        /// </summary>
        private static string Quote(string s) => "\"" + (s ?? "").Replace("\"", "\\\"") + "\"";

        private static string QuoteOpenVpnConfigPath(string path)
        {
            // OpenVPN 2.6+ rejects lone backslashes inside quoted config paths
            // (Bad backslash warning from tabtokenize). Escape backslashes before
            // handing the path to OpenVPN so Windows paths such as C:\Users\... work.
            string escaped = (path ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            // Example: C:\Temp\a b\auth.txt becomes "C:\\Temp\\a b\\auth.txt"; the quotes keep a
            // path with spaces as one token in the profile.
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Marks the file hidden and temporary; failure is ignored because the files work without
        /// these attributes.
        /// </summary>
        private static void TryHide(string p)
        {
            try { File.SetAttributes(p, File.GetAttributes(p) | FileAttributes.Hidden | FileAttributes.Temporary); } catch { }
        }

        /// <summary>
        /// The live log is copied before _logPath is cleared; the work folder, with its credential
        /// and profile files, is then deleted, and any deletion error is ignored.
        /// </summary>
        private void CleanupFiles()
        {
            PersistLastOpenVpnLog();
            try { if (!string.IsNullOrWhiteSpace(_workDir) && Directory.Exists(_workDir)) Directory.Delete(_workDir, true); } catch { }
            _workDir = null; _logPath = null;
        }

        /// <summary>
        /// Stops monitoring, closes the service pipe and kills the engine by PID or by handle, then
        /// deletes the work files. It changes neither State nor raises events, so subscribers are
        /// not notified.
        /// </summary>
        public void Dispose()
        {
            try { _monitorCts?.Cancel(); } catch { }
            CloseInteractiveServicePipe();
            try
            {
                if (_startedViaInteractiveService && _interactiveServicePid > 0)
                {
                    using var process = Process.GetProcessById(_interactiveServicePid);
                    if (!process.HasExited) process.Kill(true);
                }
                else if (!_processHandleLimited && _process != null && !_process.HasExited)
                    _process.Kill(true);
            }
            catch { }
            CleanupFiles();
            _process?.Dispose();
            _process = null;
            _startedViaInteractiveService = false;
            _processHandleLimited = false;
            _interactiveServicePid = 0;
        }
    }
}
#pragma warning restore CS1591
