/*
 * Decides whether eco mode should follow the power source, returning null to leave it alone when
 * disabled, overridden or under a manual profile. Any switch between battery and AC clears a
 * manual override.
 */
namespace ecomode;

// The preference is separate from the moment-to-moment decision. This type
// owns source-change reset and manual override.
internal sealed class AutomaticEcoPolicy
{
	private PowerConnection _lastKnownSource = PowerConnection.Unknown;

	internal bool Enabled { get; set; }
	internal bool ManualOverride { get; private set; }

	internal void Observe(BatterySnapshot battery)
	{
		if (battery.Connection == PowerConnection.Unknown)
			return;
		// Unknown readings return early, so AC, then Unknown, then Battery still counts as a
		// switch.
		if (_lastKnownSource != PowerConnection.Unknown && battery.Connection != _lastKnownSource)
			ManualOverride = false;
		_lastKnownSource = battery.Connection;
	}

	internal void Override() => ManualOverride = true;
	internal void Resume() => ManualOverride = false;

	internal bool? DesiredState(BatterySnapshot battery, bool manualProfileActive)
	{
		Observe(battery);
		if (!Enabled || ManualOverride || manualProfileActive)
			return null;
		// A machine known to have no battery always wants eco mode off.
		if (battery.HasBattery == false)
			return false;
		if (battery.HasBattery == true && battery.Connection != PowerConnection.Unknown)
			return battery.Connection == PowerConnection.Battery;
		return null;
	}
}
