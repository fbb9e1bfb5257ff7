using System.Net.Http.Json;
using System.Text.Json;

namespace IxvoLin;

/// <summary>
/// Non-secret view of "what's next on the calendar", surfaced as a one-row
/// peek above the composer. <see cref="CalendarPeek.FetchAsync"/> asks the
/// Worker's calendar route for it, using the Google OAuth bearer.
/// </summary>
/// <param name="Title">E.g. "Design sync".</param>
/// <param name="Start">UTC-offset-aware event start (stored as
/// <see cref="DateTimeOffset"/> so daylight-saving transitions line
/// up with the host's local clock).</param>
/// <param name="AllDay">True for date-only events; the peek
/// renders them without a clock time.</param>
/// <param name="Location">Human-readable location, may be null/empty
/// for virtual meetings the calendar event
/// didn't fill in.</param>
/// <param name="MoreCount">How many additional events the Worker
/// returned past the first. The peek adds a small
/// "+N more" suffix so the user knows there's
/// more on the day without expanding.</param>
public sealed record CalendarEventPeek(
    string Title,
    DateTimeOffset Start,
    bool AllDay,
    string? Location,
    int MoreCount);

/// <summary>
/// Outcome of <see cref="CalendarPeek.FetchAsync"/>. Separate from a nullable
/// <see cref="CalendarEventPeek"/> so the caller can distinguish "peek is
/// unavailable" from "configured but nothing on the calendar".
/// </summary>
public enum CalendarPeekStatus
{
    /// <summary>Got something back. The peek in the result is
    /// non-null (or null for "no events returned" — also a
    /// valid Ok path).</summary>
    Ok,
    /// <summary>Not connected to Google Calendar. The caller renders
    /// nothing — there's no sensible "you're not connected"
    /// copy that fits in the peek chrome.</summary>
    NotConnected,
    /// <summary>Worker returned a non-success status, or the response
    /// body didn't decode into the expected JSON shape. The
    /// caller renders nothing (next refresh tick will retry).</summary>
    Unavailable,
}

public static class CalendarPeek
{
    /// <summary>
    /// Fires one POST to the Worker's <c>/integrations/google/calendar/list_events</c>
    /// route with the Dravezo Google OAuth bearer attached, asking for at most
    /// eight events. Result is the first event returned (or null if there
    /// are none) plus a count of how many more events the Worker returned.
    ///
    /// Returns a tuple rather than just an event so the caller can
    /// distinguish "Worker says you have no events" from "you
    /// haven't connected Google" — the peek treats both as "render
    /// nothing", but the panel populator may want to know which
    /// happened for diagnostic logging.
    /// </summary>
    public static async Task<(CalendarPeekStatus Status, CalendarEventPeek? Peek)>
        FetchAsync(string? authToken)
    {
        if (string.IsNullOrEmpty(authToken))
        {
            // A missing or empty token sends no request: with no account there is no calendar
            // connected either.
            return (CalendarPeekStatus.NotConnected, null);
        }

        string body;
        try
        {
            // When the 12-second timeout runs out, SendAsync throws, and the catch below turns
            // that into Unavailable.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            using var request = new HttpRequestMessage(HttpMethod.Post,
                DravezoSettings.WorkerUrl + "/integrations/google/calendar/list_events");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);
            request.Content = new StringContent("{\"maxResults\":8}",
                System.Text.Encoding.UTF8, "application/json");

