/*
 * Shows the station licence state to the UI and runs licence operations (recheck, online
 * activation, saving a request file, importing a licence file) through one shared runner. Refresh
 * turns the licence Status into the badge, the summary text and NeedsActivation. Run lets only one
 * operation go at a time through Busy, turns network, file and data errors into Message text, and
 * refreshes afterwards. When an operation takes the licence from inactive to active, Unlocked is
 * raised. With no licence, Refresh and all operations return without doing anything.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using MelvaLiaStation.Licensing;
using TelviRel.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TelviRel.ViewModels {
	public sealed partial class StationLicenseViewModel : ObservableObject {
		static readonly CultureInfo Ru = new("ru-RU");
		readonly StationLicense? _license;
		[ObservableProperty] bool _isOpen;
		[ObservableProperty] bool _busy;
		[ObservableProperty] string _code = "";
		[ObservableProperty] string _message = "";
		[ObservableProperty] string _summary = "Проверка лицензии";
		[ObservableProperty] string _badge = "Лицензия";
		[ObservableProperty] bool _needsActivation;
		internal StationLicenseViewModel(StationLicense? license) {
			_license = license;
			license?.InitializeAsync();
			Refresh();
		}
		/// <summary>An operation left the licence active when it was not active before.</summary>
		public event Action? Unlocked;
		public bool CanActivateOnline => _license?.CanActivateOnline == true;
		public bool IsAvailable => _license != null;
		/// <summary>
		/// True when there is no licence object at all, because null is not equal to false; false
		/// only when a licence exists and is inactive.
		/// </summary>
		internal bool AllowsBackup => _license?.Status.Active != false;
		internal void Refresh() {
			if (_license == null) return;
			var status = _license.Status;
			NeedsActivation = !status.Active;
			Badge = status.State switch {
				LicenseState.Active => "Лицензия",
				LicenseState.Expired => "Лицензия истекла",
				LicenseState.Loading => "Проверка лицензии",
				_ => "Активировать"
			};
			// Null when the status has no expiry date, so an active licence then shows the
			// perpetual text.
			var expires = status.ExpiresAt?.ToLocalTime().ToString("d MMMM yyyy, HH:mm", Ru);
			Summary = status.State switch {
				LicenseState.Active => expires == null ? "Лицензия станции бессрочная." : $"Лицензия действует до {expires}.",
				LicenseState.Expired => $"Срок истёк {expires}. Для новых копирований нужна повторная активация.",
				LicenseState.Unconfigured => "Открытый ключ MelvaLiaStation отсутствует или повреждён. Обратитесь в поддержку.",
				LicenseState.Missing => "Лицензия ещё не активирована.",
				LicenseState.Invalid => "Не удалось проверить сохранённый файл лицензии.",
				LicenseState.WrongHardware => "Оба аппаратных признака должны совпадать с выданной лицензией.",
				LicenseState.WrongClock => "Проверьте дату и время компьютера.",
				_ => "Проверяем лицензию."
			};
		}
		[RelayCommand] async Task Open() {
			if (_license == null) return;
			Refresh();
			Message = "";
			IsOpen = true;
			await Run(_license.RecheckAsync);
		}
		/// <summary>
		/// Ignored while an operation runs, so its result message is not wiped mid-run.
		/// </summary>
		[RelayCommand] void Close() { if (!Busy) Dismiss(); }
		internal void Dismiss() { Code = ""; Message = ""; IsOpen = false; }
		/// <summary>
		/// Code is cleared only if ActivateAsync returns; on an exception Run catches it and the
		/// entered code stays for a retry.
		/// </summary>
		[RelayCommand] Task Activate() => Run(async () => {
			await _license!.ActivateAsync(Code);
			Code = "";
			Message = _license.Status.Active ? "Лицензия активирована." : "Полученный файл истёк. Используйте код продления.";
		});
		internal Task SaveRequestAsync(Func<Task<Stream?>> chooseStream) => Run(async () => {
			// The request is built before the file picker opens, so a bad code fails without
			// prompting for a file.
			var request = await _license!.CreateRequestAsync(Code);
			// A null stream means no file was chosen: nothing is written and no message is set,
			// though Run still refreshes.
			await using var stream = await chooseStream();
			if (stream is null) return;
			await JsonSerializer.SerializeAsync(stream, request, LicenseProtocol.Json);
			Code = "";
			Message = "Запрос сохранён. Передайте его оператору через кабинет лицензий.";
		});
		internal Task ImportAsync(Func<Task<Stream?>> chooseStream) => Run(async () => {
			await using var stream = await chooseStream();
			if (stream is null) return;
			var license = _license!;
			byte[] bytes = await StationLicense.ReadBoundedAsync(stream);
			await license.ImportAsync(bytes);
			Code = "";
			Message = _license.Status.Active ? "Файл лицензии принят." : "Срок файла истёк. Привязка восстановлена для продления.";
		});
		async Task Run(Func<Task> operation) {
			// A call made while another operation is busy is dropped silently, not queued.
			if (_license == null || Busy) return;
			Busy = true;
			Message = "";
			// Captured before the operation so the finally block can detect the inactive-to-active
			// change; the recheck in Open can also raise Unlocked this way.
			var wasActive = _license.Status.Active;
			// Exception types not caught below propagate to the caller, but only after the finally
			// block has reset Busy and refreshed.
			try { await operation(); }
			catch (InvalidDataException ex) { Message = ex.Message; }
			catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { Message = "Не удалось связаться с сервером. Проверьте сеть или используйте активацию через файл."; }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { Message = "Не удалось открыть или сохранить файл. Проверьте права доступа и свободное место."; }
			finally { Busy = false; Refresh(); if (!wasActive && _license.Status.Active) Unlocked?.Invoke(); }
		}
	}
}
