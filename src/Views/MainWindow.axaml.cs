using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using TelviRel.ViewModels;

namespace TelviRel.Views;

public partial class MainWindow : Window
{
    /// <summary>Горизонтальная панель элементов списка.</summary>
    public static readonly ITemplate<Panel?> HorizontalItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>Сетка элементов списка; число колонок берётся из контекста данных.</summary>
    public static readonly ITemplate<Panel?> ColumnsItemsPanel = new FuncTemplate<Panel?>(() =>
    {
        var grid = new UniformGrid();
        // The binding resolves against the items control's data context, so each list using this
        // panel must expose a Columns property.
        grid.Bind(UniformGrid.ColumnsProperty, new Binding("Columns"));
        return grid;
    });

    /// <summary>Tabs, bays, the lock and the exit path of the window, for its constructor.</summary>
    void AttachTabs(MainWindowViewModel vm)
    {
        // Любое необработанное исключение в потоке интерфейса — показываем и не валим процесс.
        void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            vm.ShowError(e.Exception);
            e.Handled = true;
        }
        Dispatcher.UIThread.UnhandledException += OnUnhandledException;

        // На вкладке «Аккаунт» пока фокус в полях ввода пароля — автовыход не нужен.
        AccountTab.GotFocus += (_, _) => vm.EditingAccount = true;
        AccountTab.LostFocus += (_, _) => vm.EditingAccount = false;

        var tabs = this.FindControl<TabControl>("Tabs")!;
        var passwordBox = this.FindControl<TextBox>("PasswordBox")!;
        // Клик по порту открывает окно порта.
        BayHost.AddHandler(PointerPressedEvent, (_, e) =>
        {
            // Clicks are ignored while the password or port panel is open, so one panel cannot
            // open over the other.
            if (vm.PasswordVisible || vm.BayVisible) return;
            if ((e.Source as Control)?.DataContext is not PortViewModel port) return;
            vm.OpenBayCommand.Execute(port);
        }, RoutingStrategies.Bubble);
        // The dispatcher handler is static and would keep this window and its view model alive
        // after closing, so it is detached here.
        Closed += (_, _) => { Dispatcher.UIThread.UnhandledException -= OnUnhandledException; vm.Dispose(); };
        // Закрытые вкладки открываются только после ввода пароля.
        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from nested selectors inside the tab pages, so only
            // events raised by the tab control itself are handled here.
            if (!ReferenceEquals(e.Source, tabs)) return; // внутренние события заголовков
            // The access tab is where the password is entered, so it opens while locked.
            if (tabs.SelectedIndex > 0 && tabs.SelectedItem != AccessTab && !vm.AccessAllowed)
            {
                // Экран заблокирован — страницу сменит только пароль.
                var wanted = tabs.SelectedIndex;
                // Setting the index back to 0 raises SelectionChanged again; the nested call
                // passes the lock check because index 0 is always allowed, so it runs the reloads
                // for the first tab.
                tabs.SelectedIndex = 0;
                vm.AskForTab(wanted);
                return;
            }
            vm.Access.ReportActivity(); // смена вкладки тоже считается активностью
            vm.Devices.Reload(); // обновляется на каждом открытии вкладки
            vm.Staff.Reload();
            vm.Log.Reload();
            vm.Search.ReloadDepartments();
        };
        vm.TabChangeRequested += index => tabs.SelectedIndex = index;
        vm.License.Unlocked += () => { tabs.SelectedIndex = 0; vm.License.Dismiss(); };

        // Как только появилось окно пароля — сбросить регистр клавиатуры и поставить фокус в поле ввода.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainWindowViewModel.PasswordVisible) || !vm.PasswordVisible) return;
            vm.EditingAccount = false;
            vm.KeysUpper = false;
            passwordBox.Focus();
        };
    }
}
