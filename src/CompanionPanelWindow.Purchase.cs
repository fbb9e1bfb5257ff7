using System;

using System.Collections.Generic;

using System.Threading;

using System.Threading.Tasks;

using Microsoft.UI.Text;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Xaml.Media;

using Microsoft.UI.Xaml.Media.Animation;

using Windows.UI;



namespace IxvoLin;



public sealed partial class CompanionPanelWindow

{

    private FrameworkElement BuildSubscriptionRow()

    {

        // The icon shares the accent brush, so SetTokensAccent recolours it in place.
        var icon = PanelUi.Icon(LucideGlyph.RefreshCw, 11, _tokensAccentBrush);

        icon.VerticalAlignment = VerticalAlignment.Top;

        icon.Margin = new Thickness(0, 2.5, 0, 0);



        _subscriptionTitle = PanelUi.Wrap(PanelUi.Text("", 12, 0xFFF8F8F8u, FontWeights.SemiBold));

        _subscriptionDetail = PanelUi.Wrap(PanelUi.Text("", 11, 0x85F8F8F8u));

        _subscriptionNote = PanelUi.Wrap(PanelUi.Text("Cancelled — you keep every token already added.", 11, 0x85F8F8F8u));

        var texts = PanelUi.VStack(2, _subscriptionTitle, _subscriptionDetail, _subscriptionNote);



        _subscriptionCancelText = PanelUi.Text("Cancel", 11, 0xFFF8F8F8u, FontWeights.SemiBold);

        _subscriptionCancel = GlossyChip(_subscriptionCancelText, new Thickness(10, 4, 10, 4));

        _subscriptionCancel.VerticalAlignment = VerticalAlignment.Top;

        _subscriptionCancel.Click += async (_, _) =>

        {

            // The view is refreshed after the call, so the row changes to its "ending" state, or
            // shows the store's result if the call fails.
            await _companionManager.Store.CancelSubscriptionAsync();

            UpdateTokensView();

        };



        var row = PanelUi.Columns(9, "auto", "*", "auto");

        PanelUi.Add(row, icon.At(0), texts.At(1), _subscriptionCancel.At(2));

        row.Margin = new Thickness(0, 16, 0, 0);

        _subscriptionRow = row;

        return row;

    }



    /// <summary>

    /// The primary purchase button: a gel fill in the account's accent colour, with a 0.75px rim.

    /// </summary>

    private PanelButton BuildBuyButton()

    {

        _buySpinner = PanelUi.Spinner(13, 0xFFFFFFFFu);



        // A dark copy of the label, nudged up by one pixel behind the white one, so the text

        // keeps an edge against the bright fill.

        _buyTextEdge = PanelUi.Text("", 13, 0x59000000u, FontWeights.SemiBold);

        _buyTextEdge.Translation = new System.Numerics.Vector3(0, -1, 0);

        _buyText = PanelUi.Text("", 13, 0xFFFFFFFFu, FontWeights.SemiBold);

        var label = new Grid();

        label.Children.Add(_buyTextEdge);

        label.Children.Add(_buyText);



        _buyButton = new PanelButton

        {

            Content = PanelUi.HStack(7, _buySpinner, label),

            Background = EvronixRetroFinish.GelFill(_tokensAccent),

            BorderBrush = EvronixRetroFinish.GelRim(),

            BorderThickness = new Thickness(0.75),

            Capsule = true,

            Padding = new Thickness(18, 8, 18, 8),

            HorizontalAlignment = HorizontalAlignment.Left,

            Margin = new Thickness(0, 16, 0, 0),

        };

        _buyButton.Click += async (_, _) =>
        {
            var store = _companionManager.Store;
            // Clicks are ignored while a checkout is being created or a recurring top-up is
            // blocked. This guards against double-clicks that arrive before the button is
            // disabled.
            if (store.IsCreatingCheckout || IsTopUpBlocked) return;
            // The recurring choice and the starting balance are captured before the await. The
            // user can change the toggle while the checkout opens, and the wait below must match
            // what was actually bought.
            bool recurring = _payRecurring;
            int? balanceBefore = _companionManager.TokenBalance;
            await store.OpenTokenCheckoutAsync(_selectedCents, _payYearly, recurring);
            UpdateTokensView();
            // The wait runs only if a browser checkout really opened. A failed checkout instead
            // leaves its error on view.
            if (store.HasBrowserCheckoutOpen)
                await WaitForPurchaseAsync(balanceBefore, recurring);
        };

        return _buyButton;
    }

