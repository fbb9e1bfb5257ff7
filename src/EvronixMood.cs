using WinRT;

namespace IxvoLin;

/**
 * <summary>
 * One mood change, broadcast so more than one place gets to react. A spoken line needs the drawn mouth on the home
 * screen and, in the same instant, the floating bubbles that follow it across the screen.
 * </summary>
 */
public static class EvronixMood
{
	/** <summary>Raised on the thread that announced the change, once per change.</summary> */
	public static event Action<EvronixMoodKind, string>? Raised;

	/**
	 * <summary>
	 * Announces a change. The voice calls this from inside threads of its own, which is why the home screen listens to
	 * the event instead of the voice touching it. A handler that fails is logged and does not stop the caller.
	 * </summary>
	 */
	public static void Raise(EvronixMoodKind kind, string? title = null)
	{
		// The try wraps the whole invocation list, so one failing handler stops any handlers after
		// it for this change, but never reaches the voice's thread.
		try
		{
			// Null when nobody listens; the change is then dropped, not queued.
			Raised?.Invoke(kind, title);
		}
		catch (Exception ex)
		{
			// Only the exception's type name is logged, not its message.
			Logger.Log("EvronixMood", $"Handler failed: {ex.GetType().Name}");
		}
	}
}
