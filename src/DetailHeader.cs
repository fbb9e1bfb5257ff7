/*
 * Builds the header row of a detail panel, with a home pill, a title plus an accessory slot, a
 * count badge and a close circle in four grid columns. BackPill and CloseCircle are static and
 * also usable alone. The badge starts collapsed until SetCount shows it.
 */
using System;
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxvoLin;

sealed record CardRowParts(
    Border Card,
    LucideIcon Icon,
    TextBlock Title,
    TextBlock Subtitle,
    Grid Layout);

sealed class DetailHeader {

    public static PanelButton BackPill(Action goHome) {
        var label = PanelUi.B(0x85F8F8F8);
        var button = new PanelButton {
            Content = PanelUi.HStack(5,
                PanelUi.Icon(LucideGlyph.ChevronLeft, 11, label, LucideWeight.Semibold, false),
                PanelUi.Icon(LucideGlyph.House, 11, label, LucideWeight.Semibold, filled: true)),
            Background = PanelUi.B(0x0DFFFFFF),
            Capsule = true,
            Padding = new(10, 6, 10, 6),
            Hover = PanelHover.Control,
            HoverScale = 1.06,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // One brush instance colors both icons, so registering it here lets hover handling restyle
        // the chevron and house together.
        button.HoverBrushes.Add(label);
        button.Click += (_, _) => goHome();
        ToolTipService.SetToolTip(button, "Home");
        return button;
    }

    public static PanelButton CloseCircle(Action close) {
        var button = PanelUi.CircleButton(LucideGlyph.X, 22, 10, 0x0FFFFFFF, LucideWeight.Semibold, 1.12);
        button.Click += (_, _) => close();
        ToolTipService.SetToolTip(button, "Close");
        return button;
    }

    public Grid Root { get; }
    public TextBlock Title { get; }
    public Border CountBadge { get; }
    public TextBlock CountText { get; }
    public Grid Accessory { get; }

    public DetailHeader(string title, double bottomPadding, Action goHome, Action close) {
        var back = BackPill(goHome);
        Title = PanelUi.Text(title, 14, 0xFFF8F8F8, FontWeights.SemiBold);
        Accessory = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // Starts as "0" but stays hidden behind the collapsed badge until SetCount runs.
        CountText = PanelUi.Text("0", 11, 0x85F8F8F8, FontWeights.SemiBold);
        CountBadge = PanelUi.Capsule(CountText, 0x0FFFFFFF, 7, 2);
        CountBadge.VerticalAlignment = VerticalAlignment.Center;
        CountBadge.Visibility = Visibility.Collapsed;
        var closeButton = CloseCircle(close);
        var titleStack = PanelUi.HStack(8, Title, Accessory);
        titleStack.VerticalAlignment = VerticalAlignment.Center;

        // Columns hold back, title stack, badge, close; the star column absorbs spare width,
        // pushing badge and close to the right edge.
        Root = PanelUi.Columns(8, "auto", "*", "auto", "auto");
        // Only the bottom inset comes from the caller; the other sides are fixed.
        Root.Padding = new(16, 14, 16, bottomPadding);
        PanelUi.Add(Root,
            PanelUi.At(back, 0),
            PanelUi.At(titleStack, 1),
            PanelUi.At(CountBadge, 2),
            PanelUi.At(closeButton, 3));
    }

    public void SetCount(int count) {
        CountText.Text = count.ToString(CultureInfo.CurrentCulture);
        // Text updates even when hidden; SetCount(3) shows "3", while SetCount(0) or any negative
        // count collapses the badge.
        CountBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
