using System;

namespace TelviRel.Services;

/// <summary>
/// Lifetime of the administrative unlock. The unlock is session-only: it is never
/// persisted, so an application restart or an explicit Lock clears it.
/// </summary>
public sealed class AccessGuard {
	readonly TimeSpan _timeout;
	DateTime _until;
	public AccessGuard(int timeoutMinutes) {
		// A negative timeout becomes zero. Zero means the unlock never expires.
		_timeout = TimeSpan.FromMinutes(Math.Max(timeoutMinutes, 0));
	}
	public bool Unlocked { get; private set; }
	public void Unlock(DateTime now) {
		Unlocked = true;
		_until = now + _timeout;
	}
	/// <summary>Extends the window after successful administrative work.</summary>
	public void Touch(DateTime now) {
		if (Unlocked) _until = now + _timeout;
	}
	public void Lock() {
		Unlocked = false;
		_until = default;
	}
	/// <summary>Reports whether the administration surface is available at <paramref name="now"/>.</summary>
	public bool Check(DateTime now) {
		if (!Unlocked) return false;
		if (_timeout == TimeSpan.Zero) return true;
		// Expiry is applied only when Check runs. For example, after a 10-minute unlock at 12:00,
		// Unlocked stays true until a Check at or after 12:10.
		if (now >= _until) Lock();
		return Unlocked;
	}
}
