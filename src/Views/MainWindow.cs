/*
 * Runs the main window of the station: the constructor connects the view model's exit, access and
 * tab events, installs item templates and tunnelling input handlers, and starts an on-screen
 * keyboard. The keyboard follows one focused TextBox through _target. Focus events rebuild its key
 * rows from the layout flags and slide the panel in, and key presses edit that box's text through
 * a shared selection helper. Click handlers check DataContext and access state, open system
 * pickers through StorageProvider, pass the chosen local paths to the view model and report
 * failures through it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelviRel.Services;
using TelviRel.ViewModels;
using Avalonia.Interactivity;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TelviRel.Views;

public partial class MainWindow : Window
{
  /// <summary>
  /// Each string is one key row with one key per character. Build uses NumRows when the target's
  /// Tag is "num", and otherwise RuRows or EnRows according to _russian.
  /// </summary>
  static readonly string[] RuRows = ["1234567890", "йцукенгшщзхъ", "фывапролджэ", "ячсмитьбю.-"];
  static readonly string[] EnRows = ["1234567890", "qwertyuiop", "asdfghjkl@", "zxcvbnm.-_"];
  static readonly string[] NumRows = ["1234567890", ".:-+/ "];
  /// <summary>
  /// _target is the box that key presses edit, and null makes every key a no-op. _russian and
  /// _upper are reset each time a new box takes focus.
  /// </summary>
  TextBox? _target;
  bool _russian = true, _upper;
  Control? _osk;
  Panel? _keys;
  public MainWindow() : this(new MainWindowViewModel()) { }
  public MainWindow(MainWindowViewModel vm)
  {
    InitializeComponent();
    // Only the exact value "1" switches to an 800×600 normal window; any other value keeps the
    // window state set in XAML.
    if (System.Environment.GetEnvironmentVariable("BRADAZA_WINDOWED") == "1")
    {
      WindowState = WindowState.Normal;
      Width = 800;
      Height = 600;
    }
    DataContext = vm;
    LogOpened();
    // This is a captured local, so only the two lambdas below can read or set it.
    bool exitAllowed = false;
    vm.ExitRequested += () => { exitAllowed = true; Close(); };
    // The window can only close after ExitRequested sets this flag. Every other close attempt,
    // including a user close, is cancelled and routed to the exit command, so the station stays up.
    Closing += (_, args) => { if (exitAllowed) return; args.Cancel = true; vm.ExitCommand.Execute(null); };
    AttachTabs(vm);
    // FuncDataTemplate calls the builder once per item container and ignores its arguments; the
    // built control gets the item as its DataContext.
    BayHost.ItemTemplate = new FuncDataTemplate<PortViewModel>((_, _) => BuildBayCard());
    OpenedBayHost.ItemTemplate = new FuncDataTemplate<PortViewModel>((_, _) => BuildBayRow());
    SearchResults.ItemTemplate = new FuncDataTemplate<Models.ArchiveItem>((_, _) => BuildEntryRow());
    JournalList.ItemTemplate = new FuncDataTemplate<Models.MessageItem>((_, _) => BuildMessageLine());
    DeviceList.ItemTemplate = StaffList.ItemTemplate = new FuncDataTemplate<Models.DetailItem>((_, _) => BuildDetailRow());
    // With tunnelling, the window sees input before any child, so activity is reported even when a
    // child marks the event handled.
    AddHandler(KeyDownEvent, (_, _) => vm.Access.ReportActivity(), RoutingStrategies.Tunnel);
    AddHandler(PointerPressedEvent, (_, _) => vm.Access.ReportActivity(), RoutingStrategies.Tunnel);
    AddHandler(PointerWheelChangedEvent, (_, _) => vm.Access.ReportActivity(), RoutingStrategies.Tunnel);
    // ComboBox меняет выбор от колесика мыши; страница же должна прокручиваться. Поэтому
    // свёрнутый выпадающий список отдаёт колесо странице, а открытый list бережётся.
    AddHandler(PointerWheelChangedEvent, (_, e) =>
    {
      // The ComboBox lookup includes the source itself. The handler returns unless the wheel
      // happened over a ComboBox whose drop-down is closed.
      if (e.Source is not Visual source || source.FindAncestorOfType<ComboBox>(true) is not { IsDropDownOpen: false }) return;
      e.Handled = true;
      // Each wheel unit moves the page by 48 pixels, clamped at the top. For example, offset 30
      // with Delta.Y 1 gives max(0, 30 - 48) = 0.
      if (source.FindAncestorOfType<ScrollViewer>() is { } scroll)
        scroll.Offset = scroll.Offset.WithY(Math.Max(0, scroll.Offset.Y - e.Delta.Y * 48));
    }, RoutingStrategies.Tunnel);
    InitKeyboard(this.FindControl<Border>("Osk")!, this.FindControl<StackPanel>("OskKeys")!);
    // Пароль не вводится экранной клавиатурой.
    var tabs = this.FindControl<TabControl>("Tabs")!;
    var passwordBox = this.FindControl<TextBox>("PasswordBox")!;
    this.FindControl<TextBox>("AccountBox")!.GotFocus += vm.Access.FocusAccount;
    passwordBox.GotFocus += vm.Access.FocusPassword;
    // Подпись в нижней строке обязана гаснуть при уходе на любую другую вкладку.
    tabs.SelectionChanged += (_, _) => vm.Access.BoxLost();
    // This walks up the visual tree from the press source. A press inside the password box while
    // the "Доступ" tab is selected keeps the caption, and any other press clears it.
    AddHandler(PointerPressedEvent, (_, e) =>
    {
      var node = e.Source as Visual;
      while (node is not null)
      {
        if (node == passwordBox && tabs.SelectedItem is TabItem { Header: "Доступ" }) return;
        node = node.GetVisualParent();
      }
      vm.Access.BoxLost();
    }, RoutingStrategies.Tunnel);
    // Granted access moves to the backup tab. Expiry, or any change of PasswordVisibleInput, moves
    // back to the access tab.
    vm.AccessGranted += _ => tabs.SelectedItem = this.FindControl<TabItem>("BackupTab")!;
    vm.AccessExpired += () => tabs.SelectedItem = this.FindControl<TabItem>("AccessTab")!;
    vm.PropertyChanged += (_, a) => { if (a.PropertyName == nameof(MainWindowViewModel.PasswordVisibleInput)) tabs.SelectedItem = this.FindControl<TabItem>("AccessTab")!; };
    // Браузер на Windows может остаться дочерним процессом; закрытие окна завершает его чисто,
    // не вызывая dispose вьюмодели из обработчика UI.
    Closed += (_, _) => Task.Run(vm.Login.Browser.Dispose);
  }
  void InitKeyboard(Control osk, Panel keys)
  {
    _osk = osk;
    _keys = keys;
    // A bubbling handler on the window receives GotFocus from every descendant. The account and
    // password boxes never get the keyboard, and focus on any other non-TextBox source hides it.
    AddHandler(GotFocusEvent, (_, e) =>
    {
      if (e.Source is TextBox box && box.Name is not ("AccountBox" or "PasswordBox"))
      {
        _target = box;
        // The Russian layout starts only for boxes with no password character whose Tag is not
        // "en".
        _russian = box.PasswordChar == '\0' && box.Tag as string != "en";
        _upper = false;
        Build(osk, keys);
        ShowOsk(true);
        // Поле остаётся видимым: клавиатура лишь обязана не размещаться поверх него.
        DispatcherTimer.RunOnce(() => box.BringIntoView(), TimeSpan.FromMilliseconds(230));
      } else if (e.Source is not null) { _target = null; ShowOsk(false); }
    }, RoutingStrategies.Bubble);
    var tabs = this.FindControl<TabControl>("Tabs")!;
    // SelectionChanged also bubbles up from selectors nested inside the tabs, so only the tab
    // control's own change hides the keyboard.
    tabs.SelectionChanged += (_, e) => { if (e.Source == tabs) ShowOsk(false); };
  }
  void ShowOsk(bool show)
  {
    var osk = _osk!;
    // Opacity above zero counts as shown, so a repeated call with the same state does nothing.
    if (show == osk.Opacity > 0) return;
    if (show)
    {
      osk.IsVisible = true;
      // The opacity, transform and height are set at Background priority, after the IsVisible
      // change has been queued.
      Dispatcher.UIThread.Post(() =>
      {
        osk.Opacity = 1;
        osk.RenderTransform = TransformOperations.Parse("translateY(0px)");
        osk.Height = FullHeight();
      }, DispatcherPriority.Background);
    }
    else
    {
      osk.Opacity = 0;
      osk.Height = 0;
      osk.RenderTransform = TransformOperations.Parse("translateY(36px)");
      // After 220 ms the panel is hidden only if it is still transparent, so a show that happens
      // in that interval keeps it visible.
      DispatcherTimer.RunOnce(() => { if (osk.Opacity == 0) osk.IsVisible = false; }, TimeSpan.FromMilliseconds(220));
    }
  }
  double FullHeight()
  {
    // Measuring with infinite space gives the rows' natural height. Vertical padding and the top
    // border are added, but the bottom border is not. For example, rows 200 + padding 8 + 8 +
    // border 1 = 217.
    _keys!.Measure(Size.Infinity);
    var border = (Border)_osk!;
    return _keys.DesiredSize.Height + border.Padding.Top + border.Padding.Bottom + border.BorderThickness.Top;
  }
  void Build(Control osk, Panel keys)
  {
    // The panel is rebuilt from nothing whenever the target, case or layout changes.
    keys.Children.Clear();
    bool numeric = _target?.Tag as string == "num";
    foreach (var row in numeric ? NumRows : _russian ? RuRows : EnRows)
    {
      var rowPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
      foreach (var ch in row)
      {
        // ToUpperInvariant leaves digits and punctuation unchanged. Each key captures its own
        // text, so later changes to the flags do not alter keys already built.
        var text = _upper ? char.ToUpperInvariant(ch).ToString() : ch.ToString();
        rowPanel.Children.Add(Key(ch == ' ' ? "пробел" : text, () => Type(text), ch == ' ' ? 78 : 56));
      }
      keys.Children.Add(rowPanel);
    }
    var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    // The numeric layout gets no case, layout or wide space keys, only erase, clear and hide.
    if (!numeric)
    {
      actions.Children.Add(Key("Регистр", () => { _upper = !_upper; Build(osk, keys); }, 88, _upper));
      actions.Children.Add(Key(_russian ? "RU → EN" : "EN → RU", () => { _russian = !_russian; Build(osk, keys); }, 88));
      actions.Children.Add(Key("пробел", () => Type(" "), 110));
    }
    actions.Children.Add(Key("Стереть", Erase, 88));
    actions.Children.Add(Key("Очистить", () => { if (_target is not null) _target.Text = ""; }, 88));
    actions.Children.Add(Key("Скрыть", () => { ShowOsk(false); _target = null; }, 88));
    keys.Children.Add(actions);
    // The height is recomputed only while the panel is shown, because a new layout can change the
    // row count.
    if (osk.Opacity > 0) osk.Height = FullHeight();
  }
  /// <summary>
  /// The on flag adds the "primary" class, which marks the case key while upper case is active.
  /// </summary>
  static Button Key(string label, Action press, double width, bool on = false)
  {
    var k = new Button
    {
      Content = label, Width = width, Height = 34, MinHeight = 34, Margin = new Thickness(2),
      Padding = new Thickness(0), FontSize = 15, Focusable = false,
      HorizontalContentAlignment = HorizontalAlignment.Center
    };
    if (on) k.Classes.Add("primary");
    // Нажатие не отбирает фокус у поля ввода.
    k.Click += (_, _) => press();
    return k;
  }
  void Type(string text)
  {
    // Typing replaces the selection or inserts at the caret. For example, "abc" with the caret at
    // 1 and "x" typed gives "axbc" with the caret at 2.
    var box = _target;
    if (box is null) return;
    var (start, end) = Selection(box);
    var current = box.Text ?? "";
    box.Text = current[..start] + text + current[end..];
    box.CaretIndex = start + text.Length;
  }
  void Erase()
  {
    var box = _target;
    if (box is null) return;
    var (start, end) = Selection(box);
    // With no selection, the character before the caret is removed: "abc" with the caret at 2
    // gives "ac" with the caret at 1. With the caret at 0, nothing changes.
    if (start == end && start > 0) start--;
    var current = box.Text ?? "";
    box.Text = current[..start] + current[end..];
    box.CaretIndex = start;
  }
  /// <summary>
  /// The selection ends are ordered and clamped to the text length, so reversed or stale selections
  /// still slice safely. An empty selection falls back to the clamped caret.
  /// </summary>
  static (int Start, int End) Selection(TextBox box)
  {
    int length = box.Text?.Length ?? 0;
    int start = Math.Clamp(Math.Min(box.SelectionStart, box.SelectionEnd), 0, length);
    int end = Math.Clamp(Math.Max(box.SelectionStart, box.SelectionEnd), 0, length);
    return start == end ? (Math.Clamp(box.CaretIndex, 0, length), Math.Clamp(box.CaretIndex, 0, length)) : (start, end);
  }

  void OpenLicense_Click(object? sender, RoutedEventArgs args)
  {
    if (DataContext is not MainWindowViewModel vm) return;
    // Without access, this asks for a licence instead of opening the licence screen and switching
    // tabs.
    if (!vm.AccessAllowed) { vm.AskForLicense(); return; }
    vm.License.OpenCommand.Execute(null);
    Tabs.SelectedItem = SettingsTab;
  }
  async void SaveLicenseRequest_Click(object? sender, RoutedEventArgs args)
  {
    if (DataContext is not MainWindowViewModel vm || !vm.AccessAllowed) return;
    // The view model gets a delegate that opens the save picker, and the picker is given a
    // delegate that reads AccessAllowed at the moment it is called.
    await vm.License.SaveRequestAsync(() => LicenseFilePicker.SaveRequestAsync(StorageProvider, () => vm.AccessAllowed));
  }

  async void ImportLicense_Click(object? sender, RoutedEventArgs args)
  {
    if (DataContext is not MainWindowViewModel vm || !vm.AccessAllowed) return;
    await vm.License.ImportAsync(() => LicenseFilePicker.OpenLicenseAsync(StorageProvider, () => vm.AccessAllowed));
  }
  // Системный диалог выбирает уже смонтированную флешку, чтобы оператор не вводил букву вслепую.
  async void ChooseExportFolder_Click(object? sender, RoutedEventArgs args)
  {
    // No new target is chosen while an export is running.
    if (DataContext is not MainWindowViewModel vm || vm.Search.Exporting) return;
    try
    {
      var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
      {
        Title = "Выберите папку или флешку для выгрузки",
        AllowMultiple = false
      });
      // Only the first folder is used. A cancelled picker or a folder without a local path leaves
      // the target unchanged.
      if (folders.FirstOrDefault()?.TryGetLocalPath() is { } path)
        vm.Search.ExportTarget = path;
    }
    catch (Exception error) { vm.ShowError(error); }
  }

  async void ChooseBackupRoot_Click(object? sender, RoutedEventArgs args)
  {
    if (DataContext is not MainWindowViewModel vm) return;
    try
    {
      var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
      {
        Title = "Выберите папку архива", AllowMultiple = false
      });
      // The new archive root is applied only when the picker returns a local path.
      if (folders.FirstOrDefault()?.TryGetLocalPath() is { } path)
        vm.Settings.BackupRoot = path;
    }
    catch (Exception error) { vm.ShowError(error); }
  }

  async void ExportDiagnostics_Click(object? sender, RoutedEventArgs args)
  {
    if (DataContext is not MainWindowViewModel vm || vm.Log.Exporting) return;
    try
    {
      var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
      {
        Title = "Куда сохранить диагностику", AllowMultiple = false
      });
      // A cancelled picker returns before the export target is changed or any export starts.
      if (folders.FirstOrDefault()?.TryGetLocalPath() is not { } path) return;
      vm.Log.ExportTarget = path;
      // The export is awaited inside the try block, so its failures are shown through ShowError as
      // well.
      await vm.Log.ExportDiagnosticsCommand.ExecuteAsync(null);
    }
    catch (Exception error) { vm.ShowError(error); }
  }
}
