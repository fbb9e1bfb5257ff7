using System.Text;
using Windows.Media.SpeechRecognition;

namespace IxvoLin;

/// <summary>
/// Listening through Windows speech recognition: everything heard between start and stop, as one
/// text. Starting reports what stands in the way, if anything.
/// </summary>
internal sealed class VoiceInput
{
    private const uint PrivacyStatementDeclined = 0x80045509;
    private const uint LanguageNotSupported = 0x8004503A;
    private const uint NoCaptureDevice = 0xC00D36FA;

    private readonly StringBuilder _heard = new();
    private SpeechRecognizer? _recognizer;

    /// <summary>Null once listening; otherwise why it can't.</summary>
    public async Task<SpeechProblem?> StartAsync()
    {
        if (!OperatingSystem.IsWindows()) return SpeechProblem.Unknown;
        try
        {
            _recognizer = new SpeechRecognizer();
            var compiled = await _recognizer.CompileConstraintsAsync();
            if (compiled.Status != SpeechRecognitionResultStatus.Success) return SpeechProblem.VoiceNotReady;
            _recognizer.ContinuousRecognitionSession.ResultGenerated += (_, e) =>
            {
                lock (_heard) _heard.Append(e.Result.Text).Append(' ');
            };
            await _recognizer.ContinuousRecognitionSession.StartAsync();
            return null;
        }
        catch (Exception ex)
        {
            Logger.Log("Speech", "could not listen: " + ex.GetType().Name);
            _recognizer?.Dispose();
            _recognizer = null;
            return ex is UnauthorizedAccessException || (uint)ex.HResult == PrivacyStatementDeclined ? SpeechProblem.MicrophoneBlocked
                : (uint)ex.HResult == NoCaptureDevice ? SpeechProblem.MicrophoneUnavailable
                : (uint)ex.HResult == LanguageNotSupported ? SpeechProblem.VoiceNotReady
                : SpeechProblem.Unknown;
        }
    }

    /// <summary>Stops listening and returns what was heard ("" for nothing).</summary>
    public async Task<string> StopAsync()
    {
        if (_recognizer is null) return "";
        try { await _recognizer.ContinuousRecognitionSession.StopAsync(); }
        catch (Exception ex) { Logger.Log("Speech", "stop failed: " + ex.GetType().Name); }
        _recognizer.Dispose();
        _recognizer = null;
        lock (_heard) return _heard.ToString().Trim();
    }
}