            using var response = await http.SendAsync(request);
            // A 409 is the only status that means "not connected". It is checked first so it is
            // neither logged nor reported as Unavailable.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                return (CalendarPeekStatus.NotConnected, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                Logger.Log("CalendarPeek", $"HTTP {(int)response.StatusCode}");
                return (CalendarPeekStatus.Unavailable, null);
            }
            body = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            Logger.Log("CalendarPeek", "Request failed: " + ex.GetType().Name);
            return (CalendarPeekStatus.Unavailable, null);
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            // A body without an "events" array is Unavailable, not an empty Ok.
            if (!doc.RootElement.TryGetProperty("events", out var events) ||
                events.ValueKind != JsonValueKind.Array)
            {
                return (CalendarPeekStatus.Unavailable, null);
            }
            int total = events.GetArrayLength();
            if (total == 0)
            {
                // An empty array is a valid Ok result with a null peek.
                return (CalendarPeekStatus.Ok, null);
            }

            var first = events[0];
            string summary = first.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString() ?? ""
                : "";
            // A missing, non-string or empty summary all fall back to "Untitled event".
            string title = summary.Length == 0 ? "Untitled event" : summary;

            string? startRaw = first.TryGetProperty("start", out var startEl) && startEl.ValueKind == JsonValueKind.String
                ? startEl.GetString()
                : null;
            // Only a JSON true counts; a string "true" or a missing flag leaves this false unless
            // the date-only check below sets it.
            bool allDay = first.TryGetProperty("allDay", out var allDayEl)
                && allDayEl.ValueKind == JsonValueKind.True;
            // date-only events lack the `T` separator entirely
            // (e.g. "2026-06-15") and would parse as midnight in the host's
            // local zone — visually identical to a timed event at 00:00. Flip
            // defensively in case the allDay flag is missing.
            if (!string.IsNullOrEmpty(startRaw) && !startRaw.Contains('T', StringComparison.Ordinal))
            {
                allDay = true;
            }

            // MinValue marks "no usable start". A failed TryParse also leaves MinValue, because it
            // is the default value, and DescribeSubtitle skips the day and time for it.
            var startOffset = DateTimeOffset.MinValue;
            if (!string.IsNullOrWhiteSpace(startRaw))
            {
                // AssumeLocal only applies when the string carries no offset. A date-only value
                // becomes local midnight, so its local date stays the same day.
                DateTimeOffset.TryParse(
                    startRaw,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal,
                    out startOffset);
            }

            string? location = first.TryGetProperty("location", out var locEl) && locEl.ValueKind == JsonValueKind.String
                ? locEl.GetString()
                : null;

            // MoreCount counts every event after the first, so eight returned events give
            // MoreCount 7.
            return (CalendarPeekStatus.Ok,
                new CalendarEventPeek(title, startOffset, allDay, location, total - 1));
        }
        catch (Exception ex)
        {
            Logger.Log("CalendarPeek", "Parse failed: " + ex.GetType().Name);
            return (CalendarPeekStatus.Unavailable, null);
        }
    }

    /// <summary>
    /// Compact subtitle line the panel renders under the "Upcoming ·
    /// Calendar" header. Format: "[day · ]{time}[ · location][ · +N more]"
    /// where day is empty for today, "Tomorrow" or a weekday; time is e.g.
    /// "9:45 AM" (or "All day"). Pure formatting — no I/O, testable without a
    /// running Worker.
    /// </summary>
    public static string DescribeSubtitle(CalendarEventPeek peek)
    {
        var parts = new List<string>();

        if (peek.Start != DateTimeOffset.MinValue)
        {
            var localStart = peek.Start.LocalDateTime;
            var localNow = DateTime.Today;
            // Both dates are compared in the host's local zone. Any day other than today or
            // tomorrow, including past days, gets a short weekday name such as "Tue".
            string dayLabel = localStart.Date == localNow
                ? "" // today is unmarked (the panel already implies it)
                : localStart.Date == localNow.AddDays(1)
                    ? "Tomorrow"
                    : localStart.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture);

            string timeLabel = peek.AllDay
                ? "All day"
                : localStart.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern,
                    System.Globalization.CultureInfo.CurrentCulture);

            parts.Add(dayLabel.Length == 0 ? timeLabel : dayLabel + " · " + timeLabel);
        }

        if (!string.IsNullOrEmpty(peek.Location))
        {
            parts.Add(peek.Location);
        }

        // With no start and no location the line reads "Scheduled". The suffix can still follow,
        // as in "Scheduled · +2 more".
        string joined = parts.Count == 0 ? "Scheduled" : string.Join(" · ", parts);
        if (peek.MoreCount > 0)
        {
            // For example: "Tomorrow · 9:45 AM · Room 4 · +3 more".
            return $"{joined} · +{peek.MoreCount} more";
        }
        return joined;
    }
}
