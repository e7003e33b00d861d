/*
 * Builds, entirely in code, a WPF window for editing a list of spoken-phrase-to-typed-text
 * mappings in a two-column grid. The constructor loads the given mappings, or the normalizer's
 * defaults when none are passed, into an observable collection bound to the grid, then wires Add,
 * Remove, Reset, Cancel and Save buttons to it. Save commits any open cell edit, trims and checks
 * each row, and shows the first problem without closing. On success it sets Result, null when the
 * list equals the defaults in the same order, and closes with DialogResult true.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using VoiceInput.Core;

namespace VoiceInput.Windows;

/// <summary>Table editor for phrase-to-text replacement mappings. One row:
/// when the person says the first column, the second column is typed.</summary>
internal sealed class SlashCommandsDialog : Window
{
    /// <summary>
    /// Plain settable properties so the grid's bindings can write cell edits back into the row;
    /// both start as empty strings.
    /// </summary>
    public sealed class Row
    {
        public string Spoken { get; set; } = "";
        public string Command { get; set; } = "";
    }

    /// <summary>
    /// Bound as the grid's ItemsSource, so adding or removing rows here updates the grid; Fill
    /// clears and refills it in place so that binding keeps working.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = new();
    private readonly DataGrid _grid;
    private readonly TextBlock _error;

    /// <summary>The saved mappings, or null when they equal the defaults or the
    /// dialog was cancelled.</summary>
    public SlashCommandMapping[]? Result { get; private set; }

    public SlashCommandsDialog(Window owner, IReadOnlyList<SlashCommandMapping> current)
    {
        Owner = owner;
        Title = "Phrase replacements";
        Width = 480;
        Height = 520;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(255, 252, 248));

        // This runs before _grid exists, which works because Fill only touches _rows, already
        // created by its field initializer.
        Fill(current ?? SlashCommandNormalizer.Defaults);

        // TryFindResource gives null when the owner has no such resource, and ld then leaves the
        // button with its default style.
        var ghost = owner.TryFindResource("GhostButton") as Style;
        var primary = owner.TryFindResource("PrimaryButton") as Style;

        _grid = new DataGrid
        {
            ItemsSource = _rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = new SolidColorBrush(Color.FromArgb(34, 23, 37, 31)),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(51, 23, 37, 31)),
            RowHeaderWidth = 0,
            FontSize = 13,
            SelectionMode = DataGridSelectionMode.Single,
        };
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "You say",
            Binding = new Binding(nameof(Row.Spoken)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Types",
            Binding = new Binding(nameof(Row.Command)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });

        _error = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(156, 50, 41)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 12,
        };

        var rowActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var addButton = ld("Add", ghost, (_, _) => AddRow());
        // ld gives every button an 8-unit left margin for spacing; the first one in the row drops
        // it so it lines up with the grid's left edge.
        addButton.Margin = new Thickness(0);
        rowActions.Children.Add(addButton);
        rowActions.Children.Add(ld("Remove", ghost, (_, _) => RemoveSelected()));
        // Replaces every row, including unsaved edits, and clears any earlier error message.
        rowActions.Children.Add(ld("Reset to defaults", ghost, (_, _) =>
        {
            Fill(SlashCommandNormalizer.Defaults);
            _error.Text = "";
        }));

        var bottom = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // Setting DialogResult closes a window shown with ShowDialog; Cancel leaves Result null.
        bottom.Children.Add(ld("Cancel", ghost, (_, _) => DialogResult = false));
        bottom.Children.Add(ld("Save", primary, (_, _) => Save()));

        var root = new DockPanel { Margin = new Thickness(16) };
        var explanation = new TextBlock
        {
            Text = "What you say and the exact text typed for it. Entries that type a /command only match at the start.",
            Foreground = new SolidColorBrush(Color.FromRgb(94, 107, 100)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Bottom-docked children stack upward in the order they are added: buttons at the very
        // bottom, then the error text, then the row actions; the grid goes in last and fills the
        // remaining space.
        DockPanel.SetDock(explanation, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        DockPanel.SetDock(_error, Dock.Bottom);
        DockPanel.SetDock(rowActions, Dock.Bottom);
        root.Children.Add(explanation);
        root.Children.Add(bottom);
        root.Children.Add(_error);
        root.Children.Add(rowActions);
        root.Children.Add(_grid);
        Content = root;
    }

    private void Fill(IReadOnlyList<SlashCommandMapping> mappings)
    {
        _rows.Clear();
        foreach (var mapping in mappings)
        {
            _rows.Add(new Row { Spoken = mapping.Spoken, Command = mapping.Command });
        }
    }

    private void AddRow()
    {
        var row = new Row { Spoken = "", Command = "" };
        _rows.Add(row);
        _grid.SelectedItem = row;
        _grid.ScrollIntoView(row);
        // Pointing the current cell at the first column makes BeginEdit open the new row's "You
        // say" cell for typing.
        _grid.CurrentCell = new DataGridCellInfo(row, _grid.Columns[0]);
        _grid.Focus();
        _grid.BeginEdit();
    }

    private void RemoveSelected()
    {
        // The selection is copied first because removing rows from _rows changes SelectedItems
        // while it is being enumerated.
        foreach (var row in _grid.SelectedItems.Cast<Row>().ToList())
        {
            _rows.Remove(row);
        }
    }

    private void Save()
    {
        // Pushes the text of a cell that is still being edited into its Row before the rows are
        // read.
        _grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        var pairs = new List<SlashCommandMapping>();
        foreach (var row in _rows)
        {
            var spoken = (row.Spoken ?? "").Trim();
            var typed = (row.Command ?? "").Trim();
            // Rows left fully blank, such as an added row never filled in, are dropped without an
            // error.
            if (spoken.Length == 0 && typed.Length == 0)
            {
                continue;
            }

            // The first failing row sets the message and returns, so the dialog stays open and
            // nothing is saved.
            if (spoken.Length == 0)
            {
                _error.Text = "Each row needs something in \"You say\".";
                return;
            }

            if (typed.Length == 0)
            {
                _error.Text = $"\"{spoken}\" needs something in \"Types\".";
                return;
            }

            // Rows the normalizer rejects are reported with a message that names the spoken
            // phrase.
            if (!SlashCommandNormalizer.IsValidMapping(new SlashCommandMapping(spoken, typed)))
            {
                _error.Text = $"\"{spoken}\" needs at least one word.";
                return;
            }

            pairs.Add(new SlashCommandMapping(spoken, typed));
        }

        var defaults = SlashCommandNormalizer.Defaults;
        // The count check comes first because Zip stops at the shorter list; the comparison
        // follows position, so the defaults in a different order count as changed.
        var unchanged = pairs.Count == defaults.Count
            && pairs.Zip(defaults).All(p => p.First.Spoken == p.Second.Spoken && p.First.Command == p.Second.Command);
        Result = unchanged ? null : pairs.ToArray();
        DialogResult = true;
    }

    /// <summary>
    /// Creates a button with spacing, an optional style and a click handler; Margin and Padding are
    /// local values, so they take precedence over the same properties set by the style.
    /// </summary>
    internal static Button ld(string text, Style? style, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 6, 12, 6) };
        if (style is not null)
        {
            button.Style = style;
        }

        button.Padding = new Thickness(12, 6, 12, 6);
        button.Click += click;
        return button;
    }
}
