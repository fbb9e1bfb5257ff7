/*
 * Declares the window's private helper types: records that bundle the controls and brushes of one
 * rail row or pay segment, a provider entry, and enums naming the calendar states and the panel's
 * pages.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxvoLin;
public sealed partial class CompanionPanelWindow : Window
{
    private sealed partial record ListPage
    {
        public FrameworkElement Empty { get; init; }
        public FrameworkElement Footer { get; init; }
    }

    private sealed record Provider(string Name, string Detail, LucideGlyph Glyph, string? Id);

    private sealed record RailRow(PanelPage Page, PanelButton Button, Border Plate,
        SolidColorBrush Ink, TextBlock Label);

    /// <summary>
    /// IsOn is a delegate, so each call reads the current state rather than a value fixed when the
    /// record was built.
    /// </summary>
    private sealed record PaySegment(PanelButton Button, Border Face, TextBlock Label,
        Func<bool> IsOn);

    private enum CalendarState
    {
        Loading,
        NotConnected,
        Failed,
        Empty,
        Event,
    }

    private enum PanelPage
    {
        Home,
        Capabilities,
        Agents,
        Memory,
        Connections,
        Tokens,
        Invite,
        Settings,
        AgentTask,
    }

}
