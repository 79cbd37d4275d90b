/*
 * Code-behind for a license setup window whose buttons hand file-picker calls to the view model as
 * deferred functions, and which refuses to close while that model reports busy.
 */
using TelviRel.ViewModels;
using Avalonia.Controls;

namespace TelviRel.Views;

public partial class SetupActivationWindow : Window
{
    /// <summary>
    /// The cast throws if DataContext is unset or another type.
    /// </summary>
    private StationLicenseViewModel Model => (StationLicenseViewModel)DataContext!;

    public SetupActivationWindow()
    {
        InitializeComponent();
        // The soft cast lets the window close with no view model.
        Closing += (_, args) => args.Cancel = (DataContext as StationLicenseViewModel)?.Busy == true;
    }

    /// <summary>
    /// The picker runs only when the model invokes the lambda.
    /// </summary>
    private async void SaveRequest_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs args) =>
        await Model.SaveRequestAsync(() => LicenseFilePicker.SaveRequestAsync(StorageProvider));

    private async void Import_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs args) =>
        await Model.ImportAsync(() => LicenseFilePicker.OpenLicenseAsync(StorageProvider));

    private void Finish_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs args) => Close();
}
