/*
 * Attaches to a TextBlock a tooltip bound to the block's own Text, then suppresses that tooltip
 * whenever the text fits. Turning Enabled on sets the binding and subscribes to ToolTipOpening.
 * The handler measures the text with the block's font settings and cancels the opening when
 * nothing is cut off. Turning Enabled off removes the handler and the binding.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Cylanex.App;

/// <summary>
/// Attached behaviour that shows a text block's full text as a tooltip, but only while
/// the text does not fit in the available width.
/// </summary>
public static class TrimTooltip
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(TrimTooltip), new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject o)
    {
        return (bool)o.GetValue(EnabledProperty);
    }

    public static void SetEnabled(DependencyObject o, bool v)
    {
        o.SetValue(EnabledProperty, v);
    }

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only TextBlock targets are handled, so setting Enabled on any other element has no
        // effect.
        if (d is not TextBlock textBlock)
            return;

        if ((bool)e.NewValue)
        {
            // The binding's Source is the block itself, so the tooltip follows changes to Text
            // without depending on the DataContext.
            textBlock.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Text") { Source = textBlock });
            textBlock.ToolTipOpening += OnToolTipOpening;
            return;
        }

        textBlock.ToolTipOpening -= OnToolTipOpening;
        BindingOperations.ClearBinding(textBlock, FrameworkElement.ToolTipProperty);
    }

    private static void OnToolTipOpening(object sender, ToolTipEventArgs e)
    {
        // Marking the event handled stops the tooltip from opening, so it only appears when the
        // text overflows.
        if (sender is TextBlock textBlock && !IsTextTrimmed(textBlock))
            e.Handled = true;
    }

    private static bool IsTextTrimmed(TextBlock textBlock)
    {
        if (string.IsNullOrEmpty(textBlock.Text))
            return false;

        var typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
        var formatted = new FormattedText(
            textBlock.Text,
            CultureInfo.CurrentUICulture,
            textBlock.FlowDirection,
            typeface,
            textBlock.FontSize,
            textBlock.Foreground,
            VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);
        // The width is measured for the whole text with no maximum width set, then compared with
        // the block's width minus its horizontal padding.
        double available = textBlock.ActualWidth - textBlock.Padding.Left - textBlock.Padding.Right;
        // The half-pixel margin absorbs rounding. For example, with 100 of usable width, text
        // measuring 100.3 counts as fitting and 100.6 counts as trimmed.
        return formatted.Width > available + 0.5;
    }
}
