/*
 * Drives the main window and the activation window in Avalonia's headless mode against a temporary
 * archive. Open writes the bay count and optional password into settings, then builds the view
 * model and shows the window. Tests act through the Click helper and read the visual tree after
 * Settle has run the pending dispatcher jobs. Password checks, tab redirection, the on-screen
 * keyboard, search export and the journal are each covered by one test.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelviRel.Services;
using TelviRel.ViewModels;
using TelviRel.Views;

namespace TelviRel.Tests;

public sealed class WindowTests : IDisposable
{
    readonly TestArchive _archive = new();

    (MainWindow Window, MainWindowViewModel Model, TabControl Tabs) Open(string? password = null)
    {
        // A null password stores no hash, which the tests without a password rely on.
        TestArchive.Change(s => (s.BayCount, s.PasswordHash) = (8, password is null ? null : PasswordGate.Hash(password)));
        var model = new MainWindowViewModel(null, null, _archive.DbPath);
        var window = new MainWindow(model);
        window.Show();
        return (window, model, window.FindControl<TabControl>("Tabs")!);
    }

    static T Find<T>(Control root, string name) where T : Control => root.FindControl<T>(name)!;

    /// <summary>Presses a button as a click does: its Click handlers, or its bound command.</summary>
    static void Click(Control root, string content)
    {
        // Takes the first button whose content is exactly the given string. Buttons with image or
        // other content are never matched.
        var button = root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);
        // A bound command is run directly with the button's parameter. Otherwise only the Click
        // routed event is raised.
        if (button.Command is { } command) command.Execute(button.CommandParameter);
        else button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// Runs queued UI jobs so that bindings, templates and layout have caught up before the visual
    /// tree is inspected.
    /// </summary>
    static void Settle() => Dispatcher.UIThread.RunJobs();

    [AvaloniaFact]
    public void WindowOpensWithItsTabsAndBays()
    {
        var (window, _, tabs) = Open();
        Settle();
        Assert.Equal(["Сбор", "Архив", "Камеры", "Сотрудники", "Журнал", "Настройки", "Доступ"], tabs.Items.Cast<TabItem>().Select(t => t.Header));
        Assert.Equal(8, Find<ItemsControl>(window, "BayHost").ItemCount);
        // Bay labels are numbered with two digits, so the eighth of the eight bays reads "П-08".
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "П-08");
    }

    [AvaloniaFact]
    public void LockedTabNeedsRightPasswordAndInactivityLocksAgain()
    {
        var (window, model, tabs) = Open("secret");
        tabs.SelectedIndex = 1;
        // With a password set, asking for tab 1 lands on the access tab instead.
        Assert.Same(Find<TabItem>(window, "AccessTab"), tabs.SelectedItem);
        Assert.True(model.PasswordVisible);

        Find<TextBox>(window, "PasswordBox").Text = "wrong";
        Click(window, "Войти");
        Assert.Same(Find<TabItem>(window, "AccessTab"), tabs.SelectedItem);
        Assert.False(model.AccessAllowed);

        Find<TextBox>(window, "PasswordBox").Text = "secret";
        Click(window, "Войти");
        // After a correct password the window returns to the tab that was asked for.
        Assert.Equal(1, tabs.SelectedIndex);
        Assert.True(model.AccessAllowed);

        // Moving the clock eleven minutes ahead counts as inactivity and locks again.
        model.Tick(DateTime.Now.AddMinutes(11));
        Assert.False(model.AccessAllowed);
        Assert.Same(Find<TabItem>(window, "AccessTab"), tabs.SelectedItem);
    }

    [AvaloniaFact]
    public void ActivateOpensTheLicenceTabLockedAndUnlocked()
    {
        var (window, model, tabs) = Open("secret");
        // Clicking the badge while locked goes through the access tab first. After login, the
        // settings tab opens.
        Click(window, model.License.Badge);
        Find<TextBox>(window, "PasswordBox").Text = "secret";
        Click(window, "Войти");
        Assert.Same(Find<TabItem>(window, "SettingsTab"), tabs.SelectedItem);

        tabs.SelectedIndex = 0;
        Click(window, model.License.Badge);
        Assert.Same(Find<TabItem>(window, "SettingsTab"), tabs.SelectedItem);
    }

    [AvaloniaFact]
    public void OnScreenKeyTypesIntoFocusedField()
    {
        var (window, _, tabs) = Open();
        // Even without a password the access button must be pressed before other tabs are used.
        Click(window, "Войти");
        tabs.SelectedIndex = 1;
        Settle();
        var box = Find<TextBox>(window, "FileNameBox");
        box.Focus();
        Settle();
        // Only the keys inside OskKeys are searched, so the "к" key is the on-screen one.
        Click(Find<StackPanel>(window, "OskKeys"), "к");
        Assert.Equal("к", box.Text);
    }

    [AvaloniaFact]
    public async Task ActivationWindowShowsSummaryAndMalformedCodeMessage()
    {
        var license = new StationLicense(Path.Combine(_archive.Folder, "station.bclicense"), LicenseTests.StationKey, null,
            () => new HardwareInventory([]), TimeProvider.System);
        await license.InitializeAsync();
        // "BC-12" is set as a code that is expected to be reported as malformed.
        var window = new SetupActivationWindow { DataContext = new StationLicenseViewModel(license) { Code = "BC-12" } };
        window.Show();
        Settle();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Лицензия ещё не активирована.");

        Click(window, "Сохранить запрос");
        // Polls Busy for up to 50 × 20 ms, one second, while the request is saved asynchronously.
        for (var i = 0; i < 50 && ((StationLicenseViewModel)window.DataContext!).Busy; i++) await Task.Delay(20);
        Settle();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Введите код активации из кабинета MelvaLiaStation.");
    }

    [AvaloniaFact]
    public async Task SearchTabFindsRecordedFileAndExportsIt()
    {
        var (window, model, tabs) = Open();
        _archive.Collect(_archive.Camera("SN-1", null), "clip.mp4", DateTime.Now);
        Click(window, "Войти");
        tabs.SelectedIndex = 1;
        Click(window, "Найти");
        Settle();
        Assert.Equal(1, Find<ListBox>(window, "SearchResults").ItemCount);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "clip.mp4");

        model.Search.ExportTarget = Path.Combine(_archive.Folder, "flash");
        await model.Search.ExportCommand.ExecuteAsync(null);
        // The file's content is its own name, as collected by TestArchive, so it checks that the
        // copy was made.
        Assert.Equal("clip.mp4", File.ReadAllText(Path.Combine(_archive.Folder, "flash", "clip.mp4")));
    }

    [AvaloniaFact]
    public void JournalTabListsEntry()
    {
        new ActionLog(_archive.DbPath).Write("сбор", "камера SN-1 скопирована");
        var (window, _, tabs) = Open();
        Click(window, "Войти");
        tabs.SelectedIndex = 4;
        Settle();
        // The journal line ends with the category, two spaces, then the message.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.EndsWith("сбор  камера SN-1 скопирована") == true);
    }

    public void Dispose() => _archive.Dispose();
}
