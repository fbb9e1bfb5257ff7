/*
 * Builds and refreshes parts of the companion panel: provider rows with connect controls, the
 * agent-task page, the navigation rail and the top of the settings page. OnAgentTaskChanged reads
 * the agent manager's running flag and pending confirmation, then either opens the task page,
 * returns Home or redraws the page in place. UpdateAgentTaskView rebuilds the page body from the
 * manager's steps each time, filling the two slots BuildAgentTaskPage created. Confirm, deny and
 * close controls send decisions back through ApproveConfirmation. Rail rows are recorded in
 * _railRows, and ApplyRailLook derives each row's look from _currentPage and hover, so highlights
 * move only when UpdateRailSelection or a hover change reapplies it.
 */
using System;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Shapes;

namespace IxvoLin;

public sealed partial class CompanionPanelWindow
{
    /// <summary>
    /// Derives three flags from the provider. A null Id marks a not-yet-available provider, and
    /// integrations is never queried for it. The action is chosen in the order soon, connected,
    /// busy, then idle. For example, a provider reported as both connected and connecting gets the
    /// Disconnect pill, because the connected branch is checked first. The row is a snapshot of the
    /// state when it was built, so a new row must be built to show any change.
    /// </summary>
    private Grid BuildProviderRow(Provider provider, DravezoIntegrationsManager integrations)
    {
        var soon = provider.Id is null;
        // The Id checks keep IsConnected and IsConnecting from being called with null; as a
        // result, connected and soon are never both true.
        var connected = provider.Id is not null && integrations.IsConnected(provider.Id);
        var busy = provider.Id is not null && integrations.IsConnecting(provider.Id);
        // Colour precedence is connected first, then soon, then the ready colour.
        var glyphColour = connected ? 0xFF30D158u : soon ? 0x85F8F8F8u : 0xFF458FFFu;

        var icon = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
            Background = PanelUi.B(0x0FFFFFFF),
            Child = PanelUi.Icon(provider.Glyph, 17, glyphColour),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var name = PanelUi.Text(provider.Name, 13.5, soon ? 0xBFF8F8F8 : 0xFFF8F8F8, FontWeights.SemiBold);
        FrameworkElement detail;
        if (connected)
        {
            var dot = new Ellipse { Width = 6, Height = 6 };
            dot.Fill = PanelUi.B(0xFF30D158u);
            dot.VerticalAlignment = VerticalAlignment.Center;
            detail = PanelUi.HStack(5, dot, PanelUi.Text("Connected", 11.5, 0xBFF8F8F8));
        }
        else
        {
            detail = PanelUi.Text(provider.Detail, 11.5, 0x85F8F8F8);
        }
        // Soon rows get tighter text spacing than available ones.
        var text = PanelUi.VStack(soon ? 2 : 3, name, detail);
        text.VerticalAlignment = VerticalAlignment.Center;

        FrameworkElement action;
        if (soon)
        {
            action = PanelUi.Capsule(PanelUi.Text("Soon", 10.5, 0x85F8F8F8, FontWeights.SemiBold), 0x0FFFFFFF, 9, 4);
        }
        else if (connected)
        {
            var disconnect = PanelUi.SecondaryPill("Disconnect", 0xBFF8F8F8, 0x14FFFFFF, 14);
            // Captures provider.Id, which the soon branch above has already ruled out as null
            // here.
            disconnect.Click += (_, _) => integrations.DisconnectAsync(provider.Id);
            action = disconnect;
        }
        else if (busy)
        {
            // Disabled while connecting, so this row cannot start a second connect until it is
            // rebuilt.
            action = new PanelButton
            {
                Content = PanelUi.HStack(
                    6, PanelUi.Spinner(16, 0xFFFFFFFFu),
                    PanelUi.Text("Connecting…", 12, 0xFFFFFFFFu, FontWeights.SemiBold)),
                Background = PanelUi.B(0xFF458FFFu),
                Capsule = true,
                Padding = new Thickness(16, 7, 16, 7),
                IsEnabled = false,
            };
        }
        else
        {
            var connect = PanelUi.PrimaryPill("Connect", 0xFF458FFFu, 16);
            connect.Click += (_, _) => integrations.ConnectAsync(provider.Id);
            action = connect;
        }
        action.VerticalAlignment = VerticalAlignment.Center;

        // Columns are a fixed 40 px icon, text filling the rest, and the action sized to its
        // content.
        var rowLayout = PanelUi.Columns(12, "40", "*", "auto");
        rowLayout.Padding = new Thickness(0, 12, 0, 12);
        // Soon rows are faded as a whole, on top of their already dimmer text colours.
        rowLayout.Opacity = soon ? 0.6 : 1;
        PanelUi.Add(rowLayout,
            PanelUi.At(icon, 0),
            PanelUi.At(text, 1),
            PanelUi.At(action, 2));
        return rowLayout;
    }

