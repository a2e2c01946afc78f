/*
 * A WPF window that lists rules with an executable path and lets the user tick some for removal.
 * The read callback supplies the rules and Load stores them. Render then rebuilds one check box
 * per rule whose path contains the search text. Ticking a box adds its path to a case-insensitive
 * set, and Remove hands a copy of that set to the remove callback before reloading. FilterRules is
 * a standalone helper that drops rules with empty or excluded paths, keeps one rule per path and
 * sorts them by file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Cylanex.Core;

namespace Cylanex.App;

public partial class OfflineAppsWindow : Window
{
    private readonly Func<IReadOnlyList<Rule>> read;
    private readonly Action<HashSet<string>> remove;
    private IReadOnlyList<Rule> all = [];
    /// <summary>
    /// Paths of the ticked rows. Render empties it because rebuilding the rows discards every tick.
    /// </summary>
    private readonly HashSet<string> selected = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// DistinctBy keeps the first rule per path regardless of case, so C:\A\app.exe followed by
    /// c:\a\APP.EXE leaves only the first. The result is sorted by the bare name "app" using
    /// current-culture case-insensitive ordering.
    /// </summary>
    internal static IReadOnlyList<Rule> FilterRules(IEnumerable<Rule> rules, IEnumerable<string> excluded)
    {
        var excludedPaths = excluded.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return rules
            .Where(r => !string.IsNullOrEmpty(r.Match.ExePath) && !excludedPaths.Contains(r.Match.ExePath))
            .DistinctBy(r => r.Match.ExePath, StringComparer.OrdinalIgnoreCase)
            .OrderBy(r => Path.GetFileNameWithoutExtension(r.Match.ExePath), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public OfflineAppsWindow(Func<IReadOnlyList<Rule>> read, Action<HashSet<string>> remove)
    {
        this.read = read;
        this.remove = remove;
        InitializeComponent();
        ThemeManager.Track(this);
        Load();
    }

    private void Load()
    {
        all = read();
        selected.Clear();
        Render();
    }

    private void Render()
    {
        // Returns early if the panel has not been created yet.
        if (RulesPanel is null) return;
        RulesPanel.Children.Clear();
        var filter = SearchBox.Text.Trim();
        selected.Clear();
        RemoveButton.IsEnabled = false;

        // An empty search text matches every rule, since Contains with an empty string is always
        // true.
        foreach (var rule in all.Where(r => r.Match.ExePath.Contains(filter, StringComparison.OrdinalIgnoreCase)))
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = Path.GetFileNameWithoutExtension(rule.Match.ExePath),
                FontWeight = FontWeights.SemiBold,
            });
            content.Children.Add(new TextBlock
            {
                Text = rule.Match.ExePath,
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)FindResource(Theme.Caption),
            });
            var row = new CheckBox { Content = content, ContentTemplate = null, Margin = new Thickness(0, 6, 0, 10), VerticalContentAlignment = VerticalAlignment.Top };
            // The check box is named by the path itself; otherwise its label would be the composite content.
            AutomationProperties.SetName(row, rule.Match.ExePath);
            // Each row captures its own path, so its handlers change only that path in the set.
            var key = rule.Match.ExePath;
            row.Checked += (_, _) => { selected.Add(key); RemoveButton.IsEnabled = true; };
            // The button stays enabled while any other row is still ticked.
            row.Unchecked += (_, _) => { selected.Remove(key); RemoveButton.IsEnabled = selected.Count > 0; };
            RulesPanel.Children.Add(row);
        }

        // The message tells apart having no rules at all from a search that matched none of the
        // rules.
        if (RulesPanel.Children.Count == 0)
            RulesPanel.Children.Add(new TextBlock { Text = Loc.T(all.Count == 0 ? L.OfflineAppsEmpty : L.OfflineAppsEmptyFilter), TextWrapping = TextWrapping.Wrap });
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Render();
    private void Refresh_Click(object sender, RoutedEventArgs e) => Load();
    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        // Passes a copy because Load, called next, clears the selected set.
        remove(new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase));
        Load();
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
