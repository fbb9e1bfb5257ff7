/*
 * Holds the services and settings the windows bind to and runs each turn of the conversation. A
 * turn captures the screens, adds the question to the history, then posts the whole conversation
 * to the Worker's /chat for up to twelve rounds, handing every tool call to the agent manager. The
 * final reply is stripped of markup and stored. Its drawings, models and timed marks are then
 * parsed and started as the reply is spoken through /tts. Spoken questions, dictation and the
 * showcase share VoiceState with turns, and a turn always ends by clearing the lasso and
 * attachment and going back to Idle.
 */
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using IxvoLin.Models;
using IxvoLin.Services;

namespace IxvoLin;

/// <summary>
/// Evronix itself: it holds the services every window uses, keeps the conversation, and runs a
/// turn from a question (spoken or typed) through the screens, the Worker's reply, the agent's
/// tools, the drawings and marks, to the spoken answer.
/// </summary>
public sealed class CompanionManager : INotifyPropertyChanged, IScreenAnnotationSource
{
    /// <summary>
    /// The normal reply and showcase speed; replies with drawings or models use
    /// EvronixSketches.SketchingSpeakingSpeed instead.
    /// </summary>
    private const double SpeakingSpeed = 0.95;
    /// <summary>
    /// Caps the /chat requests in one turn: if the twelfth answer still asks for tools, the loop
    /// ends and that answer's reply text is used as it stands.
    /// </summary>
    private const int MaxToolRounds = 12;
    /// <summary>
    /// A 30,000-character attachment sends only its first 20,000 characters, followed by a cut
    /// marker.
    /// </summary>
    private const int MaxAttachedCharacters = 20_000;
    /// <summary>
    /// Used only for text-to-speech requests; the two-minute timeout applies per request and
    /// surfaces as a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>One line about each capability, in the panel's order.</summary>
    private static readonly string[] ShowcaseLines =
    {
        "I can see your screen, so ask me about anything you're looking at.",
        "I can draw on your screen: circles, arrows and marks on exactly what I mean.",
        "I can walk you through something step by step, at your pace.",
        "I can do things for you: open apps, play music, find files, check your calendar.",
        "Hold Alt and Shift anywhere and I'll type what you say.",
        "I can handle whole tasks, and keep them as agents you can pick up later.",
        "I remember what matters to you from one conversation to the next.",
        "And if you want, turn on roast mode and I'll roast you.",
    };

    /// <summary>
    /// Guarded by locking on the list itself; every read and write here takes that lock, and
    /// History hands out copies.
    /// </summary>
    private readonly List<ConversationTurn> _history = new();
    private CompanionVoiceState _voiceState;
    /// <summary>
    /// Null until a balance read succeeds, which leaves TokenBalanceText empty.
    /// </summary>
    private int? _tokenBalance;
    private bool _isOutOfCredits, _paused, _microphonePermissionNeeded;
    private EvronixPricing _pricing = EvronixPricing.Current;
    private SpeechProblem _speechProblem;
    private string _speechProblemMessage = "";
    private string? _deepThinkingLabel;
    private IReadOnlyList<ScreenAnnotation> _annotations = [];
    /// <summary>
    /// Lets a second showcase call cancel the one already speaking.
    /// </summary>
    private CancellationTokenSource? _showcase;
    /// <summary>
    /// Set only once recognition has started and the state is still Listening, so a stop during
    /// start-up finds nothing here.
    /// </summary>
    private VoiceInput? _listening;
    /// <summary>
    /// Set before recognition starts, so a second StartDictationAsync returns early even while the
    /// first is still starting.
    /// </summary>
    private VoiceInput? _dictating;
    /// <summary>
    /// Remembers why dictation failed to start, so StopDictationAsync can report it without
    /// stopping the input.
    /// </summary>
    private DictationSilence _dictationProblem;

