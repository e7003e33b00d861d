/*
 * Keeps one agent backend in step with the app settings. Each Apply call bumps a generation
 * counter and queues an ApplyAsync run on the thread pool. A one-slot semaphore runs these one at
 * a time, and a run whose generation is no longer the latest exits. A run stops the backend (agent
 * off or no token), keeps it (same configuration key and already Ready), or stops it and then
 * creates, prepares and starts a new one while reporting progress into Setup. Status and setup
 * changes raise events, an unexpected server exit gets one automatic restart per successful start,
 * and Dispose stops the current backend.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VoiceInput.Core;
using VoiceInput.Core.Agent;

namespace VoiceInput.Windows
{
    // Owns the agent lifecycle: builds the backend from settings, brings it up on a background
    // thread, keeps it running while the agent is on, and stops it when it's off. Exposes a
    // status (plus setup progress) the UI binds to.
    internal sealed class AgentHost : IDisposable
    {
        private readonly AgentBackendRegistry _registry = new AgentBackendRegistry();
        /// <summary>
        /// Serializes ApplyAsync runs and crash restarts, so only one of them touches _backend,
        /// _runningKey and Status at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        private IAgentBackend _backend;
        private string _runningKey;
        /// <summary>
        /// Only the run holding the latest value may act; Dispose also bumps it so that queued runs
        /// give up.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Allows one automatic restart after a crash; a successful ApplyAsync start clears it.
        /// </summary>
        private bool _restartedAfterCrash;
        private bool _disposed;
        private AppSettings _lastSettings;
        private string _lastLoggedStep;
        /// <summary>
        /// Context of the last successful start, reused by the crash restart, which keeps the same
        /// backend object.
        /// </summary>
        private AgentBackendContext _lastContext;

        public AgentHost()
        {
            _registry.Register("opencode", () => new OpenCodeBackend(PeltevelUserData.LocalDirectory));
        }

        public AgentStatus Status { get; private set; }

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case AgentStatus.Setup:
                        // Setup is null once Ready is reached and during a crash restart, so this
                        // falls back to the generic Setup text then.
                        var setup = Setup;
                        return setup != null ? setup.Message : AgentStatusText.For(Status);
                    case AgentStatus.Failed:
                        // FailureText is only set for connection problems, so other failures show
                        // the generic Failed text.
                        string failure = FailureText;
                        if (failure != null) return failure;
                        break;
                }
                return AgentStatusText.For(Status);
            }
        }

        public AgentSetupProgress Setup { get; private set; }

        public string FailureText { get; private set; }

        /// <summary>
        /// Needs a prior Apply, since Retry replays its settings.
        /// </summary>
        public bool CanRetry => Status == AgentStatus.Failed && _lastSettings != null;

        public event Action<AgentStatus> StatusChanged;
        public event Action SetupChanged;

        public void Retry()
        {
            AppSettings settings = _lastSettings;
            if (settings == null) return;
            AppErrorLog.Write("Agent", "Setup: retry requested.");
            // Status is Failed here, so ApplyAsync's same-key shortcut, which requires Ready, does
            // not skip the restart.
            Apply(settings);
        }

        private void ReportSetup(AgentSetupProgress p)
        {
            Setup = p;
            // All "Downloading…" messages count as one step, so percentage updates log once, e.g.
            // "Downloading 10%" then "Downloading 40%" writes a single line.
            string step = p.Message.StartsWith("Downloading", StringComparison.Ordinal) ? "Downloading" : p.Message;
            if (step != _lastLoggedStep)
            {
                _lastLoggedStep = step;
                AppErrorLog.Write("Agent", "Setup: " + p.Message + (p.Fraction is double f ? " (" + f.ToString("P0") + ")" : ""));
            }
            // A throwing handler is swallowed so it cannot abort setup.
            try { SetupChanged?.Invoke(); } catch { }
        }

        /// <summary>
        /// Null during setup, after failure or when off, so callers only get a backend that
        /// finished starting.
        /// </summary>
        public IAgentBackend Backend => Status == AgentStatus.Ready ? _backend : null;

        // Start/stop/restart the backend to match the given settings. Safe to call repeatedly; the
        // running instance is restarted only when its config actually changes.
        public void Apply(AppSettings settings)
        {
            if (_disposed) return;
            _lastSettings = settings;
            // Example: two quick calls yield generations 1 and 2; run 1 gets the gate, sees 2 and
            // returns, and only run 2 acts.
            int generation = System.Threading.Interlocked.Increment(ref _generation);
            bool enabled = settings.AgentEnabled;
            string token = settings.AccessToken ?? "";
            // A null context means stop: ApplyAsync then reports SignedOut when enabled without a
            // token, otherwise Off.
            var context = enabled && token.Length > 0 ? BuildContext(settings) : null;
            string backendId = _registry.ResolveId(settings.AgentBackend);
            // Fire-and-forget; ApplyAsync catches its own exceptions and records them as status.
            _ = Task.Run(() => ApplyAsync(generation, backendId, context, enabled));
        }

        private static AgentBackendContext BuildContext(AppSettings s)
        {
            return new AgentBackendContext(
                workingDirectory: AgentSettings.ResolveWorkingDirectory(s),
                apiBaseUrl: string.IsNullOrWhiteSpace(s.ApiBaseUrl) ? "https://voiceinput.example" : s.ApiBaseUrl,
                accessToken: s.AccessToken ?? "",
                autoApprove: s.AgentAutoApprove,
                options: s.AgentBackendOptions == null
                    ? new Dictionary<string, JsonElement>()
                    : new Dictionary<string, JsonElement>(s.AgentBackendOptions, StringComparer.OrdinalIgnoreCase));
        }

        // Identity of the effective configuration; any change here means "restart the backend".
        private static string Key(string backendId, AgentBackendContext c)
        {
            // The token is hashed so the key never holds it in plain text, and options are sorted
            // by name so their insertion order does not change the key.
            return string.Join(
                "|",
                backendId,
                c.WorkingDirectory,
                c.ApiBaseUrl,
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(c.AccessToken))),
                c.AutoApprove,
                string.Join(",", c.Options.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value.GetRawText())));
        }

        private async Task ApplyAsync(int generation, string backendId, AgentBackendContext context, bool enabled)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            IAgentBackend created = null;
            try
            {
                // Checked only after the gate is acquired, because a newer Apply may have come in
                // while this run waited.
                if (generation != Volatile.Read(ref _generation) || _disposed) return;

                if (context == null)
                {
                    await StopBackendAsync().ConfigureAwait(false);
                    SetStatus(enabled ? AgentStatus.SignedOut : AgentStatus.Off);
                    return;
                }

                string key = Key(backendId, context);
                // Only a Ready backend with an identical key is kept; a Failed or Setup one with
                // the same config is rebuilt.
                if (_backend != null && key == _runningKey && Status == AgentStatus.Ready) return;

                await StopBackendAsync().ConfigureAwait(false);
                FailureText = null;
                _lastLoggedStep = null;
                // Setup is assigned before the status change so handlers reading StatusText
                // already see the setup message.
                Setup = new AgentSetupProgress(AgentReadiness.Downloading, AgentStatusText.For(AgentStatus.Setup));
                SetStatus(AgentStatus.Setup);
                AppErrorLog.Write("Agent", "Setup: started.");

                IAgentBackend backend = _registry.Create(backendId);
                // Recorded before anything can fail so the finally block can stop this instance if
                // Dispose overtook the run.
                created = backend;
                if (backend == null)
                {
                    SetStatus(AgentStatus.Failed);
                    AppErrorLog.Write("Agent", "No agent backend registered for " + backendId);
                    return;
                }
                _backend = backend;

                if (backend is OpenCodeBackend oc)
                {
                    // The handler captures this instance; OnUnexpectedExit ignores exits from any
                    // backend that is no longer current.
                    oc.UnexpectedExit += code => OnUnexpectedExit(backend, code);
                }

                var progress = new InlineProgress(p =>
                {
                    // Progress from a superseded run is dropped so it cannot overwrite the newer
                    // run's Setup.
                    if (generation == Volatile.Read(ref _generation)) ReportSetup(p);
                });
                try
                {
                    await backend.EnsureReadyAsync(progress, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception dlEx) when (IsConnectionProblem(dlEx))
                {
                    AppErrorLog.Write("Agent", "Setup: download failed.");
                    AppErrorLog.Write("Agent", dlEx);
                    await StopBackendAsync().ConfigureAwait(false);
                    FailureText = "Couldn't finish setup. Check your connection.";
                    SetStatus(AgentStatus.Failed);
                    return;
                }
                // A superseded run leaves the prepared backend in _backend; the next run's
                // StopBackendAsync stops it.
                if (generation != Volatile.Read(ref _generation)) return;

                // 0.98 logs as 98% through the P0 format in ReportSetup.
                ReportSetup(new AgentSetupProgress(AgentReadiness.Downloading, "Starting...", 0.98));
                await backend.StartAsync(context, CancellationToken.None).ConfigureAwait(false);
                _runningKey = key;
                _lastContext = context;
                _restartedAfterCrash = false;
                if (backend is OpenCodeBackend ocReady)
                {
                    AppErrorLog.Write("Agent", ocReady.GitBashPath != null
                        ? "Agent ready; shell commands use Git Bash."
                        : "Agent ready; shell commands use PowerShell (Git Bash not found).");
                }
                Setup = null;
                SetStatus(AgentStatus.Ready);
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("Agent", "Setup: failed at " + (Setup?.Message ?? "start") + ".");
                AppErrorLog.Write("Agent", ex);
                await StopBackendAsync().ConfigureAwait(false);
                // Reached by failures from StartAsync and elsewhere, so connection problems are
                // tested again here.
                FailureText = IsConnectionProblem(ex) ? "Couldn't finish setup. Check your connection." : null;
                SetStatus(AgentStatus.Failed);
            }
            finally
            {
                // A run that Dispose overtook stops the backend it created: Dispose's own stop may
                // have come before the backend was stored, or before its server was started.
                if (_disposed && created != null)
                {
                    _backend = created;
                    await StopBackendAsync().ConfigureAwait(false);
                }
                _gate.Release();
            }
        }

        private static bool IsConnectionProblem(Exception ex)
        {
            // An IOException counts only when it wraps another exception, and only one level of
            // InnerException is examined; a doubly wrapped HttpRequestException is not a
            // connection problem.
            bool network = ex is System.Net.Http.HttpRequestException
                || ex is TimeoutException
                || ex is TaskCanceledException
                || (ex is IOException && ex.InnerException != null);
            if (!network && ex.InnerException is { } inner)
                network = inner is System.Net.Http.HttpRequestException || inner is TimeoutException;
            return network;
        }

        private void OnUnexpectedExit(IAgentBackend backend, int? code)
        {
            // Runs on the backend's exit callback; the real decision is repeated under the gate,
            // since _backend may change before the gate is acquired.
            if (!ReferenceEquals(backend, _backend) || _disposed) return;
            AppErrorLog.Write("Agent", "Agent server exited unexpectedly (code " + (code?.ToString() ?? "?") + ").");
            _ = Task.Run(async () =>
            {
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (!ReferenceEquals(backend, _backend) || _restartedAfterCrash || _disposed)
                    {
                        // A second crash after a restart marks the current backend Failed; an exit
                        // from a replaced backend leaves Status alone.
                        if (ReferenceEquals(backend, _backend)) SetStatus(AgentStatus.Failed);
                        return;
                    }
                    _restartedAfterCrash = true;
                    SetStatus(AgentStatus.Setup);
                    if (backend is OpenCodeBackend oc && _lastContext != null)
                    {
                        // Restarts the same backend object without EnsureReadyAsync, using the
                        // context of the last successful start.
                        await oc.StartAsync(_lastContext, CancellationToken.None).ConfigureAwait(false);
                        SetStatus(AgentStatus.Ready);
                    }
                    else SetStatus(AgentStatus.Failed);
                }
                catch (Exception ex)
                {
                    AppErrorLog.Write("Agent", ex);
                    SetStatus(AgentStatus.Failed);
                }
                finally
                {
                    _gate.Release();
                }
            });
        }

        private async Task StopBackendAsync()
        {
            IAgentBackend b = _backend;
            // Fields are cleared before stopping, so the host drops the instance even when
            // StopAsync or DisposeAsync throws; those errors are logged and not rethrown.
            _backend = null;
            _runningKey = null;
            if (b == null) return;
            try
            {
                await b.StopAsync(CancellationToken.None).ConfigureAwait(false);
                await b.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("Agent", ex);
            }
        }

        private void SetStatus(AgentStatus status)
        {
            // Repeated statuses raise no event, and handler exceptions are swallowed.
            if (Status == status) return;
            Status = status;
            try { StatusChanged?.Invoke(status); } catch { }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Makes any queued or waiting ApplyAsync run exit at its generation check.
            System.Threading.Interlocked.Increment(ref _generation);
            // Waits at most five seconds without the gate; a run already in progress stops its own
            // backend in its finally block.
            try { StopBackendAsync().Wait(TimeSpan.FromSeconds(5)); } catch { }
        }

        /// <summary>
        /// Calls the callback synchronously on the reporting thread, unlike Progress&lt;T&gt;,
        /// which posts to a captured synchronization context.
        /// </summary>
        private sealed class InlineProgress : IProgress<AgentSetupProgress>
        {
            private readonly Action<AgentSetupProgress> _report;
            public InlineProgress(Action<AgentSetupProgress> report) => _report = report;
            public void Report(AgentSetupProgress value) => _report(value);
        }
    }
}
