/*
 * Builds part of the companion panel's settings and token-purchase UI: an update row, a changelog
 * link, history clearing, the account block, and the token page with its plan picker and discount
 * line. Each builder creates controls and keeps references in fields. The refresh methods later
 * rewrite those fields from `_companionManager`, and `OnSettingsVisited` runs them each time
 * settings are shown. Each refresh method first null-checks a field, so calling it before its
 * builder has run does nothing. The picker's toggles and slider write `_payYearly`,
 * `_payRecurring` and `_selectedCents`, then call `UpdateTokensView` to redraw from that state.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using Windows.Graphics;
using Windows.UI;

namespace IxvoLin
{
    public sealed partial class CompanionPanelWindow : Window
    {
        /// <summary>
        /// The spinner and chevron share one Grid cell, and `RefreshUpdateRow` shows only one of
        /// them at a time. The title and subtitle are kept in fields so later refreshes can rewrite
        /// the row's text.
        /// </summary>
        private PanelButton BuildUpdateRow()
        {
            _updateSpinner = PanelUi.Spinner(14, 0xBFF8F8F8u);
            _updateChevron = PanelUi.Icon(LucideGlyph.ChevronRight, 9, 0x85F8F8F8u, LucideWeight.Semibold, false);
            var trailing = new Grid();
            trailing.Children.Add(_updateSpinner);
            trailing.Children.Add(_updateChevron);
            var row = PanelUi.CardRow(LucideGlyph.Download, false, "Check for updates", "", trailing);
            PanelUi.Wrap(row.Subtitle, 2);
            _updateTitle = row.Title;
            _updateCaption = row.Subtitle;
            var button = PanelUi.AsRowButton(row);
            // Clicking does nothing while a check or download is in progress. It installs if an
            // update is ready, and otherwise starts a new check without awaiting it, so the
            // handler returns at once.
            button.Click += (_, _) =>
            {
                var updates = _companionManager.Updates;
                if (updates.Stage is UpdateStage.Checking or UpdateStage.Downloading) return;
                if (updates.Stage == UpdateStage.ReadyToInstall)
                {
                    updates.InstallNow();
                    return;
                }
                updates.CheckNowAsync();
            };
            // The row is still built and its fields are still set when packaged; it is only
            // collapsed, so `RefreshUpdateRow` keeps writing to hidden controls.
            if (AppPackage.IsPackaged) button.Visibility = Visibility.Collapsed;
            return button;
        }

        private PanelButton BuildWhatsNewRow()
        {
            var button = PanelUi.AsRowButton(PanelUi.CardRow(LucideGlyph.Sparkles, false, "What's new",
                "What changed in Evronix " + UpdateChecker.CurrentVersion.ToString(3) + " and before", null));
            button.Click += (_, _) => OpenUri("https://app.example/changelog");
            return button;
        }

        /// <summary>
        /// The caption is swapped to a confirmation once history is cleared. `OnSettingsVisited`
        /// puts it back to `ClearHistoryIdle`, so the confirmation lasts only until settings are
        /// next shown.
        /// </summary>
        private PanelButton BuildClearHistoryRow()
        {
            var row = PanelUi.CardRow(LucideGlyph.History, false, "Clear conversation history", ClearHistoryIdle, new Grid());
            _clearHistoryCaption = row.Subtitle;
            var button = PanelUi.AsRowButton(row);
            button.Click += (_, _) =>
            {
                _companionManager.ClearConversationHistory();
                _clearHistoryCaption.Text = "Cleared — Evronix is starting fresh";
            };
            return button;
        }

        /// <summary>
        /// The email text starts empty and is filled by `UpdateAccountEmail`, which also hides the
        /// sign-out button when no one is signed in. The version line is built once and is not
        /// refreshed.
        /// </summary>
        private StackPanel BuildAccountSection()
        {
            var heading = PanelUi.Text("ACCOUNT", 10, 0x85F8F8F8u, Microsoft.UI.Text.FontWeights.SemiBold);
            heading.HorizontalAlignment = HorizontalAlignment.Left;
            _accountEmail = PanelUi.Text("", 12, 0xBFF8F8F8u);
            var emailRow = PanelUi.Columns(8, new[] { "auto", "*" });
            emailRow.Margin = new Thickness(0, 0, 0, 2);
            PanelUi.Add(emailRow, new FrameworkElement[]
            {
                PanelUi.At(PanelUi.Icon(LucideGlyph.CircleUser, 15, 0x85F8F8F8u, LucideWeight.Regular, true), 0),
                PanelUi.At(_accountEmail, 1),
            });
            _signOutButton = new PanelButton
            {
                Content = PanelUi.HStack(8, new UIElement[]
                {
                    PanelUi.Icon(LucideGlyph.LogOut, 12, 0xFFF8F8F8u, LucideWeight.Semibold, false),
                    PanelUi.Text("Sign out", 13, 0xFFF8F8F8u, Microsoft.UI.Text.FontWeights.SemiBold),
                }),
                Background = PanelUi.B(0x0FFFFFFFu),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 11, 14, 11),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            _signOutButton.Click += (_, _) =>
            {
                // The panel is hidden before the sign-out event is raised. The null-conditional
                // invoke means a click with no subscribers only hides the panel.
                HidePanel();
                SignOutRequested?.Invoke();
            };
            var version = PanelUi.Text("Evronix for Windows · " + UpdateChecker.CurrentVersion.ToString(3), 10, 0x85F8F8F8u);
            version.HorizontalAlignment = HorizontalAlignment.Center;
            version.Margin = new Thickness(0, 4, 0, 0);
            return PanelUi.VStack(10, new UIElement[] { heading, emailRow, _signOutButton, version });
        }

        /// <summary>
        /// Re-reads everything the settings page shows each time it is visited. The two async
        /// refreshes are started without awaiting, so email-update and voice data may arrive after
        /// this method returns.
        /// </summary>
        private void OnSettingsVisited()
        {
            RefreshSettingsToggles();
            RefreshUpdateRow();
            UpdateAccountEmail();
            _clearHistoryCaption.Text = ClearHistoryIdle;
            RefreshDeviceSyncRow();
            RefreshEmailUpdatesAsync();
            RefreshVoicesAsync();
        }

        /// <summary>
        /// Only `_replyToggle` is null-checked, so the other toggles and icons are assumed to be
        /// built alongside it. The reply and roast icons switch to an accent colour when their
        /// setting is on.
        /// </summary>
        private void RefreshSettingsToggles()
        {
            if (_replyToggle == null) return;

            bool typedReply = _companionManager.TypedReplyInText;
            _replyToggle.IsOn = typedReply;
            _replyIcon.Foreground = PanelUi.B(typedReply ? 0xFF61A6FFu : 0xBFF8F8F8u);
            bool roast = _companionManager.RoastMode;
            _roastToggle.IsOn = roast;
            _roastIcon.Foreground = PanelUi.B(roast ? 0xFFFF7347u : 0xBFF8F8F8u);
            _notchToggle.IsOn = _companionManager.NotchEnabled;
            // Started without awaiting, so the startup toggle updates only after the system query
            // completes, possibly after the other toggles.
            RefreshStartupToggleAsync();
            _transferToggle.IsOn = _companionManager.Transfer.Enabled;
            _taskbarToggle.IsOn = _companionManager.ShowInTaskbar;
            _recordingsToggle.IsOn = _companionManager.ShowInRecordings;
            _pauseToggle.IsOn = _companionManager.Paused;
        }

        private async Task RefreshStartupToggleAsync()
        {
            _startupToggle.IsOn = await DravezoStartup.IsEnabledAsync();
        }

        /// <summary>
        /// Checking and Downloading count as busy: the spinner is shown and spinning, and the
        /// chevron is collapsed. Every other stage reverses this.
        /// </summary>
        private void RefreshUpdateRow()
        {
            if (_updateTitle == null) return;

            var updates = _companionManager.Updates;
            bool busy = updates.Stage is UpdateStage.Checking or UpdateStage.Downloading;
            _updateSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            _updateSpinner.IsActive = busy;
            _updateChevron.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;

            // The switch maps the update stage to a title and caption. For example, Downloading at
            // 40% gives the caption "40% — it installs once you're not using Evronix". Failed
            // shows the checker's own failure message, and any unlisted stage falls to the default
            // text.
            var (title, caption) = updates.Stage switch
            {
                UpdateStage.Checking => ("Checking for updates…", "Asking whether there's a newer build"),
                UpdateStage.Downloading => ($"Downloading Evronix {updates.AvailableVersion}", $"{updates.DownloadPercent}% — it installs once you're not using Evronix"),
                UpdateStage.ReadyToInstall => ($"Evronix {updates.AvailableVersion} is ready", "It installs itself once you're idle. Tap to restart and update now."),
                UpdateStage.UpToDate => ("Evronix is up to date", $"You're on {UpdateChecker.CurrentVersion}. Tap to check again."),
                UpdateStage.Failed => ("Check for updates", updates.FailureMessage),
                _ => ("Check for updates", "Evronix keeps itself up to date automatically"),
            };
            _updateTitle.Text = title;
            _updateCaption.Text = caption;
        }

        /// <summary>
        /// A null, empty or whitespace-only email counts as signed out. Otherwise the email is
        /// trimmed and then shortened to 44 characters.
        /// </summary>
        private void UpdateAccountEmail()
        {
            if (_accountEmail == null) return;

            string email = _companionManager.Auth.CurrentUserEmail;
            bool signedIn = !string.IsNullOrWhiteSpace(email);
            _accountEmail.Text = signedIn ? MiddleTruncate(email.Trim(), 44) : "Not signed in";
            _signOutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Keeps the start and end of the text and puts a single ellipsis in the middle, so the
        /// result is exactly `maxLength` characters. For `maxLength` 44 and a 50-character text:
        /// head = 43 / 2 = 21, tail = 44 − 1 − 21 = 22, giving 21 + 1 + 22 = 44. With `maxLength`
        /// 0, tail becomes −1 and `Substring` throws, so the limit must be positive.
        /// </summary>
        private static string MiddleTruncate(string text, int maxLength)
        {
            if (text.Length <= maxLength) return text;

            int head = (maxLength - 1) / 2;
            int tail = maxLength - 1 - head;
            return text.Substring(0, head) + "…" + text.Substring(text.Length - tail);
        }

        /// <summary>
        /// Read through `_companionManager` on every access rather than cached, so callers always
        /// see the manager's current pricing object.
        /// </summary>
        private EvronixPricing Pricing => _companionManager.Pricing;

        /// <summary>
        /// The scrolled buy view and the checkout view are added to the same Grid cell and overlap
        /// there; whichever one is visible is what the page shows. Row 0 sizes to the header, and
        /// row 1 takes the remaining height.
        /// </summary>
        private FrameworkElement BuildTokensPage()
        {
            var header = new DetailHeader("Get Tokens", 10, PageBack, PageClose);
            _tokensBuyView = PanelUi.Scroll(BuildTokensBuyContent());
            _tokensCheckoutView = BuildTokensCheckoutView();
            var views = new Grid();
            views.Children.Add(_tokensBuyView);
            views.Children.Add(_tokensCheckoutView);
            var page = PanelUi.Rows(new[] { "auto", "*" });
            PanelUi.Add(page, new FrameworkElement[] { PanelUi.Row(header.Root, 0), PanelUi.Row(views, 1) });
            return page;
        }

        /// <summary>
        /// Several parts are created empty or always present and kept in fields: the balance value,
        /// the out-of-tokens note, the already-running note and the checkout error. Later updates
        /// fill or toggle them without rebuilding the stack.
        /// </summary>
        private StackPanel BuildTokensBuyContent()
        {
            var content = new StackPanel { Padding = new Thickness(16, 8, 16, 12) };
            content.Children.Add(PanelUi.Wrap(PanelUi.Text("Pick an amount. Tokens never expire.", 11, 0x85F8F8F8u), 0));

            var balance = PanelUi.Text("", 11, 0x85F8F8F8u, Microsoft.UI.Text.FontWeights.Medium);
            // Only this bold Run is kept, so the balance number can change while the surrounding
            // "You have … tokens remaining" text stays fixed.
            _tokensBalanceValue = new Microsoft.UI.Xaml.Documents.Run { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
            balance.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "You have " });
            balance.Inlines.Add(_tokensBalanceValue);
            balance.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " tokens remaining" });
            _tokensBalance = PanelUi.Capsule(balance, 0x0FFFFFFFu, 10, 4);
            _tokensBalance.HorizontalAlignment = HorizontalAlignment.Left;
            _tokensBalance.Margin = new Thickness(0, 4, 0, 0);
            content.Children.Add(_tokensBalance);

            _outOfTokensNote = PanelUi.Wrap(PanelUi.Text("You're out of tokens. Pick an amount below to keep going.", 12, 0xFFFF9F0Au, Microsoft.UI.Text.FontWeights.Medium), 0);
            _outOfTokensNote.Margin = new Thickness(0, 10, 0, 0);
            content.Children.Add(_outOfTokensNote);

            content.Children.Add(BuildSubscriptionRow());
            content.Children.Add(BuildPlanPicker());
            content.Children.Add(BuildDiscountLine());
            content.Children.Add(BuildBuyButton());

            _alreadyRunningNote = PanelUi.Wrap(PanelUi.Text("A top-up is already running. Cancel it to pick another amount, or buy tokens once.", 12, 0xBFF8F8F8u), 0);
            _alreadyRunningNote.Margin = new Thickness(0, 10, 0, 0);
            content.Children.Add(_alreadyRunningNote);

            _checkoutError = PanelUi.Wrap(PanelUi.Text("", 12, PanelUi.B(0xFFFF453Au, 0.9)), 0);
            _checkoutError.Margin = new Thickness(0, 10, 0, 0);
            content.Children.Add(_checkoutError);

            content.Children.Add(BuildWithdrawalTrigger());
            content.Children.Add(BuildWithdrawalConfirm());
            content.Children.Add(BuildWithdrawalReceived());

            var footer = PanelUi.Wrap(PanelUi.Text("Payments processed securely by Stripe. You have a 14-day right of withdrawal on purchases.", 11, 0x85F8F8F8u), 0);
            footer.Margin = new Thickness(0, 6, 0, 0);
            content.Children.Add(footer);
            return content;
        }

        /// <summary>
        /// Two segmented toggles choose the billing period and whether the purchase recurs. Below
        /// them sit the price line, a dollar-amount slider, the min/max labels and a tokens line,
        /// all filled in by `UpdateTokensView`.
        /// </summary>
        private StackPanel BuildPlanPicker()
        {
            var toggles = new Grid { ColumnSpacing = 8 };
            toggles.Margin = new Thickness(0, 0, 0, 6);
            toggles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toggles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            PanelUi.Add(toggles, new FrameworkElement[]
            {
                PanelUi.At(PayToggle("Monthly", "Yearly", "−" + EvronixPricing.Dollars(Pricing.YearlySavingCents),
                    () => _payYearly,
                    yearly => _payYearly = yearly), 0),
                PanelUi.At(PayToggle("Top-up", "Once", null,
                    () => !_payRecurring,
                    once => _payRecurring = !once), 1),
            });

            _selectedPrice = PanelUi.Text("", 34, 0xFFF8F8F8u, Microsoft.UI.Text.FontWeights.Bold);
            _selectedPrice.VerticalAlignment = VerticalAlignment.Bottom;
            _selectedUnit = PanelUi.Text("a month", 13, 0xBFF8F8F8u, Microsoft.UI.Text.FontWeights.Medium);
            _selectedUnit.VerticalAlignment = VerticalAlignment.Bottom;
            _selectedUnit.Margin = new Thickness(0, 0, 0, 5.5);
            _selectedListPrice = PanelUi.Text("", 13, 0x85F8F8F8u, Microsoft.UI.Text.FontWeights.Medium);
            _selectedListPrice.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
            _selectedListPrice.VerticalAlignment = VerticalAlignment.Bottom;
            _selectedListPrice.Margin = new Thickness(0, 0, 0, 5.5);
            var priceRow = PanelUi.Columns(6, new[] { "auto", "auto", "auto" });
            PanelUi.Add(priceRow, new FrameworkElement[]
            {
                PanelUi.At(_selectedPrice, 0),
                PanelUi.At(_selectedListPrice, 1),
                PanelUi.At(_selectedUnit, 2),
            });

            _selectedTokens = PanelUi.Wrap(PanelUi.Text("", 12, 0xBFF8F8F8u), 0);

            var pricing = Pricing;
            // The slider works in whole dollars, scaled from the pricing's cent values. `Math.Max`
            // keeps the step at least 1, so a step under 100 cents cannot collapse to zero, and
            // snapping to step values keeps drags on those steps.
            _amountSlider = new Slider
            {
                Minimum = pricing.MinCents / 100,
                Maximum = pricing.MaxCents / 100,
                StepFrequency = Math.Max(1, pricing.StepCents / 100),
                SnapsTo = Microsoft.UI.Xaml.Controls.Primitives.SliderSnapsTo.StepValues,
                Value = _selectedCents / 100,
                IsThumbToolTipEnabled = false,
            };
            // These theme resource keys are overridden so the filled track and the thumb use the
            // tokens accent colour in every pointer state. The next loop dims the unfilled part of
            // the track.
            foreach (string key in new[] { "SliderTrackValueFill", "SliderTrackValueFillPointerOver", "SliderTrackValueFillPressed", "SliderThumbBackground", "SliderThumbBackgroundPointerOver", "SliderThumbBackgroundPressed" })
                _amountSlider.Resources[key] = _tokensAccentBrush;
            foreach (string key in new[] { "SliderTrackFill", "SliderTrackFillPointerOver", "SliderTrackFillPressed" })
                _amountSlider.Resources[key] = PanelUi.B(0x24FFFFFFu);
            // `_syncingAmount` makes the handler ignore value changes made by code, so they are
            // not mistaken for user input or fed back into `UpdateTokensView`. `_amountTouched`
            // records that the user chose an amount.
            _amountSlider.ValueChanged += (_, e) =>
            {
                if (_syncingAmount) return;
                // The cast applies before the multiply: a slider value of 12.6 rounds to 13 and
                // becomes 1300 cents. An unchanged amount returns early without redrawing.
                int cents = (int)Math.Round(e.NewValue) * 100;
                if (cents == _selectedCents) return;
                _selectedCents = cents;
                _amountTouched = true;
                UpdateTokensView();
            };

            _amountMin = PanelUi.Text("", 11, 0x85F8F8F8u, Microsoft.UI.Text.FontWeights.Medium);
            _amountMax = PanelUi.Text("", 11, 0x85F8F8F8u, Microsoft.UI.Text.FontWeights.Medium);
            _amountMax.HorizontalAlignment = HorizontalAlignment.Right;
            var rangeRow = PanelUi.Columns(0, new[] { "*", "*" });
            PanelUi.Add(rangeRow, new FrameworkElement[] { PanelUi.At(_amountMin, 0), PanelUi.At(_amountMax, 1) });
            // The negative top margin pulls the min/max labels up beneath the slider track.
            rangeRow.Margin = new Thickness(0, -12, 0, 0);

            var picker = PanelUi.VStack(10, new UIElement[] { toggles, priceRow, _amountSlider, rangeRow, _selectedTokens });
            picker.Margin = new Thickness(0, 22, 0, 0);
            return picker;
        }

        /// <summary>
        /// Builds a two-segment pill. The first segment stands for `secondIsOn()` being false and
        /// the second for it being true. Each segment registers a `PaySegment` whose predicate
        /// reports whether it is currently selected, so the view can restyle both segments from the
        /// shared state.
        /// </summary>
        private Border PayToggle(string first, string second, string tag, Func<bool> secondIsOn, Action<bool> pick)
        {
            var segments = new Grid();
            foreach (bool isSecond in new[] { false, true })
            {
                var label = PanelUi.Text(isSecond ? second : first, 12, 0xBFF8F8F8u, Microsoft.UI.Text.FontWeights.SemiBold);
                FrameworkElement content = label;
                // The optional tag, such as the yearly saving, is attached only to the second
                // segment.
                if (isSecond && tag != null)
                {
                    content = PanelUi.HStack(4, new UIElement[]
                    {
                        label,
                        PanelUi.Text(tag, 10.5, _tokensAccentBrush, Microsoft.UI.Text.FontWeights.SemiBold),
                    });
                }
                content.HorizontalAlignment = HorizontalAlignment.Center;
                content.VerticalAlignment = VerticalAlignment.Center;
                var pill = PanelUi.RoundEnds(new Border
                {
                    Child = content,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(0, 5, 0, 5),
                });
                var button = new PanelButton { Content = pill, HorizontalAlignment = HorizontalAlignment.Stretch };
                // Each iteration's lambda captures its own `isSecond`, because a foreach variable
                // is fresh per iteration. A click writes the choice through `pick`, then redraws
                // the whole tokens view.
                button.Click += (_, _) =>
                {
                    pick(isSecond);
                    UpdateTokensView();
                };
                segments.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // A column is added before each button, so Count − 1 gives 0 for the first segment
                // and 1 for the second.
                PanelUi.Add(segments, new FrameworkElement[] { PanelUi.At(button, segments.ColumnDefinitions.Count - 1) });
                _paySegments.Add(new PaySegment(button, pill, label, () => secondIsOn() == isSecond));
            }
            return PanelUi.RoundEnds(new Border
            {
                Child = segments,
                Background = EvronixRetroFinish.ChipFill(false),
                BorderBrush = EvronixRetroFinish.ChipRim(),
                BorderThickness = new Thickness(0.75),
                Padding = new Thickness(2),
            });
        }

        /// <summary>
        /// The gift icon is top-aligned and nudged down 2 pixels so it lines up with the first line
        /// of wrapped text. Both the whole line and its text block are kept in fields for later
        /// updates.
        /// </summary>
        private FrameworkElement BuildDiscountLine()
        {
            var icon = PanelUi.Icon(LucideGlyph.Gift, 11, _tokensAccentBrush, LucideWeight.Semibold, true);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 2, 0, 0);
            _discountNoteText = PanelUi.Wrap(PanelUi.Text("", 12, 0xBFF8F8F8u), 0);
            var line = PanelUi.Columns(6, new[] { "auto", "*" });
            PanelUi.Add(line, new FrameworkElement[] { PanelUi.At(icon, 0), PanelUi.At(_discountNoteText, 1) });
            line.Margin = new Thickness(0, 12, 0, 0);
            _discountNote = line;
            return line;
        }
    }
}
