/*
 * Builds the pointer-colour dots and keeps the Home tab's visuals (status star, ask look, token
 * balance, pointer colour) in step with the companion manager's state. It also builds and
 * refreshes the invite-friends sub-page. The Build methods create controls and keep them in
 * fields. The Update methods later read state from the manager or its Store and set text,
 * visibility and brushes on those fields. The invite page stacks its content, spinner and failure
 * state in one grid cell, and UpdateInviteView decides which of them shows. That method does
 * nothing until BuildInvitePage has run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;
using Microsoft.Win32;
using Buffer = System.Buffer;

namespace IxvoLin;

public sealed partial class CompanionPanelWindow
{
    // MARK: Pointer colour dots

    private PanelButton BuildPointerDot(DravezoCursorColor colour)
    {
        // The 13-pixel dot sits on two same-sized glow hosts. Their starting glow values are
        // overwritten by UpdatePointerDots, which drives the selected and unselected looks from
        // then on.
        var color = ColourOf(colour);
        var inner = new Ellipse { Width = 13, Height = 13, Fill = new SolidColorBrush(color) };
        var tight = new Grid { Width = 13, Height = 13 };
        var wide = new Grid { Width = 13, Height = 13 };
        var tightGlow = PanelUi.Glow(tight, inner, color, 0.22, 12);
        var wideGlow = PanelUi.Glow(wide, inner, color, 0.55, 5);
        // The ring starts invisible. Its OpacityTransition lets UpdatePointerDots fade it in and
        // out over DotMotion just by setting Opacity.
        var ring = new Ellipse { Width = 19, Height = 19,
            Stroke = new SolidColorBrush(PanelUi.WithAlpha(color, 0.9)),
            StrokeThickness = 1.6, Opacity = 0,
            OpacityTransition = new ScalarTransition { Duration = DotMotion } };

        // Children are added back to front, so the glows sit behind the inner dot and the ring is
        // on top. The 13-pixel dot is centred in the 19-pixel grid, leaving 3 pixels on each side
        // for the ring.
        var dot = new Grid { Width = 19, Height = 19 };
        dot.Children.Add(tight);
        dot.Children.Add(wide);
        dot.Children.Add(inner);
        dot.Children.Add(ring);
        var button = new PanelButton
        {
            Content = dot,
            Width = 19,
            Height = 19,
            Hover = PanelHover.Control,
            HoverScale = 1.2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The click only changes the manager's selection. The visuals follow when
        // UpdateCursorColor re-reads it and calls UpdatePointerDots.
        button.Click += (_, _) => _companionManager.SelectedCursorColor = colour;
        ToolTipService.SetToolTip(button, colour.ToString());
        // Registering the ring and both glow hosts is what lets UpdatePointerDots restyle this dot
        // later. Each call appends a new entry.
        _pointerDots.Add(new PointerDot(colour, ring, wideGlow, tightGlow));
        return button;
    }

    private void UpdatePointerDots(bool animate)
    {
        // When not animating, a 1 ms duration still goes through the same animation calls but
        // lands almost at once.
        var ms = animate ? DotMotion.TotalMilliseconds : 1.0;
        foreach (var pd in _pointerDots)
        {
            // The dot matching the manager's colour gets stronger glows (0.85 and 0.45 instead of
            // 0.55 and 0.22) and wider blurs (8 and 18 instead of 5 and 12). It also shows its
            // ring.
            var selected = pd.Colour == _companionManager.SelectedCursorColor;
            var color = ColourOf(pd.Colour);
            PanelUi.AnimateGlow(pd.Tight, color, selected ? 0.85 : 0.55, ms);
            PanelUi.AnimateGlow(pd.Wide, color, selected ? 0.45 : 0.22, ms);
            PanelUi.AnimateBlur(pd.Tight, selected ? 8 : 5, ms);
            PanelUi.AnimateBlur(pd.Wide, selected ? 18 : 12, ms);
            pd.Ring.Opacity = selected ? 1 : 0;
        }
    }

    // MARK: State

    private void OnPanelShown()
    {
        // Starts now-playing and refreshes the calendar before telling device sync that the panel
        // opened.
        EnsureNowPlayingStarted();
        RefreshCalendar();
        // The panel is the user-alive surface: open it and the device catches up
        // on anything that arrived while the app wasn't running (Mac turn
        // answers, calendar changes). No-op if we have nothing to base on.
        _companionManager.DeviceSync.PanelOpened();
    }

    /// <summary>Called when the user switches to the Home tab.</summary>
    private void OnHomeVisited()
    {
        // Skipped while the panel is hidden, so switching tabs in the background does no calendar
        // work.
        if (_isVisible) RefreshCalendar(); // Calendar glance.
    }

    /// <summary>True when the Home tab has live animation worth ticking for (the track-info
    /// waveform or the single-tap ask shimmer).</summary>
    private bool HomeNeedsTicker()
    {
        // The waveform only counts while a track is playing and its group is on screen. The ask
        // shimmer only counts in the Thinking and Listening looks.
        return (_trackPlaying && _spotifyGroup.Visibility == Visibility.Visible) || _askLook is AskLook.Thinking or AskLook.Listening;
    }

    /// <summary>Advances the Home tab's animations (ask shimmer, waveform) for the current
    /// playhead, only while Home is actually showing — both are pure animation with no nav/
    /// readout side-effects.</summary>
    private void TickHome(double now)
    {
        // TickAsk runs on every tick. The waveform uses the same gate as HomeNeedsTicker.
        TickAsk(now);
        if (_trackPlaying && _spotifyGroup.Visibility == Visibility.Visible) TickWaveform(now);
    }

    private void UpdateVoiceState()
    {
        // The Home star reflects the voice state: amber while listening, blue while
        // thinking (a hidden response is off being generated). It has no "speaking"
        // look — the response plays aloud.
        var state = _companionManager.VoiceState;
        // The star's colour and glow both animate over 250 ms, so they move together.
        var color = StatusColour(state);
        PanelButton.AnimateColor(_statusBrush, color, 250);
        PanelUi.AnimateGlow(_statusGlow, color, 0.6, 250);
        // Processing and Responding share the Thinking look. Any other voice state, including
        // speaking, falls back to Idle.
        ApplyAskLook(state switch
        {
            CompanionVoiceState.Listening => AskLook.Listening,
            CompanionVoiceState.Processing or CompanionVoiceState.Responding => AskLook.Thinking,
            _ => AskLook.Idle,
        });
        // Runs after the ask look changes, so the ticker can start or stop to match
        // HomeNeedsTicker.
        UpdateTicker(); // single tap <-> shimmer
    }

    private void UpdateBalance()
    {
        // A null balance shows the plain "Tokens" label instead of formatted text.
        _balanceText.Text = _companionManager.TokenBalance is null ? "Tokens" : _companionManager.TokenBalanceText;
        var depleted = _companionManager.IsOutOfCredits;
        // _balanceOut remembers the last styled state, so brushes and glyphs are only rebuilt when
        // the out-of-credits flag flips.
        if (_balanceOut == depleted) return;
        _balanceOut = depleted;
        // The icon takes the first brush and the label takes the second. Both are red when
        // depleted.
        var fg = depleted ? PanelUi.B(0xFFFF453A, 0.85) : PanelUi.B(0x85F8F8F8);
        var border = depleted ? PanelUi.B(0xFFFF453A, 0.9) : PanelUi.B(0xBFF8F8F8);
        _balanceIcon.Glyph = depleted ? LucideGlyph.TriangleAlert : LucideGlyph.Coins;
        _balanceIcon.Filled = depleted;
        _balanceIcon.Foreground = fg;
        _balanceText.Foreground = border;
        // The hover list is replaced, not added to, so hover effects use only the current pair of
        // brushes.
        _balanceButton.HoverBrushes.Clear();
        _balanceButton.HoverBrushes.Add(fg);
        _balanceButton.HoverBrushes.Add(border);
    }

    private void UpdateCursorColor()
    {
        // The new colour is stored first because the mic brush, the shimmer and the ask border all
        // read _pointerColour.
        _pointerColour = ColourOf(_companionManager.SelectedCursorColor);
        _askMicBrush.Color = _pointerColour;
        ResetShimmer(); // pointer colour changed; restart the one-tap sheen with it
        ApplyAskBorder(); // new colour — keeps the listening/thinking border in phase
        // Dots only animate when the panel is visible; otherwise they jump to the new state.
        UpdatePointerDots(_isVisible);
        ApplyCapabilityHighlight(false); // keeps set-cursor-colour icons matching the new selection
    }
    // MARK: Invite friends
    //
    // A sub-page like the account one — see PageState in the other partial. The content swaps
    // between loading / failed-to-load and the loaded card.

    private FrameworkElement BuildInvitePage()
    {
        var header = new DetailHeader("Invite friends", 10, PageBack, PageClose);

        // The scroll wrapper is kept in _inviteContent. A non-null value here is what lets
        // UpdateInviteView start working.
        _inviteContent = PanelUi.Scroll(BuildInviteContent());

        var loading = PanelUi.Spinner(20, 0xBFF8F8F8);
        loading.HorizontalAlignment = HorizontalAlignment.Center;
        loading.VerticalAlignment = VerticalAlignment.Center;
        _inviteLoading = loading;

        var failed = PanelUi.EmptyState(LucideGlyph.Gift, "Couldn't load your invite code",
            "Check your connection and try again.");
        var retry = PanelUi.SecondaryPill("Try again", 0xBFF8F8F8, 0x14FFFFFF, 14);
        retry.HorizontalAlignment = HorizontalAlignment.Center;
        retry.Margin = new Thickness(0, 6, 0, 0);
        // The refresh task is not awaited. The page changes only when UpdateInviteView next runs.
        retry.Click += (_, _) => _companionManager.Store.RefreshReferralAsync();
        failed.Children.Add(retry);
        _inviteFailed = failed;

        // All three states share the same cell, and UpdateInviteView shows one of them at a time.
        var body = new Grid();
        body.Children.Add(_inviteContent);
        body.Children.Add(_inviteLoading);
        body.Children.Add(_inviteFailed);

        var grid = PanelUi.Rows("auto", "*");
        PanelUi.Add(grid,
            PanelUi.Row(header.Root, 0),
            PanelUi.Row(body, 1));

        return grid;
    }

    private StackPanel BuildInviteContent()
    {
        var stack = new StackPanel { Padding = new Thickness(16) };

        // The intro starts empty. UpdateInviteView fills it with the referral percentages.
        _inviteIntro = PanelUi.Wrap(PanelUi.Text("", 11, 0x85F8F8F8));
        stack.Children.Add(_inviteIntro);

        stack.Children.Add(BuildInviteCodeCard());
        stack.Children.Add(BuildInviteDiscountCard());
        stack.Children.Add(BuildInvitedWithNote());
        stack.Children.Add(BuildInviteEntry());

        var foot = PanelUi.Wrap(PanelUi.Text(
            "A friend counts once they've paid for any purchase. If that purchase is refunded, its 5% is removed. Your discount applies to one-time purchases, and to a monthly top-up from its next renewal.",
            10, 0x85F8F8F8));
        foot.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(foot);
        return stack;
    }

    private Border BuildInviteCodeCard()
    {
        var heading = PanelUi.Text("YOUR INVITE CODE", 9, 0x85F8F8F8, FontWeights.SemiBold);
        // CharacterSpacing is in thousandths of an em, so 122 at size 9 adds about 1.1 units
        // between letters.
        heading.CharacterSpacing = 122; // .tracking(1.2)

        _inviteCode = PanelUi.Mono(PanelUi.Text("", 26, 0xFFF8F8F8, FontWeights.Bold));
        _inviteCode.CharacterSpacing = 160; // .tracking(1.6)
        // The code text is selectable, so it can be copied by hand as well as with the Copy
        // button.
        _inviteCode.IsTextSelectionEnabled = true;

        var codeStack = PanelUi.VStack(4, heading, _inviteCode);

        _inviteCopyIcon = PanelUi.Icon(LucideGlyph.Copy, 11, 0xFFF8F8F8, LucideWeight.Semibold);
        _inviteCopyText = PanelUi.Text("Copy code", 12, 0xFFF8F8F8, FontWeights.SemiBold);
        var copy = GlossyChip(PanelUi.HStack(6, _inviteCopyIcon, _inviteCopyText), new Thickness(14, 7, 14, 7));
        copy.VerticalAlignment = VerticalAlignment.Center;
        copy.Click += (_, _) => CopyInviteCode();

        var grid = PanelUi.Columns(12, "*", "auto");
        PanelUi.Add(grid, PanelUi.At(codeStack, 0), PanelUi.At(copy, 1));

        var border = PanelUi.Card(grid, 0x0FFFFFFF, 0x0FFFFFFF, 12, new Thickness(14));
        border.Margin = new Thickness(0, 16, 0, 0);
        return border;
    }

    private Border BuildInviteDiscountCard()
    {
        var amountText = PanelUi.Text("Your discount", 12, 0xFFF8F8F8, FontWeights.SemiBold);
        amountText.VerticalAlignment = VerticalAlignment.Bottom;
        _inviteDiscount = PanelUi.Text("", 20, 0xFF3B82F6, FontWeights.Bold);

        var top = PanelUi.Columns(8, "*", "auto");
        PanelUi.Add(top, PanelUi.At(amountText, 0), PanelUi.At(_inviteDiscount, 1));

        // The segments are created and coloured by UpdateInviteSegments.
        _inviteSegments = new Grid { ColumnSpacing = 4 };
        _inviteProgress = PanelUi.Wrap(PanelUi.Text("", 10.5, 0x85F8F8F8));

        var stack = PanelUi.VStack(10, top, _inviteSegments, _inviteProgress);
        var border = PanelUi.Card(stack, 0x0FFFFFFF, 0x0FFFFFFF, 12, new Thickness(14));
        border.Margin = new Thickness(0, 10, 0, 0);
        return border;
    }

    private FrameworkElement BuildInvitedWithNote()
    {
        var icon = PanelUi.Icon(LucideGlyph.Gift, 11, 0xFF3B82F6, LucideWeight.Semibold);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 1.5, 0, 0);
        // This row is hidden by UpdateInviteView unless the referral has an InvitedWith value.
        _invitedWithText = PanelUi.Wrap(PanelUi.Text("", 11, 0xBFF8F8F8));

        var grid = PanelUi.Columns(6, "auto", "*");
        PanelUi.Add(grid, PanelUi.At(icon, 0), PanelUi.At(_invitedWithText, 1));
        grid.Margin = new Thickness(2, 14, 0, 0);
        _invitedWith = grid;
        return grid;
    }

    private FrameworkElement BuildInviteEntry()
    {
        var heading = PanelUi.Text("Invited by a friend?", 12, 0xFFF8F8F8, FontWeights.SemiBold);
        var blurb = PanelUi.Wrap(PanelUi.Text(
            "Enter their code before your first purchase to get 5% off everything you buy.", 10.5, 0x85F8F8F8));

        // Entry is forced to upper case and capped at 64 characters.
        _inviteEntryBox = new TextBox { CharacterCasing = CharacterCasing.Upper, MaxLength = 64 };
        var inviteEntryField = PanelUi.Field(LucideGlyph.Gift, _inviteEntryBox, "Invite code");
        // Typing clears any previous claim error, then refreshes the view so Apply's enabled state
        // follows the text.
        _inviteEntryBox.TextChanged += (_, _) =>
        {
            var store = _companionManager.Store;
            if (store.InviteCodeError is not null) store.ClearInviteCodeError();
            UpdateInviteView();
        };
        // Enter is marked handled and starts the claim without awaiting it. This is the same path
        // as the Apply button.
        _inviteEntryBox.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            _ = ApplyInviteCodeAsync();
        };

        // The spinner is shown and activated only while a claim is running.
        _inviteApplySpinner = PanelUi.Spinner(12, uint.MaxValue);
        _inviteApplyText = PanelUi.Text("Apply", 12, 0xFFF8F8F8, FontWeights.SemiBold);
        var applyContent = PanelUi.HStack(6, _inviteApplySpinner, _inviteApplyText);
        applyContent.HorizontalAlignment = HorizontalAlignment.Center;
        applyContent.VerticalAlignment = VerticalAlignment.Center;
        _inviteApply = new PanelButton
        {
            Content = applyContent,
            Background = EvronixRetroFinish.ChipFill(false),
            BorderBrush = EvronixRetroFinish.ChipRim(),
            BorderThickness = new Thickness(0.75),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        _inviteApply.Click += (_, _) => _ = ApplyInviteCodeAsync();

        var row = PanelUi.Columns(8, "*", "auto");
        PanelUi.Add(row, PanelUi.At(inviteEntryField, 0), PanelUi.At(_inviteApply, 1));

        // The error line stays hidden until the Store reports an InviteCodeError.
        _inviteEntryError = PanelUi.Wrap(PanelUi.Text("", 10.5, PanelUi.B(0xFFFF453A, 0.9)));

        var stack = PanelUi.VStack(10, PanelUi.VStack(4, heading, blurb), row, _inviteEntryError);
        stack.Margin = new Thickness(0, 22, 0, 0);
        _inviteEntry = stack;
        return stack;
    }

    private async Task ApplyInviteCodeAsync()
    {
        var store = _companionManager.Store;
        // Ignores blank input and any claim already in flight. This matches the canApply check in
        // UpdateInviteView.
        if (store.IsClaimingInviteCode || string.IsNullOrWhiteSpace(_inviteEntryBox.Text)) return;
        // The box is cleared only on success. A failed claim keeps the text for editing, and the
        // Store's error appears on the next view update.
        if (await store.ClaimInviteCodeAsync(_inviteEntryBox.Text))
            _inviteEntryBox.Text = "";
        // Runs on both outcomes so the Applying state and any error message are reset.
        UpdateInviteView();
    }

    private async void CopyInviteCode()
    {
        var referral = _companionManager.Store.Referral;
        // No referral loaded means there is no code to copy.
        if (referral is null) return;
        try
        {
            var package = new DataPackage();
            package.SetText(referral.Code);
            Clipboard.SetContent(package);
            // Flush keeps the copied text available after the app closes.
            Clipboard.Flush();
        }
        catch (Exception ex)
        {
            // Only the exception type is logged. The button keeps its "Copy code" label.
            Logger.Log("Panel", $"Copying the invite code failed: {ex.GetType().Name}");
            return;
        }

        // Example: a copy at 0 s takes ticket 1 and another at 1 s takes ticket 2. When the first
        // delay ends at 1.6 s it sees ticket 2 and stops. The second restores "Copy code" at 2.6
        // s.
        var ticket = ++_inviteCopyTicket; // the latest copy owns the "Copied" state
        _inviteCopyIcon.Glyph = LucideGlyph.Check;
        _inviteCopyText.Text = "Copied";
        await Task.Delay(TimeSpan.FromSeconds(1.6));
        if (ticket != _inviteCopyTicket) return;
        _inviteCopyIcon.Glyph = LucideGlyph.Copy;
        _inviteCopyText.Text = "Copy code";
    }

    /// <summary>Settings tab shown: re-read the referral status (cheap), like the dedicated page.</summary>
    private void OnInviteVisited()
    {
        // The refresh is not awaited, so the view first shows whatever the Store already holds.
        _companionManager.Store.RefreshReferralAsync();
        UpdateInviteView();
    }

    /// <summary>"3 of 5 friends have bought · 8 joined". Friends count into the discount once
    /// they've paid for anything — see DravezoStoreManager.ReferralStatus.</summary>
    private static string DescribeInviteProgress(ReferralStatus status)
    {
        // Bought is clamped to MaxFriends. With MaxFriends 5: 7 bought gives the "full" message; 0
        // joined gives "No friends yet"; 1 bought of 1 joined gives "1 of 5 friends has bought"; 3
        // bought of 8 joined adds "· 8 joined".
        var bought = Math.Min(status.FriendsBought, status.MaxFriends);
        if (bought >= status.MaxFriends)
            return $"{status.MaxFriends} friends have bought — that's the full {status.MaxPercent}%.";
        if (status.FriendsJoined == 0)
            return $"No friends yet. Each one who buys adds {status.PercentPerFriend}%.";
        var boughtText = $"{bought} of {status.MaxFriends} friends {(bought == 1 ? "has" : "have")} bought";
        return status.FriendsJoined > bought ? $"{boughtText} · {status.FriendsJoined} joined" : boughtText;
    }

    private void UpdateInviteView()
    {
        // Guards against calls that arrive before BuildInvitePage has created the controls.
        if (_inviteContent is null) return;
        var store = _companionManager.Store;
        var referral = store.Referral;

        // With no referral, the failure state shows only if loading failed and no reload is
        // running. Otherwise the spinner shows, including during a retry after a failure.
        _inviteContent.Visibility = Shown(referral is not null);
        _inviteFailed.Visibility = Shown(referral is null && store.ReferralLoadFailed && !store.IsLoadingReferral);
        _inviteLoading.Visibility = Shown(referral is null && _inviteFailed.Visibility != Visibility.Visible);
        if (referral is null) return;

        _inviteIntro.Text =
            "Give a friend 5% off everything they buy. " +
            $"When they buy, you get {referral.PercentPerFriend}% off everything you buy too, for good — up to {referral.MaxPercent}%.";
        _inviteCode.Text = referral.Code;
        _inviteDiscount.Text = $"{referral.DiscountPercent}%";
        _inviteProgress.Text = DescribeInviteProgress(referral);
        UpdateInviteSegments(referral);

        _invitedWith.Visibility = Shown(referral.InvitedWith is not null);
        // When InvitedPercent is 0, the note names the inviter without a percentage.
        _invitedWithText.Text = referral.InvitedPercent > 0
            ? $"You were invited with {referral.InvitedWith}: {referral.InvitedPercent}% off everything you buy."
            : "You were invited with " + referral.InvitedWith + ".";

        // The code-entry section is shown or hidden by the referral's CanEnterCode flag.
        _inviteEntry.Visibility = Shown(referral.CanEnterCode);
        var claiming = store.IsClaimingInviteCode;
        _inviteApplyText.Text = claiming ? "Applying…" : "Apply";
        _inviteApplySpinner.Visibility = Shown(claiming);
        _inviteApplySpinner.IsActive = claiming;
        // Apply is enabled only when no claim is running and the box has non-blank text. When
        // disabled it is dimmed to half opacity.
        var canApply = !claiming && !string.IsNullOrWhiteSpace(_inviteEntryBox.Text);
        _inviteApply.IsEnabled = canApply;
        _inviteApply.Opacity = canApply ? 1 : 0.5;
        // The box is locked during a claim so the submitted text cannot change under it.
        _inviteEntryBox.IsEnabled = !claiming;
        _inviteEntryError.Text = store.InviteCodeError ?? "";
        _inviteEntryError.Visibility = Shown(!string.IsNullOrWhiteSpace(store.InviteCodeError));
    }

    /// <summary>One segment per 5% step (the fifth segment is the +10% bonus): segments below
    /// the friends who've bought glow cyan.</summary>
    private void UpdateInviteSegments(ReferralStatus status)
    {
        // Integer division, with each divisor and the result clamped to at least 1. Example:
        // MaxPercent 25 and PercentPerFriend 5 give 5 segments; DiscountPercent 15 fills 3.
        var segments = Math.Max(1, status.MaxPercent / Math.Max(1, status.PercentPerFriend));
        var filled = status.DiscountPercent / Math.Max(1, status.PercentPerFriend);
        // Segments are rebuilt only when the count changes; otherwise the existing ones are just
        // recoloured.
        if (_inviteSegments.ColumnDefinitions.Count != segments)
        {
            _inviteSegments.Children.Clear();
            _inviteSegments.ColumnDefinitions.Clear();
            for (var i = 0; i < segments; i++)
            {
                _inviteSegments.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                PanelUi.Add(_inviteSegments, PanelUi.At(new Border { Height = 6, CornerRadius = new CornerRadius(3) }, i));
            }
        }
        // Child i sits in column i because the children were added in column order. Segments below
        // the filled count turn cyan.
        for (var i = 0; i < segments; i++)
            ((Border)_inviteSegments.Children[i]).Background = PanelUi.B(i < filled ? 0xFF20F5D8 : 0x14FFFFFF);
    }

}
