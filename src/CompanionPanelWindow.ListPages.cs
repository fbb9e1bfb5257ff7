/*
 * Builds the detail pages of the companion panel as WinUI element trees and keeps them in step
 * with the companion manager's stores. Each capability row is recorded in _capabilityRows as it is
 * built. HighlightCapability and ApplyCapabilityHighlight later recolour those rows by their
 * position in that list. The agents and memory pages share one skeleton from BuildListPage, which
 * each Build method stores in a field; the matching Update method then clears and rebuilds the
 * rows and lets ShowListOrEmpty switch between the list and the empty state. The connections page
 * keeps its spinner, error line and list in fields that UpdateConnectionsView fills, and every
 * Update method returns early until its page has been built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;

namespace IxvoLin
{
    /// <summary>
    /// The floating panel that opens from the cursor when you click Evronix: the capabilities
    /// page with the highlight tying a row to the capability the tutor cursor comments on,
    /// the agents and memory lists, and the connections page.
    /// </summary>
    public sealed partial class CompanionPanelWindow : Window
    {
        // ---------------------------------------------------------------
        //  Capabilities detail page
        // ---------------------------------------------------------------

        /// <summary>
        /// Greeting plus the things Evronix does, one row per capability.
        /// </summary>
        private FrameworkElement BuildCapabilitiesPage()
        {
            // The hint goes through PanelUi.Rich rather than PanelUi.Text, so the starred markup
            // around the key names is handed to that helper instead of being shown as plain text.
            TextBlock title = PanelUi.Text("Here's what I can do", 14, 0xFFF8F8F8u, FontWeights.SemiBold);
            TextBlock hint = PanelUi.Rich("Hold **Ctrl Alt** and just ask me anything", 11, 0x85F8F8F8u);

            StackPanel titles = PanelUi.VStack(1, title, hint);
            titles.VerticalAlignment = VerticalAlignment.Center;

            // Three columns: the back pill and close circle size to their content, and the titles
            // take whatever width is left between them.
            Grid header = PanelUi.Columns(8, "auto", "*", "auto");
            header.Padding = new Thickness(16, 12, 16, 12);
            PanelUi.Add(header,
                PanelUi.At(DetailHeader.BackPill(() => ShowPage(PanelPage.Home)), 0),
                PanelUi.At(titles, 1),
                PanelUi.At(DetailHeader.CloseCircle(HidePanel), 2));

            StackPanel list = PanelUi.VStack(6);
            list.Padding = new Thickness(16, 0, 16, 16);
            // Builds one row per Capabilities entry, in array order. Each BuildCapabilityRow call
            // also appends to _capabilityRows, so a row's place in that list lines up with the
            // index HighlightCapability receives.
            foreach ((LucideGlyph glyph, string name, string blurb) in Capabilities)
            {
                list.Children.Add(BuildCapabilityRow(glyph, name, blurb));
            }

            return PanelUi.VStack(0, header, list);
        }

        private Border BuildCapabilityRow(LucideGlyph glyph, string title, string blurb)
        {
            // The icon is a 30-pixel tile, which matches the fixed "30" first column of the
            // content grid below.
            Grid icon = PanelUi.GlassRowIcon(glyph, 30);

            // The accent ring, drawn over the icon tile and faded in rather than animated
            // for width and height (those aren't composition-animatable and would relayout
            // the window every tick).
            Ellipse ring = new Ellipse
            {
                Fill = new SolidColorBrush(PanelUi.WithAlpha(_pointerColour, 0.28)),
                Opacity = 0,
                OpacityTransition = new ScalarTransition { Duration = CapabilityMotion },
                IsHitTestVisible = false,
            };
            // Inserting at index 1 rather than appending puts the ring above the tile's first
            // child and beneath any later children, because later children draw on top. This call
            // needs the tile to already hold at least one child.
            icon.Children.Insert(1, ring);

            StackPanel texts = PanelUi.VStack(1,
                PanelUi.Text(title, 13, 0xFFF8F8F8u, FontWeights.SemiBold),
                PanelUi.Wrap(PanelUi.Rich(blurb, 11.5, 0xBFF8F8F8u)));
            texts.VerticalAlignment = VerticalAlignment.Center;

            Grid content = PanelUi.Columns(11, "30", "*");
            PanelUi.Add(content,
                PanelUi.At(icon, 0),
                PanelUi.At(texts, 1));

            // Both brushes are kept in the CapabilityRow so ApplyCapabilityHighlight can animate
            // their colours in place instead of swapping in new brushes.
            SolidColorBrush fill = PanelUi.B(0x0AFFFFFFu);
            // The edge starts fully transparent but the 1-pixel border thickness is still
            // reserved, so lighting a row later changes only colour and never shifts its layout.
            SolidColorBrush edge = new SolidColorBrush(PanelUi.WithAlpha(_pointerColour, 0));
            Border row = new Border
            {
                Child = content,
                Background = fill,
                BorderBrush = edge,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(11, 8, 11, 8),
                OpacityTransition = new ScalarTransition { Duration = CapabilityMotion },
            };
            // The row, its two brushes and the ring are recorded together, so highlighting can
            // reach all of them by index without walking the visual tree.
            _capabilityRows.Add(new CapabilityRow(row, fill, edge, ring));

            return row;
        }

        /// <summary>
        /// Lights the row the tutor's comment is about and dims the rest, or unlights all of
        /// them when <paramref name="index"/> is null or out of range.
        /// </summary>
        private void HighlightCapability(int? index)
        {
            // Only an index inside Capabilities is kept. For example, with five capabilities, 2
            // lights the third row, while 7 or -1 is stored as null, which lights no row and dims
            // none.
            _capabilityHighlight = index is int value && value >= 0 && value < Capabilities.Length
                ? value
                : null;
            // When the panel is hidden, the new state is applied with a near-zero duration, so it
            // is already in place the next time the panel appears instead of animating from the
            // old state.
            ApplyCapabilityHighlight(animate: _isVisible);
        }

        private void ApplyCapabilityHighlight(bool animate)
        {
            // A duration of 1 ms rather than 0 keeps the same AnimateColor path for both cases
            // while making the change effectively immediate.
            double duration = animate ? CapabilityMotion.TotalMilliseconds : 1;

            for (int i = 0; i < _capabilityRows.Count; i++)
            {
                CapabilityRow row = _capabilityRows[i];
                // _capabilityHighlight is null or a valid index, so at most one row is lit.
                bool lit = _capabilityHighlight == i;
                // Rows are dimmed only while some row is lit. For example, with a highlight of 1
                // and four rows, row 1 is lit, rows 0, 2 and 3 fade to 0.45 opacity, and with a
                // null highlight all four stay at full opacity.
                bool dim = _capabilityHighlight is not null && !lit;

                PanelButton.AnimateColor(row.Fill, lit
                    ? PanelUi.WithAlpha(_pointerColour, 0.14)
                    : PanelUi.C(0x0AFFFFFFu), duration);
                PanelButton.AnimateColor(row.Edge, PanelUi.WithAlpha(_pointerColour, lit ? 0.55 : 0), duration);

                // The overlay gets a new brush on every pass, so it always uses the current
                // _pointerColour. The other two colours are animated on brushes that already
                // exist.
                row.Overlay.Fill = new SolidColorBrush(PanelUi.WithAlpha(_pointerColour, 0.28));
                // The overlay and plate only have their opacities set here. Their
                // OpacityTransition, if present, handles the fade, and the animate flag does not
                // affect it.
                row.Overlay.Opacity = lit ? 1 : 0;
                row.Plate.Opacity = dim ? 0.45 : 1;
            }
        }

        // ---------------------------------------------------------------
        //  List pages: agents and memory
        // ---------------------------------------------------------------

        /// <summary>
        /// The list page skeleton shared by the agents and memory pages: header, an explainer
        /// line, a scroll of rows over an empty state, and a clear footer (hidden while empty).
        /// The two pages differ only in copy and gap.
        /// </summary>
        private ListPage BuildListPage(
            string title,
            string explainer,
            double gap,
            LucideGlyph emptyGlyph,
            string emptyTitle,
            string emptyBody,
            string clearLabel,
            Action clear)
        {
            // The header's back and close actions go through PageBack and PageClose, the same
            // handlers the connections page uses.
            DetailHeader header = new DetailHeader(title, 6, PageBack, PageClose);
            TextBlock subtitle = PanelUi.Wrap(PanelUi.Text(explainer, 11.5, 0x85F8F8F8u));
            subtitle.Margin = new Thickness(16, 0, 16, 10);

            StackPanel list = PanelUi.VStack(gap);
            list.Padding = new Thickness(16, 2, 16, 8);

            ScrollViewer scroller = PanelUi.Scroll(list);
            StackPanel empty = PanelUi.EmptyState(emptyGlyph, emptyTitle, emptyBody);

            // The scroller and the empty state share one grid cell, on top of each other.
            // ShowListOrEmpty makes exactly one of them visible.
            Grid stage = new Grid();
            stage.Children.Add(scroller);
            stage.Children.Add(empty);

            PanelButton clearButton = new PanelButton
            {
                Content = PanelUi.HStack(5,
                    PanelUi.Icon(LucideGlyph.Trash, 10.5, 0x85F8F8F8u, LucideWeight.Semibold),
                    PanelUi.Text(clearLabel, 11.5, 0x85F8F8F8u, FontWeights.Medium)),
                Hover = PanelHover.None,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(0, 11, 0, 11),
            };
            // The button only calls the store's clear callback. Removing the rows is left to the
            // next call of the page's Update method.
            clearButton.Click += (_, _) => clear();

            StackPanel footer = PanelUi.VStack(0, PanelUi.Rule(), clearButton);

            // Only the list row is star-sized, so the header, explainer and footer keep their
            // natural heights and the scroller gets whatever height remains.
            Grid root = PanelUi.Rows(
                "auto", // header
                "auto", // explainer
                "*",    // list
                "auto"); // footer

            PanelUi.Add(root,
                PanelUi.Row(header.Root, 0),
                PanelUi.Row(subtitle, 1),
                PanelUi.Row(stage, 2),
                PanelUi.Row(footer, 3));

            // ListPage bundles the parts that ShowListOrEmpty and the Update methods change later.
            // The returned Root is what the page builders hand back to be shown.
            return new ListPage(root, header, list, scroller, empty, footer);
        }

        /// <summary>Empty state, or header count + list + clear footer.</summary>
        private static void ShowListOrEmpty(ListPage page, int count)
        {
            // For example, a count of 0 sets the header count to 0, collapses the scroller and
            // footer and shows the empty state, while a count of 3 does the reverse. This way the
            // clear button is never offered on an empty list.
            bool hasRows = count > 0;

            page.Header.SetCount(count);
            page.Scroller.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
            page.Empty.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            page.Footer.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Recent tasks as tiles, newest first, tap to reopen one.</summary>
        private FrameworkElement BuildAgentsPage()
        {
            // Storing the page in _agentsPage is what allows UpdateAgentsView to do anything.
            // Before this runs, that method returns without effect.
            _agentsPage = BuildListPage(
                title: "Agents",
                explainer: "Tasks Evronix has run. Open one to read it again or keep going.",
                gap: 10,
                emptyGlyph: LucideGlyph.Sparkles,
                emptyTitle: "No agent tasks yet.",
                emptyBody: "Ask Evronix to do something on your PC and it'll show up here so you can pick it back up.",
                clearLabel: "Clear all agents",
                clear: () => _companionManager.AgentTasks.ClearAll());

            return _agentsPage.Root;
        }

        /// <summary>Refresh the list rows from the agent task store. No-ops until the page is built.</summary>
        private void UpdateAgentsView()
        {
            if (_agentsPage is null)
            {
                return;
            }

            IReadOnlyList<SavedAgentTask> tasks = _companionManager.AgentTasks.TasksNewestFirst;

            // All tiles are discarded and rebuilt on each refresh instead of being diffed, so tile
            // order always matches TasksNewestFirst at the time of the call.
            _agentsPage.List.Children.Clear();
            foreach (SavedAgentTask task in tasks)
            {
                _agentsPage.List.Children.Add(BuildAgentTile(task));
            }

            ShowListOrEmpty(_agentsPage, tasks.Count);
        }

        private PanelButton BuildAgentTile(SavedAgentTask task)
        {
            System.Drawing.Color drawn = task.Accent;
            // The task's System.Drawing accent is converted to a WinUI colour with alpha forced to
            // 255, so the badge is opaque whatever alpha is stored. The fill and edge then apply
            // their own alphas of 0.11 and 0.22.
            Color tint = Color.FromArgb(255, drawn.R, drawn.G, drawn.B);

            SolidColorBrush fill = new SolidColorBrush(PanelUi.WithAlpha(tint, 0.11));
            SolidColorBrush edge = new SolidColorBrush(PanelUi.WithAlpha(tint, 0.22));

            Border badge = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(tint),
                Child = PanelUi.Icon(LucideGlyph.Sparkles, 13, uint.MaxValue, LucideWeight.Semibold),
            };

            PanelButton delete = PanelUi.CircleButton(
                LucideGlyph.Trash, 20, 10, 0x14FFFFFFu, LucideWeight.Semibold, 1.12);
            // The delete button stays invisible and ignores hits until the tile is hovered, so a
            // click anywhere on a resting tile reaches the tile and reopens the task.
            delete.Opacity = 0;
            delete.IsHitTestVisible = false;
            delete.OpacityTransition = new ScalarTransition { Duration = TileMotion };
            delete.VerticalAlignment = VerticalAlignment.Top;
            // Removal is by task.Id, which is captured when the tile is built. The tile itself
            // disappears only when the view is rebuilt.
            delete.Click += (_, _) => _companionManager.AgentTasks.Remove(task.Id);

            // The empty star column pushes the delete button to the far right of the top row,
            // across from the badge.
            Grid topRow = PanelUi.Columns(0, "auto", "*", "auto");
            PanelUi.Add(topRow, PanelUi.At(badge, 0), PanelUi.At(delete, 2));

            TextBlock title = PanelUi.Wrap(PanelUi.Text(task.Title, 13, 0xFFF8F8F8u, FontWeights.SemiBold), 2);
            title.Margin = new Thickness(0, 9, 0, 0);

            TextBlock summary = PanelUi.Wrap(PanelUi.Text(task.Summary, 11.5, 0xBFF8F8F8u), 2);
            summary.LineHeight = PanelUi.LineHeightFor(11.5) + 1.5;
            summary.Margin = new Thickness(0, 3, 0, 0);

            // Children are added in visual order: the badge row and title, then the optional
            // provenance line, then the summary. That is why the summary is added only after the
            // provenance check.
            StackPanel body = PanelUi.VStack(0, topRow, title);

            // The provenance line ("From <device>") is shown exactly when the task names the
            // device it last ran on, and not otherwise.
            string? origin = task.LastDeviceName;
            // The property pattern treats both null and an empty string as no origin.
            if (origin is { Length: > 0 })
            {
                StackPanel provenance = PanelUi.HStack(4,
                    PanelUi.Icon(LucideGlyph.RefreshCw, 9, 0x85F8F8F8u, LucideWeight.Semibold),
                    PanelUi.Text("From " + origin, 10.5, 0x85F8F8F8u));
                provenance.Margin = new Thickness(0, 3, 0, 0);
                body.Children.Add(provenance);
            }

            body.Children.Add(summary);

            Border card = new Border
            {
                Child = body,
                Background = fill,
                BorderBrush = edge,
                BorderThickness = new Thickness(PanelUi.Hairline),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14),
                MinHeight = 132,
            };

            PanelButton tile = new PanelButton
            {
                Content = card,
                Hover = PanelHover.None,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
            };
            // Hovering raises the tint alphas from 0.11 and 0.22 to 0.18 and 0.36 and reveals the
            // delete button. Leaving reverses both, so the hover visuals are driven from this
            // handler rather than by the button's built-in hover.
            tile.HoverChanged += hovered =>
            {
                PanelButton.AnimateColor(fill, PanelUi.WithAlpha(tint, hovered ? 0.18 : 0.11), TileMotion.TotalMilliseconds);
                PanelButton.AnimateColor(edge, PanelUi.WithAlpha(tint, hovered ? 0.36 : 0.22), TileMotion.TotalMilliseconds);
                delete.Opacity = hovered ? 1 : 0;
                delete.IsHitTestVisible = hovered;
            };
            tile.Click += (_, _) =>
            {
                // The page is closed before the saved task is handed to the companion manager to
                // reopen.
                PageClose();
                _companionManager.OpenSavedAgent(task);
            };
            return tile;
        }

        /// <summary>Things Evronix remembers, each with a forget button that fades in on hover.</summary>
        private FrameworkElement BuildMemoryPage()
        {
            // As with the agents page, storing the page in _memoryPage is what turns on
            // UpdateMemoryView.
            _memoryPage = BuildListPage(
                title: "Memory",
                explainer: "What Evronix remembers about you across sessions.",
                gap: 4,
                emptyGlyph: LucideGlyph.Brain,
                emptyTitle: "Evronix hasn't learned anything about you yet.",
                emptyBody: "Tell it about yourself or what you're working on, and it'll remember next time.",
                clearLabel: "Clear all memory",
                clear: () => _companionManager.Memory.ClearAll());

            return _memoryPage.Root;
        }

        /// <summary>Refresh the memory rows from the memory store. No-ops until the page is built.</summary>
        private void UpdateMemoryView()
        {
            if (_memoryPage is null)
            {
                return;
            }

            // Newest first: reverse the store's chronological order.
            List<string> facts = _companionManager.Memory.Memories.ToList();

            _memoryPage.List.Children.Clear();
            // Walking the snapshot backwards gives newest first. For example, memories [a, b, c]
            // become rows c, b, a, and the count passed on is 3.
            for (int i = facts.Count - 1; i >= 0; i--)
            {
                _memoryPage.List.Children.Add(BuildMemoryRow(facts[i]));
            }

            ShowListOrEmpty(_memoryPage, facts.Count);
        }

        private Border BuildMemoryRow(string fact)
        {
            LucideIcon icon = PanelUi.Icon(LucideGlyph.Globe, 12, 0x85F8F8F8u, LucideWeight.Regular);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 2, 0, 0);

            // Both the icon and the text are top-aligned, so a fact that wraps onto several lines
            // keeps the globe next to its first line.
            TextBlock text = PanelUi.Wrap(PanelUi.Text(fact, 13, 0xFFF8F8F8u), 0);
            text.VerticalAlignment = VerticalAlignment.Top;

            PanelButton forget = PanelUi.CircleButton(
                LucideGlyph.Trash, 24, 11, 0x12FFFFFFu, LucideWeight.Regular, 1.12);
            forget.VerticalAlignment = VerticalAlignment.Top;
            forget.Opacity = 0;
            forget.IsHitTestVisible = false;
            forget.OpacityTransition = new ScalarTransition { Duration = TileMotion };
            // The button has only an icon, so the tooltip is what names its action.
            ToolTipService.SetToolTip(forget, "Forget this");

            Grid root = PanelUi.Columns(10, "16", "*", "auto");
            PanelUi.Add(root,
                PanelUi.At(icon, 0),
                PanelUi.At(text, 1),
                PanelUi.At(forget, 2));

            // The BrushTransition lets the hover background changes below cross-fade instead of
            // switching instantly.
            Border row = new Border
            {
                Child = root,
                Background = PanelUi.B(0x00FFFFFFu),
                BackgroundTransition = new BrushTransition { Duration = TileMotion },
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10),
            };
            row.PointerEntered += (_, _) =>
            {
                row.Background = PanelUi.B(PanelTheme.ToggleThumb);
                forget.Opacity = 1;
                forget.IsHitTestVisible = true;
            };
            row.PointerExited += (_, _) =>
            {
                row.Background = PanelUi.B(PanelTheme.Surface);
                forget.Opacity = 0;
                forget.IsHitTestVisible = false;
            };
            // A cancelled pointer is treated like an exit, so the forget button does not stay
            // visible and clickable after the pointer is lost without an exit event.
            row.PointerCanceled += (_, _) =>
            {
                row.Background = PanelUi.B(PanelTheme.Surface);
                forget.Opacity = 0;
                forget.IsHitTestVisible = false;
            };

            // Forgetting removes from a collection being enumerated, so it's deferred to the
            // next dispatcher pass, which also lets this row's own animation finish first.
            forget.Click += (_, _) => DispatcherQueue.TryEnqueue(() => _companionManager.Memory.Forget(fact));
            return row;
        }

        // ---------------------------------------------------------------
        //  Connections page
        // ---------------------------------------------------------------

        private FrameworkElement BuildConnectionsPage()
        {
            // The header uses column 2 for the spinner below, so the refresh state shows in the
            // header's right column.
            DetailHeader header = new DetailHeader("Connections", 6, PageBack, PageClose);

            // The refresh spinner goes in the header's right column.
            _connectionsSpinner = PanelUi.Spinner(16, 0xBFF8F8F8u);
            _connectionsSpinner.Visibility = Visibility.Collapsed;
            _connectionsSpinner.IsActive = false;
            PanelUi.Add(header.Root, PanelUi.At(_connectionsSpinner, 2));

            TextBlock subtitle = PanelUi.Wrap(PanelUi.Text(
                "Connect your apps so Evronix can do more for you.", 11.5, 0x85F8F8F8u));
            subtitle.Margin = new Thickness(16, 0, 16, 10);

            // The error text starts empty and its grid starts collapsed. UpdateConnectionsView
            // fills in the message and decides whether it is shown.
            _connectionsErrorText = PanelUi.Wrap(PanelUi.Text("", 11, 0xFFFF6369u));
            LucideIcon errorIcon = PanelUi.Icon(LucideGlyph.TriangleAlert, 11, 0xFFFF6369u, LucideWeight.Regular);
            errorIcon.VerticalAlignment = VerticalAlignment.Top;
            errorIcon.Margin = new Thickness(0, 1, 0, 0);

            Grid error = PanelUi.Columns(6, "auto", "*");
            error.Margin = new Thickness(16, 0, 16, 8);
            PanelUi.Add(error, PanelUi.At(errorIcon, 0), PanelUi.At(_connectionsErrorText, 1));
            error.Visibility = Visibility.Collapsed;
            // The grid is kept in _connectionsError, so later updates can toggle the whole line,
            // icon included, and not just its text.
            _connectionsError = error;

            // _connectionsList is assigned only after the spinner and error fields are set. So a
            // non-null list, which is what UpdateConnectionsView checks, means the other fields
            // are set as well.
            _connectionsList = PanelUi.VStack(0);
            _connectionsList.Padding = new Thickness(16, 0, 16, 14);

            ScrollViewer scroller = PanelUi.Scroll(_connectionsList);

            // The error row is auto-sized, so while the error grid is collapsed it takes no height
            // and the list moves up under the subtitle.
            Grid root = PanelUi.Rows(
                "auto", // header
                "auto", // subtitle
                "auto", // error
                "*");   // list

            PanelUi.Add(root,
                PanelUi.Row(header.Root, 0),
                PanelUi.Row(subtitle, 1),
                PanelUi.Row(error, 2),
                PanelUi.Row(scroller, 3));

            return root;
        }

        /// <summary>
        /// Refresh the refreshing state, the error line, and the provider rows, which are
        /// rebuilt each time. No-ops until the page is built.
        /// </summary>
        private void UpdateConnectionsView()
        {
            if (_connectionsList is null)
            {
                return;
            }

            DravezoIntegrationsManager integrations = _companionManager.Integrations;

            bool refreshing = integrations.IsRefreshing;
            // The null-forgiving operators depend on the ordering in BuildConnectionsPage: once
            // _connectionsList is set, the spinner and error fields have been set too.
            _connectionsSpinner!.Visibility = refreshing ? Visibility.Visible : Visibility.Collapsed;
            // IsActive is switched off together with Visibility, so the spinner does not keep
            // animating while hidden.
            _connectionsSpinner.IsActive = refreshing;

            string? error = integrations.ErrorMessage;
            _connectionsErrorText!.Text = error ?? "";
            // A null, empty or whitespace-only message hides the line. A whitespace message is
            // still written to the text block, but it is not shown.
            _connectionsError!.Visibility = string.IsNullOrWhiteSpace(error) ? Visibility.Collapsed : Visibility.Visible;

            // Provider rows are rebuilt from scratch on each call, so each refresh reflects the
            // manager's current state for every provider.
            _connectionsList.Children.Clear();
            for (int i = 0; i < Providers.Length; i++)
            {
                // A rule is placed only between rows, so n providers give n - 1 separators and
                // none after the last row.
                if (i > 0)
                {
                    _connectionsList.Children.Add(PanelUi.Rule());
                }

                _connectionsList.Children.Add(BuildProviderRow(Providers[i], integrations));
            }
        }
    }
}