    /// <summary>
    /// Creates _taskStatusSlot and _taskBody. UpdateAgentTaskView fills them and returns early
    /// until this has run.
    /// </summary>
    private FrameworkElement BuildAgentTaskPage()
    {
        // Layout: header (fixed) + body (fills the rest, scrolls).
        _taskStatusSlot = new Grid { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
        var closeGlyph = PanelUi.Icon(LucideGlyph.X, 12, 0x85F8F8F8, LucideWeight.Semibold);
        var closePlate = new PanelButton
        {
            Content = closeGlyph, Width = 22, Height = 22,
            Hover = PanelHover.None,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(closePlate, "Close");
        // Closing goes through DismissAgentTask, so a pending confirmation is declined rather than
        // left waiting.
        closePlate.Click += (_, _) => DismissAgentTask();

        // The empty star column 2 pushes the close button to the right edge.
        var header = PanelUi.Columns(10, "auto", "auto", "*", "auto");
        header.Padding = new Thickness(16, 14, 16, 12);
        PanelUi.Add(header,
            PanelUi.At(_taskStatusSlot, 0),
            PanelUi.At(PanelUi.Text("On it…", 14, 0xFFF8F8F8, FontWeights.SemiBold), 1),
            PanelUi.At(closePlate, 3));

        _taskBody = PanelUi.VStack(0);
        // The header takes its natural height and the scrolling body fills the remainder.
        var root = PanelUi.Rows("auto", "*");
        PanelUi.Add(root,
            PanelUi.Row(header, 0),
            PanelUi.Row(PanelUi.Scroll(_taskBody), 1));
        return root;
    }

    /// <summary>
    /// active is true while a task runs or a confirmation is pending, and entered is true only on
    /// the inactive-to-active transition. Example: the first call with a running task gives entered
    /// = true and opens the page. Later calls with the same state only redraw. A call with nothing
    /// running and no confirmation, made while the task page is showing, returns Home.
    /// </summary>
    private void OnAgentTaskChanged()
    {
        var agent = _companionManager.AgentManager;
        var confirmation = agent.PendingConfirmationRequest;
        var active = agent.IsRunningAgentTask || confirmation is not null;
        var entered = active && !_agentTaskActive;

        // Identity of the last confirmation shown, so updates while the SAME
        // command waits for a decision don't reopen the page.
        var confirmationChanged = confirmation is not null && !ReferenceEquals(confirmation, _confirmationShown);
        // Both fields are stored on every call, so the next call compares against this one.
        _agentTaskActive = active;
        _confirmationShown = confirmation;

        if (entered || confirmationChanged)
        {
            // The page opens on task start or on a new confirmation even if the user had moved to
            // another page.
            ShowPage(PanelPage.AgentTask);
        }
        else if (!active && _currentPage == PanelPage.AgentTask)
        {
            // Finished or failed — return Home.
            ShowPage(PanelPage.Home);
        }
        else if (_currentPage == PanelPage.AgentTask)
        {
            // In-place redraws happen only while the task page is current; elsewhere, further
            // progress is not drawn until the page is shown again.
            UpdateAgentTaskView();
            RefitHeight();
        }
    }

    /// <summary>The close button: returns Home, declines a pending
    /// confirmation rather than leaving it waiting, then clears the
    /// mission.</summary>
    private void DismissAgentTask()
    {
        // Goes Home first, then passes false to ApproveConfirmation so the waiting action is
        // declined. ClearMission runs whether or not anything was pending.
        var agent = _companionManager.AgentManager;
        ShowPage(PanelPage.Home);
        if (agent is { PendingConfirmationRequest: not null })
        {
            agent.ApproveConfirmation(false);
        }

        agent.ClearMission();
    }

    /// <summary>Status plate + step rows: the mission's steps in order, each
    /// one's status, and the confirm-before-executing card while a command
    /// waits for a decision.</summary>
    private void UpdateAgentTaskView()
    {
        // Nothing to fill until BuildAgentTaskPage has created the slots.
        if (_taskBody is null || _taskStatusSlot is null) return;
        var agent = _companionManager.AgentManager;
        var pendingConfirmation = agent.PendingConfirmationRequest;
        var steps = agent.AgentSteps;

        // The slot is emptied before adding, so it always holds one element: a spinner while work
        // runs, or the warning icon while waiting for a decision.
        _taskStatusSlot.Children.Clear();
        _taskStatusSlot.Children.Add(pendingConfirmation is null
            ? PanelUi.Spinner(20, 0xBFF8F8F8)
            : PanelUi.Icon(LucideGlyph.TriangleAlert, 13, 0xFFFF9F0A, LucideWeight.Regular, true));

        // The body is rebuilt from scratch, so a previous confirm card disappears once no request
        // is pending.
        _taskBody.Children.Clear();

        var rows = PanelUi.VStack(2);
        if (steps.Count == 0)
        {
            // Nothing dispatched yet.
            var working = new Grid { Width = 14 };
            working.Children.Add(PanelUi.Spinner(16, 0xBFF8F8F8));
            var step = PanelUi.HStack(10, working, PanelUi.Text("Working on it…", 13, 0xBFF8F8F8));
            step.Margin = new Thickness(0, 4, 0, 4);
            rows.Children.Add(step);
        }
        else
        {
            foreach (var step in steps) rows.Children.Add(BuildStepRow(step));
        }

        // The placeholder gets even padding, while the step list uses tighter vertical padding.
        var card = PanelUi.Card(
            rows,
            0x0AFFFFFF,
            0x0FFFFFFF,
            14,
            steps.Count == 0 ? new Thickness(14) : new Thickness(14, 10, 14, 10));
        card.Margin = new Thickness(16, 0, 16, 16);
        _taskBody.Children.Add(card);

        // With no pending request, only the steps card is shown.
        if (pendingConfirmation is null) return;

        // The step paused on the confirmation; file writes get their own heading.
        var awaiting = steps.LastOrDefault(s => s.Status == AgentStepStatus.AwaitingConfirmation);
        _taskBody.Children.Add(BuildConfirmCard(pendingConfirmation, fileChange: awaiting?.ToolName == "write_file"));
    }

    /// <summary>One plan step: a status glyph and the step's one-line
    /// summary. Running steps show a live spinner, awaiting-approval ones an
    /// amber dot, done ones a green dot.</summary>
    private static Grid BuildStepRow(AgentStep step)
    {
        // Any status other than the three named ones, including Pending, gets the neutral dot.
        FrameworkElement glyph = step.Status switch
        {
            AgentStepStatus.Running => PanelUi.Spinner(16, 0xBFF8F8F8),
            AgentStepStatus.AwaitingConfirmation => new Ellipse { Width = 7, Height = 7, Fill = PanelUi.B(0xFFFF9F0A), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            AgentStepStatus.Completed => new Ellipse { Width = 7, Height = 7, Fill = PanelUi.B(0xFF34D399), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            _ => new Ellipse { Width = 7, Height = 7, Fill = PanelUi.B(0x85F8F8F8), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        // Pending and running steps keep the brighter text, while finished and waiting steps are
        // dimmer.
        var pendingOrRunning = step.Status is AgentStepStatus.Pending or AgentStepStatus.Running;
        var label = PanelUi.Text(
            step.Summary,
            13,
            pendingOrRunning ? 0xBFF8F8F8 : 0x85F8F8F8);
        // Full summary also shown as a tooltip.
        ToolTipService.SetToolTip(label, step.Summary);

        // The 14 px glyph column matches the 14 px placeholder spinner slot, so labels line up in
        // both cases.
        var row = PanelUi.Columns(10, "14", "*");
        row.Padding = new Thickness(0, 4, 0, 4);
        PanelUi.Add(
            row,
            PanelUi.At(glyph, 0),
            PanelUi.At(label, 1));
        return row;
    }

    /// <summary>The confirm-before-action card: the command (or, for file
    /// writes, the file change) the agent wants to run, in a mono box, with
    /// Allow / Deny.</summary>
    private Border BuildConfirmCard(AgentConfirmationRequest request, bool fileChange)
    {
        // Deliberately NOT truncated: the full action text must reach the
        // user before they can decide to allow it.
        var header = PanelUi.HStack(
            6,
            PanelUi.Icon(LucideGlyph.TriangleAlert, 11, 0xFFFF9F0A, LucideWeight.Regular, true),
            PanelUi.Text(fileChange ? "Confirm file change" : "Confirm command", 12, 0xFFFF9F0A, FontWeights.SemiBold));
        var desc = PanelUi.Wrap(PanelUi.Text(request.CommandDescription, 12, 0xBFF8F8F8), 0);
        // The exact command text sits in a monospace box under the description, as the request
        // supplies it.
        var commandBox = PanelUi.Wrap(PanelUi.Mono(PanelUi.Text(request.CommandText, 11, 0xFFF8F8F8)), 4);
        var box = new Border
        {
            Child = commandBox,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(8),
            Background = PanelUi.B(0x0FFFFFFF),
        };

        var deny = ConfirmButton("Deny", 0x14FFFFFF, 0xFFF8F8F8);
        // Both buttons only report the decision. The card is removed by the next redraw that finds
        // no pending request.
        deny.Click += (_, _) => _companionManager.AgentManager.ApproveConfirmation(false);
        var allow = ConfirmButton("Allow", 0xFFFF9F0A, 0xFFFFFFFF);
        allow.Click += (_, _) => _companionManager.AgentManager.ApproveConfirmation(true);
        // Two star columns give Deny and Allow equal widths.
        var buttons = PanelUi.Columns(8, "*", "*");
        PanelUi.Add(buttons, PanelUi.At(deny, 0), PanelUi.At(allow, 1));

        var stack = PanelUi.VStack(10, header, desc, box, buttons);
        var card = PanelUi.Card(stack, 0x0AFFFFFF, 0x0FFFFFFF, 14, new Thickness(14));
        card.Margin = new Thickness(16, 0, 16, 16);
        return card;
    }

    /// <summary>
    /// Stretches to fill its grid column, and has no hover effect.
    /// </summary>
    private static PanelButton ConfirmButton(string label, uint fill, uint textColour)
    {
        var text = PanelUi.Text(label, 13, textColour, FontWeights.SemiBold);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        return new PanelButton
        {
            Content = text,
            Background = PanelUi.B(fill),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(0, 8, 0, 8),
            Hover = PanelHover.None,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    /// <summary>
    /// Rows are appended in call order, which is their on-screen order. Calling this twice would
    /// duplicate both the buttons and the _railRows entries. The Connect apps label is kept so
    /// UpdateRailConnectLabel can rename it later.
    /// </summary>
    private void BuildRail()
    {
        RailRows.Children.Add(RailGroupLabel("EVRONIX", 0));
        AddRailRow(PanelPage.Home, LucideGlyph.House, false, "Home", () => ShowPage(PanelPage.Home));
        AddRailRow(
            PanelPage.Capabilities,
            LucideGlyph.Sparkles,
            false,
            "What can Evronix do?",
            () =>
            {
                ShowPage(PanelPage.Capabilities);
                // As with the settings row, opening this page also starts the showcase.
                _companionManager.RunCapabilitiesShowcase();
            });
        AddRailRow(PanelPage.Agents, LucideGlyph.LayoutGrid, true, "Agents", () => ShowPage(PanelPage.Agents));
        AddRailRow(PanelPage.Memory, LucideGlyph.Brain, false, "Memory", () => ShowPage(PanelPage.Memory));
        // The larger top margin separates the second group from the first, which has none.
        RailRows.Children.Add(RailGroupLabel("ACCOUNT", 16));
        _railConnectLabel = AddRailRow(PanelPage.Connections, LucideGlyph.Puzzle, true,
            "Connect apps", () => ShowPage(PanelPage.Connections));
        AddRailRow(PanelPage.Tokens, LucideGlyph.HexagonGrid, false, "Plan", () => ShowPage(PanelPage.Tokens));
        AddRailRow(PanelPage.Invite, LucideGlyph.Gift, false, "Invite friends", () => ShowPage(PanelPage.Invite));
        AddRailRow(PanelPage.Settings, LucideGlyph.Settings, false, "Settings", () => ShowPage(PanelPage.Settings));
    }

    /// <summary>The small caps section label above a rail group.</summary>
    private static TextBlock RailGroupLabel(string text, double extraTop)
    {
        var label = PanelUi.Text(text, 9, 0x85F8F8F8, FontWeights.SemiBold);
        label.CharacterSpacing = 122; // 0.12em at 9 px
        label.Margin = new Thickness(8, extraTop, 0, 5);
        label.HorizontalAlignment = HorizontalAlignment.Left;
        return label;
    }

    /// <summary>Each rail row is a fixed plate with a text label — the
    /// selected one carries a frosted highlight that fades in and out.</summary>
    private TextBlock AddRailRow(PanelPage page, LucideGlyph glyph, bool filled, string text, Action open)
    {
        // One brush is shared by the icon and the label, so a single colour animation recolours
        // both.
        var ink = PanelUi.B(0xBFF8F8F8);
        var icon = PanelUi.Icon(glyph, 12, ink, LucideWeight.Medium, filled);
        var slot = new Grid { Width = 16 };
        slot.Children.Add(icon);
        var label = PanelUi.Text(text, 12, ink);
        label.HorizontalAlignment = HorizontalAlignment.Left;
        var content = PanelUi.Columns(9, "16", "*");
        PanelUi.Add(content,
            PanelUi.At(slot, 0),
            PanelUi.At(label, 1));

        // Starts with a transparent background so the BrushTransition has a colour to fade from
        // when the row is selected or hovered.
        var plate = new Border
        {
            Child = content,
            Background = PanelUi.B(0x00FFFFFF),
            BackgroundTransition = new BrushTransition { Duration = RailMotion },
            CornerRadius = new CornerRadius(8),
            // Only the selected row shows the rim; the frame is always
            // reserved so text and selection geometry stay stable.
            BorderThickness = new Thickness(0.75),
            BorderBrush = PanelUi.B(0x00FFFFFF),
            Padding = new Thickness(8.25, 5.25, 8.25, 5.25),
        };
        var button = new PanelButton
        {
            Content = plate,
            Hover = PanelHover.None,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 2),
        };
        // The hover handler captures this row, so a hover reapplies only this row's look.
        var row = new RailRow(page, button, plate, ink, label);
        button.HoverChanged += _ => ApplyRailLook(row, animate: true);
        button.Click += (_, _) => open();

        // Registered so UpdateRailSelection can restyle every row when the page changes.
        _railRows.Add(row);
        RailRows.Children.Add(button);
        return label;
    }

    /// <summary>Tracks which row owns the selected highlight. Hover still
    /// lifts the row's own plate on pointer-over.</summary>
    private void UpdateRailSelection()
    {
        // While hidden the look applies instantly; only a visible change animates.
        foreach (var row in _railRows)
        {
            // Each row is restyled, using an animation only when _isVisible is true.
            ApplyRailLook(row, animate: _isVisible);
        }
    }

    private void ApplyRailLook(RailRow row, bool animate)
    {
        // Selection comes only from matching _currentPage, and hover only brightens the ink and
        // adds a faint tint. Example: with Settings current and the pointer over Home, Settings
        // gets the chip fill, rim, SemiBold weight and bright ink; Home gets the faint tint and
        // bright ink but Normal weight.
        var selected = row.Page == _currentPage;
        var showingInk = selected || row.Button.IsHovered;

        // Selected: chip fill and rim. Hover: barely-there tint. Idle: nothing.
        row.Plate.Background = selected
            ? EvronixRetroFinish.ChipFill(bright: false)
            : PanelUi.B((uint)(row.Button.IsHovered ? 0x0DFFFFFF : 0x00FFFFFF));
        row.Plate.BorderBrush = selected ? EvronixRetroFinish.ChipRim() : PanelUi.B(0x00FFFFFF);
        row.Label.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        var ink = PanelUi.C(showingInk ? 0xFFF8F8F8 : 0xBFF8F8F8);
        // A 1 ms duration stands in for an instant change when animate is false.
        PanelButton.AnimateColor(row.Ink, ink, animate ? RailMotion.TotalMilliseconds : 1);
    }

    private void UpdateRailConnectLabel()
    {
        // Null until BuildRail has run.
        if (_railConnectLabel is null)
        {
            return;
        }

        // The wording follows HasAnyConnection, so this needs calling again whenever connections
        // change.
        _railConnectLabel.Text = _companionManager.Integrations.HasAnyConnection ? "Connected apps" : "Connect apps";
    }

    /// <summary>
    /// Settings as a scrolling column of cards under a header.
    /// </summary>
    private FrameworkElement BuildSettingsPage()
    {
        // PageBack and PageClose are the header's back and close actions.
        var topBar = new DetailHeader("Settings", 10, PageBack, PageClose);

        // The rows appear in the order of these calls.
        var sections = PanelUi.VStack(10,
            BuildCapabilitiesRow(),
            BuildReplyInTextRow(),
            BuildRoastRow(),
            BuildVisualizationRow(),
            BuildNotchRow(),
            BuildNotchStyleRow(),
            BuildStartupRow(),
            BuildTaskbarRow(),
            BuildRecordingsRow(),
            BuildPauseRow(),
            BuildVoiceSection(),
            BuildOutputDeviceRow(),
            BuildDeviceSyncRow(),
            BuildTransferRow(),
            BuildEmailUpdatesRow(),
            BuildShortcutsSection(),
            BuildContactRow(),
            BuildUpdateRow(),
            BuildWhatsNewRow(),
            BuildClearHistoryRow(),
            BuildAccountSection());
        sections.Padding = new Thickness(16, 0, 16, 14);

        var root = PanelUi.Rows("auto", "*");
        PanelUi.Add(root,
            PanelUi.Row(topBar.Root, 0),
            PanelUi.Row(PanelUi.Scroll(sections), 1));
        return root;
    }

    private PanelButton BuildCapabilitiesRow()
    {
        var row = PanelUi.AsRowButton(PanelUi.CardRow(
            LucideGlyph.Layers, false,
            "What can Evronix do?",
            "Evronix shows and talks you through what it can do",
            null));
        // Opening the page also starts the showcase, so re-clicking the row
        // re-runs it.
        row.Click += (_, _) =>
        {
            ShowPage(PanelPage.Capabilities);
            _companionManager.RunCapabilitiesShowcase();
        };
        return row;
    }

    /// <summary>
    /// "Reply in text when I type" — delivery mode for typed invocations.
    /// </summary>
    private Border BuildReplyInTextRow()
    {
        // Each flip writes TypedReplyInText to the manager, then refreshes all settings toggles.
        _replyToggle = new PanelToggle(PanelUi.C(0xFF0A84FF));
        _replyToggle.Toggled += on =>
        {
            _companionManager.TypedReplyInText = on;
            RefreshSettingsToggles();
        };
        var parts = PanelUi.CardRow(
            LucideGlyph.MessageSquareText, false,
            "Reply in text when I type",
            "", _replyToggle);
        // The subtitle is created empty and filled afterwards by SetRich, instead of being passed
        // as plain text to CardRow.
        PanelUi.SetRich(parts.Subtitle, "Type with **Ctrl ×2** and Evronix writes back instead of speaking");
        PanelUi.Wrap(parts.Subtitle, 2);
        _replyIcon = parts.Icon;
        return parts.Card;
    }
}
