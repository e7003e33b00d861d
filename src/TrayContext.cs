/*
 * Runs the tray-resident dictation app. It connects hotkeys, gamepad events, the microphone
 * recorder and the floating overlay to one recording state machine, then sends each finished
 * recording to cloud, local or live transcription. HandleHotkeyPressedAsync starts a session by
 * creating exactly one of the three session kinds and starting the recorder. StopAndProcessAsync
 * later stops the recorder, completes that session and decides where the text goes: the focused
 * edit, the result window, the game chat sequence, the practice guide or the agent. Shared fields
 * such as _state, _isStopping, the session references and the gamepad hold flags are read by many
 * handlers, so callbacks from other threads are posted to the overlay dispatcher or the hidden
 * hotkey form before they touch them. CommitSettings saves settings and reapplies hotkeys,
 * gamepad, agent and overlay after each save.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using VoiceInput.Core;
using VoiceInput.Core.Agent;
using MessageBox = System.Windows.Forms.MessageBox;

namespace VoiceInput.Windows
{
    /// <summary>
    /// As an ApplicationContext with no main form, this keeps the message loop alive while the app
    /// lives only in the tray. Dispose at the bottom releases its timers, windows, recorder, model
    /// and icons.
    /// </summary>
    internal sealed class TrayContext : ApplicationContext
    {
        /// <summary>
        /// CanInsert false sends the text to the result window instead of typing it. IsWow adds a
        /// 40 ms pause after insertion in InsertIntoTargetAsync.
        /// </summary>
        private readonly record struct InsertTarget(bool CanInsert, InsertMode Mode, bool IsWow);

        private readonly AppSettingsStore _store = new();
        private readonly GamepadDictateWatcher _gamepadDictate = new();
        /// <summary>
        /// Turns off silence auto-stop for hold-to-talk and gamepad-started sessions, even when
        /// StopMode is Auto. StopAndProcessAsync clears it as its first step, and cancel and
        /// stale-state cleanup also clear it.
        /// </summary>
        private bool _forceManualStopForGamepadSession;
        /// <summary>
        /// Hold-to-talk phase for a gamepad or game chat press. 0 means no hold, 1 means the press
        /// was seen but recording has not started yet, and 2 means recording started under the hold
        /// (set by NoteGamepadHoldRecordingStarted).
        /// </summary>
        private int _gamepadHoldSession;
        /// <summary>
        /// Set when the button is released while _gamepadHoldSession is still 1, before the
        /// recorder has started. NoteGamepadHoldRecordingStarted then stops the recording as soon
        /// as it begins.
        /// </summary>
        private bool _gamepadHoldStopWhenRecordingStarts;
        private readonly AudioRecorder _recorder = new();
        private readonly VoiceInputApiClient _api = new();
        private readonly LocalTranscriptionService _localTranscription = new();
        /// <summary>
        /// Holds local-mode usage events until SyncPendingUsageAsync reports them to the server.
        /// The history store below records every mode (local, cloud, live) for the weekly stats.
        /// </summary>
        private readonly LocalUsageQueue _usageQueue = new(PeltevelUserData.LocalDirectory);
        private readonly UsageHistoryStore _usageHistory = new(PeltevelUserData.LocalDirectory);
        /// <summary>
        /// Assigned in the constructor because it needs the _api, _usageQueue and _usageHistory
        /// instances, which field initializers cannot reference.
        /// </summary>
        private readonly WeeklyStatsService _weeklyStats;
        private readonly AgentHost _agent = new();
        private AgentWindow? _agentWindow;
        private AgentSpeaker? _agentSpeaker;
        /// <summary>
        /// The backend whose EventReceived currently has OnAgentEvent attached. BindAgentBackend
        /// compares it by reference with _agent.Backend so the handler is never attached twice.
        /// </summary>
        private IAgentBackend? _agentBackendBound;
        /// <summary>
        /// Copied from EnableAgent only in the constructor, so later saves through CommitSettings
        /// do not change whether agent hotkeys and the agent settings page exist.
        /// </summary>
        private bool _agentAvailable;
        private readonly AgentSpeechGate _speechGate = new();
        /// <summary>
        /// Hidden form that registers the global hotkeys. It is also the marshalling target for
        /// BeginInvoke calls that arrive from recorder, session and update threads.
        /// </summary>
        private readonly HotkeyForm _hotkeyForm = new();
        private readonly NotifyIcon _tray;
        /// <summary>
        /// The starting interval is replaced before each recording with either the live or the
        /// batch warning time. The tick handler stops the timer, so it fires once per session.
        /// </summary>
        private readonly System.Windows.Forms.Timer _sessionWarningTimer = new() { Interval = (int)RecordingLimits.SessionWarningTime.TotalMilliseconds };
        /// <summary>
        /// Polled every 100 ms by CheckSilence while a recording runs with auto-stop enabled.
        /// </summary>
        private readonly System.Windows.Forms.Timer _silenceCheckTimer = new() { Interval = 100 };
        /// <summary>
        /// Single-shot startup delay of 5 s. The tick stops the timer before it checks for updates.
        /// </summary>
        private readonly System.Windows.Forms.Timer _updateCheckTimer = new() { Interval = 5000 };
        /// <summary>
        /// Every 60 s, pending local usage events are pushed to the server.
        /// </summary>
        private readonly System.Windows.Forms.Timer _usageSyncTimer = new() { Interval = 60_000 };

        /// <summary>
        /// Mic RMS at or above this value counts as voice. For example, 0.02 refreshes
        /// _lastVoiceTicks, while 0.01 leaves the silence timer running.
        /// </summary>
        private const float SpeechRmsThreshold = 0.015f;
        /// <summary>
        /// _lastVoiceTicks (UTC ticks) and _speechDetected (0 or 1) are written on the audio side
        /// in OnMicLevel and read by the UI timer in CheckSilence. Both are reset when a recording
        /// starts.
        /// </summary>
        private long _lastVoiceTicks;
        private int _speechDetected;

        private readonly OverlayWindow _overlay = new();
        private readonly ResultWindow _resultWindow = new();
        private readonly LiveCaptionWindow _liveCaption = new();
        private readonly UpdateService _updates = new();
        /// <summary>
        /// Defers hiding the overlay by OverlayHideDelayMs (700 ms). Its tick stops itself and
        /// reruns ApplyFloatingShellChrome, which hides the shell only if nothing still needs it.
        /// </summary>
        private readonly System.Windows.Forms.Timer _overlayHideTimer = new() { Interval = OverlayHideDelayMs };
        private readonly Icon _idleIcon, _recordingIcon, _busyIcon;
        private AppSettings _settings;
        private TrayState _state = TrayState.Idle;
        /// <summary>
        /// Action of the current or most recent recording. A second press with the same action
        /// stops the recording, and a different action is ignored while recording.
        /// </summary>
        private VoiceAction _recordingAction;
        /// <summary>
        /// When set, the finished text goes through FinishGameChatInsertAsync instead of normal
        /// insertion. Live final segments are not typed while it is set.
        /// </summary>
        private bool _gameChatPending;
        /// <summary>
        /// Game chat started from the keyboard hotkey sends a single Enter to finish, instead of
        /// the typed close command that the gamepad path uses.
        /// </summary>
        private bool _gameChatFromKeyboard;
        /// <summary>
        /// Pause after the send Enter before GameChatCloseCommand is typed into the chat edit.
        /// </summary>
        private const int GameChatAfterSendDelayMs = 150;
        /// <summary>
        /// Typed as plain text and confirmed with Enter by SendGameChatAndCloseAsync, on the
        /// gamepad path only.
        /// </summary>
        private const string GameChatCloseCommand = "/click InputFunctionBindingButton_PAD2 LeftButton 1";
        /// <summary>Delay between /click text entry and Enter.</summary>
        private const int GameChatCloseCommandSettleMs = 30;
        private SettingsWindow? _openSettings;
        private FirstUseHintForm? _firstUseHint;
        /// <summary>
        /// At most one of these three session references is non-null during a recording.
        /// StopAndProcessAsync and CancelRecordingAsync null all of them when they finish.
        /// </summary>
        private TranscriptionSession? _transcriptionSession;
        private LocalTranscriptionSession? _localTranscriptionSession;
        private LiveTranscriptionSession? _liveTranscriptionSession;
        /// <summary>
        /// Tells JoinLiveInsert whether the next live chunk needs a leading space. It is reset when
        /// a live session starts and again in StopAndProcessAsync's cleanup.
        /// </summary>
        private bool _liveInsertNeedsSpace;
        /// <summary>
        /// Normalizes slash phrases across live segments. It is flushed and nulled at stop, and
        /// PushLivePhrase recreates it if it is null.
        /// </summary>
        private LivePhraseStream? _livePhrases;
        /// <summary>
        /// Guards StopAndProcessAsync and CancelRecordingAsync against re-entry while they await.
        /// It is also read by HasActiveDictationSession and the gamepad cancel handler.
        /// </summary>
        private bool _isStopping;
        /// <summary>
        /// Set by a mic click during Busy (CancelTranscriptionAsync). StopAndProcessAsync then
        /// skips insertion. It is reset at the start and end of each stop.
        /// </summary>
        private bool _cancelDuringBusy;
        /// <summary>
        /// True while the overlay is owned by the practice guide window. Position commits and
        /// display-change moves are ignored during that time.
        /// </summary>
        private bool _overlayParkedForTour;
        private const int OverlayHideDelayMs = 700;

        public TrayContext(bool firstRunAfterInstall = false)
        {
            // Built first because later startup steps, such as opening Settings, pass it along.
            _weeklyStats = new WeeklyStatsService(_api, _usageQueue, _usageHistory);
            // The saved compute device is resolved against the hardware that is actually present
            // before any runtime is loaded.
            _settings = _store.Load();
            _settings.LocalComputeDevice = LocalComputeDetector.Resolve(_settings.LocalComputeDevice);
            // A fresh GPU pack extracted in place: load it at startup.
            if (_settings.LocalComputeDevice == LocalComputeDevice.Cuda12)
            {
                CudaRuntimeManager.EnsureFromDisk();
            }

            // Loads the native runtime for the resolved device once at startup. CommitSettings
            // later uses TryApply and asks for a restart when switching fails.
            LocalRuntime.Apply(_settings.LocalComputeDevice);
            // Agent features stay off for the whole run unless enabled at startup. When enabled,
            // the agent host gets the current settings right away.
            _agentAvailable = _settings.EnableAgent;
            if (_agentAvailable)
            {
                _agent.Apply(_settings);
            }
            _idleIcon = AppIcons.Idle();
            _recordingIcon = AppIcons.Recording();
            _busyIcon = AppIcons.Busy();

            var menu = new ContextMenuStrip();
            menu.Items.Add("&How to use Peltevel", null, (_, _) => ShowHowToUse());
            menu.Items.Add("&Settings", null, (_, _) => OpenSettings());
            // Packaged installs get a disabled informational item in place of the update command,
            // and CheckForUpdatesAsync also returns early for them.
            if (_updates.IsStorePackaged)
            {
                menu.Items.Add("Updates come from the Microsoft Store.").Enabled = false;
            }
            else
            {
                menu.Items.Add("Check for &updates", null, async (_, _) => await CheckForUpdatesAsync(UpdateCheckSource.Tray));
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add($"Peltevel {AppVersion.Display}").Enabled = false;
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("E&xit", null, (_, _) => ExitApp());

            // The tray icon starts in the idle state. SetState swaps the icon and tooltip text for
            // each state.
            _tray = new NotifyIcon { Icon = _idleIcon, Text = "Peltevel - ready", Visible = true, ContextMenuStrip = menu };
            _tray.DoubleClick += (_, _) => OpenSettings();

            _hotkeyForm.TranscriptionHotkeyPressed += OnTranscriptionHotkeyPressed;
            _hotkeyForm.TranscriptionHotkeyReleased += OnTranscriptionHotkeyReleased;
            // The gamepad watcher may raise events off the UI thread. Each handler below runs
            // inline when it is already on the overlay dispatcher and queues itself there
            // otherwise, so all session state is touched on one thread.
            _gamepadDictate.ToggleRequested += () =>
            {
                if (_overlay.Dispatcher.CheckAccess())
                {
                    OnGamepadDictateToggle();
                }
                else
                {
                    _ = _overlay.Dispatcher.BeginInvoke(OnGamepadDictateToggle);
                }
            };
            // The confirm button only sends Enter to whatever window has focus. It does not touch
            // the recording state.
            _gamepadDictate.ConfirmRequested += () =>
            {
                if (_overlay.Dispatcher.CheckAccess())
                {
                    TextInserter.SendEnterKey();
                }
                else
                {
                    _ = _overlay.Dispatcher.BeginInvoke(() => TextInserter.SendEnterKey());
                }
            };
            _gamepadDictate.CancelRequested += () =>
            {
                if (_overlay.Dispatcher.CheckAccess())
                {
                    OnGamepadCancel();
                }
                else
                {
                    _ = _overlay.Dispatcher.BeginInvoke(OnGamepadCancel);
                }
            };
            // The gamepad game chat button takes the default fromKeyboard false, so its sequence
            // ends with the typed close command.
            _gamepadDictate.GameChatRequested += () =>
            {
                if (_overlay.Dispatcher.CheckAccess())
                {
                    OnGamepadGameChatToggle();
                }
                else
                {
                    _ = _overlay.Dispatcher.BeginInvoke(() => OnGamepadGameChatToggle());
                }
            };
            _gamepadDictate.DictateReleased += () =>
            {
                if (_overlay.Dispatcher.CheckAccess())
                {
                    OnGamepadDictateReleased();
                }
                else
                {
                    _ = _overlay.Dispatcher.BeginInvoke(OnGamepadDictateReleased);
                }
            };
            _gamepadDictate.GameChatReleased += () =>
            {
                if (_overlay.Dispatcher.CheckAccess())
                {
                    OnGamepadGameChatReleased();
                }
                else
                {
                    _ = _overlay.Dispatcher.BeginInvoke(OnGamepadGameChatReleased);
                }
            };

            // Translation and agent hotkeys have no release handler. They always act as
            // press-to-start and press-to-stop.
            _hotkeyForm.TranslationHotkeyPressed += () => OnHotkeyPressed(VoiceAction.Translate);
            _hotkeyForm.AgentHotkeyPressed += () => OnHotkeyPressed(VoiceAction.Agent);
            // Status changes can replace the agent backend. Rebinding on the UI thread moves
            // OnAgentEvent from the old backend to the new one.
            _agent.StatusChanged += _ => BeginInvokeOnUi(BindAgentBackend);
            // The keyboard game chat hotkey reuses the gamepad handler with fromKeyboard true,
            // which makes FinishGameChatInsertAsync send a plain Enter instead of the close
            // command.
            _hotkeyForm.GameChatHotkeyPressed += () =>
            {
                if (_overlay.Dispatcher.CheckAccess())
                {
                    OnGamepadGameChatToggle(fromKeyboard: true);
                }
                else
                {
                    _ = _overlay.Dispatcher.BeginInvoke(() => OnGamepadGameChatToggle(fromKeyboard: true));
                }
            };
            _hotkeyForm.GameChatHotkeyReleased += () =>
            {
                if (_overlay.Dispatcher.CheckAccess())
                {
                    OnGamepadGameChatReleased();
                }
                else
                {
                    _ = _overlay.Dispatcher.BeginInvoke(OnGamepadGameChatReleased);
                }
            };
            // Level and PCM frames feed the overlay meter, the silence detector and live
            // streaming. The limit and failure events go through RequestStopFromRecorder, which
            // posts the stop to the hotkey form.
            _recorder.Level += OnMicLevel;
            _recorder.PcmFrame += OnPcmFrame;
            _recorder.ChunkCompleted += OnRecordedChunkCompleted;
            _recorder.SessionLimitReached += OnSessionLimitReached;
            _recorder.CaptureFailed += OnRecorderCaptureFailed;
            _overlay.SettingsRequested += OpenSettings;
            _overlay.HowToUseRequested += ShowHowToUse;
            _overlay.ExitRequested += ExitApp;
            // Saves the overlay's dragged position. While the overlay is parked inside the guide,
            // moves are ignored unless the guide is celebrating, so the parked position is never
            // saved as home.
            _overlay.PositionCommitted += (x, y) =>
            {
                if (_overlayParkedForTour && ShortcutGuideForm.Active?.IsCelebrating != true)
                {
                    return;
                }
                // (-1, -1) is the "no saved position" value read by HasSavedOverlayPosition, so a
                // real position that rounds to it is stored as (-1, 0). For example, x = -0.6 and
                // y = -1.4 both round to -1, and the saved pair becomes (-1, 0).
                var ix = (int)Math.Round(x);
                var iy = (int)Math.Round(y);
                if (ix == -1 && iy == -1)
                {
                    iy = 0;
                }

                _settings.OverlayX = ix;
                _settings.OverlayY = iy;
                // A failed save keeps the new position in memory only. It is written next time any
                // save succeeds.
                try
                {
                    _store.Save(_settings);
                }
                catch
                {
                    // Position save should never crash dictation.
                }

                // The live caption window is kept aligned with the overlay pill after each move.
                _liveCaption.FollowOverlay(
                    _overlay.PillAnchorLeft,
                    _overlay.Top,
                    _overlay.Width,
                    _overlay.Height);
            };

            // The overlay is positioned before it is first shown, so it never appears at a default
            // location first.
            PlaceOverlayAtHome();
            _overlayHideTimer.Tick += (_, _) =>
            {
                _overlayHideTimer.Stop();
                ApplyFloatingShellChrome();
            };
            if (_settings.ShowFloatingWidget)
            {
                _overlay.Show();
            }
            else
            {
                // When the widget is hidden, this still creates the overlay's native window handle
                // without showing it, so later placement and dispatcher work has a real window.
                _ = new System.Windows.Interop.WindowInteropHelper(_overlay).EnsureHandle();
            }
            _overlay.MicClicked += OnMicButtonClicked;
            ApplyFloatingShellChrome();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            _overlay.SetState(TrayState.Idle);
            // Static hooks let the practice guide park the overlay in its widget slot and later
            // release it with the move demo.
            ShortcutGuideForm.OverlayHost = AttachOverlayToGuide;
            ShortcutGuideForm.OverlayCelebrate = PlayOverlayMoveDemo;
            // One-shot warning about one minute before the limit. It stays silent if the recording
            // already ended or a stop is in progress. The wording and maximum depend on whether a
            // live session is running.
            _sessionWarningTimer.Tick += (_, _) =>
            {
                _sessionWarningTimer.Stop();
                if (_recorder.IsRecording && !_isStopping)
                {
                    var isLive = _liveTranscriptionSession != null;
                    var max = isLive
                        ? LiveTranscriptionSession.MaxSessionDuration.TotalMinutes
                        : RecordingLimits.MaxSessionDuration.TotalMinutes;
                    _tray.ShowBalloonTip(
                        5000,
                        "Peltevel",
                        isLive
                            ? $"Live transcription will stop soon (max {max:0} minutes)."
                            : $"Recording will stop in about 1 minute (max {max:0} minutes).",
                        ToolTipIcon.Info);
                }
            };
            _silenceCheckTimer.Tick += CheckSilence;
            // Runs once per launch. The setting is checked again at tick time in case it was
            // turned off during the 5 s delay.
            _updateCheckTimer.Tick += async (_, _) =>
            {
                _updateCheckTimer.Stop();
                if (_settings.AutoCheckForUpdates)
                {
                    await CheckForUpdatesAsync(UpdateCheckSource.Startup);
                }
            };
            // Only the Downloading state changes the tray text. SetUpdateProgress moves itself to
            // the UI thread.
            _updates.StatusChanged += status =>
            {
                if (status.State == UpdateState.Downloading)
                {
                    SetUpdateProgress(status.Progress);
                }
            };
            _usageSyncTimer.Tick += async (_, _) => await SyncPendingUsageAsync();
            _usageSyncTimer.Start();
            // Registers hotkeys and applies gamepad settings from the loaded settings.
            ApplyHotkey();
            ApplyGamepad();
            try
            {
                // A second ApplyGamepad is queued at ApplicationIdle priority, so it runs after
                // startup messages are processed. Errors are swallowed so startup still completes.
                _ = _overlay.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
                {
                    try
                    {
                        ApplyGamepad();
                    }
                    catch
                    {
                        // Late retry — keep startup resilient.
                    }
                });
            }
            catch
            {
                // Startup retry only.
            }
            AutoStart.Set(_settings.AutoStart);

            // First-run branching. With no token, the setup wizard runs, and if it is not
            // completed a tray balloon points to Settings. With a token right after install, the
            // token is verified in the background and the tour starts from there.
            var firstRunSetupShown = false;
            if (string.IsNullOrWhiteSpace(_settings.AccessToken))
            {
                firstRunSetupShown = ShowFirstRunSetup();
                if (!firstRunSetupShown)
                {
                    PromptAccountConnection();
                }
            }
            else if (firstRunAfterInstall)
            {
                firstRunSetupShown = true;
                _ = VerifyAccountThenStartTourAsync();
            }

            // Shows either the pending first-use hint or a ready balloon. The balloon is skipped
            // when setup or the tour is already being shown.
            if (!string.IsNullOrEmpty(_settings.AccessToken) && _settings.ShowFirstUseHint)
            {
                ShowFirstUseHint();
            }
            else if (!firstRunSetupShown && !string.IsNullOrEmpty(_settings.AccessToken))
            {
                var binding = HotkeyBinding.FromSettings(_settings);
                _tray.ShowBalloonTip(8000, "Peltevel is ready", $"Click in a text field, then press {binding.Label} and speak.", ToolTipIcon.Info);
            }
            // Only the transcription and translation registrations are reported here. Game chat
            // and agent hotkey failures are not checked.
            if (!_hotkeyForm.IsTranscriptionRegistered)
            {
                NotifyError("The transcription hotkey may be in use by another application.");
            }
            if (!_hotkeyForm.IsTranslationRegistered)
            {
                NotifyError($"The translation hotkey ({HotkeyBinding.TranslateFromSettings(_settings).Label}) may be in use by another application.");
            }
            // The startup check is scheduled only when the install can update itself.
            if (_settings.AutoCheckForUpdates && _updates.CanSelfUpdate)
            {
                _updateCheckTimer.Start();
            }
        }

        private async Task<string?> EnsureLocalLicenseAsync()
        {
            // Returns null when local use is allowed, otherwise a user-facing message. The cached
            // license is tried first, so a valid cache never needs the network.
            if (LocalLicense.AllowsLocal(_settings.LocalLicense, _settings.AccessToken))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(_settings.AccessToken) || string.IsNullOrWhiteSpace(_settings.ApiBaseUrl))
            {
                return "Connect your Peltevel account first - opening Settings.";
            }

            try
            {
                // The server answer replaces the cache. When it is not entitled, the cache is
                // cleared and the returned message contains "Open pricing", which
                // HandleHotkeyPressedAsync uses to choose OfferPlanUpgrade over a balloon.
                var fetched = await _api.FetchLocalLicenseAsync(_settings.ApiBaseUrl, _settings.AccessToken);
                if (!fetched.Entitled || !LocalLicense.AllowsLocal(fetched.License, _settings.AccessToken))
                {
                    _settings.LocalLicense = "";
                    try
                    {
                        _store.Save(_settings);
                    }
                    catch
                    {
                        // Non-fatal cache refresh.
                    }

                    return "Local needs Pro or Forever Founder's. Open pricing to unlock on-device dictation.";
                }

                // This save is not guarded. If it throws, the catch below re-checks the license
                // already stored in memory and returns null because that license just passed
                // AllowsLocal.
                _settings.LocalLicense = fetched.License;
                _store.Save(_settings);
                return null;
            }
            catch
            {
                // When offline or on any fetch error, the cached license alone decides. A missing
                // or expired cache blocks Local with an online-check message.
                return LocalLicense.AllowsLocal(_settings.LocalLicense, _settings.AccessToken)
                    ? null
                    : "Peltevel needs a short online check to keep using Local.";
            }
        }

        private bool EnsureLocalAssetsReady(bool includeGpu)
        {
            // Returns true without prompting when the files are already present. A GPU request
            // also loads the Cuda12 runtime on each success path.
            if (ModelDownloadForm.IsLocalReady(includeGpu))
            {
                if (includeGpu)
                {
                    LocalRuntime.Apply(LocalComputeDevice.Cuda12);
                }

                return true;
            }

            var size = ModelDownloadForm.CombinedSizeLabel(includeGpu);
            // Asks once before a download. Cancel, or a failed TryDownloadLocal, returns false,
            // and the caller shows a "download needed" balloon.
            var choice = MessageBox.Show(
                $"Local transcription keeps audio on this PC. Peltevel needs a one-time download ({size}) before you can use it.",
                "Download for Local?",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);
            if (choice != DialogResult.OK)
            {
                return false;
            }

            if (!ModelDownloadForm.TryDownloadLocal(includeGpu, null))
            {
                return false;
            }

            if (includeGpu)
            {
                LocalRuntime.Apply(LocalComputeDevice.Cuda12);
            }

            return true;
        }

        private void OpenSettings()
        {
            // Only one Settings window exists at a time. A second request brings the visible one
            // to the front instead of creating another.
            if (_openSettings?.IsVisible == true)
            {
                BringSettingsToFront();
                return;
            }

            SettingsWindow window;
            try
            {
                window = new SettingsWindow(
                _settings,
                ApplyConnectedAccessToken,
                _gamepadDictate,
                _weeklyStats,
                new SettingsUpdateActions(
                    _updates,
                    () => CheckForUpdatesAsync(UpdateCheckSource.Settings),
                    InstallAvailableUpdateAsync),
                _agentAvailable ? _agent : null,
                _agentAvailable);
            }
            catch (Exception ex)
            {
                NotifyError("Could not open settings: " + ex.Message);
                return;
            }

            _openSettings = window;
            // Gamepad input is paused while Settings is open and resumed in the finally below,
            // whatever the dialog result.
            _gamepadDictate.SetPaused(true);

            window.Loaded += (_, _) =>
            {
                // Toggling Topmost on and back off raises the window above other apps without
                // leaving it always-on-top.
                window.Topmost = true;
                window.Activate();
                window.Topmost = false;
            };

            var applied = false;
            // Apply saves through CommitSettings with fromApply true and pauses the gamepad again
            // after CommitSettings has reapplied the gamepad settings. applied remembers whether
            // any Apply succeeded.
            window.ApplyRequested = settings =>
            {
                var ok = CommitSettings(settings, fromApply: true);
                _gamepadDictate.SetPaused(true);
                applied |= ok;
                return ok;
            };

            AppSettings? afterSave = null;
            try
            {
                if (window.ShowDialog() != true)
                {
                    try
                    {
                        // On cancel, the watcher (which is shared with the window) is reapplied
                        // from the saved settings.
                        ApplyGamepad();
                    }
                    catch
                    {
                        // Keep dictation alive even if XInput had a transient error.
                    }
                }
                else
                {
                    afterSave = window.Result;
                }
            }
            finally
            {
                _gamepadDictate.SetPaused(false);
                // Cleared only if the field still refers to this window, so a newer window's
                // reference is never dropped.
                if (ReferenceEquals(_openSettings, window))
                {
                    _openSettings = null;
                }
            }

            // The final save runs after the dialog has closed. If only Apply was used, the
            // first-use hint that Apply deferred is shown now.
            if (afterSave != null)
            {
                CommitSettings(afterSave, fromApply: false);
            }
            else if (applied && _settings.ShowFirstUseHint)
            {
                ShowFirstUseHint();
            }
        }

        /// <summary>Save settings + live-apply hotkey/gamepad. <paramref name="fromApply"/> leaves the tour hint up till the real save.</summary>
        private bool CommitSettings(AppSettings desired, bool fromApply)
        {
            // The overlay position is owned by the PositionCommitted handler, so the window's copy
            // is overwritten with the current values.
            desired.OverlayX = _settings.OverlayX;
            desired.OverlayY = _settings.OverlayY;
            // Read before the reload below, which makes _settings equal to desired.
            var previousDevice = _settings.LocalComputeDevice;

            try
            {
                // Saves, reloads and checks that the access token survives the round trip. A
                // mismatch is handled like a save failure, and the previous in-memory settings are
                // kept only if Save itself threw.
                _store.Save(desired);
                _settings = _store.Load();
                if (!string.Equals(_settings.AccessToken, desired.AccessToken, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The access token could not be read back after saving.");
                }
            }
            catch (Exception ex)
            {
                NotifyError("Could not save settings: " + ex.Message);
                return false;
            }

            // The local engine is reset whenever the device changed or Local mode is active, so
            // every save in Local mode reloads the model on the next press. A runtime that cannot
            // switch in-process triggers a restart balloon.
            if (previousDevice != _settings.LocalComputeDevice ||
                _settings.TranscriptionMode == TranscriptionMode.Local)
            {
                _localTranscription.Reset();
                if (!LocalRuntime.TryApply(_settings.LocalComputeDevice))
                {
                    _tray.ShowBalloonTip(4000, "Restart Peltevel", "Close Peltevel and open it again to switch between GPU and CPU.", ToolTipIcon.Info);
                }
            }

            // The order here: hotkeys, gamepad, agent, autostart, then overlay visibility and
            // topmost state. A pending hint is shown only on the final save.
            ApplyHotkey();
            ApplyGamepad();
            if (_agentAvailable)
            {
                _agent.Apply(_settings);
            }
            AutoStart.Set(_settings.AutoStart);
            if (!fromApply && _settings.ShowFirstUseHint)
            {
                ShowFirstUseHint();
            }

            ApplyOverlayVisibility(immediate: true);
            _overlay.ReassertTopmostAfterFocusChange();
            ApplyFloatingShellChrome();
            if (_resultWindow.IsVisible)
            {
                // Toggling Topmost off and on puts the visible result window back above the
                // Settings window that just closed.
                _resultWindow.Topmost = false;
                _resultWindow.Topmost = true;
            }
            return true;
        }

        private bool ShowFirstRunSetup()
        {
            // Returns true only when an account is connected and the how-to-use tour was opened.
            if (!TryConnectAccount())
            {
                return false;
            }

            ShowHowToUse();
            return true;
        }

        private bool TryConnectAccount()
        {
            // An existing token counts as connected without showing the onboarding dialog.
            if (!string.IsNullOrWhiteSpace(_settings.AccessToken))
            {
                return true;
            }

            using var window = new OnboardingForm(_settings.ApiBaseUrl)
            {
                TopMost = true
            };
            // The dialog opens topmost so it appears above other apps, then drops topmost once
            // shown.
            window.Shown += (_, _) =>
            {
                window.Activate();
                window.TopMost = false;
            };
            if (window.ShowDialog() != DialogResult.OK)
            {
                return false;
            }

            return ApplyConnectedAccessToken(window.AccessToken);
        }

        private bool ApplyConnectedAccessToken(string token)
        {
            // A blank or whitespace-only token is rejected. A missing base URL is filled with the
            // built-in default before saving.
            var normalizedToken = token.Trim();
            if (string.IsNullOrWhiteSpace(normalizedToken))
            {
                return false;
            }

            _settings.ApiBaseUrl = string.IsNullOrWhiteSpace(_settings.ApiBaseUrl) ? "https://service.example" : _settings.ApiBaseUrl;
            _settings.AccessToken = normalizedToken;
            try
            {
                // Same save, reload and compare check as CommitSettings. Returns false and shows
                // an error when the token does not read back.
                _store.Save(_settings);
                _settings = _store.Load();
                if (!string.Equals(_settings.AccessToken, normalizedToken, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The access token could not be read back after saving.");
                }
            }
            catch (Exception ex)
            {
                NotifyError("Could not save your account: " + ex.Message);
                return false;
            }
            return true;
        }

        private void PromptAccountConnection()
        {
            _tray.ShowBalloonTip(
                8000,
                "Peltevel is in the tray",
                "Right-click the Peltevel icon and open Settings to connect your account.",
                ToolTipIcon.Info);
        }

        private async Task VerifyAccountThenStartTourAsync()
        {
            var tokenIsValid = false;
            try
            {
                // Three outcomes. A normal result uses its Valid flag. An exception whose message
                // mentions an invalid access token means invalid. Any other exception is treated
                // as valid, so the tour still starts offline.
                var result = await _api.VerifyAccessAsync(_settings.ApiBaseUrl, _settings.AccessToken);
                tokenIsValid = result.Valid;
            }
            catch (Exception ex) when (ex.Message.Contains("access token is invalid", StringComparison.OrdinalIgnoreCase))
            {
                // Token revoked or user deleted - ask for a new one.
            }
            catch
            {
                // Network hiccup - assume browser connection is good.
                tokenIsValid = true;
            }

            // Invoke is synchronous, so this task completes only after the welcome state has been
            // applied on the UI thread.
            if (_overlay.Dispatcher.CheckAccess())
            {
                ApplyWelcomeTourState(tokenIsValid);
            }
            else
            {
                _overlay.Dispatcher.Invoke(() => ApplyWelcomeTourState(tokenIsValid));
            }
        }

        private void ApplyWelcomeTourState(bool tokenIsValid)
        {
            // A valid token opens the tour. An invalid one is erased and saved, then the setup
            // wizard runs again, with a balloon fallback if it is cancelled.
            if (tokenIsValid)
            {
                ShowHowToUse();
                return;
            }

            _settings.AccessToken = "";
            try
            {
                _store.Save(_settings);
                _settings = _store.Load();
            }
            catch
            {
                // Non-fatal cleanup.
            }

            if (!ShowFirstRunSetup())
            {
                PromptAccountConnection();
            }
        }

        /// <summary>
        /// The practice guide forces silence auto-stop even when StopMode is manual, but hold and
        /// gamepad sessions turn it off in every case.
        /// </summary>
        private bool ShouldAutoStopOnSilence =>
            !_forceManualStopForGamepadSession && (ShortcutGuideForm.Active != null || _settings.StopMode == StopMode.Auto);

        /// <summary>
        /// The guide always uses 3 s. Otherwise the setting is clamped to 1–10 s, so 0 becomes 1
        /// and 30 becomes 10.
        /// </summary>
        private double PracticeAutoStopSeconds =>
            ShortcutGuideForm.Active != null ? 3 : Math.Clamp(_settings.AutoStopSeconds, 1, 10);

        /// <summary>
        /// (-1, -1) means "never saved". Any other pair, including (-1, 0), is used as a saved
        /// position.
        /// </summary>
        private bool HasSavedOverlayPosition =>
            _settings.OverlayX != -1 ||
            _settings.OverlayY != -1;

        private void PlaceOverlayAtHome()
        {
            // A saved position goes through PlaceSavedOrDefault. Otherwise the overlay goes to
            // bottom center.
            if (HasSavedOverlayPosition)
            {
                _overlay.PlaceSavedOrDefault(_settings.OverlayX, _settings.OverlayY);
                return;
            }

            _overlay.PlaceBottomCenter();
        }

        private void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            try
            {
                // Display events are posted to the overlay dispatcher. The overlay is left alone
                // while parked in the guide or before it has loaded.
                _overlay.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_overlayParkedForTour || !_overlay.IsLoaded)
                    {
                        return;
                    }

                    // When idle, the overlay returns to its home position. During a session it is
                    // moved to bottom center only if it is no longer meaningfully on screen.
                    if (_state == TrayState.Idle)
                    {
                        PlaceOverlayAtHome();
                    }
                    else if (!_overlay.IsMeaningfullyOnScreen(_overlay.Left, _overlay.Top))
                    {
                        _overlay.PlaceBottomCenter();
                    }
                }));
            }
            catch
            {
                // Display events can race app shutdown.
            }
        }

        private void AttachOverlayToGuide(PracticeGuideWindow window)
        {
            // Parking comes first so ApplyOverlayVisibility sees the guide as a reason to show the
            // overlay.
            _overlayParkedForTour = true;
            ApplyOverlayVisibility(immediate: true);

            void Attach()
            {
                if (!window.IsLoaded || window.IsCelebrating)
                {
                    return;
                }

                // Centers the overlay in the guide's widget slot, clamped to the slot's left and
                // top edges. For example, a 300-wide slot and a 200-wide overlay give Left =
                // slot.X + 50. An overlay wider than the slot starts at slot.X.
                var slot = window.GetWidgetSlotOnScreen();
                _overlay.PlaceAt(
                    slot.X + Math.Max(0, (slot.Width - _overlay.Width) / 2),
                    slot.Y + Math.Max(0, (slot.Height - _overlay.Height) / 2));
                _overlay.Owner = window;
                _overlay.Topmost = true;
            }

            // Attach runs now, again after pending layout on the dispatcher, and on every guide
            // move or resize. It is skipped while the guide is not loaded or is celebrating.
            Attach();
            _ = _overlay.Dispatcher.BeginInvoke(new Action(Attach));
            window.LocationChanged += (_, _) => Attach();
            window.SizeChanged += (_, _) => Attach();
            // When the guide closes, any demo is cancelled, ownership is released and the overlay
            // goes home if it was still parked.
            window.Closing += (_, _) =>
            {
                _overlay.CancelMoveDemo();
                _overlay.Owner = null;
                if (_overlayParkedForTour)
                {
                    _overlayParkedForTour = false;
                    PlaceOverlayAtHome();
                }

                ApplyOverlayVisibility(immediate: true);
            };
        }

        private void PlayOverlayMoveDemo(PracticeGuideWindow window)
        {
            // Releases the overlay from the guide while keeping it topmost, puts it back at home
            // if parked, and lets visibility update with the normal delay.
            _overlay.CancelMoveDemo();
            _overlay.Owner = null;
            _overlay.Topmost = true;
            if (_overlayParkedForTour)
            {
                _overlayParkedForTour = false;
                PlaceOverlayAtHome();
            }

            ApplyOverlayVisibility(immediate: false);
        }

        /// <summary>
        /// Any one of these keeps the overlay pill visible: the widget setting, an active session,
        /// parking in the guide, an open guide, or a pending first-use hint whose form still
        /// exists.
        /// </summary>
        private bool OverlayShouldBeVisible =>
            _settings.ShowFloatingWidget ||
            _state != TrayState.Idle ||
            _overlayParkedForTour ||
            ShortcutGuideForm.Active != null ||
            (_settings.ShowFirstUseHint && _firstUseHint is { IsDisposed: false });

        private void HideOverlayNow()
        {
            // Hiding also resets the overlay to its idle layout, so the next Show starts clean.
            _overlay.Hide();
            _overlay.ResetToIdleLayout();
        }

        private void HideOverlayAfterActiveState()
        {
            // Any pending delayed hide is dropped. The queued check re-reads _state, because a new
            // recording may have started before it runs.
            _overlayHideTimer.Stop();
            _ = _overlay.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (_state != TrayState.Idle)
                {
                    return;
                }

                // With nothing left to show, the chrome update hides or keeps the shell based on
                // the mic button setting.
                if (!OverlayShouldBeVisible)
                {
                    ApplyFloatingShellChrome();
                    return;
                }

                _overlay.SetState(TrayState.Idle);
                ApplyOverlayVisibility(immediate: false);
            }));
        }

        private void ApplyOverlayVisibility(bool immediate)
        {
            // The shell stays up when the pill is needed or the floating mic button is enabled.
            // Otherwise it is hidden now or after the 700 ms timer, which is restarted on each
            // call.
            if (OverlayShouldBeVisible || _settings.ShowFloatingMicrophoneButton)
            {
                _overlayHideTimer.Stop();
                ApplyFloatingShellChrome();
                return;
            }

            // Already hidden: the timer is stopped so a stale tick cannot act later.
            if (!_overlay.IsVisible)
            {
                _overlayHideTimer.Stop();
                return;
            }

            if (immediate)
            {
                _overlayHideTimer.Stop();
                HideOverlayNow();
            }
            else
            {
                _overlayHideTimer.Stop();
                _overlayHideTimer.Start();
            }
        }

        private void ApplyFloatingShellChrome()
        {
            // The mic button and the pill are shown separately. MicOverlayPlacement decides
            // whether the shell window itself must be visible for either of them.
            var micVisible = _settings.ShowFloatingMicrophoneButton;
            var pillVisible = OverlayShouldBeVisible;

            _overlay.SetMicVisible(micVisible);
            _overlay.SetPillContentVisible(pillVisible);
            _overlay.SetMicState(_state);

            if (MicOverlayPlacement.FloatingShellShouldBeVisible(micVisible, pillVisible))
            {
                _overlayHideTimer.Stop();
                // Before a hidden shell is shown, it is placed at home (unless parked) and
                // prepared with the current state when the pill is visible.
                if (!_overlay.IsVisible)
                {
                    if (!_overlayParkedForTour)
                    {
                        PlaceOverlayAtHome();
                        if (pillVisible)
                        {
                            _overlay.PrepareForShow(_state);
                        }
                    }

                    _overlay.Show();
                }
            }
            else if (_overlay.IsVisible)
            {
                HideOverlayNow();
            }
        }

        private void OnMicButtonClicked()
        {
            // Posted to the dispatcher. During Busy a click cancels processing. Otherwise it acts
            // like the dictate hotkey, starting or stopping a Transcribe recording.
            _ = _overlay.Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (_state == TrayState.Busy)
                {
                    await CancelTranscriptionAsync();
                    return;
                }

                await HandleHotkeyPressedAsync(VoiceAction.Transcribe);
            }));
        }

        private void ShowHowToUse()
        {
            // The tour needs a connected account. When the user declines to connect, a balloon is
            // shown instead.
            if ((string.IsNullOrWhiteSpace(_settings.AccessToken) && !TryConnectAccount()))
            {
                PromptAccountConnection();
                return;
            }

            if (_firstUseHint is { IsDisposed: false })
            {
                // The hint is hidden while the guide is tried. A true result from ShowForHotkey
                // means the guide opened, which completes the hint.
                _firstUseHint.Visible = false;
            }

            if (ShortcutGuideForm.ShowForHotkey(HotkeyBinding.FromSettings(_settings), HotkeyBinding.TranslateFromSettings(_settings)))
            {
                CompleteFirstUseHint();
                return;
            }

            // When the guide could not open, the hint flag is persisted (best effort) and the
            // inline hint is shown instead.
            _settings.ShowFirstUseHint = true;
            try
            {
                _store.Save(_settings);
            }
            catch
            {
                // Non-fatal - first-use hint can stay in memory for this session.
            }

            ShowFirstUseHint();
        }

        private void ShowFirstUseHint()
        {
            // An existing hint form is reused and repositioned next to the overlay instead of a
            // second one being created.
            if (_firstUseHint is { IsDisposed: false })
            {
                _firstUseHint.PlaceNear(_overlay.Left, _overlay.Top, _overlay.Width, _overlay.Height);
                _firstUseHint.Visible = true;
                ApplyOverlayVisibility(immediate: true);
                return;
            }

            var hint = new FirstUseHintForm(HotkeyBinding.FromSettings(_settings).Label);
            hint.Dismissed += CompleteFirstUseHint;
            // The reference is cleared on close only if it still points to this form, so a newer
            // hint is not lost.
            hint.FormClosed += (_, _) =>
            {
                if (ReferenceEquals(_firstUseHint, hint))
                {
                    _firstUseHint = null;
                }
            };
            hint.PlaceNear(_overlay.Left, _overlay.Top, _overlay.Width, _overlay.Height);
            _firstUseHint = hint;
            hint.Show();
            ApplyOverlayVisibility(immediate: true);
        }

        private void CompleteFirstUseHint()
        {
            // Idempotent: the flag is cleared and saved only once, and later calls just make sure
            // the form is closed.
            if (_settings.ShowFirstUseHint)
            {
                _settings.ShowFirstUseHint = false;
                try
                {
                    _store.Save(_settings);
                }
                catch
                {
                    // Non-fatal - hint may reappear after restart if save fails.
                }
            }

            if (_firstUseHint is { IsDisposed: false })
            {
                // Dismissed is detached before Close, so a Dismissed raised while closing cannot
                // call back into this method.
                _firstUseHint.Dismissed -= CompleteFirstUseHint;
                _firstUseHint.Close();
            }

            _firstUseHint = null;
            ApplyOverlayVisibility(immediate: false);
        }

        private async Task CheckForUpdatesAsync(UpdateCheckSource source)
        {
            // A check or download that is already running makes this a no-op.
            if (_updates.IsBusy)
            {
                return;
            }

            // Only tray-initiated checks report "store-managed", "not installed", errors or "up to
            // date". Startup and Settings checks stay silent in those cases.
            var fromTray = source == UpdateCheckSource.Tray;
            if (_updates.IsStorePackaged)
            {
                if (fromTray)
                {
                    MessageBox.Show("Updates come from the Microsoft Store.", "Peltevel updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return;
            }

            if (!_updates.IsInstalled)
            {
                if (fromTray)
                {
                    MessageBox.Show("Automatic updates become available after Peltevel is installed with Peltevel Setup.", "Peltevel updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return;
            }

            Velopack.UpdateInfo? update;
            try
            {
                update = await _updates.CheckAsync();
            }
            catch (Exception ex)
            {
                if (fromTray)
                {
                    NotifyError("Could not check for updates: " + ex.Message);
                }

                return;
            }

            if (update == null)
            {
                if (fromTray)
                {
                    _tray.ShowBalloonTip(2500, "Peltevel is up to date", $"You're using the latest version ({AppVersion.Display}).", ToolTipIcon.Info);
                }

                return;
            }

            // A Settings-initiated check stops once it has an update and leaves installation to
            // the Settings window.
            if (source == UpdateCheckSource.Settings)
            {
                return; // Settings already shows version + update/check-for-updates controls.
            }

            // The prompt is disposed before the download starts. Only OK proceeds to
            // InstallUpdateAsync.
            using (var prompt = new UpdateAvailableForm(update) { TopMost = true })
            {
                prompt.Shown += (_, _) =>
                {
                    prompt.Activate();
                    prompt.TopMost = false;
                };
                if (prompt.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
            }

            await InstallUpdateAsync(update);
        }

        private Task InstallAvailableUpdateAsync()
        {
            // Installs whatever update the service last found. With none, it returns a completed
            // task.
            var update = _updates.AvailableUpdate;
            return update == null ? Task.CompletedTask : InstallUpdateAsync(update);
        }

        private async Task InstallUpdateAsync(Velopack.UpdateInfo update)
        {
            // Repeats the guard because Settings can call this directly.
            if (_updates.IsBusy || !_updates.CanSelfUpdate)
            {
                return;
            }

            _tray.ShowBalloonTip(2500, "Downloading Peltevel update", "Peltevel will restart when the update is ready.", ToolTipIcon.Info);
            try
            {
                // Settings are saved through the callback before the update restarts the app. The
                // finally restores the normal tray text if the install fails or returns.
                await _updates.DownloadAndRestartAsync(update, () => _store.Save(_settings));
            }
            catch (Exception ex)
            {
                NotifyError("Could not install the update: " + ex.Message);
            }
            finally
            {
                UpdateTrayText();
            }
        }

        private void SetUpdateProgress(int progress)
        {
            // Progress can arrive off the UI thread, so the call re-posts itself to the hotkey
            // form first.
            if (_hotkeyForm.InvokeRequired)
            {
                _hotkeyForm.BeginInvoke(new Action(() => SetUpdateProgress(progress)));
                return;
            }

            // The percent is clamped to 0–100, so 140 shows as 100% and -5 as 0%.
            SetTrayText($"Peltevel downloading update ({Math.Clamp(progress, 0, 100)}%)");
        }

        private void BringSettingsToFront()
        {
            // Restores a minimized Settings window, then uses the same Topmost toggle as on first
            // load.
            var window = _openSettings;
            if (window == null)
            {
                return;
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Topmost = true;
            window.Activate();
            window.Topmost = false;
        }

        private void BeginInvokeOnUi(Action action)
        {
            try
            {
                // Runs inline when the hotkey form has no handle yet or the caller is already on
                // the UI thread. Otherwise the action is posted.
                if (_hotkeyForm.IsHandleCreated && _hotkeyForm.InvokeRequired)
                {
                    _hotkeyForm.BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (InvalidOperationException)
            {
                // Window torn down between the check and the call - nothing to do.
            }
        }

        private AgentWindow EnsureAgentWindow()
        {
            // One agent window is created lazily and reused until it closes. Its Closed handler
            // clears the field only for this instance.
            if (_agentWindow is { } existing)
            {
                return existing;
            }

            var window = new AgentWindow();
            // Stop cancels speech first, marks the window stopped right away, then aborts the
            // backend asynchronously.
            window.StopRequested += () =>
            {
                _agentSpeaker?.Cancel();
                window.MarkStopped();
                _ = RunAgentCallAsync(b => b.AbortAsync());
            };
            window.NewConversationRequested += () =>
            {
                _agentSpeaker?.Cancel();
                _ = RunAgentCallAsync(async b =>
                {
                    await b.ResetSessionAsync();
                    window.Dispatcher.Invoke(() => window.ShowNotice("New conversation started"));
                });
            };
            window.PermissionAnswered += (id, decision) => _ = RunAgentCallAsync(b => b.RespondToPermissionAsync(id, decision));
            // Only counts are logged, never the answer contents. A null or empty answer list is
            // reported as "submitted empty".
            window.QuestionAnswered += (id, answers, rejected) =>
            {
                var summary = rejected
                    ? "rejected"
                    : answers == null || answers.Count == 0
                        ? "submitted empty"
                        : $"answered ({answers.Count} questions)";
                AppErrorLog.Write("Agent", $"Questions {summary}");
                _ = RunAgentCallAsync(b => b.RespondToQuestionAsync(id, answers, rejected));
            };
            window.FormAnswered += (id, answer, rejected) =>
            {
                var summary = rejected
                    ? "canceled"
                    : answer == null || answer.Count == 0
                        ? "submitted empty"
                        : $"answered ({answer.Count} fields)";
                AppErrorLog.Write("Agent", $"Form {summary}");
                _ = RunAgentCallAsync(b => b.RespondToFormAsync(id, answer, rejected));
            };
            window.Closed += (_, _) =>
            {
                if (ReferenceEquals(_agentWindow, window))
                {
                    _agentWindow = null;
                }
            };

            _agentWindow = window;
            return window;
        }

        private async Task RunAgentCallAsync(Func<IAgentBackend, Task> call)
        {
            // The backend is read when the call runs. With none bound, the call is skipped and
            // logged. Any failure is shown in the agent window as an AgentError.
            var backend = _agent.Backend;
            if (backend == null)
            {
                AppErrorLog.Write("Agent", "Agent call skipped: backend is null");
                return;
            }

            AppErrorLog.Write("Agent", "Agent call starting");
            try
            {
                await call(backend);
                AppErrorLog.Write("Agent", "Agent call completed");
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("Agent", $"Agent call failed: {ex.Message}");
                _agentWindow?.Handle(new AgentError("", $"Answer submission failed: {ex.Message}"));
            }
        }

        private void BindAgentBackend()
        {
            var current = _agent.Backend;
            // Unchanged backend: nothing to do. Otherwise the handler moves from the old backend
            // to the new one, and a null backend just detaches.
            if (ReferenceEquals(current, _agentBackendBound))
            {
                return;
            }

            if (_agentBackendBound != null)
            {
                _agentBackendBound.EventReceived -= OnAgentEvent;
            }

            _agentBackendBound = current;
            if (current != null)
            {
                current.EventReceived += OnAgentEvent;
            }
        }

        private void OnAgentEvent(AgentEvent e)
        {
            // Every event goes to the window first. Spoken replies are gated twice: once here, and
            // again on the UI thread right before speaking, since an interrupt can change the gate
            // in between.
            _agentWindow?.Handle(e);
            if (e is AgentCompleted done && _speechGate.ShouldSpeak(_settings.AgentSpeakReplies))
            {
                BeginInvokeOnUi(() =>
                {
                    if (_speechGate.ShouldSpeak(_settings.AgentSpeakReplies))
                    {
                        (_agentSpeaker ??= new AgentSpeaker()).Speak(done.FinalText);
                    }
                });
            }
            else if (e is AgentQuestions questions)
            {
                // The noun agrees with the count: 1 gives "question", 3 gives "questions".
                AppErrorLog.Write("Agent", $"Questions asked ({questions.Questions.Count} question{(questions.Questions.Count == 1 ? "" : "s")})");
            }
            else if (e is AgentForm form)
            {
                AppErrorLog.Write("Agent", $"Form asked: {form.Title} ({form.Fields.Count} field{(form.Fields.Count == 1 ? "" : "s")})");
            }
            else if (e is AgentError error)
            {
                AppErrorLog.Write("Agent", "Agent error: " + error.Message);
            }
            else if (e is AgentDiagnostic diagnostic)
            {
                AppErrorLog.Write("Agent." + diagnostic.Category, diagnostic.Message);
            }
        }

        private async Task SendToAgentAsync(string text)
        {
            // Binding runs here too, so events from a backend that became ready since the last
            // status change are received.
            BindAgentBackend();
            var backend = _agent.Backend;
            if (backend == null)
            {
                _tray.ShowBalloonTip(3000, "Peltevel", AgentRouting.NotReadyMessage(_agent.Status), ToolTipIcon.Info);
                return;
            }

            // Any earlier spoken reply is cut off and the speech gate starts a new task before the
            // turn begins.
            _agentSpeaker?.Cancel();
            _speechGate.BeginTask();
            var window = EnsureAgentWindow();
            window.BeginTurn(text);
            try
            {
                // Send failures are logged with detail, but the window shows only a generic retry
                // message.
                await backend.SendAsync(text);
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("Agent", $"Send failed: {ex.Message}");
                window.Handle(new AgentError("", "Couldn't reach the agent. Try again in a moment."));
            }
        }

        private void ApplyHotkey()
        {
            // The dictate and translate bindings are resolved together, and the game chat binding
            // is resolved against them. The agent binding falls back to the default keys and is
            // null when agent features are off.
            var (binding, translateBinding) = HotkeyBinding.ResolvePair(
                _settings.HotkeyKeys,
                _settings.HotkeyId,
                _settings.TranslateHotkeyKeys);
            var gameChatBinding = HotkeyBinding.ResolveGameChat(_settings.GameChatHotkeyKeys, binding, translateBinding);
            // Hold mode makes the form report releases, which OnTranscriptionHotkeyReleased and
            // the game chat release handler use.
            _hotkeyForm.HoldModeEnabled = _settings.DictateActivationMode == DictateActivationMode.HoldToTalk;
            var agentBinding = _agentAvailable
                ? HotkeyBinding.FromKeys(_settings.AgentHotkeyKeys) ?? HotkeyBinding.DefaultAgent
                : null;
            _hotkeyForm.Register(binding, translateBinding, gameChatBinding, agentBinding);
            UpdateTrayText();
        }

        private void OnMicLevel(float rms)
        {
            // Every level reaches the overlay meter, but only levels at or above the threshold
            // during recording refresh the silence detector.
            _overlay.PushLevel(rms);
            if (_recorder.IsRecording && rms >= SpeechRmsThreshold)
            {
                // Interlocked-style volatile updates keep the silence detector cheap on the audio capture thread.
                Volatile.Write(ref _lastVoiceTicks, DateTime.UtcNow.Ticks);
                Volatile.Write(ref _speechDetected, 1);
            }
        }

        private void OnRecordedChunkCompleted(RecordedAudioChunk chunk)
        {
            // Chunks arriving with no session, for example after a cancel cleared the fields, are
            // deleted instead of transcribed.
            var session = _transcriptionSession;
            var localSession = _localTranscriptionSession;
            if (session == null && localSession == null)
            {
                TryDelete(chunk.Path);
                return;
            }

            try
            {
                // A local session takes precedence. A queueing error deletes the chunk and stops
                // the whole recording with a message.
                if (localSession != null)
                {
                    localSession.QueueChunk(chunk);
                }
                else
                {
                    session?.QueueChunk(chunk);
                }
            }
            catch (Exception ex)
            {
                TryDelete(chunk.Path);
                RequestStopFromRecorder("Could not queue part of the recording: " + ex.Message);
            }
        }

        private void OnSessionLimitReached()
        {
            // The limit message uses the live maximum when a live session is active, otherwise the
            // batch maximum.
            var max = _liveTranscriptionSession != null
                ? LiveTranscriptionSession.MaxSessionDuration.TotalMinutes
                : RecordingLimits.MaxSessionDuration.TotalMinutes;
            RequestStopFromRecorder(
                $"The {max:0}-minute recording limit was reached. " +
                "Peltevel is finishing the transcription.");
        }

        private void OnRecorderCaptureFailed(Exception ex)
        {
            RequestStopFromRecorder("Microphone recording failed: " + ex.Message);
        }

        /// <summary>
        /// The counts are not used here. UpdateTrayText reads the session counters itself on the UI
        /// thread.
        /// </summary>
        private void OnSessionProgressChanged(int completedChunks, int queuedChunks)
        {
            // Nothing is posted once the form is disposed, since there is no UI left to update.
            if (_hotkeyForm.IsDisposed)
            {
                return;
            }

            try
            {
                _hotkeyForm.BeginInvoke(new Action(UpdateTrayText));
            }
            catch
            {
                // Window can be disposed during app shutdown.
            }
        }

        private void RequestStopFromRecorder(string message)
        {
            if (_hotkeyForm.IsDisposed)
            {
                return;
            }

            try
            {
                // Shows the message, then stops and processes. A duplicate request returns early
                // inside StopAndProcessAsync because it is already stopping or no longer
                // recording.
                _hotkeyForm.BeginInvoke(new Action(async () =>
                {
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        _tray.ShowBalloonTip(5000, "Peltevel", message, ToolTipIcon.Info);
                    }

                    await StopAndProcessAsync();
                }));
            }
            catch
            {
                // Form may be closing; nothing safe to do here.
            }
        }

        private void CheckSilence(object? sender, EventArgs e)
        {
            // The timer stops itself once recording ends or auto-stop no longer applies.
            if (_state != TrayState.Recording || !ShouldAutoStopOnSilence)
            {
                _silenceCheckTimer.Stop();
                return;
            }

            // Silence is measured only after the first speech, so a recording with no voice never
            // auto-stops here.
            var speech = Volatile.Read(ref _speechDetected) != 0;
            if (!speech)
            {
                return;
            }

            // For example, with a 3 s limit and the last voice at 10.0 s, the tick at 13.0 s
            // measures 3.0 s of silence and stops. A tick at 12.9 s keeps recording.
            var lastVoice = new DateTime(Volatile.Read(ref _lastVoiceTicks));
            var silence = DateTime.UtcNow - lastVoice;
            var autoStop = TimeSpan.FromSeconds(PracticeAutoStopSeconds);
            if (silence >= autoStop)
            {
                _silenceCheckTimer.Stop();
                _ = StopAndProcessAsync();
            }
        }

        /// <summary>Game Chat: Enter to open chat, dictate, Enter to send. <paramref name="fromKeyboard"/> skips the close /click (keyboard hotkey only).</summary>
        private void OnGamepadGameChatToggle(bool fromKeyboard = false)
        {
            // Leftover flags from a session that never started are cleared before this press is
            // interpreted.
            ClearStaleGameChatRouting();
            if (_settings.DictateActivationMode == DictateActivationMode.HoldToTalk)
            {
                // Hold mode ignores the press during any active session. Otherwise it marks the
                // hold as pending (1) and starts the sequence with silence auto-stop off.
                if (_recorder.IsRecording || _state == TrayState.Busy || _gameChatPending)
                {
                    return;
                }

                _gamepadHoldSession = 1;
                _gamepadHoldStopWhenRecordingStarts = false;
                _forceManualStopForGamepadSession = true;
                _gameChatFromKeyboard = fromKeyboard;
                _ = StartGameChatSequenceAsync();
                return;
            }

            // In toggle mode a second press while game chat is recording stops and sends. A press
            // during Busy, or during a non-game-chat recording, does nothing.
            if (_gameChatPending && _recorder.IsRecording)
            {
                _ = StopAndProcessAsync();
                return;
            }

            if (_gameChatPending || _state == TrayState.Busy || _recorder.IsRecording)
            {
                return;
            }

            _forceManualStopForGamepadSession = true;
            _gameChatFromKeyboard = fromKeyboard;
            _ = StartGameChatSequenceAsync();
        }

        private async Task StartGameChatSequenceAsync()
        {
            // The pending flag is set before the shared start path runs, so its hold and live
            // handlers already see the session as game chat.
            if (_gameChatPending || _state == TrayState.Busy || _recorder.IsRecording)
            {
                return;
            }

            _gameChatPending = true;
            try
            {
                await HandleHotkeyPressedAsync(VoiceAction.Transcribe);
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("GameChat.Start", ex);
            }
            finally
            {
                // If no session actually started (no account, license block, guide refusal, mic
                // error), the flags are dropped so the next dictation is not routed to game chat.
                if (!HasActiveDictationSession())
                {
                    _gameChatPending = false;
                    _gameChatFromKeyboard = false;
                }
            }
        }

        /// <summary>
        /// True while anything from recorder start to the end of processing is in progress.
        /// </summary>
        private bool HasActiveDictationSession() =>
            _recorder.IsRecording ||
            _isStopping ||
            _state == TrayState.Busy ||
            _liveTranscriptionSession != null ||
            _transcriptionSession != null ||
            _localTranscriptionSession != null;

        /// <summary>Drops Game Chat flags when nothing is recording or transcribing (e.g. notes-only tour before mic).</summary>
        private void ClearStaleGameChatRouting()
        {
            // Cleanup runs only when idle. While a session is active, its own flags are left
            // alone.
            if (HasActiveDictationSession())
            {
                return;
            }

            if (_gameChatPending)
            {
                AppErrorLog.Write("GameChat.State", "Cleared stale game chat flag (no active session)");
            }

            _gameChatPending = false;
            _gameChatFromKeyboard = false;
            _gamepadHoldSession = 0;
            _gamepadHoldStopWhenRecordingStarts = false;
            _forceManualStopForGamepadSession = false;
        }

        /// <summary>Voice “slash …” → “/…” when the user has slash commands enabled.</summary>
        private string FixSlashCommands(string text, bool gameChat)
        {
            if (!_settings.SlashCommandsEnabled)
            {
                return text;
            }

            // The normalizer uses the user's mappings. A change is logged only as a fact, without
            // the text, and the debug log below records the raw and fixed strings.
            var fixedText = SlashCommandNormalizer.Normalize(text, _settings.SlashCommandMappings);
            if (!string.Equals(fixedText, text, StringComparison.Ordinal))
            {
                AppErrorLog.Write("SlashCommand", $"Replaced phrase ({(gameChat ? "Game chat" : "Dictate")})");
            }

            LogPhraseDebug(gameChat ? "Game chat" : "Dictate", text, fixedText);
            return fixedText;
        }

        private static void LogPhraseDebug(string path, string? raw, string? replaced)
        {
            // Logs only when the text changed or looks like a slash attempt. For example, "hello"
            // unchanged writes nothing, while "slash dance" is logged even if no mapping matched.
            var source = raw ?? "";
            var trimmed = source.TrimStart();
            if (string.Equals(raw, replaced, StringComparison.Ordinal) &&
                !trimmed.StartsWith('/') &&
                !trimmed.StartsWith("slash", StringComparison.OrdinalIgnoreCase) &&
                !trimmed.StartsWith("forward slash", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            AppErrorLog.Write("SlashCommand.Debug", $"{path}: raw='{raw}' -> '{replaced}'");
        }

        /// <summary>Normalize a Live append so slash phrases match a batch transcript.</summary>
        private string PushLivePhrase(string segment)
        {
            // Recreated when it is null, for example after the stop flush. The result is
            // normalized the same way as batch text.
            _livePhrases ??= new LivePhraseStream(_settings.SlashCommandsEnabled, _settings.SlashCommandMappings);
            var result = _livePhrases.Push(segment);
            LogPhraseDebug("Live segment", segment, result);
            return result;
        }

        /// <summary>Adds the slash-command vocabulary to the user's terms, up to 100 terms.</summary>
        private IReadOnlyList<string> WithSlashVocabulary(IReadOnlyList<string> userTerms)
        {
            // Adds the slash-command terms after the user's terms, skipping case-insensitive
            // duplicates, until there are 100. For example, 98 user terms plus 5 new slash terms
            // gives 100. A user list that already has 100 or more is returned unchanged.
            if (!_settings.SlashCommandsEnabled)
            {
                return userTerms;
            }

            var terms = new List<string>(userTerms);
            foreach (var term in SlashCommandNormalizer.VocabularyFor(_settings.SlashCommandMappings))
            {
                if (terms.Count >= 100)
                {
                    break;
                }

                if (!terms.Contains(term, StringComparer.OrdinalIgnoreCase))
                {
                    terms.Add(term);
                }
            }

            return terms;
        }

        private async Task FinishGameChatInsertAsync(string? text)
        {
            try
            {
                // Empty text after trimming sends nothing. Slash normalization is applied before
                // anything is typed.
                var trimmed = FixSlashCommands((text ?? "").Trim(), gameChat: true);
                if (trimmed.Length == 0)
                {
                    return;
                }

                // When the game is not in the foreground, the text falls back to plain dictation
                // insert or the result window.
                if (!ForegroundGameWindow.IsWorldOfWarcraftForeground(out var gameExe))
                {
                    AppErrorLog.Write("GameChat.Finish", $"Foreground is not WoW ({gameExe}); plain dictation insert instead");
                    await InsertAsPlainDictationAsync(trimmed);
                    return;
                }

                // Sequence: Enter opens chat, wait 120 ms, type the text, wait 40 ms. The send
                // step then depends on confirm-before-send and on keyboard versus gamepad.
                TextInserter.SendEnterKey();
                await Task.Delay(120);
                await TextInserter.InsertAsync(trimmed, InsertMode.Type);
                await Task.Delay(40);

                // With confirm-before-send, the draft stays in the chat box unsent and the close
                // command is skipped.
                if (_settings.GamepadGameChatConfirmBeforeSend)
                {
                    AppErrorLog.Write("GameChat.Finish", "Confirm-before-send: draft typed; stopped (no send, no /click)");
                    _resultWindow.HideResult();
                    CompleteFirstUseHint();
                    return;
                }

                if (_gameChatFromKeyboard)
                {
                    TextInserter.SendEnterKey();
                    AppErrorLog.Write("GameChat.Finish", "Keyboard Game chat: send Enter only (skip /click close Enter)");
                }
                else
                {
                    await SendGameChatAndCloseAsync();
                }

                _resultWindow.HideResult();
                CompleteFirstUseHint();
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("GameChat.Finish", ex);
            }
            finally
            {
                // Always runs, even after an exception, so the next recording starts as ordinary
                // dictation.
                _gameChatPending = false;
                _gameChatFromKeyboard = false;
            }
        }

        private async Task InsertAsPlainDictationAsync(string text)
        {
            // A real text focus gets the text in the user's insert mode. Enter follows only when
            // both game chat confirm and the general confirm setting are off.
            if (TextInserter.HasEditableTextFocus())
            {
                await TextInserter.InsertAsync(text, _settings.InsertMode);
                if (!_settings.GamepadGameChatConfirmBeforeSend)
                {
                    MaybeSendEnterAfterInsert();
                }
                _resultWindow.HideResult();
                CompleteFirstUseHint();
                return;
            }

            // No editable focus: the text is shown in the result window near the overlay.
            _resultWindow.ShowResult(FixSlashCommands(text, gameChat: false), _overlay.Left, _overlay.Top, _overlay.Width, _overlay.Height);
            CompleteFirstUseHint();
        }

        /// <summary>WoW chat always gets type-into-focus.
        /// Elsewhere, only insert when focus is a real text control; otherwise the result window is used.</summary>
        private InsertTarget ResolveInsertTarget(string route, bool log = true)
        {
            // The game window always gets typed input, whatever the focus check says. log false is
            // used by the live per-segment paths to keep the log quiet.
            bool wow = ForegroundGameWindow.IsWorldOfWarcraftForeground(out var exe);
            if (wow)
            {
                if (log)
                {
                    AppErrorLog.Write("Insert", $"{route}: WoW foreground ({exe}); typing into focused chat");
                }

                return new InsertTarget(true, InsertMode.Type, IsWow: true);
            }

            var canInsert = TextInserter.HasEditableTextFocus();
            if (log)
            {
                AppErrorLog.Write(
                    "Insert",
                    $"{route}: " + (canInsert ? $"{_settings.InsertMode} into focused edit" : "no editable focus, result window") + $" (fg={exe})");
            }

            return new InsertTarget(canInsert, _settings.InsertMode, IsWow: false);
        }

        /// <summary>
        /// Any action other than Translate or Agent is labelled Dictate.
        /// </summary>
        private static string RouteLabel(VoiceAction action) => action switch
        {
            VoiceAction.Translate => "Translate",
            VoiceAction.Agent => "Agent",
            _ => "Dictate"
        };

        private static async Task InsertIntoTargetAsync(string text, InsertTarget target)
        {
            // The extra 40 ms wait follows typing into the game window, before any Enter is sent.
            await TextInserter.InsertAsync(text, target.Mode);
            if (target.IsWow)
            {
                await Task.Delay(40);
            }
        }

        private void MaybeSendEnterAfterInsert()
        {
            // Enter is sent only when ConfirmBeforeSend is off. A send error is logged and
            // otherwise ignored.
            if (_settings.ConfirmBeforeSend)
            {
                return;
            }

            try
            {
                TextInserter.SendEnterKey();
                AppErrorLog.Write("Insert", "ConfirmBeforeSend off: Enter sent to focused window");
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("Insert", ex);
            }
        }

        private async Task SendGameChatAndCloseAsync()
        {
            // Gamepad sequence: Enter sends the message, wait 150 ms, type the close command, wait
            // 30 ms, Enter. A failure after the send is logged, and the message already went out.
            TextInserter.SendEnterKey();
            await Task.Delay(GameChatAfterSendDelayMs);

            AppErrorLog.Write("GameChat.Finish", "Typing close command (edit should still be focused): " + GameChatCloseCommand);
            try
            {
                await TextInserter.InsertAsync(GameChatCloseCommand, InsertMode.Type);
                await Task.Delay(GameChatCloseCommandSettleMs);
                TextInserter.SendEnterKey();
                AppErrorLog.Write("GameChat.Finish", "Close /click Enter sent");
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("GameChat.Finish", ex);
                AppErrorLog.Write("GameChat.Finish", "Close /click failed - retail may use a different InputFunctionBindingButton name than PAD2");
            }
        }

        /// <summary>Stops agent speech or the recording; when idle, closes the WoW edit box (Esc).</summary>
        private void OnGamepadCancel()
        {
            // The checks run in priority order: interrupt agent speech when not recording, then
            // cancel an active recording, then do nothing during processing, and only when fully
            // idle send Escape.
            if (!_recorder.IsRecording && TryInterruptAgentSpeech())
            {
                return;
            }
            if (_recorder.IsRecording && !_isStopping)
            {
                _ = CancelRecordingAsync();
                return;
            }

            if (_state == TrayState.Busy || _isStopping)
            {
                return;
            }

            try
            {
                TextInserter.SendEscapeKey();
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("GamepadCancel.Esc", ex);
            }
        }

        /// <summary>Overlay mic click while processing: stop and drop the transcript.</summary>
        private async Task CancelTranscriptionAsync()
        {
            // Only meaningful while processing. The flag makes StopAndProcessAsync skip insertion
            // even if a session still returns text.
            if (_state != TrayState.Busy && !_isStopping)
            {
                return;
            }

            _cancelDuringBusy = true;
            AppErrorLog.Write("Cancel", "Transcription canceled by user during busy state");
            // Each session kind is cancelled in its own try, so one failure does not stop the
            // others. State is not changed here, because StopAndProcessAsync's finally returns to
            // Idle.
            var session = _transcriptionSession;
            var localSession = _localTranscriptionSession;
            var liveSession = _liveTranscriptionSession;

            try
            {
                if (session != null)
                {
                    await session.CancelAsync();
                }
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("MicCancel.Cloud", ex);
            }

            try
            {
                if (localSession != null)
                {
                    await localSession.CancelAsync();
                }
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("MicCancel.Local", ex);
            }

            try
            {
                if (liveSession != null)
                {
                    await liveSession.CancelAsync();
                    await liveSession.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                AppErrorLog.Write("MicCancel.Live", ex);
            }

            try
            {
                _liveCaption.HideAndClear();
            }
            catch
            {
                // Caption overlay optional; cancel still proceeds below.
            }
        }

        private async Task CancelRecordingAsync()
        {
            // Throws the recording away instead of transcribing it. Ignored when not recording or
            // when a stop is already running.
            if (_isStopping || !_recorder.IsRecording)
            {
                return;
            }

            // Hold flags and timers are cleared first, so a late release or silence tick cannot
            // start a stop.
            _isStopping = true;
            _forceManualStopForGamepadSession = false;
            _gamepadHoldSession = 0;
            _gamepadHoldStopWhenRecordingStarts = false;
            _sessionWarningTimer.Stop();
            _silenceCheckTimer.Stop();

            // The fields are cleared before any await, so chunks completing during cancellation
            // see no session and are deleted by OnRecordedChunkCompleted.
            var session = _transcriptionSession;
            var localSession = _localTranscriptionSession;
            var liveSession = _liveTranscriptionSession;
            _transcriptionSession = null;
            _localTranscriptionSession = null;
            _liveTranscriptionSession = null;

            try
            {
                RecordingStopResult stopResult;
                try
                {
                    // A failing Stop is treated as an empty result, so session cancellation still
                    // runs.
                    stopResult = _recorder.Stop();
                }
                catch (Exception ex)
                {
                    AppErrorLog.Write("GamepadCancel.StopMic", ex);
                    stopResult = new RecordingStopResult(null, 0);
                }

                // The final chunk is deleted, not queued.
                if (stopResult.FinalChunk != null)
                {
                    TryDelete(stopResult.FinalChunk.Path);
                }

                try
                {
                    if (session != null)
                    {
                        await session.CancelAsync();
                    }
                }
                catch (Exception ex)
                {
                    AppErrorLog.Write("GamepadCancel.Cloud", ex);
                }

                try
                {
                    if (localSession != null)
                    {
                        await localSession.CancelAsync();
                    }
                }
                catch (Exception ex)
                {
                    AppErrorLog.Write("GamepadCancel.Local", ex);
                }

                try
                {
                    if (liveSession != null)
                    {
                        await liveSession.CancelAsync();
                        await liveSession.DisposeAsync();
                    }
                }
                catch (Exception ex)
                {
                    AppErrorLog.Write("GamepadCancel.Live", ex);
                }

                _gameChatPending = false;
                _gameChatFromKeyboard = false;
                try
                {
                    _liveCaption.HideAndClear();
                }
                catch
                {
                    // Caption overlay optional; cancel still proceeds below.
                }

                ResetPerSessionPadState();
            }
            finally
            {
                // Always returns to Idle and resyncs gamepad edges, so a button still held does
                // not count as a new press.
                _isStopping = false;
                SetState(TrayState.Idle);
                try
                {
                    _gamepadDictate.ResyncEdges();
                }
                catch
                {
                    // Keep gamepad watcher alive across transcription failures.
                }
            }
        }

        private void OnTranscriptionHotkeyPressed()
        {
            // Clears leftover game chat state first, so a plain dictation press is not routed into
            // game chat.
            ClearStaleGameChatRouting();
            // In hold mode a press during recording or Busy is ignored, and the new session has
            // silence auto-stop off. Toggle mode goes straight to the shared handler, where a
            // second press stops.
            if (_settings.DictateActivationMode == DictateActivationMode.HoldToTalk)
            {
                if (_recorder.IsRecording || _state == TrayState.Busy)
                {
                    return;
                }

                _forceManualStopForGamepadSession = true;
            }

            OnHotkeyPressed(VoiceAction.Transcribe);
        }

        private void OnTranscriptionHotkeyReleased()
        {
            // Only hold mode reacts to release, and only for a Transcribe recording. A released
            // dictate key does not stop a translate or agent recording.
            if (_settings.DictateActivationMode != DictateActivationMode.HoldToTalk)
            {
                return;
            }

            if (!_recorder.IsRecording || _recordingAction != VoiceAction.Transcribe)
            {
                return;
            }

            _ = StopAndProcessAsync();
        }

        private void OnGamepadDictateToggle()
        {
            // Hold mode: ignore during any session or pending game chat, mark the hold as pending
            // and start. Toggle mode: silence auto-stop is turned off only when this press starts
            // a recording.
            ClearStaleGameChatRouting();
            if (_settings.DictateActivationMode == DictateActivationMode.HoldToTalk)
            {
                if (_recorder.IsRecording || _state == TrayState.Busy || _gameChatPending)
                {
                    return;
                }

                _gamepadHoldSession = 1;
                _gamepadHoldStopWhenRecordingStarts = false;
                _forceManualStopForGamepadSession = true;
                OnHotkeyPressed(VoiceAction.Transcribe);
                return;
            }

            if (!_recorder.IsRecording)
            {
                _forceManualStopForGamepadSession = true;
            }

            OnHotkeyPressed(VoiceAction.Transcribe);
        }

        private void OnGamepadDictateReleased()
        {
            // Releases belonging to a game chat session are handled by OnGamepadGameChatReleased,
            // not here.
            if (_settings.DictateActivationMode != DictateActivationMode.HoldToTalk)
            {
                return;
            }

            if (_gameChatPending)
            {
                return;
            }

            // Released before recording started, for example while the license check was awaiting:
            // the stop is deferred until NoteGamepadHoldRecordingStarted.
            if (_gamepadHoldSession == 1 && !_recorder.IsRecording)
            {
                _gamepadHoldStopWhenRecordingStarts = true;
                return;
            }

            // A release with no recording and no pending start just clears the hold state.
            if (!_recorder.IsRecording)
            {
                _gamepadHoldSession = 0;
                _gamepadHoldStopWhenRecordingStarts = false;
                return;
            }

            _gamepadHoldSession = 0;
            _gamepadHoldStopWhenRecordingStarts = false;
            _ = StopAndProcessAsync();
        }

        private void OnGamepadGameChatReleased()
        {
            if (_settings.DictateActivationMode != DictateActivationMode.HoldToTalk)
            {
                return;
            }

            // Same deferred stop as dictate release, but only for a pending game chat hold.
            if (_gamepadHoldSession == 1 && _gameChatPending && !_recorder.IsRecording)
            {
                _gamepadHoldStopWhenRecordingStarts = true;
                return;
            }

            // A release with nothing to stop changes nothing. When not recording, leftover hold
            // state is also cleared.
            if (!_gameChatPending || !_recorder.IsRecording)
            {
                if (!_recorder.IsRecording)
                {
                    _gamepadHoldSession = 0;
                    _gamepadHoldStopWhenRecordingStarts = false;
                }

                return;
            }

            _gamepadHoldSession = 0;
            _gamepadHoldStopWhenRecordingStarts = false;
            _ = StopAndProcessAsync();
        }

        private void ResetPerSessionPadState()
        {
            // Clears all per-session routing and hold flags. It runs after every completed, failed
            // or cancelled stop.
            _gameChatPending = false;
            _gameChatFromKeyboard = false;
            _gamepadHoldSession = 0;
            _gamepadHoldStopWhenRecordingStarts = false;
        }

        private void NoteGamepadHoldRecordingStarted()
        {
            // Called right after the recorder enters Recording. In hold mode it promotes a pending
            // hold to 2, or stops immediately if the release already arrived.
            if (_settings.DictateActivationMode != DictateActivationMode.HoldToTalk)
            {
                return;
            }

            if (_gamepadHoldSession == 1)
            {
                _gamepadHoldSession = 2;
            }

            // For example: press sets the hold to 1, release during startup sets the deferred
            // flag, and the recording then starts and stops at once. Under 0.25 s the result is
            // discarded without a message in hold mode.
            if (_gamepadHoldStopWhenRecordingStarts)
            {
                _gamepadHoldStopWhenRecordingStarts = false;
                _gamepadHoldSession = 0;
                _ = StopAndProcessAsync();
            }
        }

        /// <summary>
        /// async void bridge for event handlers. Exceptions from HandleHotkeyPressedAsync are not
        /// returned to the raising event.
        /// </summary>
        private async void OnHotkeyPressed(VoiceAction requestedAction)
        {
            await HandleHotkeyPressedAsync(requestedAction);
        }

        /// <summary>While the agent buddy is speaking, the dictate hotkey stops speech and consumes the press (tap, don't record).</summary>
        private bool TryInterruptAgentSpeech()
        {
            // The gate decides from whether the speaker is currently talking. A consumed press
            // cancels speech and reports true, so the caller does not record.
            if (!_speechGate.TryInterrupt(_agentSpeaker?.IsSpeaking ?? false))
            {
                return false;
            }

            _agentSpeaker?.Cancel();
            AppErrorLog.Write("Agent", "Speech stopped by hotkey");
            return true;
        }

        private async Task HandleHotkeyPressedAsync(VoiceAction requestedAction)
        {
            // Agent presses are dropped when agent features are off. When not recording, a press
            // first interrupts speech, then the routing decision can ignore it or report not
            // ready.
            if (requestedAction == VoiceAction.Agent && !_agentAvailable)
            {
                return;
            }

            if (requestedAction == VoiceAction.Agent && !_recorder.IsRecording && TryInterruptAgentSpeech())
            {
                return;
            }

            if (requestedAction == VoiceAction.Agent && !_recorder.IsRecording)
            {
                switch (AgentRouting.Decide(_settings.AgentEnabled, _agent.Status))
                {
                    case AgentRoute.Ignore:
                        return;
                    case AgentRoute.NotReady:
                        _tray.ShowBalloonTip(
                            3000,
                            "Peltevel",
                            AgentRouting.NotReadyMessage(_settings.AgentEnabled, _agent.Status, _agent.Setup?.Fraction, _agent.FailureText),
                            ToolTipIcon.Info);
                        return;
                }
            }

            // The agent always uses cloud transcription, even in Local mode.
            var isLocalMode = _settings.TranscriptionMode == TranscriptionMode.Local &&
                              requestedAction != VoiceAction.Agent;
            var localUsesGpu = false;
            // A missing account opens Settings. These gates, including the local license and asset
            // checks, run on every press, including the press that stops a recording.
            if (string.IsNullOrWhiteSpace(_settings.ApiBaseUrl) ||
                string.IsNullOrWhiteSpace(_settings.AccessToken))
            {
                _tray.ShowBalloonTip(4000, "Peltevel account needed", "Connect your Peltevel account first - opening Settings.", ToolTipIcon.Warning);
                OpenSettings();
                return;
            }

            if (isLocalMode)
            {
                var licenseBlock = await EnsureLocalLicenseAsync();
                if (licenseBlock != null)
                {
                    // An entitlement failure offers the pricing page. Other license messages are
                    // shown as a balloon.
                    if (licenseBlock.Contains("Open pricing", StringComparison.OrdinalIgnoreCase))
                    {
                        OfferPlanUpgrade(licenseBlock);
                    }
                    else
                    {
                        _tray.ShowBalloonTip(5000, "Peltevel", licenseBlock, ToolTipIcon.Info);
                    }

                    return;
                }
            }

            if (isLocalMode)
            {
                // The GPU files are required only when the resolved device is Cuda12.
                localUsesGpu = LocalComputeDetector.Resolve(_settings.LocalComputeDevice) == LocalComputeDevice.Cuda12;
                if (!EnsureLocalAssetsReady(localUsesGpu))
                {
                    _tray.ShowBalloonTip(3000, "Local download needed", "Download the Local files in Settings before using Local transcription.", ToolTipIcon.Info);
                    return;
                }
            }

            // Presses during processing are ignored. Cancelling happens through the mic button or
            // gamepad cancel instead.
            if (_state == TrayState.Busy)
            {
                return;
            }

            var guide = ShortcutGuideForm.Active;
            // The practice guide can refuse actions it does not teach. This applies only to
            // starting, never to stopping.
            if (guide != null && !_recorder.IsRecording && !guide.Accepts(requestedAction))
            {
                return;
            }

            if (!_recorder.IsRecording)
            {
                // The action is recorded before the session is built, so hold handlers and the
                // tray text see it.
                _recordingAction = requestedAction;
                if (isLocalMode)
                {
                    // The engine is initialized before each local recording. A failure aborts
                    // before the recorder starts.
                    try
                    {
                        var device = LocalComputeDetector.Resolve(_settings.LocalComputeDevice);
                        await _localTranscription.InitializeAsync(device);
                    }
                    catch (Exception ex)
                    {
                        NotifyError("Could not initialize local transcription: " + ex.Message);
                        return;
                    }

                    var session = new LocalTranscriptionSession(
                        _localTranscription,
                        _settings.Language,
                        requestedAction == VoiceAction.Translate);
                    session.ProgressChanged += OnSessionProgressChanged;
                    _localTranscriptionSession = session;
                }
                else if (_settings.CloudDictationStyle == CloudDictationStyle.ObsidianLive &&
                         requestedAction == VoiceAction.Transcribe)
                {
                    var sessionVocabulary = WithSlashVocabulary(SpellingPrompt.VocabularyTerms(_settings.SpellingPrompt));
                    var live = new LiveTranscriptionSession(
                        _api,
                        _settings.ApiBaseUrl,
                        _settings.AccessToken,
                        _settings.LiveSmartEnabled,
                        sessionVocabulary,
                        _settings.GeminiLanguageCodes);
                    // Interim text only updates the caption. It is posted to the hotkey form
                    // because it arrives from the session.
                    live.InterimUpdated += text =>
                    {
                        try
                        {
                            _hotkeyForm.BeginInvoke(new Action(() =>
                            {
                                _liveCaption.SetInterim(text);
                                _liveCaption.FollowOverlay(
                                    _overlay.PillAnchorLeft,
                                    _overlay.Top,
                                    _overlay.Width,
                                    _overlay.Height);
                            }));
                        }
                        catch
                        {
                            // Window may be disposing.
                        }
                    };
                    // Each final segment is added to the caption and typed immediately when focus
                    // allows. In game chat mode typing waits, because the whole text goes through
                    // FinishGameChatInsertAsync at stop.
                    live.FinalCommitted += text =>
                    {
                        try
                        {
                            _hotkeyForm.BeginInvoke(new Action(async () =>
                            {
                                _liveCaption.AppendFinal(text);
                                _liveCaption.FollowOverlay(
                                    _overlay.PillAnchorLeft,
                                    _overlay.Top,
                                    _overlay.Width,
                                    _overlay.Height);
                                if (_gameChatPending)
                                {
                                    return;
                                }

                                var target = ResolveInsertTarget("Live final", log: false);
                                if (!target.CanInsert)
                                {
                                    return;
                                }

                                // The slash-normalized segment is joined with spacing before it is
                                // typed. Empty results type nothing.
                                var chunk = JoinLiveInsert(PushLivePhrase(text), ref _liveInsertNeedsSpace);
                                if (chunk.Length > 0)
                                {
                                    await TextInserter.InsertAsync(chunk, target.Mode);
                                    CompleteFirstUseHint();
                                }
                            }));
                        }
                        catch
                        {
                            // Window may be disposing.
                        }
                    };
                    // Live failures stop the recording with the failure message, through the same
                    // path as recorder errors.
                    live.Failed += message => RequestStopFromRecorder(message);
                    _liveTranscriptionSession = live;
                    // Spacing and phrase state are reset for the new session, and the caption
                    // opens next to the overlay pill.
                    _liveInsertNeedsSpace = false;
                    _livePhrases = new LivePhraseStream(_settings.SlashCommandsEnabled, _settings.SlashCommandMappings);
                    _liveCaption.ShowSession(
                        _overlay.PillAnchorLeft,
                        _overlay.Top,
                        _overlay.Width,
                        _overlay.Height);
                    // The connection is observed separately and not awaited. The recorder starts
                    // below while the live connection is still opening.
                    _ = ObserveLiveStartAsync(live);
                }
                else
                {
                    // Batch cloud session with language and spelling prompt. Chunks are queued as
                    // the recorder completes them.
                    var options = new TranscribeOptions
                    {
                        Language = _settings.Language,
                        Prompt = _settings.SpellingPrompt
                    };
                    var session = new TranscriptionSession(
                        _api,
                        requestedAction,
                        _settings.ApiBaseUrl,
                        _settings.AccessToken,
                        options);
                    session.ProgressChanged += OnSessionProgressChanged;
                    _transcriptionSession = session;
                }

                try
                {
                    var liveRecording = _liveTranscriptionSession != null;
                    // The live flag tells the recorder whether this session needs streamed PCM
                    // frames.
                    _recorder.Start(_settings.MicrophoneName, liveRecording);
                }
                catch (Exception ex)
                {
                    // A failed mic start cancels and clears whichever session was just created, so
                    // no session is left without a recording.
                    var cloudSession = _transcriptionSession;
                    if (cloudSession != null)
                    {
                        _transcriptionSession = null;
                        await cloudSession.CancelAsync();
                    }

                    var localSession = _localTranscriptionSession;
                    if (localSession != null)
                    {
                        _localTranscriptionSession = null;
                        await localSession.CancelAsync();
                    }

                    var failedLive = _liveTranscriptionSession;
                    if (failedLive != null)
                    {
                        _liveTranscriptionSession = null;
                        await failedLive.CancelAsync();
                        await failedLive.DisposeAsync();
                        _liveCaption.HideAndClear();
                    }

                    NotifyError("Microphone error: " + ex.Message);
                    return;
                }

                // The silence detector is reset: no speech yet, and the last-voice time is now.
                Volatile.Write(ref _speechDetected, 0);
                Volatile.Write(ref _lastVoiceTicks, DateTime.UtcNow.Ticks);
                var sessionWarning = _liveTranscriptionSession != null
                    ? LiveTranscriptionSession.SessionWarningTime
                    : RecordingLimits.SessionWarningTime;
                // The warning fires at the live or batch warning time for this session.
                _sessionWarningTimer.Interval = (int)sessionWarning.TotalMilliseconds;
                _sessionWarningTimer.Start();
                if (ShouldAutoStopOnSilence)
                {
                    _silenceCheckTimer.Start();
                }

                _resultWindow.HideResult();
                SetState(TrayState.Recording);
                // Must follow SetState so a deferred hold release is seen only once recording is
                // really running.
                NoteGamepadHoldRecordingStarted();
                AppErrorLog.Write("Session", $"{RouteLabel(requestedAction)} started ({(isLocalMode ? "local" : _liveTranscriptionSession != null ? "cloud live" : "cloud")}{(ShortcutGuideForm.Active != null ? ", practice tour" : "")})");
            }
            else if (requestedAction == _recordingAction)
            {
                await StopAndProcessAsync();
            }
        }

        private void OnPcmFrame(byte[] buffer, int count)
        {
            // Frames are forwarded only while a live session exists. Otherwise they are dropped.
            _liveTranscriptionSession?.AppendPcm(buffer, count);
        }

        /// <summary>Adds a leading space only when the previous live insert did not end in whitespace.</summary>
        private static string JoinLiveInsert(string text, ref bool needsSpace)
        {
            // For example: first segment "Hello" with needsSpace false gives "Hello", and the next
            // segment "world." gives " world.". Because the text is trimmed, needsSpace ends true
            // after any non-empty chunk.
            var trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return "";
            }

            if (needsSpace && !char.IsWhiteSpace(trimmed[0]))
            {
                trimmed = " " + trimmed;
            }

            needsSpace = !char.IsWhiteSpace(trimmed[^1]);
            return trimmed;
        }

        private async Task ObserveLiveStartAsync(LiveTranscriptionSession live)
        {
            try
            {
                // Cancellation ends quietly. Other failures are cleaned up here only if this is
                // still the current session and the recorder is not running, since otherwise the
                // Failed event and stop path own the cleanup.
                await live.StartAsync();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                // Failed/ConnectFailed handled via RequestStopFromRecorder; ignore if superseded.
                if (!ReferenceEquals(_liveTranscriptionSession, live) || _recorder.IsRecording)
                {
                    return;
                }

                _liveTranscriptionSession = null;
                try
                {
                    await live.CancelAsync();
                    await live.DisposeAsync();
                }
                catch
                {
                    // Best-effort cleanup.
                }

                _liveCaption.HideAndClear();
                SetState(TrayState.Idle);
            }
        }

        private async Task StopAndProcessAsync()
        {
            // Silence auto-stop is cleared even when the call returns early, so the guard below
            // cannot leave it set.
            _forceManualStopForGamepadSession = false;
            if (_isStopping || !_recorder.IsRecording)
            {
                return;
            }

            // Busy is entered before any await, and the re-entry guard keeps a second stop from
            // interleaving with this one.
            _isStopping = true;
            _cancelDuringBusy = false;
            _sessionWarningTimer.Stop();
            _silenceCheckTimer.Stop();
            SetState(TrayState.Busy);

            var session = _transcriptionSession;
            var localSession = _localTranscriptionSession;
            var liveSession = _liveTranscriptionSession;
            // A recording with no session shows an error and restores Idle directly.
            if (session == null && localSession == null && liveSession == null)
            {
                NotifyError("The transcription session was not available.");
                SetState(TrayState.Idle);
                _isStopping = false;
                ResetPerSessionPadState();
                return;
            }

            try
            {
                RecordingStopResult stopResult;
                try
                {
                    stopResult = _recorder.Stop();
                }
                catch (Exception ex)
                {
                    // If the recorder fails to stop, all sessions are cancelled and an error is
                    // shown. The finally still resets state.
                    if (session != null)
                    {
                        await session.CancelAsync();
                    }

                    if (localSession != null)
                    {
                        await localSession.CancelAsync();
                    }

                    if (liveSession != null)
                    {
                        await liveSession.CancelAsync();
                        await liveSession.DisposeAsync();
                    }

                    NotifyError("Microphone error: " + ex.Message);
                    return;
                }

                // Recordings under 0.25 s are discarded. For example, a 0.2 s tap is dropped
                // without a message in hold mode, while toggle mode explains through the guide or
                // a balloon.
                if (stopResult.DurationSeconds < 0.25)
                {
                    if (stopResult.FinalChunk != null)
                    {
                        TryDelete(stopResult.FinalChunk.Path);
                    }

                    if (session != null)
                    {
                        await session.CancelAsync();
                    }

                    if (localSession != null)
                    {
                        await localSession.CancelAsync();
                    }

                    if (liveSession != null)
                    {
                        await liveSession.CancelAsync();
                        await liveSession.DisposeAsync();
                    }

                    var tooShortHoldMode = _settings.DictateActivationMode == DictateActivationMode.HoldToTalk;
                    if (tooShortHoldMode)
                    {
                        return;
                    }

                    var guide = ShortcutGuideForm.Active;
                    if (guide != null)
                    {
                        guide.NotifyFailed("That was too quick. Press once to start, then again when you finish.");
                    }
                    else
                    {
                        _tray.ShowBalloonTip(2000, "Peltevel", "That was too quick. Press once to start, then again when you finish.", ToolTipIcon.Info);
                    }

                    return;
                }

                // The live path ends here. Text was already typed segment by segment, so only the
                // remaining flush is inserted.
                if (liveSession != null)
                {
                    // A session that never connected is discarded. Its Failed event already
                    // reported the error.
                    if (liveSession.ConnectFailed)
                    {
                        await liveSession.CancelAsync();
                        await liveSession.DisposeAsync();
                        return;
                    }

                    // Signals end of audio, then waits for the final transcript before disposing.
                    await liveSession.SignalAudioStreamEndAsync();
                    var liveResult = await liveSession.CompleteAsync();
                    await liveSession.DisposeAsync();

                    var liveText = liveResult.Text.Trim();
                    if (liveText.Length == 0)
                    {
                        _gameChatPending = false;
                        _gameChatFromKeyboard = false;
                        _tray.ShowBalloonTip(2000, "Peltevel", "No speech detected.", ToolTipIcon.Info);
                        return;
                    }

                    // Live usage is recorded in history only. It is not queued for server sync.
                    var liveWords = VoiceInputApiClient.CountWords(liveText);
                    _usageHistory.Record("live", stopResult.DurationSeconds, liveWords, DateTimeOffset.UtcNow);

                    var liveGuide = ShortcutGuideForm.Active;
                    // The guide, then game chat, can take the full text before normal routing.
                    if (liveGuide != null && liveGuide.TryAcceptTranscript(liveText))
                    {
                        return;
                    }

                    if (_gameChatPending)
                    {
                        await FinishGameChatInsertAsync(liveText);
                        return;
                    }

                    // Any phrase still held by the stream is typed now, and the stream is dropped.
                    var flush = _livePhrases?.Flush() ?? "";
                    _livePhrases = null;
                    if (flush.Length > 0)
                    {
                        LogPhraseDebug("Live flush", flush, flush);
                        var flushTarget = ResolveInsertTarget("Live flush", log: false);
                        if (flushTarget.CanInsert)
                        {
                            await TextInserter.InsertAsync(JoinLiveInsert(flush, ref _liveInsertNeedsSpace), flushTarget.Mode);
                        }
                    }

                    // Without an editable target, the full text goes to the result window. With
                    // one, only the optional Enter follows.
                    if (!ResolveInsertTarget("Dictate (Live)").CanInsert)
                    {
                        _resultWindow.ShowResult(FixSlashCommands(liveText, gameChat: false), _overlay.Left, _overlay.Top, _overlay.Width, _overlay.Height);
                    }
                    else
                    {
                        MaybeSendEnterAfterInsert();
                        _resultWindow.HideResult();
                    }

                    CompleteFirstUseHint();
                    return;
                }

                // The final partial chunk goes to whichever session exists, with local taking
                // precedence.
                if (stopResult.FinalChunk != null)
                {
                    if (localSession != null)
                    {
                        localSession.QueueChunk(stopResult.FinalChunk);
                    }
                    else
                    {
                        session?.QueueChunk(stopResult.FinalChunk);
                    }
                }

                TranscriptionSessionResult result;
                // At least one session exists and the live path already returned, so session is
                // non-null when localSession is null.
                if (localSession != null)
                {
                    result = await localSession.CompleteAsync();
                }
                else
                {
                    result = await session!.CompleteAsync();
                }
                var text = result.Text.Trim();
                // Local usage is both queued for server sync and recorded in history. Cloud usage
                // is only recorded in history. Empty text records nothing.
                if (localSession != null && text.Length > 0)
                {
                    var localWords = VoiceInputApiClient.CountWords(text);
                    var localRecordedAt = DateTimeOffset.UtcNow;
                    _usageQueue.Enqueue(stopResult.DurationSeconds, localWords, localRecordedAt);
                    _usageHistory.Record("local", stopResult.DurationSeconds, localWords, localRecordedAt);
                    _ = SyncPendingUsageAsync();
                }
                else if (session != null && text.Length > 0)
                {
                    var cloudWords = VoiceInputApiClient.CountWords(text);
                    _usageHistory.Record("cloud", stopResult.DurationSeconds, cloudWords, DateTimeOffset.UtcNow);
                }
                if (text.Length == 0)
                {
                    _gameChatPending = false;
                    _gameChatFromKeyboard = false;
                    var guide = ShortcutGuideForm.Active;
                    if (guide != null)
                    {
                        guide.NotifyFailed("No speech detected. Press the keys and try again.");
                    }
                    else
                    {
                        _tray.ShowBalloonTip(2000, "Peltevel", "No speech detected.", ToolTipIcon.Info);
                    }

                    return;
                }

                // Agent recordings go to the agent before the guide and cancel checks below.
                if (_recordingAction == VoiceAction.Agent)
                {
                    AppErrorLog.Write("Agent", $"Sending prompt ({VoiceInputApiClient.CountWords(text)} words)");
                    await SendToAgentAsync(text);
                    return;
                }

                // The practice guide can take the transcript, and it still does so after a
                // busy-cancel.
                var guideForResult = ShortcutGuideForm.Active;
                if (guideForResult != null && guideForResult.TryAcceptTranscript(text))
                {
                    AppErrorLog.Write("Insert", $"{RouteLabel(_recordingAction)}: practice tour accepted result ({VoiceInputApiClient.CountWords(text)} words)");
                    return;
                }

                // A mic click during processing drops the text here.
                if (_cancelDuringBusy)
                {
                    AppErrorLog.Write("Insert", "Skipping text insertion due to cancellation");
                    return;
                }

                if (_gameChatPending)
                {
                    await FinishGameChatInsertAsync(text);
                    return;
                }

                // The target is resolved after transcription, so it reflects the window focused
                // now rather than when recording started.
                var target = ResolveInsertTarget(RouteLabel(_recordingAction));
                if (target.CanInsert)
                {
                    await InsertIntoTargetAsync(FixSlashCommands(text, gameChat: false), target);
                    MaybeSendEnterAfterInsert();
                    _resultWindow.HideResult();
                    CompleteFirstUseHint();
                }
                else
                {
                    _resultWindow.ShowResult(FixSlashCommands(text, gameChat: false), _overlay.Left, _overlay.Top, _overlay.Width, _overlay.Height);
                    CompleteFirstUseHint();
                }
            }
            catch (LongTranscriptionException ex)
            {
                // The innermost message is added in parentheses when it differs. Any partial
                // transcript is shown in the result window.
                var inner = InnermostMessage(ex);
                NotifyError(string.IsNullOrWhiteSpace(inner) || inner == ex.Message
                    ? ex.Message
                    : $"{ex.Message} ({inner})");
                if (!string.IsNullOrWhiteSpace(ex.PartialText))
                {
                    _resultWindow.ShowResult(
                        ex.PartialText,
                        _overlay.Left,
                        _overlay.Top,
                        _overlay.Width,
                        _overlay.Height);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when user cancels a busy transcription
                return;
            }
            catch (Exception ex)
            {
                NotifyError(ex.Message);
            }
            finally
            {
                // The same cleanup runs on every path: sessions cleared, caption hidden, flags
                // reset, Idle restored and gamepad edges resynced.
                _transcriptionSession = null;
                _localTranscriptionSession = null;
                _liveTranscriptionSession = null;
                _liveInsertNeedsSpace = false;
                _liveCaption.HideAndClear();
                _isStopping = false;
                _cancelDuringBusy = false;
                ResetPerSessionPadState();
                SetState(TrayState.Idle);
                try
                {
                    _gamepadDictate.ResyncEdges();
                }
                catch
                {
                    // Keep hold watcher alive for the next push-to-talk session.
                }
            }
        }

        private void SetState(TrayState state)
        {
            _state = state;
            // Active states show the overlay first. Going idle with nothing to show takes the
            // delayed hide path, which also sets the overlay's idle look.
            if (state != TrayState.Idle)
            {
                ApplyOverlayVisibility(immediate: false);
            }

            if (state == TrayState.Idle && !OverlayShouldBeVisible && _overlay.IsVisible)
            {
                HideOverlayAfterActiveState();
            }
            else
            {
                _overlay.SetState(state);
                if (state == TrayState.Idle)
                {
                    ApplyOverlayVisibility(immediate: false);
                }
            }

            // The mic button, guide, hint visibility, tray icon and tooltip are updated on every
            // transition.
            _overlay.SetMicState(state);
            ShortcutGuideForm.Active?.SetPipelineState(state);
            if (_firstUseHint is { IsDisposed: false })
            {
                // The hint is shown only while idle and still pending. It is hidden during
                // recording and processing.
                _firstUseHint.Visible = state == TrayState.Idle && _settings.ShowFirstUseHint;
            }

            _tray.Icon = state == TrayState.Recording ? _recordingIcon : state == TrayState.Busy ? _busyIcon : _idleIcon;
            UpdateTrayText();
        }

        private void UpdateTrayText()
        {
            // Cloud session counts take precedence over local ones. Live sessions report 0.
            var completed = _transcriptionSession?.CompletedCount ?? _localTranscriptionSession?.CompletedCount ?? 0;
            var queued = _transcriptionSession?.QueuedCount ?? _localTranscriptionSession?.QueuedCount ?? 0;
            // For example, Busy translating with 1 of 3 parts done reads "translating 1/3 parts".
            // A single part shows no counter.
            var text = _state switch
            {
                TrayState.Recording when completed > 0 => $"Peltevel recording - {completed} part{(completed == 1 ? "" : "s")} ready",
                TrayState.Recording => "Peltevel recording",
                TrayState.Busy when queued > 1 && _recordingAction == VoiceAction.Translate => $"Peltevel translating {completed}/{queued} parts",
                TrayState.Busy when queued > 1 => $"Peltevel transcribing {completed}/{queued} parts",
                TrayState.Busy when _recordingAction == VoiceAction.Translate => "Peltevel translating",
                TrayState.Busy => "Peltevel transcribing",
                _ => "Peltevel"
            };
            SetTrayText(text);
        }

        private void SetTrayText(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                _tray.Text = "Peltevel";
                return;
            }

            // Characters above code 127 are removed. Empty results fall back to the app name.
            var ascii = new string(text.Where(ch => ch <= 127).ToArray()).Trim();
            if (ascii.Length == 0)
            {
                ascii = "Peltevel";
            }

            // Text over 127 characters becomes its first 124 plus "...". For example, 130
            // characters become 127.
            _tray.Text = ascii.Length > 127 ? ascii[..124] + "..." : ascii;
        }

        private void NotifyError(string message)
        {
            // Quota-style messages are replaced with one standard message that depends on whether
            // a local license is valid.
            if (LooksLikeQuotaExceeded(message))
            {
                message = VoiceInputApiClient.QuotaExceededMessage(LocalLicense.AllowsLocal(_settings.LocalLicense, _settings.AccessToken));
            }

            _tray.ShowBalloonTip(5000, "Peltevel error", message, ToolTipIcon.Error);
        }

        private static bool LooksLikeQuotaExceeded(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            // Matches either marker phrase, ignoring case. Blank messages never match.
            return message.Contains("transcription limit", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Free cloud words", StringComparison.OrdinalIgnoreCase);
        }

        private void OfferPlanUpgrade(string message)
        {
            var choice = MessageBox.Show(
                $"{message} Click OK to choose a plan in your browser.",
                "Plan needed",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);
            if (choice != DialogResult.OK)
            {
                return;
            }

            // Trailing slashes are trimmed so the pricing path is joined with exactly one slash. A
            // blank base URL uses the built-in default.
            var baseUrl = (_settings.ApiBaseUrl ?? "").Trim().TrimEnd('/');
            var url = string.IsNullOrWhiteSpace(baseUrl)
                ? "https://service.example/pricing"
                : baseUrl + "/pricing";
            try
            {
                // Opens the URL in the default browser through shell execute. A failure appears as
                // an error balloon.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                NotifyError(ex.Message);
            }
        }

        private static string InnermostMessage(Exception exception)
        {
            // Follows InnerException down to the deepest exception in the chain.
            var current = exception;
            while (current.InnerException != null)
            {
                current = current.InnerException;
            }

            return current.Message;
        }

        private static void TryDelete(string path)
        {
            // Deletion failures are ignored, and an undeletable chunk file is left on disk.
            try { File.Delete(path); } catch { }
        }

        private async Task SyncPendingUsageAsync()
        {
            // Nothing is sent without an account. At most 10 events go per call, each
            // independently. For example, 25 pending events take three calls.
            if (string.IsNullOrWhiteSpace(_settings.ApiBaseUrl) || string.IsNullOrWhiteSpace(_settings.AccessToken))
            {
                return;
            }

            var pending = _usageQueue.GetPending();
            if (pending.Count == 0)
            {
                return;
            }

            foreach (var evt in pending.Take(10).ToList())
            {
                try
                {
                    if (await _api.SyncLocalUsageEventAsync(evt, _settings.ApiBaseUrl, _settings.AccessToken))
                    {
                        // An event is marked synced only when the server confirms it. Exceptions
                        // leave it queued for the next run.
                        _usageQueue.MarkSynced(evt.ClientEventId);
                    }
                }
                catch
                {
                    // Stay queued for the next online interval.
                }
            }
        }

        private void ExitApp()
        {
            // Shutdown order: detach the display hook, release the model, hide the tray icon, then
            // close windows and the agent. Each step is guarded, and Environment.Exit ends the
            // process at the end.
            try { Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged; } catch { }
            ReleaseLocalModel();
            _tray.Visible = false;
            if (_firstUseHint is { IsDisposed: false })
            {
                _firstUseHint.Close();
            }

            try { _overlay.Close(); } catch { }
            try { _liveCaption.Close(); } catch { }
            try { _resultWindow.Close(); } catch { }
            try { System.Windows.Application.Current?.Shutdown(); } catch { }
            try { _agentSpeaker?.Dispose(); } catch { }
            try { _agentWindow?.Close(); } catch { }
            try { _agent.Dispose(); } catch { }
            Environment.Exit(0);
        }

        private void ReleaseLocalModel()
        {
            try
            {
                // Each session gets a short bounded wait, 2 s for local and 1 s for cloud, so exit
                // cannot hang on cancellation.
                var localSession = _localTranscriptionSession;
                if (localSession != null)
                {
                    _localTranscriptionSession = null;
                    Task.Run(localSession.CancelAsync).Wait(TimeSpan.FromSeconds(2));
                }
            }
            catch
            {
                // Exit should still succeed when cancellation is blocked or the session is already gone.
            }

            try
            {
                var cloudSession = _transcriptionSession;
                if (cloudSession != null)
                {
                    _transcriptionSession = null;
                    Task.Run(cloudSession.CancelAsync).Wait(TimeSpan.FromSeconds(1));
                }
            }
            catch
            {
                // Exit should still succeed.
            }

            // Collect, wait for finalizers, collect again, so objects released by finalizers are
            // reclaimed too after the model is released.
            _localTranscription.ReleaseModel();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        private void ApplyGamepad()
        {
            // Migration runs before Apply so the watcher never sees stale raw-device button
            // indices.
            MigrateLegacyXboxGamepadSettings();
            _gamepadDictate.Apply(_settings);
            // A device is selected only when gamepad dictation is on, a device is saved, and at
            // least one button index is assigned (0 or higher).
            if (_settings.GamepadDictateEnabled &&
                !string.IsNullOrWhiteSpace(_settings.GamepadDeviceId) &&
                (_settings.GamepadButtonIndex >= 0 ||
                 _settings.GamepadConfirmButtonIndex >= 0 ||
                 _settings.GamepadGameChatButtonIndex >= 0 ||
                 _settings.GamepadCancelButtonIndex >= 0))
            {
                try
                {
                    _gamepadDictate.SetSelectedDevice(_settings.GamepadDeviceId);
                }
                catch
                {
                    // Persisted device selection failed — defaults from Apply still work.
                }

                try
                {
                    _gamepadDictate.ResyncEdges();
                }
                catch
                {
                    // Edge resync is informational; selection already stayed valid.
                }
            }
        }

        /// <summary>
        /// GamepadButtonIndex belongs to the current controller. After raw ↔ XInput
        /// fallback, stale indices match the wrong source and show a second checkmark.
        /// </summary>
        private void MigrateLegacyXboxGamepadSettings()
        {
            var rawId = _settings.GamepadDeviceId ?? "";
            // Devices already saved with an xinput: id are left alone. With no controllers
            // connected, nothing changes.
            if (rawId.StartsWith("xinput:", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var connected = XInputReader.ListConnectedUsers();
            if (connected.Count == 0)
            {
                return;
            }

            var savedName = _settings.GamepadDeviceName ?? "";
            // Combined with the fallback below, every raw: id ends up migrated. Non-raw,
            // non-xinput ids are left alone.
            var isRawXboxId = rawId.StartsWith("raw:", StringComparison.OrdinalIgnoreCase) &&
                (rawId.Contains("wgi/nrid", StringComparison.OrdinalIgnoreCase) ||
                 rawId.Contains("045E", StringComparison.OrdinalIgnoreCase) ||
                 rawId.Contains("045e", StringComparison.OrdinalIgnoreCase) ||
                 savedName.Contains("Xbox", StringComparison.OrdinalIgnoreCase) ||
                 savedName.Contains("HID-compliant game controller", StringComparison.OrdinalIgnoreCase));

            // Any device saved before XInput support was added — there were no virtual
            // xinput: devices then, so a raw: id is always the old broken HID source.
            if (!isRawXboxId && rawId.StartsWith("raw:", StringComparison.OrdinalIgnoreCase))
            {
                isRawXboxId = true;
            }

            if (!isRawXboxId)
            {
                return;
            }

            // Moves to the first connected controller and clears every button binding to -1 and an
            // empty label, so the user picks buttons again in Settings.
            _settings.GamepadDeviceId = "xinput:" + connected[0];
            if (string.IsNullOrWhiteSpace(savedName) ||
                savedName.Contains("HID-compliant", StringComparison.OrdinalIgnoreCase))
            {
                _settings.GamepadDeviceName = "Xbox Controller";
            }

            _settings.GamepadButtonIndex = -1;
            _settings.GamepadButtonModifiers = Array.Empty<int>();
            _settings.GamepadCancelButtonIndex = -1;
            _settings.GamepadCancelButtonModifiers = Array.Empty<int>();
            _settings.GamepadCancelButtonLabel = "";
            _settings.GamepadButtonLabel = "";
            _settings.GamepadConfirmButtonIndex = -1;
            _settings.GamepadConfirmButtonModifiers = Array.Empty<int>();
            _settings.GamepadConfirmButtonLabel = "";
            _settings.GamepadGameChatButtonIndex = -1;
            _settings.GamepadGameChatButtonModifiers = Array.Empty<int>();
            _settings.GamepadGameChatButtonLabel = "";

            try
            {
                _store.Save(_settings);
            }
            catch
            {
                // Migration is best-effort; the user can re-select controller + target in Settings.
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases timers, hotkeys, gamepad, agent, recorder and model first, then closes
                // only the windows that loaded, and finally removes the tray icon and disposes the
                // icons.
                try { Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged; } catch { }
                _silenceCheckTimer.Dispose();
                _sessionWarningTimer.Dispose();
                _updateCheckTimer.Dispose();
                _usageSyncTimer.Dispose();
                _hotkeyForm.Dispose();
                _gamepadDictate.Dispose();
                _agentSpeaker?.Dispose();
                try { _agentWindow?.Close(); } catch { }
                _agent.Dispose();
                _recorder.Dispose();
                _localTranscription.ReleaseModel();
                _localTranscription.Dispose();
                try { if (_overlay.IsLoaded) _overlay.Close(); } catch { }
                try { if (_liveCaption.IsLoaded) _liveCaption.Close(); } catch { }
                try { if (_resultWindow.IsLoaded) _resultWindow.Close(); } catch { }
                _tray.Visible = false;
                _tray.Dispose();
                _idleIcon.Dispose();
                _recordingIcon.Dispose();
                _busyIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
