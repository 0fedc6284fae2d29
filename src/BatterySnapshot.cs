namespace ecomode;

internal sealed record BatterySnapshot(bool? HasBattery, PowerConnection Connection, int? Percent,
	bool Charging, TimeSpan? Remaining, double? DischargeWatts)
{
	/// <summary>
	/// Shared value for no reading: every optional field is null and Charging is false.
	/// </summary>
	internal static BatterySnapshot Unknown { get; } = new(null, PowerConnection.Unknown, null, false, null, null);
}

internal enum PowerConnection
{
	Unknown,
	Battery,
	AC
}
