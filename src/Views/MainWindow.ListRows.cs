/*
 * Builds row templates in code: five-column entry rows, wrapped message lines and three-column
 * detail rows, each made of TextBlocks whose text is bound to a named property of the row's data
 * context. CreateCell places one bound cell in a grid column with optional font settings, and
 * ApplyForeground colours a cell from a window resource looked up once, when the row is built.
 */
using System.IO;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TelviRel.ViewModels;

namespace TelviRel.Views;

public partial class MainWindow : Window
{
    private const string MonospaceFont = "DejaVu Sans Mono, Consolas, monospace";

    private Grid BuildEntryRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("96,124,*,96,58"),
            MinHeight = 30d
        };
        row.Classes.Add("directory-row");

        row.Children.Add(CreateCell(0, "Code", "Accent700Brush", monospace: true, bold: true));
        row.Children.Add(CreateCell(1, "Title", "FgMainBrush"));
        row.Children.Add(CreateCell(2, "Path", "FgMutedBrush"));
        row.Children.Add(CreateCell(3, "Size", "FgMutedBrush", monospace: true, fontSize: 11d));
        row.Children.Add(CreateCell(4, "Status", "FgMutedBrush", fontSize: 11d));

        return row;
    }

    private TextBlock BuildMessageLine()
    {
        var line = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        line.Bind(TextBlock.TextProperty, new Binding("Description"));
        return line;
    }

    private Grid BuildDetailRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("112,*,190"),
            MinHeight = 28d
        };
        row.Classes.Add("directory-row");

        // Built by hand rather than through CreateCell; with no column set it stays in column 0,
        // the 112-wide column.
        var name = new TextBlock
        {
            FontFamily = new FontFamily(MonospaceFont),
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        ApplyForeground(name, "Accent700Brush");
        row.Children.Add(name);

        // A null brush key skips ApplyForeground, leaving the inherited foreground.
        row.Children.Add(CreateCell(1, "Description", null));
        row.Children.Add(CreateCell(2, "Value", "FgMutedBrush", fontSize: 11d));

        return row;
    }

    private TextBlock CreateCell(int column, string path, string? brushKey, bool monospace = false, bool bold = false, double? fontSize = null)
    {
        var cell = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cell, column);
        // The binding resolves against whatever data context the row receives, so a path naming a
        // missing property leaves the cell empty rather than failing here.
        cell.Bind(TextBlock.TextProperty, new Binding(path));

        if (monospace)
        {
            cell.FontFamily = new FontFamily(MonospaceFont);
        }

        if (bold)
        {
            cell.FontWeight = FontWeight.Bold;
        }

        if (fontSize.HasValue)
        {
            cell.FontSize = fontSize.Value;
        }

        if (brushKey != null)
        {
            ApplyForeground(cell, brushKey);
        }

        return cell;
    }

    private void ApplyForeground(TextBlock target, string brushKey)
    {
        // An absent key or a non-brush resource is skipped silently, keeping the default
        // foreground.
        if (this.TryFindResource(brushKey, out var resource) && resource is IBrush brush)
        {
            target.Foreground = brush;
        }
    }
}
