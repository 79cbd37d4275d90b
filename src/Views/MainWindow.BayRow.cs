/*
 * Builds, entirely in code, the visual for one bay entry: a bordered card with a five-column grid
 * holding a round number badge, a device label, a status word, a progress bar and a right-aligned
 * elapsed/detail stack. The method takes no arguments and holds no state, so each call yields an
 * independent control tree. Every displayed value and most colours come from path bindings with no
 * explicit source, so they resolve against whatever data context the row ends up with, and one row
 * template serves any number of bays.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TelviRel.Views;

public partial class MainWindow : Window
{
    /// <summary>Builds one bay row: number badge, label, status, progress and elapsed/detail block.</summary>
    private static Control BuildBayRow()
    {
        var row = new Border();
        row.Classes.Add("bay");
        // Toggles the "occupied" style class on and off as IsOccupied changes, letting styles
        // restyle occupied bays without code here.
        row.BindClass("occupied", new Binding("IsOccupied"), null);
        row.Padding = new Thickness(12, 6, 12, 6);
        row.Margin = new Thickness(4, 3, 4, 3);
        row.MinHeight = 46;
        row.Bind(Border.BackgroundProperty, new Binding("CardBackground"));
        row.Bind(Border.BorderBrushProperty, new Binding("CardBorderBrush"));

        // Fixed widths for badge (28), label (150), status (110) and info (140); the star column
        // gives the progress bar whatever width remains.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,150,110,*,140")
        };
        row.Child = grid;

        // A corner radius of half the 24-pixel size turns the square border into a circle.
        var badge = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12)
        };
        Grid.SetColumn(badge, 0);
        badge.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
        badge.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(badge);

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("BayLabel"));
        badgeText.FontSize = 12;
        // Follows the FontHeading resource as an observable, so the font updates if that resource
        // changes in the tree.
        badgeText.Bind(TextBlock.FontFamilyProperty, badgeText.GetResourceObservable("FontHeading"));
        badgeText.FontWeight = FontWeight.ExtraBold;
        badgeText.HorizontalAlignment = HorizontalAlignment.Center;
        badgeText.VerticalAlignment = VerticalAlignment.Center;
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeForeground"));
        badge.Child = badgeText;

        var label = new TextBlock
        {
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
        label.FontSize = 11;
        label.FontWeight = FontWeight.SemiBold;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.Bind(TextBlock.ForegroundProperty, new Binding("MutedBrush"));
        grid.Children.Add(label);

        // DownOnly scaling shrinks long status text to fit the 110-wide column but never enlarges
        // short text beyond 13 points.
        var statusBox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(statusBox, 2);
        grid.Children.Add(statusBox);

        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("StateText"));
        statusText.Bind(TextBlock.FontFamilyProperty, statusText.GetResourceObservable("FontHeading"));
        statusText.FontWeight = FontWeight.ExtraBold;
        statusText.FontSize = 13;
        statusText.VerticalAlignment = VerticalAlignment.Center;
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StateBrush"));
        statusBox.Child = statusText;

        var progress = new ProgressBar();
        Grid.SetColumn(progress, 3);
        progress.Classes.Add("bay-progress");
        progress.Height = 7;
        progress.CornerRadius = new CornerRadius(4);
        // Zero minimum width lets the bar shrink with the star column instead of forcing the grid
        // wider.
        progress.MinWidth = 0;
        progress.BorderThickness = new Thickness(0);
        progress.Margin = new Thickness(8, 0, 8, 0);
        // Progress is drawn against a fixed range of 0 to 168, so a bound value of 84 fills half
        // the track.
        progress.Maximum = 168;
        progress.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
        progress.Bind(ProgressBar.ForegroundProperty, new Binding("AccentBrush"));
        progress.Bind(ProgressBar.BackgroundProperty, new Binding("ProgressTrackBrush"));
        grid.Children.Add(progress);

        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(info, 4);
        grid.Children.Add(info);

        var elapsed = new TextBlock();
        elapsed.Bind(TextBlock.TextProperty, new Binding("ElapsedText"));
        elapsed.Classes.Add("mono");
        elapsed.FontSize = 11;
        elapsed.FontWeight = FontWeight.Bold;
        elapsed.HorizontalAlignment = HorizontalAlignment.Right;
        // Shares StateBrush with the status text so the elapsed time and status word change colour
        // together.
        elapsed.Bind(TextBlock.ForegroundProperty, new Binding("StateBrush"));
        info.Children.Add(elapsed);

        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        detail.FontSize = 11;
        detail.HorizontalAlignment = HorizontalAlignment.Right;
        // Capping at the column's 140-pixel width makes character-ellipsis trimming take effect on
        // long detail text.
        detail.MaxWidth = 140;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        detail.Bind(TextBlock.ForegroundProperty, new Binding("MutedBrush"));
        info.Children.Add(detail);

        return row;
    }
}
