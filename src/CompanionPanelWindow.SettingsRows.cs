/*
 * Builds the rows of the companion panel's Settings page and keeps each control in step with the
 * state it edits. Most rows are a card with a toggle that writes straight into a
 * `_companionManager` property or a `DravezoSettings` entry. Controls that must be updated later
 * are kept in fields: toggles, captions and the voice grid. The refresh methods fill those fields
 * in again: `RefreshVoicesAsync`, `RefreshEmailUpdatesAsync` and `RefreshDeviceSyncRow`. Changes
 * raised by the sync and transfer services are queued onto the window's `DispatcherQueue` before
 * they touch any control. The voice, email and sync refreshes therefore depend on their Build
 * methods having run first, and each returns early while its field is still null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace IxvoLin;

public sealed partial class CompanionPanelWindow : Window
{
    private Border BuildRoastRow()
    {
        // The toggle is kept in `_roastToggle` so other code can set its state later. Nothing here
        // sets its initial position.
        _roastToggle = new PanelToggle(PanelUi.C(0xFF0A84FF));
        _roastToggle.Toggled += on =>
        {
            // The setting is written first, and then `RefreshSettingsToggles` runs, so the refresh
            // sees the new roast value.
            _companionManager.RoastMode = on;
            RefreshSettingsToggles();
        };
        var part = PanelUi.CardRow(LucideGlyph.Flame, iconBlue: true,
            "Roast mode", "Dark, mean and genuinely funny. Still answers the question", _roastToggle);
        // The card's icon is kept in `_roastIcon` so it can be changed after the row is built.
        _roastIcon = part.Icon;
        return part.Card;
    }

    private Border BuildNotchRow()
    {
        _notchToggle = new PanelToggle(PanelUi.C(0xFF0A84FF));
        // Nothing in this row handles a failure: the toggle writes straight into `NotchEnabled`.
        // The taskbar, recordings and pause rows below work the same way.
        _notchToggle.Toggled += on => _companionManager.NotchEnabled = on;
        var part = PanelUi.CardRow(LucideGlyph.AppWindow, false,
            "Notch at the top of the screen",
            "Hover the top edge to find Evronix, or drop a file there to ask about it", _notchToggle);
        PanelUi.Wrap(part.Subtitle, 2);
        return part.Card;
    }

    private Border BuildVisualizationRow()
    {
        var choiceText = PanelUi.Text("", 12, 0xFFF8F8F8, Microsoft.UI.Text.FontWeights.SemiBold);
        // A compact button showing the current label and a chevron. Clicking it opens `menu`
        // instead of changing anything itself.
        var picker = new PanelButton
        {
            Content = PanelUi.HStack(5, choiceText,
                PanelUi.Icon(LucideGlyph.ChevronRight, 8, 0x85F8F8F8, LucideWeight.Semibold)),
            Background = PanelUi.B(0x12FFFFFF),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
            Hover = PanelHover.Row,
            PlateRadius = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var menu = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight };

        // Finds the label for `mode` by scanning `VisualizationChoices`. If no choice matches, the
        // text keeps its previous value, which on first use is the empty string. If several match,
        // the last one wins.
        void RefreshVisualizationPicker(EvronixVisualizationMode mode)
        {
            foreach (var choice in VisualizationChoices)
            {
                if (choice.Mode == mode) choiceText.Text = choice.Label;
            }
        }

        // The menu is filled once, because the choices are a fixed list. Each item saves its mode
        // and then relabels the picker right away, so the label matches what was saved.
        foreach (var choice in VisualizationChoices)
        {
            var item = new MenuFlyoutItem { Text = choice.Label };
            item.Click += (_, _) =>
            {
                DravezoSettings.SaveVisualizationMode(choice.Mode);
                RefreshVisualizationPicker(choice.Mode);
            };
            menu.Items.Add(item);
        }
        // The bottom-edge, right-aligned placement is passed again in the show options, matching
        // the placement set on the flyout.
        picker.Click += (_, _) =>
            menu.ShowAt(picker, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight });
        // The picker's first label comes from the saved setting, not from the menu.
        RefreshVisualizationPicker(DravezoSettings.LoadVisualizationMode());

        var part = PanelUi.CardRow(LucideGlyph.Signature, false,
            "Visual explanations", "Sketches drawn as Evronix talks, and 3D models you can turn", picker);
        PanelUi.Wrap(part.Subtitle, 2);
        return part.Card;
    }

    private Border BuildNotchStyleRow()
    {
        // The two segments together act as a two-way choice. At any time exactly one of them is
        // marked selected by `Refresh`.
        var glass = NotchStyleSegment("Glass");
        var solid = NotchStyleSegment("Solid");
        var group = new Grid { ColumnSpacing = 2, Padding = new Thickness(2) };
        // `glass` goes in column 0 and `solid` in column 1. Both columns are auto-sized, so the
        // frame shrinks to fit the two labels.
        PanelUi.Add(group, PanelUi.At(glass, 0), PanelUi.At(solid, 1));
        group.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        group.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Border frame = new()
        {
            Child = group,
            Background = PanelUi.B(0x12FFFFFF),
            CornerRadius = new CornerRadius(7),
            VerticalAlignment = VerticalAlignment.Center,
        };

        void Refresh(bool isSolid)
        {
            glass.Selected = !isSolid;
            solid.Selected = isSolid;
        }
        // Each segment writes `NotchSolid` and then re-marks both segments. Clicking the segment
        // that is already selected just writes the same value again.
        glass.Click += (_, _) => { _companionManager.NotchSolid = false; Refresh(false); };
        solid.Click += (_, _) => { _companionManager.NotchSolid = true; Refresh(true); };
        // The first selection comes from the manager's current `NotchSolid`.
        Refresh(_companionManager.NotchSolid);

        var part = PanelUi.CardRow(LucideGlyph.Square, false,
            "Notch style", "Glass like this window, or solid black", frame);
        PanelUi.Wrap(part.Subtitle, 2);
        return part.Card;
    }

    /// <summary>
    /// Both segments are built here, so they differ only in their title.
    /// </summary>
    private static PanelButton NotchStyleSegment(string title) => new()
    {
        Content = PanelUi.Text(title, 11.5, 0xFFF8F8F8, Microsoft.UI.Text.FontWeights.SemiBold),
        CornerRadius = new CornerRadius(5),
        Padding = new Thickness(9, 2, 9, 2),
        FillTransition = true, // selecting recolours the tab — let it fade
    };

    private Border BuildStartupRow()
    {
        _startupToggle = new PanelToggle(PanelUi.C(0xFF0A84FF));
        _startupToggle.Toggled += async on =>
        {
            // `SetEnabledAsync` reports whether the change worked. When it fails, the toggle is
            // set from `IsEnabledAsync`, so it shows the real startup state instead of the
            // position the user chose.
            var ok = await DravezoStartup.SetEnabledAsync(on);
            if (!ok) _startupToggle!.IsOn = await DravezoStartup.IsEnabledAsync();
        };
        return PanelUi.CardRow(LucideGlyph.Power, false,
            "Start Evronix when I sign in", "Evronix is ready the moment Windows is", _startupToggle).Card;
    }

    private Border BuildTaskbarRow()
    {
        _taskbarToggle = new PanelToggle(PanelUi.C(0xFF0A84FF));
        _taskbarToggle.Toggled += on => _companionManager.ShowInTaskbar = on;
        var part = PanelUi.CardRow(LucideGlyph.LayoutGrid, false,
            "Show in the taskbar", "A Evronix button on the taskbar that opens this window", _taskbarToggle);
        PanelUi.Wrap(part.Subtitle, 2);
        return part.Card;
    }

    private Border BuildRecordingsRow()
    {
        _recordingsToggle = new PanelToggle(PanelUi.C(0xFF0A84FF));
        _recordingsToggle.Toggled += on => _companionManager.ShowInRecordings = on;
        var part = PanelUi.CardRow(LucideGlyph.SquareDashed, false,
            "Show in screen recordings",
            "Turn off to keep Evronix out of recordings, screenshots and screen shares", _recordingsToggle);
        PanelUi.Wrap(part.Subtitle, 2);
        return part.Card;
    }

    private Border BuildPauseRow()
    {
        _pauseToggle = new PanelToggle(PanelUi.C(0xFF0A84FF));
        _pauseToggle.Toggled += on => _companionManager.Paused = on;
        var part = PanelUi.CardRow(LucideGlyph.Pause, false,
            "Pause Evronix", "Evronix ignores its shortcuts until you turn this off or restart it",
            _pauseToggle);
        PanelUi.Wrap(part.Subtitle, 2);
        return part.Card;
    }

    private StackPanel BuildVoiceSection()
    {
        var header = PanelUi.Text("VOICE", 9, 0x85F8F8F8, Microsoft.UI.Text.FontWeights.SemiBold);
        // `CharacterSpacing` is measured in thousandths of an em, so 122 spreads the small capital
        // header by about 0.12 em per character.
        header.CharacterSpacing = 122;
        header.Margin = new Thickness(2, 0, 0, 0);
        header.HorizontalAlignment = HorizontalAlignment.Left;
        // Two equal star columns, so the voice tiles sit two to a row.
        _voiceGrid = PanelUi.Columns(6, "*", "*");
        _voiceGrid.RowSpacing = 6;
        _voiceCaption = PanelUi.Wrap(PanelUi.Text("Loading voices…", 11, 0x85F8F8F8), 2);
        var card = PanelUi.Card(PanelUi.VStack(8, _voiceGrid!, _voiceCaption), radius: 12,
            pad: new Thickness(10));
        // Until `RefreshVoicesAsync` finishes, the grid holds only the built-in voice tile, under
        // a "Loading voices…" caption.
        ShowVoices(null);
        return PanelUi.VStack(8, header, card);
    }

    private async Task RefreshVoicesAsync()
    {
        // Returns early if the section has not been built yet or if a fetch is already running, so
        // overlapping refreshes never rebuild the grid at the same time.
        if (_voiceGrid is null || _voicesLoading) return;
        _voicesLoading = true;
        var voices = await EvronixVoices.FetchAsync();
        _voicesLoading = false;
        // A picked voice that has since disappeared quietly reverts to Evronix's own.
        if (voices is not null && DravezoSettings.LoadVoiceId() is { } saved
            && !voices.Exists(v => v.Id == saved))
        {
            DravezoSettings.SaveVoiceId(null);
            Logger.Log("Settings", "Saved voice no longer offered, back to Evronix's own");
        }
        // The grid is rebuilt after the saved id may have been cleared, so the tiles' selection
        // reflects that reset.
        ShowVoices(voices);
        // A null result means the fetch failed. In that case only the built-in tile is shown, and
        // the caption asks the user to reopen Settings.
        _voiceCaption!.Text = voices is null
            ? "Couldn't load the other voices — open Settings again to retry"
            : "Each voice is ElevenLabs'. Evronix's own is used if one stops working.";
    }

    private void ShowVoices(List<EvronixVoice>? voices)
    {
        // Both the children and the row definitions are cleared, so a rebuild never leaves old
        // rows or stray tiles behind.
        _voiceGrid!.Children.Clear();
        _voiceGrid.RowDefinitions.Clear();
        // The empty id stands for Evronix's own voice: it is always the first tile, and picking it
        // saves null rather than an empty string.
        var all = new List<EvronixVoice> { new("", "Evronix", "Its own voice") };
        if (voices is not null) all.AddRange(voices);
        // A null saved id becomes "", so the built-in tile counts as selected whenever nothing
        // else has been saved.
        var selected = DravezoSettings.LoadVoiceId() ?? "";
        for (var i = 0; i < all.Count; i++)
        {
            // A new auto row starts on every even index. Tile `i` goes to column `i % 2`, row `i /
            // 2`. For example, three fetched voices plus the built-in tile give four tiles in two
            // rows, and tile 3 lands in column 1, row 1.
            if (i % 2 == 0) _voiceGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var voice = all[i];
            var tile = VoiceTile(voice, voice.Id == selected);
            // The click handler captures the same `voices` list, so re-selecting never fetches
            // again.
            tile.Click += (_, _) =>
            {
                DravezoSettings.SaveVoiceId(voice.Id.Length == 0 ? null : voice.Id);
                Logger.Log("Settings", voice.Id.Length == 0 ? "Voice: Evronix's own" : "Voice: an ElevenLabs default");
                ShowVoices(voices); // rebuild so the selection ring moves
            };
            PanelUi.Add(_voiceGrid, PanelUi.Row(PanelUi.At(tile, i % 2), i / 2));
        }
    }

    /// <summary>
    /// A selected tile gets a tinted background and a stronger border; unselected tiles use faint
    /// fills. A long traits line is cut with an ellipsis instead of wrapping.
    /// </summary>
    private static PanelButton VoiceTile(EvronixVoice voice, bool selected)
    {
        var traits = PanelUi.Text(voice.Traits, 10.5, 0x85F8F8F8);
        traits.TextTrimming = TextTrimming.CharacterEllipsis;
        return new()
        {
            Content = new Border
            {
                Child = PanelUi.VStack(1,
                    PanelUi.Text(voice.Name, 12, 0xFFF8F8F8, Microsoft.UI.Text.FontWeights.SemiBold),
                    traits),
                Background = selected ? PanelUi.B(0xFF0A84FF, 0.18) : PanelUi.B(0x0AFFFFFF),
                BorderBrush = selected ? PanelUi.B(0xFF0A84FF, 0.6) : PanelUi.B(0x0FFFFFFF),
                BorderThickness = new Thickness(PanelUi.Hairline),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 6, 10, 7),
            },
            Hover = PanelHover.Row,
            PlateRadius = 9,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    private StackPanel BuildOutputDeviceRow()
    {
        var choiceText = PanelUi.Text("", 12, 0xFFF8F8F8, Microsoft.UI.Text.FontWeights.SemiBold);
        // A width cap plus an ellipsis keeps a long device name from widening the row.
        choiceText.MaxWidth = 130;
        choiceText.TextTrimming = TextTrimming.CharacterEllipsis;
        var picker = new PanelButton
        {
            Content = PanelUi.HStack(5, choiceText,
                PanelUi.Icon(LucideGlyph.ChevronRight, 8, 0x85F8F8F8, LucideWeight.Semibold)),
            Background = PanelUi.B(0x12FFFFFF),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
            Hover = PanelHover.Row,
            PlateRadius = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var menu = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight };

        void Rebuild()
        {
            // `Rebuild` clears the menu first, so opening the menu again never piles up duplicate
            // items.
            menu.Items.Clear();
            var selected = DravezoAudio.CurrentOutputDeviceName;
            var devices = DravezoAudio.OutputDeviceNames();
            // If the current device is not in the list, it is put first, so it still shows in the
            // menu.
            if (selected is not null && !devices.Contains(selected)) devices.Insert(0, selected);
            if (devices.Count == 0)
            {
                menu.Items.Add(new MenuFlyoutItem { Text = "No output device found", IsEnabled = false });
            }
            else
            {
                // With more than one device, each item is labelled with the sound-settings prefix
                // and none gets a check mark. With exactly one, the item shows the plain name,
                // with a check if it is the current device. For example, a list of just "Speakers"
                // with "Speakers" current gives one checked "Speakers" item.
                var multiple = devices.Count > 1;
                foreach (var d in devices)
                {
                    var item = new MenuFlyoutItem
                    {
                        Text = multiple ? $"Windows sound settings — {d}" : d,
                        Icon = !multiple && d == selected ? PanelUi.LucideMenuIcon(LucideGlyph.Check, 10, 0xFF18181B) : null,
                    };
                    // Each item captures its own device name `d` and passes it to
                    // `PickOutputDevice`.
                    item.Click += (_, _) => DravezoAudio.PickOutputDevice(d);
                    menu.Items.Add(item);
                }
            }
            // When there is no current device name, the picker reads "Default".
            choiceText.Text = selected ?? "Default";
        }
        // Items rebuild each open — the connected devices can change between opens.
        picker.Click += (_, _) => { Rebuild(); menu.ShowAt(picker, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight }); };
        // Built once right away, so the picker label is filled in before the menu is ever opened.
        Rebuild();

        var row = PanelUi.CardRow(LucideGlyph.Volume2, false,
            "Output device",
            "Where Evronix's voice and sounds play",
            picker);
        PanelUi.Wrap(row.Subtitle, 2);

        // Not a switch and not a section header — a quiet text link under the row it tests.
        var test = new PanelButton
        {
            Content = PanelUi.Text("Play a test sound", 11.5, 0xFF0A84FF),
            Background = PanelUi.B(0), // a text link: only the text is clickable, not the row
            Padding = new Thickness(14, 2, 14, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The link only plays a sound through the shared player. It changes no setting.
        test.Click += (_, _) => DravezoSoundPlayer.Shared.PlayTestSound();

        return PanelUi.VStack(4, row.Card, test);
    }

    // The device reports every state change; this only draws it.
    private StackPanel BuildDeviceSyncRow()
    {
        // The sync service is read once and captured by the handlers below.
        var sync = _companionManager.DeviceSync;
        _syncToggle = new PanelToggle(PanelUi.C(0xFF0A84FF));
        _syncToggle.Toggled += on => sync.SetEnabledAsync(on);

        // The subtitle starts empty. `RefreshDeviceSyncRow` fills it with `sync.StatusText`.
        var part = PanelUi.CardRow(LucideGlyph.RefreshCw, false, "Sync with your other computers",
            "", _syncToggle);
        PanelUi.Wrap(part.Subtitle, 2);
        _syncCaption = part.Subtitle;

        // The remove link's label also comes from the service, through `RemoveLinkText`.
        _syncRemoveText = PanelUi.Text("", 11.5, 0xFF0A84FF);
        _syncRemoveLink = new PanelButton
        {
            Content = _syncRemoveText,
            Background = PanelUi.B(0), // text link: only the label is clickable
            Padding = new Thickness(14, 2, 14, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _syncRemoveLink.Click += (_, _) => sync.RemoveSyncedCopyAsync();

        // Both events are queued onto the window's dispatcher queue instead of redrawing directly,
        // so the controls are only touched from that queue.
        sync.StatusChanged += () => DispatcherQueue.TryEnqueue(RefreshDeviceSyncRow);
        sync.EnabledChanged += _ => DispatcherQueue.TryEnqueue(RefreshDeviceSyncRow);
        // The first paint, taken from the sync service's current state.
        RefreshDeviceSyncRow();
        return PanelUi.VStack(4, part.Card, _syncRemoveLink);
    }

    private Border BuildTransferRow()
    {
        var transfer = _companionManager.Transfer;
        _transferToggle = new PanelToggle(PanelUi.C(0xFF0A84FF));
        _transferToggle.Toggled += transfer.SetEnabled;
        // Service changes are queued onto the dispatcher queue before the toggle is set.
        transfer.EnabledChanged += on => DispatcherQueue.TryEnqueue(() => _transferToggle.IsOn = on);
        var part = PanelUi.CardRow(LucideGlyph.Send, false, "Send to your other devices",
            "Files, folders and text, straight to your Mac or other PC on the same network",
            _transferToggle);
        PanelUi.Wrap(part.Subtitle, 2);
        return part.Card;
    }

    private void RefreshDeviceSyncRow()
    {
        // Returns early until `BuildDeviceSyncRow` has created the controls, because the service
        // events can arrive at any time.
        if (_syncToggle is null) return;
        var sync = _companionManager.DeviceSync;
        // `IsOn` is only written when it differs from `sync.Enabled`.
        if (_syncToggle.IsOn != sync.Enabled) _syncToggle.IsOn = sync.Enabled;
        _syncCaption!.Text = sync.StatusText;
        _syncRemoveText!.Text = sync.RemoveLinkText;
        // The remove link is hidden while sync is off. It stays visible but disabled while
        // `sync.Removing` is true, which blocks a second removal request.
        _syncRemoveLink!.Visibility = sync.Enabled ? Visibility.Visible : Visibility.Collapsed;
        _syncRemoveLink.IsEnabled = !sync.Removing;
    }

    // — Product emails.
    private Border BuildEmailUpdatesRow()
    {
        // The toggle starts on but disabled. It can only be used once `RefreshEmailUpdatesAsync`
        // has loaded the stored value.
        _emailToggle = new PanelToggle(PanelUi.C(0xFF0A84FF)) { IsOn = true, IsEnabled = false };
        _emailToggle.Toggled += on => _ = SaveEmailUpdatesAsync(on);
        var part = PanelUi.CardRow(LucideGlyph.Rocket, false, "Product update emails",
            EmailUpdatesIdle, _emailToggle);
        PanelUi.Wrap(part.Subtitle, 2);
        _emailCaption = part.Subtitle;
        return part.Card;
    }

    private async Task RefreshEmailUpdatesAsync()
    {
        // Returns early before the row exists or while a load or save is in progress. This keeps a
        // refresh from overwriting a save that is still running.
        if (_emailToggle is null || _emailBusy) return;
        _emailBusy = true;
        _emailToggle.IsEnabled = false;
        _emailCaption!.Text = EmailUpdatesIdle;
        // The token comes from `EmailPreferencesTokenAsync`, which gives null instead of throwing.
        // That null is passed to `FetchAsync` unchanged.
        var value = await DravezoEmailPreferences.FetchAsync(await EmailPreferencesTokenAsync());
        // A null result means the load failed. The toggle then keeps its position, the caption
        // reports the failure, and the next line leaves the toggle disabled.
        if (value is { } on) _emailToggle.IsOn = on;
        else _emailCaption.Text = "Couldn't load this setting — open Settings again to retry";
        _emailToggle.IsEnabled = value is not null;
        _emailBusy = false;
    }

    private async Task SaveEmailUpdatesAsync(bool on)
    {
        // Marking the row busy makes any `RefreshEmailUpdatesAsync` call return early while the
        // save runs.
        _emailBusy = true;
        _emailToggle!.IsEnabled = false;
        var saved = await DravezoEmailPreferences.SaveAsync(await EmailPreferencesTokenAsync(), on);
        // A null result means the save failed, and the toggle goes back. For example, turning it
        // on (`on` = true) and failing gives `IsOn` = false. Success sets the value the save
        // returned.
        _emailToggle.IsOn = saved ?? !on; // failure puts the toggle back where it was
        _emailCaption!.Text = saved is null ? "Couldn't save that — try again in a moment" : EmailUpdatesIdle;
        // After a save the toggle is re-enabled whether or not it worked, so the user can retry.
        _emailToggle.IsEnabled = true;
        _emailBusy = false;
    }

    private async Task<string?> EmailPreferencesTokenAsync()
    {
        // Any exception from the token lookup becomes a null token, so neither email call has to
        // handle a thrown error.
        try { return await _companionManager.Auth.CurrentAccessTokenAsync(); }
        catch { return null; }
    }

    // — Shortcuts and contact, the last rows under Settings.
    private StackPanel BuildShortcutsSection()
    {
        var header = PanelUi.Text("SHORTCUTS", 9, 0x85F8F8F8, Microsoft.UI.Text.FontWeights.SemiBold);
        header.CharacterSpacing = 122;
        header.Margin = new Thickness(2, 0, 0, 0);
        header.HorizontalAlignment = HorizontalAlignment.Left;
        // The keys column is auto-sized and the text column takes the rest, so key badges line up
        // down the card.
        var content = PanelUi.Columns(11, "auto", "*");
        content.RowSpacing = 2;
        foreach (var shortcut in DravezoShortcuts.All)
        {
            // A shortcut with `ShowsDivider` adds an extra full-width row with a rule just before
            // its own row. For shortcuts A, B (with a divider) and C, the rows are: 0 A, 1 rule, 2
            // B, 3 C.
            if (shortcut.ShowsDivider)
            {
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var divider = PanelUi.Row(PanelUi.Rule(0x12FFFFFF), content.RowDefinitions.Count - 1);
                Grid.SetColumnSpan(divider, 2);
                PanelUi.Add(content, divider);
            }
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The row index is re-read after any divider row has been added, so the shortcut never
            // lands on the rule's row.
            var r = content.RowDefinitions.Count - 1;
            // '+' becomes a space, so "Ctrl+Shift+K" shows as "Ctrl Shift K" in the monospaced
            // badge.
            var keys = PanelUi.Mono(PanelUi.Text(shortcut.Keys.Replace('+', ' '), 12,
                0xFFF8F8F8, Microsoft.UI.Text.FontWeights.SemiBold));
            keys.MinWidth = 52;
            keys.HorizontalAlignment = HorizontalAlignment.Left;
            var keysBadge = new Border
            {
                Child = keys,
                Padding = new Thickness(6, 3, 6, 3),
                CornerRadius = new CornerRadius(6),
                Background = PanelUi.B(0x12FFFFFF),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 0, 5),
            };
            var text = PanelUi.VStack(2,
                PanelUi.Text(shortcut.Title, 12.5, 0xFFF8F8F8, Microsoft.UI.Text.FontWeights.SemiBold),
                PanelUi.Wrap(PanelUi.Text(shortcut.Detail, 11, 0x85F8F8F8), 0));
            text.Margin = new Thickness(0, 5, 0, 5);
            PanelUi.Add(content, PanelUi.Row(PanelUi.At(keysBadge, 0), r), PanelUi.Row(PanelUi.At(text, 1), r));
        }
        var card = PanelUi.Card(content, radius: 12, pad: new Thickness(12, 8, 12, 8));
        return PanelUi.VStack(8, header, card);
    }

    private PanelButton BuildContactRow()
    {
        var part = PanelUi.CardRow(LucideGlyph.Mail, iconBlue: true,
            "Contact & report a bug", "Goes straight to feedback@mail.example — I read every message",
            PanelUi.Icon(LucideGlyph.ChevronRight, 10, PanelUi.B(0x85F8F8F8, 0.3129411764705882), LucideWeight.Semibold));
        PanelUi.Wrap(part.Subtitle, 2);
        // The whole card is wrapped in one button, so clicking anywhere on the row starts the
        // email.
        var row = new PanelButton { Content = part.Card, HorizontalAlignment = HorizontalAlignment.Stretch };
        row.Click += (_, _) =>
        {
            // The assembly version is shown as the build. If the assembly has no version, an empty
            // string is used.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
            // The body opens with blank lines and a divider, so the user types above the product
            // version and the three-part Windows version added below.
            var details = "\n\n——————————————\n"
                + $"Evronix {UpdateChecker.CurrentVersion.ToString(3)} (build {version})\n"
                + $"Windows {Environment.OSVersion.Version.ToString(3)}";
            // The subject and body are each escaped with `Uri.EscapeDataString` before they are
            // joined into the mailto address, so newlines and spaces survive as query values.
            OpenUri("mailto:feedback@mail.example?subject="
                + Uri.EscapeDataString("Evronix — feedback")
                + "&body=" + Uri.EscapeDataString(details));
        };
        return row;
    }
}
