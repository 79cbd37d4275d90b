/*
 * Builds the visual card for one bay as a static control tree. Every changing value is bound by
 * property name to whatever DataContext the card inherits, so the card shows nothing until it sits
 * under a data object that has those properties. A second, unrelated method writes two fixed
 * entries to the station log.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TelviRel.Models;
using TelviRel.Services;
using TelviRel.ViewModels;
using System;

namespace TelviRel.Views;

public partial class MainWindow : Window
{
    void LogOpened()
    {
        // Writes the two entries in this order, one call after the other.
        StationLog.Write("Avalonia MainWindow opened");
        StationLog.Write("MainWindow started");
    }

    // Card shown for a single bay: badge and code, device name, state, detail and progress.
    internal static Control BuildBayCard()
    {
        var card = new Border
        {
            Padding = new Thickness(10, 6, 10, 6)
        };
        card.Classes.Add("bay");
        card.BindClass("occupied", new Binding("IsOccupied"), null);
        card.Bind(Border.BackgroundProperty, new Binding("CardBackground"));
        card.Bind(Border.BorderBrushProperty, new Binding("CardBorderBrush"));

        // Rows from top to bottom: header (22), device (Auto), state (22), detail (Auto), a
        // 3-pixel empty gap, and the progress bar (7).
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("22,Auto,22,Auto,3,7")
        };
        card.Child = layout;

        // The badge gets the star column and stays left-aligned, so the code text in the Auto
        // column sits at the far right.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        Grid.SetRow(header, 0);
        layout.Children.Add(header);

        // A corner radius of 11, half of the 22-pixel size, turns the border into a circle.
        var badge = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        badge.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
        header.Children.Add(badge);

        var badgeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.ExtraBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("BayLabel"));
        // Binding to the resource observable rather than reading the resource once lets the font
        // family resolve after the card joins a tree that defines the resource, and follow later
        // changes to it.
        badgeText.Bind(TextBlock.FontFamilyProperty, badgeText.GetResourceObservable("FontHeading"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeForeground"));
        badge.Child = badgeText;

        var codeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(codeText, 1);
        codeText.Classes.Add("mono");
        codeText.Bind(TextBlock.TextProperty, new Binding("BayCode"));
        codeText.Bind(TextBlock.ForegroundProperty, new Binding("StateBrush"));
        header.Children.Add(codeText);

        var deviceText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetRow(deviceText, 1);
        deviceText.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
        deviceText.Bind(TextBlock.ForegroundProperty, new Binding("MutedBrush"));
        layout.Children.Add(deviceText);

        // With DownOnly, the 17-point state text shrinks to fit the 22-pixel row and the card
        // width but is never enlarged.
        var stateBox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(stateBox, 2);
        layout.Children.Add(stateBox);

        var stateText = new TextBlock
        {
            FontSize = 17
        };
        stateText.Classes.Add("state");
        stateText.Bind(TextBlock.TextProperty, new Binding("StateText"));
        stateText.Bind(TextBlock.ForegroundProperty, new Binding("StateBrush"));
        stateBox.Child = stateText;

        // A MinHeight of 32 is two lines at a LineHeight of 16, so one-line or empty detail text
        // still reserves two lines and keeps card heights even.
        var detailText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            MinHeight = 32,
            LineHeight = 16,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(detailText, 3);
        detailText.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        detailText.Bind(TextBlock.ForegroundProperty, new Binding("MutedBrush"));
        layout.Children.Add(detailText);

        // The bar's range is 0 to 168, so a bound Progress of 84 fills half the track. Values
        // outside that range are clamped by the bar.
        var progress = new ProgressBar
        {
            Height = 7,
            CornerRadius = new CornerRadius(4),
            MinWidth = 0,
            BorderThickness = new Thickness(0),
            Maximum = 168
        };
        Grid.SetRow(progress, 5);
        progress.Classes.Add("bay-progress");
        progress.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
        progress.Bind(ProgressBar.ForegroundProperty, new Binding("AccentBrush"));
        progress.Bind(ProgressBar.BackgroundProperty, new Binding("ProgressTrackBrush"));
        layout.Children.Add(progress);

        return card;
    }
}
