/*
 * View models for the archive, directory, journal, settings and login tabs. Each one reaches the
 * database or the files through service objects created on demand from the database path, and
 * reports the outcome as a Message string for the view. The two export commands do their copying
 * on the thread pool through Task.Run and keep an Exporting flag set until they finish.
 * BrowserWindow keeps at most one launched browser process and closes the old one before starting
 * another.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelviRel.Models;
using TelviRel.Services;

namespace TelviRel.ViewModels;

/// <summary>Вкладка архива: условия поиска, найденное и выгрузка найденного в папку (флешку).</summary>
public sealed partial class SearchViewModel(string dbPath) : ObservableObject {
	/// <summary>
	/// Id 0 means no department filter. It is always re-added first when Departments is rebuilt.
	/// </summary>
	static readonly DepartmentRow AnyDepartment = new() { Id = 0, Path = "любой отдел" };
	[ObservableProperty] DateTime? _from = DateTime.Today.AddDays(-7);
	[ObservableProperty] DateTime? _to = DateTime.Today;
	[ObservableProperty] string _fileName = "";
	[ObservableProperty] string _employeeName = "";
	[ObservableProperty] string _personnelNo = "";
	[ObservableProperty] DepartmentRow? _department = AnyDepartment;
	/// <summary>Номер вида в <see cref="MediaKind"/>; 0 — любой.</summary>
	[ObservableProperty] int _kindIndex;
	[ObservableProperty] bool _protectedOnly;
	[ObservableProperty] string _exportTarget = "";
	[ObservableProperty] bool _exporting;
	[ObservableProperty] string _message = "";
	public ObservableCollection<DepartmentRow> Departments { get; } = [AnyDepartment];
	public ObservableCollection<ArchiveItem> Results { get; } = [];

	public void ReloadDepartments() {
		var staff = new StaffDirectory(dbPath);
		var chosen = Department?.Id;
		Departments.Clear();
		Departments.Add(AnyDepartment);
		foreach (var department in staff.Departments())
			Departments.Add(new DepartmentRow { Id = department.Id, Path = staff.DepartmentPath(department.Id) });
		// The selection is restored by id after reloading. If that department no longer exists, it
		// falls back to "any department".
		Department = Departments.FirstOrDefault(d => d.Id == chosen) ?? AnyDepartment;
	}

	[RelayCommand] void Find() {
		// From and To are whole days. To is pushed to its last tick, so 12.03 becomes 12.03
		// 23:59:59.9999999 and that whole day matches. A department with Id 0 sends no filter, and
		// at most 500 rows are requested.
		var rows = new ArchiveSearch(dbPath).Find(new ArchiveFilter {
			CollectedFrom = From?.Date,
			CollectedTo = To?.Date.AddDays(1).AddTicks(-1),
			FileName = FileName,
			EmployeeName = EmployeeName,
			PersonnelNo = PersonnelNo,
			DepartmentId = Department is { Id: > 0 } department ? department.Id : null,
			Kind = (MediaKind)KindIndex,
			ProtectedOnly = ProtectedOnly
		}, 500);
		Results.Clear();
		foreach (var row in rows)
			Results.Add(new ArchiveItem(MediaKinds.Name(row.Kind), Path.GetFileName(row.File.DestPath),
				string.Join(" · ", new[] { row.CameraName, row.EmployeeName, row.Department }.Where(part => part.Length > 0)),
				$"{row.File.SizeBytes / 1048576.0:0.0} МБ", ((row.File.Important ? "защищён " : "") + row.File.Note).Trim(),
				row.File.DestPath));
		// Exactly 500 rows means the limit may have cut the list, so the message says only the
		// first ones are shown.
		Message = rows.Count >= 500 ? "показаны первые 500 записей" : $"найдено записей: {rows.Count}";
	}

	/// <summary>Копирует всё найденное в выбранную папку, ничего там не затирая.</summary>
	[RelayCommand] async Task Export() {
		// Stops a second export from starting while one is still running.
		if (Exporting) return;
		if (ExportTarget.Length == 0) { Message = "выберите папку или флешку для выгрузки"; return; }
		Exporting = true;
		try {
			// Files and target are captured before Task.Run, so edits to Results or ExportTarget
			// during the copy do not affect it.
			var files = Results.Select(r => r.File).ToList();
			var target = ExportTarget;
			var result = await Task.Run(() => FileExporter.Export(files, target));
			Message = $"выгружено {result.Copied} ({result.Bytes / 1048576.0:0.0} МБ), нет на месте {result.Missing}, сбоев {result.Failed}";
			// The action is logged only after FileExporter returns. A caught IO or access error
			// skips the log entry.
			new ActionLog(dbPath).Write("выгрузка", $"окно станции: выгружено записей {result.Copied} в {target}");
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Message = "выгрузка не удалась: " + e.Message; }
		finally { Exporting = false; }
	}
}

/// <summary>Список справочника (камеры или сотрудники), перечитываемый при каждом открытии вкладки.</summary>
public sealed class DetailListViewModel(Func<IEnumerable<DetailItem>> load) {
	public ObservableCollection<DetailItem> Items { get; } = [];

	public void Reload() {
		Items.Clear();
		// load is called on every Reload, so the list shows the database as it is at that moment.
		foreach (var item in load()) Items.Add(item);
	}
}

/// <summary>Вкладка журнала: события за неделю и выгрузка диагностики.</summary>
public sealed partial class LogViewModel(string dbPath) : ObservableObject {
	[ObservableProperty] string _exportTarget = "";
	[ObservableProperty] bool _exporting;
	[ObservableProperty] string _message = "";
	public ObservableCollection<MessageItem> Items { get; } = [];

	public void Reload() {
		Items.Clear();
		// Covers midnight seven days ago up to now, capped at 500 entries.
		foreach (var entry in new ActionLog(dbPath).Between(DateTime.Today.AddDays(-7), DateTime.Now, 500))
			Items.Add(new MessageItem($"{entry.At:dd.MM HH:mm}  {entry.Kind}  {entry.Message}"));
	}

	[RelayCommand] async Task ExportDiagnostics() {
		Exporting = true;
		try {
			// Each export goes to a new timestamped subfolder. With an empty target, Path.Combine
			// returns just the subfolder name, which is relative to the current directory.
			var folder = Path.Combine(ExportTarget, $"diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}");
			await Task.Run(() => Diagnostics.Export(folder, dbPath));
			Message = "диагностика сохранена в " + folder;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { Message = "диагностику не удалось сохранить: " + e.Message; }
		finally { Exporting = false; }
	}
}

/// <summary>Вкладка настроек станции: папка архива.</summary>
public sealed partial class SettingsViewModel(string backupRoot) : ObservableObject {
	[ObservableProperty] string _backupRoot = backupRoot;
	[ObservableProperty] string _message = "";

	[RelayCommand] void Apply() {
		var settings = Services.Settings.Load();
		// Save runs only if SelectBackupRoot accepted the path. The message then shows the value
		// now held in settings.
		Message = settings.SelectBackupRoot(BackupRoot.Trim()) && settings.Save(replace: true)
			? "папка архива: " + settings.BackupRoot
			: "не удалось выбрать папку архива. Проверьте путь, подключение диска и права на запись";
	}
}

/// <summary>Вход в веб-панель с самой станции: браузер на адресе панели.</summary>
public sealed partial class LoginViewModel(Func<string> address) : ObservableObject {
	[ObservableProperty] string _message = "";
	public BrowserWindow Browser { get; } = new();

	/// <summary>
	/// address is evaluated at the click, so the browser opens on the panel URL current at that
	/// moment.
	/// </summary>
	[RelayCommand] void Open() => Message = Browser.Open(address());
}

/// <summary>Браузер, который станция открывает на своей панели; Dispose закрывает его.</summary>
public sealed class BrowserWindow : IDisposable {
	Process? _process;

	public string Open(string uri) {
		// Any browser opened earlier is closed first.
		Dispose();
		foreach (var name in OperatingSystem.IsWindows() ? ["msedge.exe"] : new[] { "chromium", "chromium-browser", "firefox" }) {
			try {
				// Firefox gets the plain address, and the others get "--app=" plus the address. A
				// missing program throws Win32Exception, and the next name is tried.
				_process = Process.Start(new ProcessStartInfo(name) { ArgumentList = { name == "firefox" ? uri : "--app=" + uri } });
				if (_process != null) return "открыта панель " + uri;
			}
			catch (Win32Exception) { }
		}
		return "браузер не найден, откройте " + uri + " на другом устройстве";
	}

	public void Dispose() {
		// Exchange takes the process out atomically, so repeated or concurrent calls kill and
		// dispose it only once. Kill can throw InvalidOperationException when the process is
		// already gone.
		var process = Interlocked.Exchange(ref _process, null);
		if (process == null) return;
		try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
		catch (InvalidOperationException) { }
		process.Dispose();
	}
}
