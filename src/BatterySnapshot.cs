namespace ecomode;

internal sealed record BatterySnapshot(bool? HasBattery, PowerConnection Connection, int? Percent,
	bool Charging, TimeSpan? Remaining, double? DischargeWatts)
{
	/// <summary>
	/// Shared value for no reading: every optional field is null and Charging is false.
	/// </summary>
	internal static BatterySnapshot Unknown { get; } = new(null, PowerConnection.Unknown, null, false, null, null);

	/// <summary>
	/// Reads GetSystemPowerStatus, whose 255 (and -1 seconds) mean unknown. Battery flag 128 means no
	/// battery and 8 charging; the call gives no discharge rate.
	/// </summary>
	internal static BatterySnapshot Read()
	{
		if (!NativeMethods.GetSystemPowerStatus(out var status))
			return Unknown;
		return new(
			status.BatteryFlag switch { 128 => false, 255 => null, _ => true },
			status.ACLineStatus switch { 0 => PowerConnection.Battery, 1 => PowerConnection.AC, _ => PowerConnection.Unknown },
			status.BatteryLifePercent == 255 ? null : status.BatteryLifePercent,
			status.BatteryFlag != 255 && (status.BatteryFlag & 8) != 0,
			status.BatteryLifeTime == -1 ? null : TimeSpan.FromSeconds(status.BatteryLifeTime),
			null);
	}
}

internal enum PowerConnection
{
	Unknown,
	Battery,
	AC
}
