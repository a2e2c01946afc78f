/*
 * Raises minimum widths so localized text fits. Setting the ComboItems attached property on a
 * ComboBox hooks its Loaded event, which measures each string item and lifts MinWidth. GridHeaders
 * and GridColumnValues are called directly on a DataGrid to lift column MinWidth from header text
 * or sample values. All three paths measure through Measure and then add fixed allowances on top.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cylanex.App;

/// <summary>
///     Sizes controls to their localized strings so translations in longer languages
///     (de/fr/ru) are never cut off. Measured with FormattedText at the DPI the control is
///     actually rendered at; minimum widths are only ever raised, never lowered.
/// </summary>
public static class FitToText
{
    // The theme fonts render wider than the WPF defaults FormattedText assumes by default.
    private const double FONT_FACTOR = 1.06;

    public static readonly DependencyProperty ComboItemsProperty =
        DependencyProperty.RegisterAttached(
            "ComboItems",
            typeof(bool),
            typeof(FitToText),
            new PropertyMetadata(false, OnComboItemsChanged));

    public static bool GetComboItems(DependencyObject o) => (bool)o.GetValue(ComboItemsProperty);
    public static void SetComboItems(DependencyObject o, bool v) => o.SetValue(ComboItemsProperty, v);

    /// <summary>
    /// Only ComboBox targets react; clearing the property detaches the handler but leaves any
    /// MinWidth already raised in place.
    /// </summary>
    private static void OnComboItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Remove-before-add so re-toggling true->false->true cannot stack a second handler.
        if (d is ComboBox cb)
        {
            cb.Loaded -= ComboItemsLoaded;
            if ((bool)e.NewValue) cb.Loaded += ComboItemsLoaded;
        }
    }

    private static void ComboItemsLoaded(object sender, RoutedEventArgs e)
    {
        var cb = (ComboBox)sender;
        double maxW = 0;
        foreach (var item in cb.Items)
        {
            // Both ComboBoxItem with string content and bare string items are measured; items with
            // any other content are skipped.
            var text = (item as ComboBoxItem)?.Content as string ?? item as string;
            if (string.IsNullOrEmpty(text)) continue;
            maxW = Math.Max(maxW, Measure(text, cb, cb.FontSize, cb.FontWeight));
        }
        // With no measurable item, MinWidth is left untouched.
        if (maxW <= 0) return;

        var theoretical = Math.Ceiling(maxW
            + cb.Padding.Left + cb.Padding.Right
            + SystemParameters.VerticalScrollBarWidth
            + cb.BorderThickness.Left + cb.BorderThickness.Right
            + 6);
        if (theoretical > cb.MinWidth)
            cb.MinWidth = theoretical;
    }

    public static void GridHeaders(DataGrid grid)
    {
        foreach (DataGridColumn col in grid.Columns)
        {
            if (col.Header is not string header || header.Length == 0) continue;
            // Headers are measured at 12 pt SemiBold, scaled by FONT_FACTOR, plus 28 units of
            // allowance: a 100-unit header gives ceil(106 + 28) = 134.
            var w = Math.Ceiling(Measure(header, grid, 12, FontWeights.SemiBold) * FONT_FACTOR + 24 + 4);
            if (w > col.MinWidth)
                col.MinWidth = w;
        }
    }

    public static void GridColumnValues(DataGrid grid, string header, params string[] values)
    {
        // Columns are matched by header equality; only the first match is sized, and an unknown
        // header does nothing.
        var col = grid.Columns.FirstOrDefault(c => Equals(c.Header, header));
        if (col is null) return;
        // DefaultIfEmpty keeps Max from throwing when every value is null or empty, so the width
        // falls back to ceil(0 + 28) = 28.
        var w = Math.Ceiling(values.Where(v => !string.IsNullOrEmpty(v))
            .Select(v => Measure(v, grid, grid.FontSize, FontWeights.Normal))
            .DefaultIfEmpty(0).Max() * FONT_FACTOR + 24 + 4);
        if (w > col.MinWidth)
            col.MinWidth = w;
    }

    /// <summary>
    /// Uses the control's own pixels-per-dip and returns width including trailing spaces, so text
    /// ending in a space is not undercounted.
    /// </summary>
    private static double Measure(string text, Control control, double fontSize, FontWeight fontWeight)
    {
        var typeface = new Typeface(control.FontFamily, FontStyles.Normal, fontWeight, FontStretches.Normal);
        return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface,
            fontSize, Brushes.Black, VisualTreeHelper.GetDpi(control).PixelsPerDip).WidthIncludingTrailingWhitespace;
    }
}
