using System.Collections.ObjectModel;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelviRel.Models;
using TelviRel.Services;

namespace TelviRel.ViewModels;

/// <summary>
/// Главное окно станции: строка состояния, окна сбора, блокировка разделов паролем
/// администратора и вкладки архива, камер, сотрудников, журнала и настроек.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable {
	readonly WebPanel? _panel;
	readonly DispatcherTimer _timer;
	readonly AccessGuard _guard;
	readonly BayService _bayService;
	int _wantedTab;
	int _ticks;
	Action? _afterUnlock;
	/// <summary>Снимая галочку, оператор приостанавливает новые копирования.</summary>
	[ObservableProperty] bool _isEnabled = true;
	[ObservableProperty] string _activity = "";
	[ObservableProperty] string _selectedDeviceDisplay = "";
	[ObservableProperty] string _sessionsInfo = "";
	[ObservableProperty] string _clientsInfo = "";
	[ObservableProperty] string _statusText = "";
	[ObservableProperty] string _rootUri = "";
	[ObservableProperty] string _mediaStateInfo = "";
	[ObservableProperty] string _lastError = "";
	/// <summary>Станция ждёт пароль, чтобы открыть закрытый раздел.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(PasswordVisibleInput))] bool _passwordVisible;
	/// <summary>Фокус в полях учётной записи: пока он там, блокировка по бездействию не срабатывает.</summary>
	[ObservableProperty] bool _editingAccount;
	[ObservableProperty] bool _keysUpper;
	[ObservableProperty] bool _bayVisible;
	[ObservableProperty] int _columns;

	public MainWindowViewModel() : this(null, null) { }

	internal MainWindowViewModel(StationLicense? license, WebPanel? panel, string? dbPath = null) {
		dbPath ??= Path.Combine(AppPaths.DataDir, "station.db");
		_panel = panel;
		var settings = Services.Settings.Load();
		_guard = new AccessGuard(settings.LockTimeoutMinutes);
		Access = new AccessViewModel(_guard);
		License = new StationLicenseViewModel(license);
		Search = new SearchViewModel(dbPath);
		Devices = new DetailListViewModel(() => {
			using var registry = new DeviceRegistry(dbPath);
			var staff = new StaffDirectory(dbPath);
			return registry.ListDevices().Select(d => new DetailItem(d.Name.Length > 0 ? d.Name : d.Serial,
				string.Join(" · ", new[] { d.EmployeeName ?? "не закреплена", staff.DepartmentPath(d.DepartmentId) }.Where(part => part.Length > 0)),
				"была " + d.LastSeen)).ToList();
		});
		Staff = new DetailListViewModel(() => new StaffDirectory(dbPath).Employees(onlyActive: false)
			.Select(e => new DetailItem(e.PersonnelNo, e.FullName, e.Active ? e.Phone : "не работает")).ToList());
		Log = new LogViewModel(dbPath);
		Settings = new SettingsViewModel(settings.BackupRoot);
		Login = new LoginViewModel(() => RootUri);
		Columns = Math.Clamp(settings.BaysPerRow, 2, 6);
		for (var slot = 1; slot <= Math.Clamp(settings.BayCount, 6, 30); slot++) Bays.Add(new PortViewModel(slot));
		// The one gate above every copy: the licence and the operator's pause.
		_bayService = new BayService(dbPath, Bays.Count,
			() => !License.AllowsBackup ? "нет лицензии на копирование" : !IsEnabled ? "сбор на паузе" : null);
		_bayService.Changed += bay => Dispatcher.UIThread.Post(() => {
			Bays[bay.Slot - 1].Apply(bay);
			FollowBays();
		});
		ReadStorage();
		RefreshStatus();
		_timer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => Tick(DateTime.Now));
	}

	public AccessViewModel Access { get; }
	public StationLicenseViewModel License { get; }
	public SearchViewModel Search { get; }
	public DetailListViewModel Devices { get; }
	public DetailListViewModel Staff { get; }
	public LogViewModel Log { get; }
	public SettingsViewModel Settings { get; }
	public LoginViewModel Login { get; }
	public ObservableCollection<PortViewModel> Bays { get; } = [];
	/// <summary>Открытое окно сбора (одно или ни одного), для полосы над вкладками.</summary>
	public ObservableCollection<PortViewModel> OpenedBays { get; } = [];
	public bool AccessAllowed => _guard.Check(DateTime.Now);
	public bool PasswordVisibleInput => PasswordVisible;

	/// <summary>Доступ открыт; число — раздел, ради которого спрашивали пароль.</summary>
	public event Action<int>? AccessGranted;
	/// <summary>Доступ закрылся по бездействию.</summary>
	public event Action? AccessExpired;
	public event Action<int>? TabChangeRequested;
	public event Action? ExitRequested;

	public void AskForTab(int tab) => Ask(tab, null);

	// 5 is «Настройки», the tab that holds the licence panel.
	public void AskForLicense() => Ask(5, () => License.OpenCommand.Execute(null));

	void Ask(int tab, Action? afterUnlock) {
		_wantedTab = tab;
		_afterUnlock = afterUnlock;
		if (PasswordVisible) OnPropertyChanged(nameof(PasswordVisibleInput));
		else PasswordVisible = true;
	}

	/// <summary>Открывает разделы, если учётная запись и пароль администратора подошли.</summary>
	[RelayCommand] void Unlock() {
		if (!PasswordGate.Admits(Services.Settings.Load(), Access.Account, Access.Password)) {
			Access.Hint = "Учётная запись или пароль не подошли.";
			return;
		}
		Access.Password = "";
		_guard.Unlock(DateTime.Now);
		PasswordVisible = false;
		OnPropertyChanged(nameof(AccessAllowed));
		var (tab, after) = (_wantedTab, _afterUnlock);
		(_wantedTab, _afterUnlock) = (0, null);
		AccessGranted?.Invoke(tab);
		if (tab > 0) TabChangeRequested?.Invoke(tab);
		after?.Invoke();
	}

	[RelayCommand] void CancelPassword() {
		(_wantedTab, _afterUnlock) = (0, null);
		Access.Password = "";
		PasswordVisible = false;
	}

	/// <summary>Станция закрывается только после пароля администратора.</summary>
	[RelayCommand] void Exit() {
		if (AccessAllowed) ExitRequested?.Invoke();
		else Ask(0, () => ExitRequested?.Invoke());
	}

	/// <summary>Начинает следить за окнами сбора.</summary>
	internal void StartBays() => _bayService.Start();

	[RelayCommand] void OpenBay(PortViewModel port) {
		OpenedBays.Clear();
		OpenedBays.Add(port);
		BayVisible = true;
		FollowBays();
	}

	[RelayCommand] void CloseBay() {
		BayVisible = false;
		OpenedBays.Clear();
		FollowBays();
	}

	public void ShowError(Exception error) {
		LastError = error.Message;
		StationLog.Write("Ошибка в окне станции", error);
	}

	/// <summary>Срок блокировки, часы окон сбора и строка состояния.</summary>
	internal void Tick(DateTime now) {
		if (_guard.Unlocked && !EditingAccount && !_guard.Check(now)) {
			OnPropertyChanged(nameof(AccessAllowed));
			AccessExpired?.Invoke();
		}
		foreach (var bay in Bays) bay.Tick(now);
		// The storage check opens the archive and writes a probe file, so it runs every 30 s only.
		if (++_ticks % 15 == 0) ReadStorage();
		RefreshStatus();
	}

	void ReadStorage() {
		var storage = StorageState.Read(Services.Settings.Load().ResolveBackupRoot());
		MediaStateInfo = storage.Available ? $"{storage.Free / (1L << 30)} ГБ своб." : "нет архива";
	}

	void RefreshStatus() {
		var settings = Services.Settings.Load();
		RootUri = $"{(settings.WebSsl ? "https" : "http")}://{Environment.MachineName.ToLowerInvariant()}:{WebPanel.Port(settings)}/";
		ClientsInfo = _panel is null ? "" : $"веб: {_panel.KeysInUse}";
		StatusText = IsEnabled ? License.Badge : "сбор на паузе";
		FollowBays();
	}

	/// <summary>Строка состояния по окнам сбора: занятые окна, идёт ли копирование, открытая камера.</summary>
	void FollowBays() {
		SessionsInfo = $"{Bays.Count(b => b.IsOccupied)}/{Bays.Count}";
		Activity = Bays.Any(b => b.StateText == BayStates.Copying) ? BayStates.Copying : "ожидание";
		SelectedDeviceDisplay = OpenedBays.FirstOrDefault() is { } bay ? $"окно {bay.BayLabel}: {bay.DeviceName} — {bay.StateText}" : "";
	}

	public void Dispose() {
		_timer.Stop();
		_bayService.Dispose();
	}
}

/// <summary>Доступ к закрытым разделам: учётная запись, пароль и подсказка к полю ввода.</summary>
public sealed partial class AccessViewModel(AccessGuard guard) : ObservableObject {
	[ObservableProperty] string _account = "admin";
	[ObservableProperty] string _password = "";
	[ObservableProperty] string _hint = "";

	/// <summary>Работа за станцией продлевает открытый доступ.</summary>
	public void ReportActivity() => guard.Touch(DateTime.Now);

	public void FocusAccount(object? sender, GotFocusEventArgs args) => Hint = "Учётная запись администратора станции.";

	public void FocusPassword(object? sender, GotFocusEventArgs args) =>
		Hint = "Пароль набирается на клавиатуре станции, экранная клавиатура для него не открывается.";

	public void BoxLost() => Hint = "";
}