    /// <summary>
    /// The project transfer uses the user's Downloads folder.
    /// </summary>
    public CompanionManager() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))
    {
    }

    /// <summary>
    /// Auth is built first because the store, integrations and device sync take it; the task store,
    /// memory and transfer must exist before the agent manager and device sync that use them.
    /// </summary>
    internal CompanionManager(string downloads)
    {
        Auth = new AuthManager();
        Store = new DravezoStoreManager(Auth);
        Integrations = new DravezoIntegrationsManager(Auth);
        AgentTasks = new SavedAgentTaskStore(AppPaths.InDataDirectory("agents.json"));
        Memory = new MemoryStore(AppPaths.InDataDirectory("memory.json"));
        Transfer = new ProjectTransfer(downloads);
        AgentManager = new DravezoAgentManager(AgentTasks, Memory, Transfer);
        DeviceSync = new DravezoDeviceSync(Auth, AgentTasks, Memory);
        Updates = new UpdateChecker();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event Action? ScreenAnnotationsChanged;

    /// <summary>The capability the showcase is talking about (its index in the panel's list), or null when it ends.</summary>
    public event Action<int?>? CapabilityHighlightChanged;

    /// <summary>The text of a typed turn's reply, for the notch's chat.</summary>
    public event Action<string>? TypedReplyReady;

    /// <summary>A turn was refused for want of tokens.</summary>
    public event Action? OutOfTokens;

    public AuthManager Auth { get; }

    public DravezoStoreManager Store { get; }

    public DravezoIntegrationsManager Integrations { get; }

    public SavedAgentTaskStore AgentTasks { get; }

    public MemoryStore Memory { get; }

    public DravezoAgentManager AgentManager { get; }

    public DravezoDeviceSync DeviceSync { get; }

    internal ProjectTransfer Transfer { get; }

    internal UpdateChecker Updates { get; }

    // MARK: Settings

    public DravezoCursorColor SelectedCursorColor
    {
        // Settings are read from DravezoSettings on every get, with nothing cached here; the
        // setter saves first and then notifies.
        get => DravezoSettings.LoadCursorColor();
        set { DravezoSettings.SaveCursorColor(value); Changed(); }
    }

    /// <summary>
    /// SaveSwitch picks up the caller's property name, so these raise PropertyChanged under names
    /// such as ShowInTaskbar, which the app listens for to restyle its windows.
    /// </summary>
    public bool NotchEnabled { get => DravezoSettings.LoadSwitch("notch_enabled", true); set => SaveSwitch("notch_enabled", value); }

    public bool NotchSolid { get => DravezoSettings.LoadSwitch("notch_solid", false); set => SaveSwitch("notch_solid", value); }

    public bool TypedReplyInText { get => DravezoSettings.LoadSwitch("typed_reply_in_text", true); set => SaveSwitch("typed_reply_in_text", value); }

    public bool RoastMode { get => DravezoSettings.LoadSwitch("roast_mode", false); set => SaveSwitch("roast_mode", value); }

    public bool ShowInTaskbar { get => DravezoSettings.LoadSwitch("show_in_taskbar", false); set => SaveSwitch("show_in_taskbar", value); }

    public bool ShowInRecordings { get => DravezoSettings.LoadSwitch("show_in_recordings", true); set => SaveSwitch("show_in_recordings", value); }

    /// <summary>Shortcuts are ignored while paused; it lasts until the program restarts.</summary>
    public bool Paused { get => _paused; set => Set(ref _paused, value); }

    // MARK: State

    public CompanionVoiceState VoiceState { get => _voiceState; private set => Set(ref _voiceState, value); }

    /// <summary>
    /// TokenBalanceText is announced on every set, even when Set found the value unchanged.
    /// </summary>
    public int? TokenBalance { get => _tokenBalance; private set { Set(ref _tokenBalance, value); Changed(nameof(TokenBalanceText)); } }

    public string TokenBalanceText => TokenBalance is { } balance ? EvronixPricing.ShortTokens(balance) : "";

    public bool IsOutOfCredits { get => _isOutOfCredits; private set => Set(ref _isOutOfCredits, value); }

    public EvronixPricing Pricing { get => _pricing; private set => Set(ref _pricing, value); }

    public bool MicrophonePermissionNeeded { get => _microphonePermissionNeeded; private set => Set(ref _microphonePermissionNeeded, value); }

    public SpeechProblem SpeechProblem { get => _speechProblem; private set => Set(ref _speechProblem, value); }

    public string SpeechProblemMessage { get => _speechProblemMessage; private set => Set(ref _speechProblemMessage, value); }

    /// <summary>While dictating, what the banner says; null otherwise.</summary>
    public string? DictationLabel { get; private set; }

    /// <summary>The step the user is to take while Evronix waits for it; null when it waits for nothing named.</summary>
    public string? AwaitingStepLabel { get; private set; }

    /// <summary>Shown while a high-effort turn thinks.</summary>
    public string? DeepThinkingLabel { get => _deepThinkingLabel; private set => Set(ref _deepThinkingLabel, value); }

    /// <summary>
    /// Replaced whole by SetAnnotations, never changed in place, so readers can keep the list they
    /// got.
    /// </summary>
    public IReadOnlyList<ScreenAnnotation> ScreenAnnotations => _annotations;

    /// <summary>The conversation so far, oldest first.</summary>
    public IReadOnlyList<ConversationTurn> History
    {
        // Copied under the lock so callers can enumerate it while a turn appends.
        get { lock (_history) return _history.ToArray(); }
    }

    /// <summary>A file dropped on the island, read with the next typed question.</summary>
    public string? AttachedFile { get; private set; }

    /// <summary>The lassoed part of the screen, which the next question is about.</summary>
    public Rectangle? LassoRegion { get; set; }

    /// <summary>The turn running or last run.</summary>
    internal Task CurrentTurn { get; private set; } = Task.CompletedTask;

    /// <summary>The drawings and models of the last reply.</summary>
    internal IReadOnlyList<EvronixSketch> LastSketches { get; private set; } = [];

    internal IReadOnlyList<EvronixModelScene> LastModels { get; private set; } = [];

    /// <summary>
    /// Only the path is stored; the file is read when the next turn builds its question, and the
    /// turn's finally clears it.
    /// </summary>
    public void AttachFile(string path) => AttachedFile = path;

    public void RemoveAttachment() => AttachedFile = null;

    // MARK: Balance

    /// <summary>Reads the token balance and the Worker's pricing.</summary>
    public async Task FetchCreditBalanceAsync()
    {
        // Only the listed exception types are logged and swallowed; anything else ends up in the
        // returned task, which callers here leave unobserved.
        try
        {
            var reply = await Auth.CallWorkerAsync(HttpMethod.Get, "/balance");
            // Read as 64-bit and then clamped: -5 gives a balance of 0 and out of credits, while
            // 3,000,000,000 becomes int.MaxValue.
            long balance = reply.GetProperty("balance").GetInt64();
            TokenBalance = (int)Math.Clamp(balance, 0, int.MaxValue);
            IsOutOfCredits = balance <= 0;
            // When the reply carries no readable pricing, the shared EvronixPricing.Current is
            // kept; otherwise the new pricing also replaces that shared value.
            Pricing = EvronixPricing.Current = EvronixPricing.Read(reply) ?? EvronixPricing.Current;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException or TaskCanceledException)
        {
            Logger.Log("Balance", ex.GetType().Name + ": " + ex.Message);
        }
    }

    // MARK: Conversation

    public void ClearConversationHistory()
    {
        // Clearing the mission cancels its token, so a turn running tools returns without saving
        // anything.
        lock (_history) _history.Clear();
        AgentManager.ClearMission();
        SetAnnotations([]);
        Logger.Log("Companion", "conversation cleared");
    }

    /// <summary>Goes on with a saved agent: its conversation and journal come back.</summary>
    public void OpenSavedAgent(SavedAgentTask task)
    {
        lock (_history)
        {
            // The saved history replaces the current one; Resume then makes the task's journal the
            // mission's, so the next BeginMission keeps it.
            _history.Clear();
            _history.AddRange(task.History);
        }
        AgentManager.Resume(task);
    }

    /// <summary>A question typed in the notch's chat (typed is true there).</summary>
    public void SendTypedRequest(string text, bool typed)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        CurrentTurn = RunTurnAsync(text.Trim(), typed);
    }

    /// <summary>Starts listening, or stops and asks what was heard.</summary>
    public void ToggleTapToTalk()
    {
        // Does nothing while Processing or Responding.
        if (VoiceState == CompanionVoiceState.Listening) _ = StopListeningAndAskAsync();
        else if (VoiceState == CompanionVoiceState.Idle) _ = StartListeningAsync();
    }

    /// <summary>Walks the eight capabilities, lighting each while a line about it is spoken; a second call starts again.</summary>
    public void RunCapabilitiesShowcase()
    {
        // Cancelling the earlier run makes its loop stop, and its ending skip the Idle reset, so
        // only the newest run resets the state.
        _showcase?.Cancel();
        var run = _showcase = new CancellationTokenSource();
        CurrentTurn = ShowcaseAsync(run.Token);
    }

    private async Task ShowcaseAsync(CancellationToken cancel)
    {
        VoiceState = CompanionVoiceState.Responding;
        try
        {
            // Cancellation is checked between lines; the token also ends the current line's
            // request or playback wait.
            for (int i = 0; i < ShowcaseLines.Length && !cancel.IsCancellationRequested; i++)
            {
                CapabilityHighlightChanged?.Invoke(i);
                await SpeakAsync(ShowcaseLines[i], SpeakingSpeed, cancel);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or TaskCanceledException)
        {
            Logger.Log("Showcase", ex.GetType().Name);
        }
        // A cancelled run leaves VoiceState and the highlight alone, because the run that replaced
        // it now owns them.
        if (cancel.IsCancellationRequested) return;
        VoiceState = CompanionVoiceState.Idle;
        CapabilityHighlightChanged?.Invoke(null);
    }

    // MARK: A turn

    private async Task RunTurnAsync(string question, bool typed)
    {
        // Effort is read on every turn; only "high" shows the thinking label.
        VoiceState = CompanionVoiceState.Processing;
        string effort = DravezoSettings.LoadAgentEffort();
        DeepThinkingLabel = effort == "high" ? "Thinking it through" : null;
        try
        {
            var mode = DravezoSettings.LoadVisualizationMode();
            // Captured once per turn with the lasso, then reused for every round, the text marks
            // and the drawing windows.
            var screens = ScreenCaptureUtility.CaptureScreens(LassoRegion);
            string asked = WithAttachment(question);
            // The history keeps the question with the file text appended, so later turns send the
            // file again.
            lock (_history) _history.Add(new ConversationTurn { Role = "user", Text = asked });

            // Tool rounds add to this list only; the stored history gets just the question and the
            // final shown reply.
            var messages = History.Select(t => (object)new { role = t.Role, content = t.Text }).ToList();
            string reply = "";
            bool usedTools = false;
            // CancellationToken.None never fires, so nothing can stop the turn until a tool round
            // takes the mission's token.
            var stopped = CancellationToken.None;
            for (int round = 0; round < MaxToolRounds; round++)
            {
                // Each round resends the whole message list and every screen as base64 JPEG.
                var answer = await Auth.CallWorkerAsync(HttpMethod.Post, "/chat", new
                {
                    messages,
                    system_extra = ExtraPrompt(mode),
                    effort,
                    screens = screens.Select(s => new { index = s.ScreenIndex, width = s.ImageWidth, height = s.ImageHeight, jpeg_base64 = Convert.ToBase64String(s.Jpeg) }),
                });
                // A mission stopped from the panel ends its turn, and nothing of it is saved.
                if (stopped.IsCancellationRequested) return;
                // An answer without "reply" throws, and the general catch below logs it as a
                // failed turn.
                reply = answer.GetProperty("reply").GetString() ?? "";
                // A missing or non-array tool_calls means no tools, so this round's reply is
                // final.
                var calls = answer.TryGetProperty("tool_calls", out var c) && c.ValueKind == JsonValueKind.Array ? c.EnumerateArray().ToList() : [];
                if (calls.Count == 0) break;

                // A mission starts only if none runs, so a resumed or ongoing one continues;
                // BeginMission makes a new token source, which is why stopped is read afterwards.
                if (!AgentManager.IsRunningAgentTask) AgentManager.BeginMission(question);
                stopped = AgentManager.MissionStopped;
                usedTools = true;
                messages.Add(new { role = "assistant", content = reply, tool_calls = calls });
                foreach (var call in calls)
                {
                    // Cloned so the values outlive the answer's JsonDocument; an input that is not
                    // an object becomes an empty dictionary.
                    var input = call.TryGetProperty("input", out var i) && i.ValueKind == JsonValueKind.Object
                        ? i.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone())
                        : new Dictionary<string, object?>();
                    // Tools run one at a time in the order given; commands and file writes wait
                    // here for the user's decision.
                    string result = await AgentManager.RunToolAsync(call.GetProperty("name").GetString() ?? "", input);
                    if (stopped.IsCancellationRequested) return;
                    // The id ties each result to its call for the next round.
                    messages.Add(new { role = "tool", tool_call_id = call.GetProperty("id").GetString(), content = result });
                }
            }

            // This text, without drawing markup or text marks, is what the history, the notch and
            // the saved mission get.
            string shown = EvronixTextMarks.Strip(EvronixSketches.StripMarkup(reply)).Trim();
            lock (_history) _history.Add(new ConversationTurn { Role = "assistant", Text = shown });
            // Finishes only if this turn ran tools and the mission is still running; a mission
            // ended elsewhere in the meantime is not saved.
            if (usedTools && AgentManager.IsRunningAgentTask) AgentManager.FinishMission(shown, History);
            if (typed) TypedReplyReady?.Invoke(shown);

            var (speech, sketches, models) = EvronixSketches.Parse(reply);
            // The visualization mode decides whether parsed drawings and models are kept; the rest
            // are dropped.
            LastSketches = mode.AllowsDrawings() ? sketches : [];
            LastModels = mode.AllowsModels() ? models : [];
            // The step timings drive the drawing windows, and the marks are text to be found and
            // marked on screen.
            var (spoken, steps, marks) = EvronixSketches.TakeTimedMarkers(speech);
            // A reply with one sketch and no models speaks at the sketching speed.
            double speed = LastSketches.Count + LastModels.Count > 0 ? EvronixSketches.SketchingSpeakingSpeed : SpeakingSpeed;

            var windows = OperatingSystem.IsWindows() ? OpenDrawings(steps, screens) : [];
            if (marks.Count > 0 && OperatingSystem.IsWindows())
            {
                var resolved = await EvronixTextMarks.ResolveAsync(marks, screens, LassoRegion);
                // The marks become one more start action, so their annotations are timed from the
                // same moment as the drawings.
                windows.Add(at => SetAnnotations(EvronixTextMarks.Annotations(resolved, speed, at)));
            }
            // The drawings and marks start with the speech, or at once when nothing is spoken or speaking fails.
            bool started = false;
            // Runs at most once: SpeakAsync calls it when the audio arrives, and the finally calls
            // it again as a fallback.
            void Start(DateTimeOffset at)
            {
                if (started) return;
                started = true;
                foreach (var start in windows) start(at);
            }
            try
            {
                string said = EvronixSketches.StripMarkup(spoken).Trim();
                // A typed turn with text replies on stays silent, so Start first runs in the
                // finally below; an empty spoken text is never sent for speech.
                if ((!typed || !TypedReplyInText) && said.Length > 0)
                {
                    VoiceState = CompanionVoiceState.Responding;
                    // Uses CancellationToken.None, so clearing the conversation or a showcase does
                    // not cut this reply short.
                    await SpeakAsync(said, speed, CancellationToken.None, [Start]);
                }
            }
            finally
            {
                Start(DateTimeOffset.Now);
            }
            DeepThinkingLabel = null;
            EvronixMood.Raise(EvronixMoodKind.Finished);
            // The balance is refreshed after every completed turn, without waiting for it.
            _ = FetchCreditBalanceAsync();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.PaymentRequired)
        {
            Logger.Log("Companion", "out of tokens");
            TokenBalance = 0;
            IsOutOfCredits = true;
            EvronixMood.Raise(EvronixMoodKind.OutOfTokens);
            OutOfTokens?.Invoke();
        }
        catch (Exception ex)
        {
            Logger.Log("Companion", "turn failed: " + ex.GetType().Name + ": " + ex.Message);
            EvronixMood.Raise(EvronixMoodKind.Error);
        }
        finally
        {
            // Runs on every exit, including the early returns of a stopped mission, so the next
            // question starts with no lasso or attachment.
            DeepThinkingLabel = null;
            LassoRegion = null;
            AttachedFile = null;
            VoiceState = CompanionVoiceState.Idle;
        }
    }

    /// <summary>Roast mode, what Evronix remembers, the mission's journal and the drawing tools.</summary>
    private string ExtraPrompt(EvronixVisualizationMode mode)
    {
        // The parts are joined with blank lines, and the drawing prompt block is appended directly
        // with no separator.
        var parts = new List<string>();
        if (RoastMode) parts.Add("Roast mode is on: tease the user playfully about what you see, then still help.");
        if (Memory.Memories.Count > 0) parts.Add("What you remember about the user:\n" + string.Join("\n", Memory.Memories.Select(m => "- " + m)));
        if (AgentManager.Journal.PromptText() is { Length: > 0 } journal) parts.Add("Your notes on the task in hand:\n" + journal);
        return string.Join("\n\n", parts) + EvronixSketches.PromptBlock(mode);
    }

    /// <summary>The question with the attached file's text after it.</summary>
    private string WithAttachment(string question)
    {
        // With no attachment the question goes out unchanged.
        if (AttachedFile is not { } path) return question;
        try
        {
            string text = File.ReadAllText(path);
            // The cut marker tells the model the text is incomplete.
            if (text.Length > MaxAttachedCharacters) text = text[..MaxAttachedCharacters] + "\n[file cut]";
            return $"{question}\n\nThe attached file {Path.GetFileName(path)}:\n{text}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file is left out and the question is sent alone; other exceptions
            // reach the turn's catch.
            Logger.Log("Companion", "attachment unreadable: " + ex.GetType().Name);
            return question;
        }
    }

    /// <summary>Preloads the reply's sketch and model windows, to be started when speech starts.</summary>
    private List<Action<DateTimeOffset>> OpenDrawings(IReadOnlyDictionary<int, double> steps, IReadOnlyList<CapturedScreenshot> screens)
    {
        var starts = new List<Action<DateTimeOffset>>();
        var windows = new List<EvronixWebWindow>();
        foreach (var sketch in LastSketches)
        {
            // Each sketch window is preloaded now, and its Start is kept to run when speech
            // begins.
            var window = EvronixSketchWindow.Preload(sketch, steps, screens);
            windows.Add(window);
            starts.Add(window.Start);
        }
        foreach (var model in LastModels)
        {
            // A model the viewer cannot preload is skipped.
            if (EvronixModelViewer.Preload(model, steps) is not { } viewer) continue;
            windows.Add(viewer);
            starts.Add(viewer.Start);
        }
        // Off the recordings, the drawings are left out of screen captures like every Evronix window.
        if (!ShowInRecordings)
        {
            // Only the exclusion is applied here; with recordings on, the windows keep their
            // default affinity.
            foreach (var window in windows)
                NativeMethods.SetWindowDisplayAffinity(WinRT.Interop.WindowNative.GetWindowHandle(window), NativeMethods.WDA_EXCLUDEFROMCAPTURE);
        }
        return starts;
    }

    /// <summary>
    /// Speaks through the Worker's voice in the chosen voice, on the default output, starting the
    /// drawings as it begins. Where nothing can play (as off Windows) the speech is skipped.
    /// </summary>
    private async Task SpeakAsync(string text, double speed, CancellationToken cancel, IReadOnlyList<Action<DateTimeOffset>>? onStart = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, DravezoSettings.WorkerUrl + "/tts")
        {
            Content = System.Net.Http.Json.JsonContent.Create(new { text, voice_id = DravezoSettings.LoadVoiceId() ?? "", speed }),
        };
        // The access token is fetched on every request.
        request.Headers.Authorization = new("Bearer", await Auth.CurrentAccessTokenAsync());
        using var response = await Http.SendAsync(request, cancel);
        // A failed status throws here, before any drawing is started.
        response.EnsureSuccessStatusCode();
        byte[] wave = await response.Content.ReadAsByteArrayAsync(cancel);
        // The start actions fire once the audio has downloaded, just before playback, so drawings
        // and marks line up with the voice.
        var startedAt = DateTimeOffset.Now;
        foreach (var start in onStart ?? []) start(startedAt);
        // Off Windows the drawings have started and there is nothing to play.
        if (!OperatingSystem.IsWindows()) return;
        NativeMethods.PlayWave(wave);
        // Waiting for the wave's duration makes the method end when the speech ends; cancelling
        // ends the wait.
        await Task.Delay(Wave.Duration(wave), cancel);
    }

    private void SetAnnotations(IReadOnlyList<ScreenAnnotation> annotations)
    {
        _annotations = annotations;
        ScreenAnnotationsChanged?.Invoke();
    }

    // MARK: Voice input

    private async Task StartListeningAsync()
    {
        // Listening is set before the await, so a CancelListening during start-up can turn it back
        // to Idle.
        VoiceState = CompanionVoiceState.Listening;
        var input = new VoiceInput();
        var problem = await input.StartAsync();
        if (problem is { } p)
        {
            ReportSpeechProblem(p);
            VoiceState = CompanionVoiceState.Idle;
            return;
        }
        // The state changed while starting, so the listen was cancelled: the input is stopped and
        // dropped.
        if (VoiceState != CompanionVoiceState.Listening)
        {
            await input.StopAsync();
            return;
        }
        _listening = input;
        MicrophonePermissionNeeded = false;
        SpeechProblemMessage = "";
    }

    /// <summary>Stops listening without asking anything (the hold was AltGr typing a character).</summary>
    public void CancelListening()
    {
        // Ignored unless Listening, and also while dictation owns the Listening state.
        if (VoiceState != CompanionVoiceState.Listening || _dictating is not null) return;
        var input = _listening;
        _listening = null;
        VoiceState = CompanionVoiceState.Idle;
        // The stop is not awaited, and whatever it heard is discarded.
        _ = input?.StopAsync();
    }

    private async Task StopListeningAndAskAsync()
    {
        var input = _listening;
        _listening = null;
        // With no started input, nothing was heard.
        string heard = input is null ? "" : await input.StopAsync();
        // Silence goes back to Idle without a turn.
        if (heard.Length == 0)
        {
            VoiceState = CompanionVoiceState.Idle;
            return;
        }
        // Stored as CurrentTurn so other code can await the turn this spoken question started.
        CurrentTurn = RunTurnAsync(heard, typed: false);
        await CurrentTurn;
    }

    // MARK: Dictation

    /// <summary>Starts listening for text to type into the focused field (hold Alt+Shift).</summary>
    public async Task StartDictationAsync()
    {
        // Dictation starts only from Idle and when none is running.
        if (_dictating is not null || VoiceState != CompanionVoiceState.Idle) return;
        var input = _dictating = new VoiceInput();
        _dictationProblem = DictationSilence.None;
        SetDictationLabel("Dictating");
        VoiceState = CompanionVoiceState.Listening;
        // On failure _dictating is kept, so StopDictationAsync still finds it and reports the
        // problem.
        if (await input.StartAsync() is { } problem)
        {
            VoiceState = CompanionVoiceState.Idle;
            ReportSpeechProblem(problem);
            // A blocked or missing microphone, for example, becomes MicrophoneUnavailable.
            _dictationProblem = problem switch
            {
                SpeechProblem.MicrophoneBlocked or SpeechProblem.MicrophoneUnavailable => DictationSilence.MicrophoneUnavailable,
                SpeechProblem.VoiceNotReady => DictationSilence.VoiceNotReady,
                _ => DictationSilence.NotUnderstood,
            };
        }
        else
        {
            MicrophonePermissionNeeded = false;
            SpeechProblemMessage = "";
        }
    }

    /// <summary>Stops dictating: the transcript to type, or what was heard of silence.</summary>
    public async Task<DictationResult> StopDictationAsync()
    {
        // Cleared first, so a second stop returns Nothing.
        var input = _dictating;
        _dictating = null;
        SetDictationLabel(null);
        if (input is null) return DictationResult.Nothing;
        // Resets only Listening, leaving alone any other state that has taken over since.
        if (VoiceState == CompanionVoiceState.Listening) VoiceState = CompanionVoiceState.Idle;
        // A failed start returns the problem with no text, and the input is not stopped.
        if (_dictationProblem != DictationSilence.None) return new DictationResult(null, _dictationProblem);
        string heard = await input.StopAsync();
        return heard.Length > 0 ? new DictationResult(heard, DictationSilence.None) : DictationResult.Nothing;
    }

    private void SetDictationLabel(string? label)
    {
        // The property has a plain setter, so it is announced here on every call.
        DictationLabel = label;
        Changed(nameof(DictationLabel));
    }

    internal void ReportSpeechProblem(SpeechProblem problem)
    {
        SpeechProblem = problem;
        // Only microphone problems ask for permission; the other problems just show their message.
        MicrophonePermissionNeeded = problem is SpeechProblem.MicrophoneBlocked or SpeechProblem.MicrophoneUnavailable;
        SpeechProblemMessage = problem switch
        {
            SpeechProblem.MicrophoneBlocked => "Evronix can't hear you: microphone access is off for apps in Windows settings.",
            SpeechProblem.MicrophoneUnavailable => "No microphone is connected.",
            SpeechProblem.VoiceNotReady => "Windows speech recognition isn't set up for your language yet.",
            _ => "Evronix couldn't start listening. Try again in a moment.",
        };
        Logger.Log("Speech", problem.ToString());
    }

    private void SaveSwitch(string name, bool on, [CallerMemberName] string property = "")
    {
        DravezoSettings.SaveSwitch(name, on);
        Changed(property);
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // An equal value raises no notification.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Changed(name);
    }

    private void Changed([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