    // A recurring top-up already runs on this account, so another one can't be opened until
    // that one is cancelled. A one-off purchase stays available regardless.
    private bool IsTopUpBlocked => _payRecurring && _companionManager.Store.ActiveSubscription != null;



    /// <summary>

    /// Waits for the browser checkout to be settled by the backend, polling the balance so

    /// new tokens appear without the user having to do anything.

    /// </summary>

    private async Task WaitForPurchaseAsync(int? balanceBefore, bool recurring)
    {
        var store = _companionManager.Store;
        // Polling stops after 30 minutes even if the checkout still counts as open, so an
        // abandoned browser tab doesn't keep fetching the balance forever.
        var giveUpAt = DateTime.UtcNow.AddMinutes(30);

        while (store.HasBrowserCheckoutOpen && DateTime.UtcNow < giveUpAt)
        {
            await _companionManager.FetchCreditBalanceAsync();
            await Task.Delay(TimeSpan.FromSeconds(3));

            // Checked again after the delay, because the Back button or the store may close the
            // checkout while this loop is waiting. Without it, a balance change that came from
            // elsewhere could be taken for this purchase.
            if (!store.HasBrowserCheckoutOpen) return; // user cancelled on the page

            var balanceNow = _companionManager.TokenBalance;
            // If the balance was unknown when checkout opened, the first known value becomes the
            // baseline, and later changes are measured against it.
            balanceBefore ??= balanceNow;
            // Nothing new has been credited yet, so polling goes on. An unknown balance (null)
            // also keeps waiting, since a missing fetch must not count as a purchase.
            if (balanceNow is not { } current || current == balanceBefore) continue;

            // The checkout is closed once the balance moves, which brings the buy view back and
            // ends the loop's condition.
            store.ResetCheckoutState();
            UpdateTokensView();

            // The flag taken when the button was pressed is used here, not the current toggle, so
            // flipping the toggle mid-checkout doesn't change what is awaited.
            if (recurring)
            {
                // The tokens are here; wait for the subscription to show up too, so its row
                // appears in the view.
                await store.WaitForSubscriptionAsync(CancellationToken.None);
                UpdateTokensView();
            }

            return;
        }
    }



    /// <summary>

    /// A glossy "chip" button: the dark chip fill of <see cref="EvronixRetroFinish.ChipFill"/>

    /// with its 0.75px rim.

    /// </summary>

    private static PanelButton GlossyChip(UIElement content, Thickness padding)

    {

        return new PanelButton

        {

            Content = content,

            Background = EvronixRetroFinish.ChipFill(),

            BorderBrush = EvronixRetroFinish.ChipRim(),

            BorderThickness = new Thickness(0.75),

            Capsule = true,

            Padding = padding,

        };

    }



    private PanelButton BuildWithdrawalTrigger()
    {
        var ink = PanelUi.B(0x85F8F8F8u);

        var content = PanelUi.HStack(5,
            PanelUi.Icon(LucideGlyph.Undo2, 10, ink),
            PanelUi.Text("Cancel a purchase (right of withdrawal)", 12, ink, FontWeights.Medium));

        _withdrawalTrigger = new PanelButton
        {
            Content = content,
            Hover = PanelHover.None, // the colour change is animated below
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 20, 0, 0),
        };

        // Hovering brightens the shared ink brush of the icon and the text.
        _withdrawalTrigger.HoverChanged += hovered =>
            PanelButton.AnimateColor(ink, PanelUi.C(hovered ? 0xBFF8F8F8u : 0x85F8F8F8u), 120);

