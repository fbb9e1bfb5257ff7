namespace IxvoLin;

/// <summary>What a dictation returned: the transcript, if any, and what was
/// heard of silence.</summary>
public readonly record struct DictationResult(string? Transcript, DictationSilence Silence)
{
    /// <summary>Nothing heard at all: no transcript.</summary>
    public static readonly DictationResult Nothing = new(null, DictationSilence.NothingHeard);
}
