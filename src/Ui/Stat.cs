/*
 * These are two small display controls. Stat shows one value large between a label and an optional
 * sub-line. Table lays rows of text out in a star-sized grid, with an optional header and a
 * message when it is empty. Their owners redraw them by calling Set or SetRows with fresh values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Airwave.Ui;

// A single reading shown large over a small label.
public sealed class Stat : StackPanel
{
    readonly TextBlock _value, _sub;

    public Stat(string label, double size = 24)
    {
        Children.Add(Kit.T(label, 12, Kit.Dim));
        Children.Add(_value = Kit.T("–", size, bold: true));
        Children.Add(_sub = Kit.T("", 12, Kit.Dim, wrap: true));
        // The sub-line starts collapsed, so it takes no space until Set gives it text.
        _sub.Visibility = Visibility.Collapsed;
    }

    public void Set(string value, string? sub = null, Brush? color = null)
    {
        _value.Text = value;
        // A null colour resets the default ink rather than keeping the previous colour.
        _value.Foreground = color ?? Kit.Fg;
        _sub.Text = sub ?? "";
        _sub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
    }
}

public sealed class Table : Grid
{
    readonly (string Name, double Width, bool Right)[] _cols;

    // Widths share the space proportionally, so no column overruns another whatever the window width.
    public Table(params (string Name, double Width, bool Right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
        // Draws the empty state at once, so a new table shows its message before any rows arrive.
        SetRows([]);
    }

    // color picks the ink of a cell.
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.", bool wrap = false)
    {
        Children.Clear();
        RowDefinitions.Clear();
        // Row 0 is reserved for the header even when no column is named, so data rows start at row
        // 1.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // A header is drawn only when some column has a name, underlined by a one-pixel border
        // along the bottom of row 0 across all columns.
        if (_cols.Any(c => c.Name != ""))
        {
            for (var c = 0; c < _cols.Length; c++) Add(Kit.T(_cols[c].Name, 11.5, Kit.Dim, bold: true), 0, c, 0, 8);
            var line = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            SetColumnSpan(line, _cols.Length);
            Children.Add(line);
        }

        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var t = Kit.T(empty, 12.5, Kit.Faint);
            t.Margin = new Thickness(0, 10, 0, 4);
            SetRow(t, 1);
            SetColumnSpan(t, _cols.Length);
            Children.Add(t);
            return;
        }

        // Cells beyond the column count are dropped, and short rows leave their last columns
        // empty.
        for (var r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                Brush? ink = color?.Invoke(r, c);
                // Without a colour callback, or when it returns null, the first column is Fg and
                // the others are Dim.
                ink ??= c == 0 ? Kit.Fg : Kit.Dim;
                // Wrapping applies only from the second column on, so the first column stays on
                // one line.
                Add(Kit.T(rows[r][c], 12.5, ink, false, wrap && c > 0), r + 1, c, 7, 0);
            }
        }
    }

    void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column but the first gets a left margin of 8 to separate it from its neighbour.
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        SetRow(t, row); SetColumn(t, col);
        Children.Add(t);
    }
}