        _withdrawalTrigger.Click += (_, _) =>
        {
            _isConfirmingWithdrawal = true;
            // Earlier withdrawal results or errors are cleared before the confirm box opens, so it
            // never starts out showing a stale error.
            _companionManager.Store.ResetWithdrawalState();
            UpdateTokensView();
        };

        return _withdrawalTrigger;
    }



    private Border BuildWithdrawalConfirm()

    {

        _withdrawalError = PanelUi.Wrap(PanelUi.Text("", 10.5, PanelUi.B(0xFFFF453Au, 0.9)));



        _withdrawalNotNow = GlossyChip(PanelUi.Text("Not now", 12, 0xBFF8F8F8u, FontWeights.SemiBold), new Thickness(14, 7, 14, 7));

        _withdrawalNotNow.Click += (_, _) =>

        {

            _isConfirmingWithdrawal = false;

            UpdateTokensView();

        };



        _withdrawalSpinner = PanelUi.Spinner(12, 0xFFFFFFFFu);

        _withdrawalSubmitText = PanelUi.Text("Submit withdrawal request", 12, 0xFFF8F8F8u, FontWeights.SemiBold);

        _withdrawalSubmit = GlossyChip(PanelUi.HStack(6, _withdrawalSpinner, _withdrawalSubmitText), new Thickness(14, 7, 14, 7));

        _withdrawalSubmit.Click += async (_, _) =>

        {

            await _companionManager.Store.RequestWithdrawalAsync();

            // The confirm box closes only when the request was acknowledged. On failure it stays
            // open so the error can be seen and the user can submit again.
            if (_companionManager.Store.WithdrawalAcknowledgment != null)

                _isConfirmingWithdrawal = false;

            UpdateTokensView();

        };



        var column = PanelUi.VStack(10,

            PanelUi.Text("Withdraw from a recent purchase", 13, 0xFFF8F8F8u, FontWeights.SemiBold),

            PanelUi.Wrap(PanelUi.Text("If you bought within the last 14 days, you can withdraw and request a full refund. You'll get an automatic confirmation of receipt; we then review it and issue any refund through Stripe. Messages already used may affect the amount.", 11, 0x85F8F8F8u)),

            _withdrawalError,

            PanelUi.HStack(8, _withdrawalNotNow, _withdrawalSubmit));



        _withdrawalConfirm = new Border

        {

            Child = column,

            Padding = new Thickness(14),

            CornerRadius = new CornerRadius(12),

            Background = PanelUi.B(0x0DFFFFFFu),

            Margin = new Thickness(0, 20, 0, 0),

        };

        return _withdrawalConfirm;

    }



    private Border BuildWithdrawalReceived()

    {

        _withdrawalMessage = PanelUi.Wrap(PanelUi.Text("", 11, 0x85F8F8F8u));

        _withdrawalReference = PanelUi.Wrap(PanelUi.Mono(PanelUi.Text("", 10, 0x85F8F8F8u)));

        _withdrawalReference.IsTextSelectionEnabled = true; // so the reference can be copied rather than retyped



        var done = GlossyChip(PanelUi.Text("Done", 12, 0xFFF8F8F8u, FontWeights.SemiBold), new Thickness(16, 7, 16, 7));

        done.HorizontalAlignment = HorizontalAlignment.Left;

        done.Margin = new Thickness(0, 2, 0, 0);

        done.Click += (_, _) =>

        {

            _isConfirmingWithdrawal = false;

            // Clearing the acknowledgment is what hides the receipt and brings the trigger back.
            _companionManager.Store.ResetWithdrawalState();

            UpdateTokensView();

        };



        var column = PanelUi.VStack(8,

            PanelUi.HStack(7,

                PanelUi.Icon(LucideGlyph.BadgeCheck, 14, _tokensAccentBrush, LucideWeight.Regular, filled: true),

                PanelUi.Text("Request received", 13, 0xFFF8F8F8u, FontWeights.SemiBold)),

            _withdrawalMessage,

            _withdrawalReference,

            done);



        _withdrawalReceived = new Border

        {

            Child = column,

            Padding = new Thickness(14),

            CornerRadius = new CornerRadius(12),

            Background = PanelUi.B(0x0DFFFFFFu),

            Margin = new Thickness(0, 20, 0, 0),

        };

        return _withdrawalReceived;

    }



    private FrameworkElement BuildTokensCheckoutView()

    {

        var heading = PanelUi.Wrap(PanelUi.Text("Finish your purchase in the browser", 14, 0xFFF8F8F8u, FontWeights.SemiBold));

        heading.TextAlignment = TextAlignment.Center;

        heading.HorizontalAlignment = HorizontalAlignment.Center;



        var instructions = PanelUi.Wrap(PanelUi.Text("Once you've paid, your tokens show up here in a few seconds.", 12, 0x85F8F8F8u));

        instructions.TextAlignment = TextAlignment.Center;

        instructions.HorizontalAlignment = HorizontalAlignment.Center;



        var spinner = PanelUi.Spinner(16, 0x85F8F8F8u);

        spinner.HorizontalAlignment = HorizontalAlignment.Center;



        var cancel = new PanelButton { Content = PanelUi.Text("Back", 11, 0x85F8F8F8u), HorizontalAlignment = HorizontalAlignment.Center };

        cancel.Click += (_, _) =>

        {

            // Closing the checkout here also makes the polling loop in WaitForPurchaseAsync return
            // on its next pass.
            _companionManager.Store.ResetCheckoutState();

            UpdateTokensView();

        };



        var stack = PanelUi.VStack(14,

            PanelUi.Icon(LucideGlyph.Compass, 30, _tokensAccentBrush, LucideWeight.Light),

            heading,

            instructions,

            spinner,

            cancel);

        stack.Padding = new Thickness(16, 0, 16, 0);

        stack.VerticalAlignment = VerticalAlignment.Center;

        return stack;

    }



    private void SetTokensAccent(uint accent)

    {

        _tokensAccent = accent;

        _tokensAccentBrush.Color = PanelUi.C(accent);

        // The accent is stored first in any case, so a button built later still gets the right
        // colour.
        if (_buyButton is null) return; // not built yet; the first UpdateTokensView will colour it



        // Same gel fill, re-run over the new colour, so the buy button follows the account's accent.

        _buyButton.Background = EvronixRetroFinish.GelFill(accent);

        UpdateTokensView();

    }



    /// <summary>

    /// Called when the Tokens screen is shown. The balance, subscription and referral are

    /// re-fetched, since tokens may have been spent or topped up elsewhere.

    /// </summary>

    private void OnTokensVisited()

    {

        // These calls are fire-and-forget. The view is refreshed straight away with the data
        // already cached, and it updates again only when something else calls UpdateTokensView.
        _companionManager.FetchCreditBalanceAsync();

        _companionManager.Store.RefreshSubscriptionStatusAsync();

        _companionManager.Store.RefreshReferralAsync();

        UpdateTokensView();

    }



    /// <summary>

    /// "500.0K tokens each month · next charge Aug 13" / "… · ends Aug 13" — the line under

    /// the subscription row's title.

    /// </summary>

    private static string DescribeSubscription(ActiveTokenSubscription subscription)

    {

        var parts = new List<string>();

        if (subscription.Tokens is { } tokens)

            parts.Add($"{EvronixPricing.ShortTokens(tokens)} tokens each {(subscription.IsYearly ? "year" : "month")}");



        if (subscription.FormattedNextCharge is { } next)

            parts.Add(subscription.CancelsAtPeriodEnd ? $"ends {next}" : $"next charge {next}");



        return string.Join(" · ", parts);

    }



    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;



    private void UpdateTokensView()
    {
        // Every view element is built together, so one null check stands for all of them.
        if (_tokensBuyView is null) return; // not built yet

        var store = _companionManager.Store;
        var checkingOut = store.HasBrowserCheckoutOpen;



        _tokensBuyView.Visibility = Shown(!checkingOut);

        _tokensCheckoutView.Visibility = Shown(checkingOut);



        var pricing = Pricing;

        _tokensBalance.Visibility = Shown(_companionManager.TokenBalance is not null);

        if (_companionManager.TokenBalance is { } balance)

            _tokensBalanceValue.Text = EvronixPricing.ShortTokens(balance);

        _outOfTokensNote.Visibility = Shown(_companionManager.IsOutOfCredits);



        var subscription = store.ActiveSubscription;



        // The slider defaults to the plan the account already runs, but only until the user

        // touches it themselves, so a background refresh can't move it out from under them.

        if (!_amountTouched && subscription?.MonthlyCents is { } planned)

            _selectedCents = planned;



        // Snapped to the same steps the slider uses and kept within its range, so a plan amount

        // cannot seed a thumb position the slider then silently moves.

        var step = Math.Max(100, pricing.StepCents);

        // Rounds to the nearest step and then clamps, so the amount always lands on a slider stop
        // within the pricing range. Example: with a 500-cent step, 1,240 cents becomes 1,000 (2.48
        // rounds to 2). The step is floored at 100 cents, which means a zero or too-small
        // StepCents still snaps to whole dollars, the unit the slider works in.
        _selectedCents = Math.Clamp((int)Math.Round(_selectedCents / (double)step) * step, pricing.MinCents, pricing.MaxCents);



        // The flag is raised while the slider's range and value are set from code, so its change
        // handler can tell these writes apart from the user dragging. It has to come down again
        // afterwards, or real drags would be ignored too.
        _syncingAmount = true;

        // The slider works in whole dollars, and integer division drops any cents. Cents in the
        // min or max therefore don't reach the slider, and the clamp above is what keeps the two
        // in step.
        _amountSlider.Minimum = pricing.MinCents / 100;

        _amountSlider.Maximum = pricing.MaxCents / 100;

        _amountSlider.Value = _selectedCents / 100;

        _syncingAmount = false;



        _amountSlider.IsEnabled = !store.IsCreatingCheckout;

        _amountMin.Text = EvronixPricing.Dollars(pricing.MinCents);

        _amountMax.Text = EvronixPricing.Dollars(pricing.MaxCents);



        _subscriptionRow.Visibility = Shown(subscription is not null);

        if (subscription is { } current)

        {

            // Yearly plans may carry no monthly figure, in which case the charged amount is shown
            // instead.
            var amount = current.MonthlyCents ?? current.AmountCents;

            _subscriptionTitle.Text = $"{EvronixPricing.Dollars(amount)} {(current.IsYearly ? "yearly" : "monthly")} top-up {(current.CancelsAtPeriodEnd ? "ending" : "active")}";



            var detail = DescribeSubscription(current);

            _subscriptionDetail.Text = detail;

            // The detail line is hidden when the subscription has neither a token count nor a
            // charge date, so no empty line takes up space.
            _subscriptionDetail.Visibility = Shown(detail.Length > 0);



            // A top-up that ends at the period's end says so, and can't be cancelled again.

            _subscriptionNote.Visibility = Shown(current.CancelsAtPeriodEnd);

            _subscriptionCancel.Visibility = Shown(!current.CancelsAtPeriodEnd);

            _subscriptionCancelText.Text = store.IsCancellingSubscription ? "Cancelling…" : "Cancel";

            _subscriptionCancel.IsEnabled = !store.IsCancellingSubscription;

        }



        // The two toggles: one-off vs recurring, monthly vs yearly — each independent.

        foreach (var segment in _paySegments)
        {
            var on = segment.IsOn();
            segment.Face.Background = on ? PanelUi.B(_tokensAccent, 0.3) : PanelUi.B(0x00FFFFFFu);
            segment.Face.BorderBrush = on ? PanelUi.B(_tokensAccent, 0.75) : PanelUi.B(0x00FFFFFFu);
            segment.Label.Foreground = PanelUi.B(on ? 0xFFF8F8F8u : 0xBFF8F8F8u);
            segment.Button.IsEnabled = !store.IsCreatingCheckout;
        }

        int referralPercent = store.Referral?.DiscountPercent ?? 0;
        // The discount counts as the customer's own only when it equals the percent given to
        // invitees. Any other positive percent is read as a reward earned by inviting others.
        bool discountIsForYou = referralPercent > 0 && referralPercent == store.Referral?.InvitedPercent;

        var listPrice = _payYearly ? pricing.YearlyCents(_selectedCents) : _selectedCents;
        var paidPrice = DravezoTokenPricing.DiscountedCents(listPrice, referralPercent);
        var price = EvronixPricing.Dollars(paidPrice);
        var unit = _payYearly ? "year" : "month";

        // The price this customer pays per charge, with their referral discount applied;
        // the list price is shown beside it when it is higher.
        _selectedPrice.Text = price;
        _selectedUnit.Text = _payRecurring ? $"a {unit}" : "once";
        _selectedListPrice.Text = EvronixPricing.Dollars(listPrice);
        // The list price is shown only when the referral discount actually lowers the charge. With
        // a zero percent, the paid and list prices match and the list price stays hidden.
        _selectedListPrice.Visibility = Shown(paidPrice < listPrice);

        // An invited customer's own discount gets its own wording.
        _discountNote.Visibility = Shown(referralPercent > 0);
        _discountNoteText.Text = discountIsForYou
            ? $"{referralPercent}% off everything — you were invited"
            : $"{referralPercent}% off with your invite reward";

        var tokens = EvronixPricing.ShortTokens(pricing.Tokens(_selectedCents, _payYearly));

        _selectedTokens.Text = _payRecurring
            ? $"{tokens} tokens every {unit}. They never expire."
            : $"{tokens} tokens, once. They never expire.";

        var buyLabel = _payRecurring ? $"Top up {price} every {unit}" : $"Buy {tokens} tokens — {price}";
        _buyText.Text = buyLabel;
        _buyTextEdge.Text = buyLabel;   // identical glyphs for the edge behind the label
        var creating = store.IsCreatingCheckout;
        var blocked = IsTopUpBlocked;
        // The button is dimmed as well as disabled, so it also looks unavailable while it is
        // blocked or busy.
        _buyButton.IsEnabled = !creating && !blocked;
        _buyButton.Opacity = creating || blocked ? 0.6 : 1;
        _buySpinner.Visibility = Shown(creating);
        _alreadyRunningNote.Visibility = Shown(blocked);



        _checkoutError.Text = store.CheckoutError ?? "";

        _checkoutError.Visibility = Shown(!string.IsNullOrWhiteSpace(store.CheckoutError));



        // An acknowledged request takes priority over the confirm flag. The trigger, the confirm
        // box and the receipt are laid out so that only one shows at a time.
        var acknowledged = store.WithdrawalAcknowledgment != null;

        _withdrawalTrigger.Visibility = Shown(!acknowledged && !_isConfirmingWithdrawal);

        _withdrawalConfirm.Visibility = Shown(!acknowledged && _isConfirmingWithdrawal);

        _withdrawalReceived.Visibility = Shown(acknowledged);



        var submitting = store.IsSubmittingWithdrawal;

        _withdrawalSubmitText.Text = submitting ? "Submitting…" : "Submit withdrawal request";

        _withdrawalSpinner.Visibility = Shown(submitting);

        _withdrawalSubmit.IsEnabled = !submitting;

        _withdrawalNotNow.IsEnabled = !submitting;

        _withdrawalError.Text = store.WithdrawalError ?? "";

        _withdrawalError.Visibility = Shown(!string.IsNullOrWhiteSpace(store.WithdrawalError));



        if (store.WithdrawalAcknowledgment is { } result)

        {

            _withdrawalMessage.Text = result.Message;

            var hasReference = !string.IsNullOrWhiteSpace(result.Reference);

            _withdrawalReference.Text = hasReference ? $"Reference: {result.Reference}" : "";

            _withdrawalReference.Visibility = Shown(hasReference);

        }

    }



    /// <summary>Whether the panel is currently visible.</summary>

    public bool IsPanelVisible => _isVisible;

    /// <summary>Raised when the user clicks "Sign out" from the settings menu.</summary>

    public event Action? SignOutRequested;

    /// <summary>Raised when the user requests a full app shutdown from the panel.</summary>

    public event Action? QuitRequested;

}
