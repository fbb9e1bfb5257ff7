/*
 * Declares the program's shared enumerations. None of them assigns explicit values, so each
 * member's underlying int is its position starting at zero, and default(T) is the first member
 * listed. Reordering members therefore changes both their numeric values and each enum's default.
 */
namespace IxvoLin;

/// <summary>
/// None is value 0, so an unset AgentCardTarget means no target.
/// </summary>
public enum AgentCardTarget
{
    None,
    Dismiss,
    Copy,
    FollowUp,
}

/// <summary>
/// Pending is value 0, so a step status that was never assigned reads as Pending.
/// </summary>
public enum AgentStepStatus
{
    Pending,
    Running,
    AwaitingConfirmation,
    Denied,
    Completed,
    Failed,
}

public enum AnnotationKind
{
    Box,
    Oval,
    Arrow,
    Ink,
}

/// <summary>
/// None is declared last here, so default(CaretEdge) is Bottom and None has value 2.
/// </summary>
internal enum CaretEdge
{
    Bottom,
    Top,
    None,
}

public enum CompanionVoiceState
{
    Idle,
    Listening,
    Processing,
    Responding,
    AwaitingUserStep,
    Searching,
}

/// <summary>
/// None is value 0, so an unset DictationSilence reports no silence problem.
/// </summary>
public enum DictationSilence
{
    None,
    NothingHeard,
    NotUnderstood,
    MicrophoneUnavailable,
    VoiceNotReady,
}

internal enum LucideGlyph
{
    House,
    Sparkles,
    Sparkle,
    Brain,
    Puzzle,
    Settings,
    X,
    ChevronLeft,
    ChevronRight,
    Square,
    AudioLines,
    Music,
    SkipBack,
    Play,
    Pause,
    SkipForward,
    CircleAlert,
    Power,
    Copy,
    Signature,
    Pointer,
    AppWindow,
    TextCursor,
    Flame,
    Trash,
    Globe,
    SquareDashed,
    TriangleAlert,
    Calendar,
    Code,
    Mail,
    MessageCircle,
    FileText,
    RefreshCw,
    Undo2,
    BadgeCheck,
    Compass,
    Layers,
    MessageSquareText,
    CircleUser,
    LogOut,
    LayoutGrid,
    Circle,
    Rocket,
    Cpu,
    Download,
    History,
    Mic,
    Lock,
    Gift,
    Check,
    Plus,
    ArrowUp,
    Volume2,
    VolumeX,
    Send,
    Coins,
    MicFill,
    HexagonGrid,
}

internal enum LucideWeight
{
    Light,
    Regular,
    Medium,
    Semibold,
    Bold,
}

public enum DravezoCursorColor
{
    Blue,
    Red,
    Yellow,
    Green,
}

public enum DravezoToolMode
{
    GuidedWalkthrough,
    AgentTask,
}

internal enum PanelHover
{
    None,
    Row,
    Control,
    Lift,
}

public enum ResponseSegmentKind
{
    Text,
    PointTag,
    WrittenBlock,
}

/// <summary>
/// Unknown is declared last, so default(SpeechProblem) is MicrophoneBlocked rather than Unknown.
/// </summary>
public enum SpeechProblem
{
    MicrophoneBlocked,
    MicrophoneUnavailable,
    VoiceNotReady,
    Unknown,
}

internal enum TextMarkKind
{
    Underline,
    Circle,
    Connect,
}

public enum TypingStepEnding
{
    PressedReturn,
    PressedTab,
    ClickedElsewhere,
    StoppedTyping,
}

/// <summary>
/// Unknown is value 0, so an UpdateStage that was never assigned reads as Unknown.
/// </summary>
public enum UpdateStage
{
    Unknown,
    Checking,
    UpToDate,
    Downloading,
    ReadyToInstall,
    Failed,
}

internal enum EvronixBadge
{
    None,
    Thinking,
    Alert,
    Done,
    News,
}

/// <summary>
/// None is declared last, so default(EvronixEyes) is Open, not None.
/// </summary>
internal enum EvronixEyes
{
    Open,
    Happy,
    Asleep,
    Wink,
    Cross,
    Spirals,
    Hearts,
    None,
}

public enum EvronixMoodKind
{
    Finished,
    Error,
    OutOfTokens,
}

internal enum EvronixNotchView
{
    Home,
    Chat,
    Music,
    Agents,
    Memory,
    Meetings,
    Connections,
    Tokens,
    Invite,
}

public enum EvronixStatusIndicator
{
    Pulse,
    Dots,
}

/// <summary>
/// Off is value 0 and the default. Numerically Both (3) equals Drawings (1) | Models (2), though
/// the enum has no [Flags] attribute.
/// </summary>
public enum EvronixVisualizationMode
{
    Off,
    Drawings,
    Models,
    Both,
}

public enum WalkthroughResumeReason
{
    Clicked,
    Pressed,
    RightClicked,
    Hovered,
    TypedIntoField,
    Spoke,
    Typed,
}

public enum WalkthroughWaitFor
{
    Click,
    RightClick,
    Hover,
    Key,
    Type,
    Continue,
}
