namespace ecomode;

/// <summary>
/// Stand-in for src/NativeMethods.cs where Windows is not the host (Mono has no kernel32). The battery
/// is read from the file that ECOMODE_BATTERY names, and EcoQoS changes are written to standard output.
/// </summary>
internal static class NativeMethods
{
	internal const uint PROCESS_SET_INFORMATION = 0x0200;
	internal const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
	internal const int ProcessPowerThrottling = 4;

	internal struct SYSTEM_POWER_STATUS
	{
		public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
		public int BatteryLifeTime, BatteryFullLifeTime;
	}

	internal struct PROCESS_POWER_THROTTLING_STATE
	{
		public uint Version, ControlMask, StateMask;
	}

	/// <summary>
	/// The file holds ACLineStatus, BatteryFlag, BatteryLifePercent and BatteryLifeTime in seconds,
	/// e.g. "0 1 80 3600". Fails, as the real call can, when the variable is unset or the file unreadable.
	/// </summary>
	internal static bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status)
	{
		status = default;
		try
		{
			var numbers = File.ReadAllText(Environment.GetEnvironmentVariable("ECOMODE_BATTERY") ?? "")
				.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
			status.ACLineStatus = byte.Parse(numbers[0]);
			status.BatteryFlag = byte.Parse(numbers[1]);
			status.BatteryLifePercent = byte.Parse(numbers[2]);
			status.BatteryLifeTime = int.Parse(numbers[3]);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// The process id serves as the handle.
	/// </summary>
	internal static IntPtr OpenProcess(uint access, bool inheritHandle, int processId) => new(processId);

	internal static bool SetProcessInformation(IntPtr process, int informationClass,
		ref PROCESS_POWER_THROTTLING_STATE information, int size)
	{
		Console.WriteLine($"EcoQoS {(information.StateMask == 0 ? "off" : "on")} {process}");
		return true;
	}

	internal static bool CloseHandle(IntPtr handle) => true;
}
