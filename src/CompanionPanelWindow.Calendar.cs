/*
 * Builds the Home row that pairs a date stamp with a one-line calendar peek, and keeps both
 * current. BuildCalendarRow creates the controls and leaves the row in the loading state.
 * RefreshCalendar updates the date on every call and, normally no more than once a minute, starts
 * RefreshCalendarAsync. That method gets an access token and the next event, then hands the
 * outcome to ShowCalendarState. _calendarState and _calendarCheckedAt carry state between these
 * steps to decide when another fetch may run.
 */
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using System.Runtime.InteropServices;
using System;
using System.Globalization;
using Windows.Storage.Streams;

namespace IxvoLin;

public sealed partial class CompanionPanelWindow
{
    private void BuildCalendarRow()
    {
        var tile = new Rectangle
        {
            Width = 44,
            Height = 44,
            RadiusX = 11,
            RadiusY = 11,
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = PanelUi.C(0xFF_8F46EB), Offset = 0 },
                    new GradientStop { Color = PanelUi.C(0xFF_E84D9E), Offset = 1 }
                }
            }
        };
        var lit = new Grid { Width = 44, Height = 44 };
        PanelUi.Glow(lit, tile, PanelUi.C(0xFF_8F46EB), 0.35, 16, 4);

        _calendarMonth = PanelUi.Text("", 9, PanelUi.B(0xFF_FFFFFF, 0.85), FontWeights.Bold);
        _calendarMonth.HorizontalAlignment = HorizontalAlignment.Center;
        _calendarDay = PanelUi.Text("", 18, 0xFF_FFFFFF, FontWeights.Bold);
        _calendarDay.HorizontalAlignment = HorizontalAlignment.Center;
        var label = PanelUi.VStack(0, _calendarMonth, _calendarDay);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;

        // The glow layer, tile and label share one 44-by-44 cell; a Grid draws later children over
        // earlier ones, so the label added last sits on top of the gradient tile.
        var stamp = new Grid { Width = 44, Height = 44 };
        stamp.Children.Add(lit);
        stamp.Children.Add(tile);
        stamp.Children.Add(label);

        // This must come after _calendarMonth and _calendarDay exist, since UpdateCalendarDate
        // writes into both; it fills the stamp once here and again on each RefreshCalendar.
        UpdateCalendarDate();

        var connectLabel = PanelUi.Text("Connect Google Calendar", 12.5, PanelUi.B(0xFF_FFFFFF, 0.9),
            FontWeights.Medium);
        var connectArrow = PanelUi.Icon(LucideGlyph.ChevronRight, 9, PanelUi.B(0xFF_FFFFFF, 0.35),
            LucideWeight.Semibold, false);
        _calendarConnect = new PanelButton
        {
            Content = PanelUi.HStack(5, connectLabel, connectArrow),
            Hover = PanelHover.None,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        _calendarConnect.Click += (_, _) => ShowPage(PanelPage.Connections);

        _calendarStatus = PanelUi.Text("Loading your schedule…", 12.5, PanelUi.B(0xFF_FFFFFF, 0.45));
        _calendarStatus.HorizontalAlignment = HorizontalAlignment.Left;

        _calendarTitle = PanelUi.Text("", 13, PanelUi.B(0xFF_FFFFFF, 0.92), FontWeights.SemiBold);
        _calendarTitle.HorizontalAlignment = HorizontalAlignment.Left;
        _calendarSubtitle = PanelUi.Text("", 11.5, PanelUi.B(0xFF_FFFFFF, 0.5));
        _calendarSubtitle.HorizontalAlignment = HorizontalAlignment.Left;
        _calendarEvent = PanelUi.VStack(2, _calendarTitle, _calendarSubtitle);
        _calendarEvent.VerticalAlignment = VerticalAlignment.Center;

        // The connect button, status text and event stack share this one cell; ShowCalendarState
        // collapses the ones that don't match the state, so at most one is visible at a time.
        var body = new Grid { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(_calendarConnect);
        body.Children.Add(_calendarStatus);
        body.Children.Add(_calendarEvent);

        var row = PanelUi.Columns(11, "44", "*");
        row.Margin = new Thickness(0, 6, 0, 6);
        PanelUi.Add(row, PanelUi.At(stamp, 0), PanelUi.At(body, 1));
        HomeContent.Children.Add(row);

        ShowCalendarState(CalendarState.Loading);
    }

    private void UpdateCalendarDate()
    {
        var day = DateTime.Today;
        // MMM gives the culture's abbreviated month; TrimEnd strips a trailing period some
        // cultures add to abbreviations, then it is upper-cased, so 7 March under en-US shows MAR
        // over 7.
        _calendarMonth.Text = day.ToString("MMM", CultureInfo.CurrentCulture)
            .TrimEnd('.').ToUpper(CultureInfo.CurrentCulture);
        _calendarDay.Text = day.Day.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Stores the state for the refresh throttle and toggles the three overlapping parts. Every
    /// state except Failed and Empty gets the loading text, but it is only visible for Loading.
    /// Title and subtitle change only when an event is passed, so a call without one leaves the
    /// previous event text in place, hidden unless the state is Event.
    /// </summary>
    private void ShowCalendarState(CalendarState state, CalendarEventPeek? next = null)
    {
        _calendarState = state;
        _calendarConnect.Visibility = state == CalendarState.NotConnected
            ? Visibility.Visible
            : Visibility.Collapsed;
        _calendarEvent.Visibility = state == CalendarState.Event
            ? Visibility.Visible
            : Visibility.Collapsed;
        _calendarStatus.Visibility = state is CalendarState.Loading or CalendarState.Empty or CalendarState.Failed
            ? Visibility.Visible
            : Visibility.Collapsed;
        _calendarStatus.Text = state switch
        {
            CalendarState.Failed => "Couldn't load your calendar",
            CalendarState.Empty => "Nothing coming up",
            _ => "Loading your schedule…"
        };
        if (next is not null)
        {
            _calendarTitle.Text = next.Title;
            _calendarSubtitle.Text = CalendarPeek.DescribeSubtitle(next);
        }
    }

    private void RefreshCalendar()
    {
        UpdateCalendarDate();

        var now = DateTimeOffset.Now;
        // The one-minute wait is skipped only when the row shows NotConnected while
        // IsGoogleConnected is now true, so a fresh connection is picked up at once. With any
        // other combination, a check 30 seconds ago returns here.
        if (_calendarState != CalendarState.NotConnected || !_companionManager.Integrations.IsGoogleConnected)
        {
            if (now - _calendarCheckedAt < TimeSpan.FromMinutes(1)) return;
        }
        // The timestamp is set before the fetch starts, so further calls within the minute
        // normally don't start another. The task is not awaited; its result arrives through
        // ShowCalendarState.
        _calendarCheckedAt = now;
        _ = RefreshCalendarAsync();
    }

    private async Task RefreshCalendarAsync()
    {
        string? token;
        // Any exception while getting the token is swallowed and treated as no token, leaving
        // CalendarPeek.FetchAsync to report the status.
        try { token = await _companionManager.Auth.CurrentAccessTokenAsync(); }
        catch { token = null; }

        var (status, next) = await CalendarPeek.FetchAsync(token);
        // NotConnected and Unavailable map directly; any other status becomes Event when an event
        // came back and Empty when none did.
        var state = status switch
        {
            CalendarPeekStatus.NotConnected => CalendarState.NotConnected,
            CalendarPeekStatus.Unavailable => CalendarState.Failed,
            _ => next is null ? CalendarState.Empty : CalendarState.Event
        };
        // A failed load may succeed on the next open; don't strand the panel on "couldn't load".
        if (state == CalendarState.Failed) _calendarCheckedAt = DateTimeOffset.MinValue;
        ShowCalendarState(state, next);
    }
}
