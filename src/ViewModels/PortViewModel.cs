/*
 * Holds the display state of one collection bay. Apply fills it from a BaySnapshot, and Tick is
 * called with the current time to refresh the elapsed clock. Colors come from shared static
 * immutable brushes chosen by the bay's state text. An occupied card gets a tinted background and
 * a state-colored border.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using TelviRel.Services;

namespace TelviRel.ViewModels;

/// <summary>Одно окно сбора (порт): номер, камера в нём, состояние, ход копирования и время.</summary>
public sealed partial class PortViewModel : ObservableObject {
	static readonly IBrush Idle = new ImmutableSolidColorBrush(Color.Parse("#8A96A3"));
	static readonly IBrush Busy = new ImmutableSolidColorBrush(Color.Parse("#1F6FB2"));
	static readonly IBrush Good = new ImmutableSolidColorBrush(Color.Parse("#2E8B57"));
	static readonly IBrush Bad = new ImmutableSolidColorBrush(Color.Parse("#C0392B"));
	static readonly IBrush Tint = new ImmutableSolidColorBrush(Color.Parse("#F2F7FB"));
	static readonly IBrush Plain = new ImmutableSolidColorBrush(Colors.White);
	DateTime _since;

	public PortViewModel(int slot) {
		Slot = slot;
		BayLabel = slot.ToString();
		// Slot 7 gives П-07.
		BayCode = $"П-{slot:00}";
	}

	public int Slot { get; }
	public string BayLabel { get; }
	public string BayCode { get; }
	public IBrush BadgeForeground { get; } = Plain;
	public IBrush MutedBrush { get; } = Idle;
	public IBrush ProgressTrackBrush { get; } = new ImmutableSolidColorBrush(Color.Parse("#E3E8ED"));
	[ObservableProperty] bool _isOccupied;
	[ObservableProperty] string _deviceName = "";
	[ObservableProperty] string _stateText = BayStates.Free;
	[ObservableProperty] string _detailText = "";
	[ObservableProperty] string _elapsedText = "";
	/// <summary>Ход копирования в долях шкалы 168.</summary>
	[ObservableProperty] double _progress;
	[ObservableProperty] IBrush _accentBrush = Idle;
	[ObservableProperty] IBrush _stateBrush = Idle;
	[ObservableProperty] IBrush _cardBackground = Plain;
	[ObservableProperty] IBrush _cardBorderBrush = Idle;

	/// <summary>Показывает снимок окна сбора.</summary>
	public void Apply(BaySnapshot bay) {
		// The start moment is set only when an empty bay becomes occupied. Repeated snapshots of
		// the same camera keep the clock running from the first one.
		if (bay.Camera.Length > 0 && !IsOccupied) _since = DateTime.Now;
		IsOccupied = bay.Camera.Length > 0;
		DeviceName = bay.Camera;
		StateText = bay.State;
		DetailText = string.Join(" · ", new[] { bay.Employee, bay.Department, bay.Files }.Where(part => part.Length > 0));
		// Percent is clamped to 0..100 and then scaled to the 168-unit bar: 50 gives 84, and 130
		// is clamped to 100 and gives 168.
		Progress = Math.Clamp(bay.Percent, 0, 100) * 168 / 100.0;
		// Free maps to grey, Done to green, and Failed, Lost and Waiting to red. Any other state
		// maps to blue.
		AccentBrush = StateBrush = bay.State switch {
			BayStates.Free => Idle,
			BayStates.Done => Good,
			BayStates.Failed or BayStates.Lost or BayStates.Waiting => Bad,
			_ => Busy
		};
		CardBackground = IsOccupied ? Tint : Plain;
		// Uses the AccentBrush set just above, so an occupied card's border follows its state
		// color.
		CardBorderBrush = IsOccupied ? AccentBrush : Idle;
		// Refreshes the elapsed text right away instead of waiting for the next timer tick.
		Tick(DateTime.Now);
	}

	/// <summary>Время с момента, как камеру поставили в окно.</summary>
	public void Tick(DateTime now) => ElapsedText = IsOccupied ? (now - _since).ToString(@"hh\:mm\:ss") : "";
}
