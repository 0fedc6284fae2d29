using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The language tests change process-wide cultures, and the window tests the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ecomode.Tests;

public sealed class RuleTests : IDisposable
{
	private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

	public void Dispose()
	{
		if (Directory.Exists(_folder))
			Directory.Delete(_folder, recursive: true);
	}

	[Fact]
	public void SettingsAreNormalizedRefusedWhenInvalidAndDefaultWhenUnreadable()
	{
		var path = Path.Combine(_folder, "settings.json");
		var state = new AppState { BypassProcesses = [" \"chrome.exe\" ", "Chrome.exe", "", null!], IncludeEdge = false };
		state.Save(path);
		state.Save(path);
		var loaded = AppState.Load(path);
		Assert.Equal(["chrome.exe"], loaded.BypassProcesses);
		Assert.False(loaded.IncludeEdge);

		var badPath = Path.Combine(_folder, "bad.json");
		Assert.Throws<InvalidDataException>(() => new AppState { GpuPrefApps = ["chrome.exe"] }.Save(badPath));
		Assert.False(File.Exists(badPath));

		File.WriteAllText(path, "{ not json");
		Assert.True(AppState.Load(path).IncludeEdge);
		Assert.Equal(2, AppState.Load(badPath).GpuPrefApps.Length);
	}

	[Fact]
	public void PreferenceStoresReadBackWhatTheySavedAndUnknownValuesAsUnset()
	{
		var language = new LanguagePreferences(Path.Combine(_folder, "language.json"));
		Assert.Null(language.Load());
		language.Save("zh-Hans");
		Assert.Equal("zh-Hans", language.Load());
		File.WriteAllText(Path.Combine(_folder, "language.json"), "{\"Language\":\"de\"}");
		Assert.Null(language.Load());

		var automation = new AutomationPreferences(Path.Combine(_folder, "automation.json"));
		automation.Save(true);
		Assert.True(automation.Load());

		var viewPath = Path.Combine(_folder, "view.json");
		File.WriteAllText(viewPath, "{\"View\":7}");
		Assert.Null(new ViewPreferences(viewPath).Load());
	}

	[Fact]
	public void ViewIsAskedOnceAndAnAutomaticStartNeverAsks()
	{
		var views = new ViewPreferences(Path.Combine(_folder, "view.json"));
		Assert.True(StartupLaunch.IsAutomatic(["--STARTUP"]));
		Assert.Equal(AppView.Simple, StartupLaunch.SelectView(true, views, () => throw new Exception(), _ => { }));
		Assert.Equal(AppView.Advanced, StartupLaunch.SelectView(false, views, () => AppView.Advanced, _ => { }));
		Assert.Equal(AppView.Advanced, StartupLaunch.SelectView(false, views, () => AppView.Simple, _ => { }));
	}

	[Fact]
	public void StartupCommandQuotesAbsolutePathsAndAddsTheAssemblyUnderDotnet()
	{
		Assert.Equal("\"C:\\Apps\\EcoMode.exe\" --startup", StartupLaunch.CreateCommand(@"C:\Apps\EcoMode.exe", ["ignored", "--x"]));
		Assert.Equal("\"/usr/bin/dotnet\" \"/apps/EcoMode.dll\" --startup",
			StartupLaunch.CreateCommand("/usr/bin/dotnet", ["/apps/EcoMode.dll"]));
		Assert.Throws<InvalidOperationException>(() => StartupLaunch.CreateCommand("EcoMode.exe", []));
		Assert.Throws<InvalidOperationException>(() => StartupLaunch.CreateCommand("/usr/bin/dotnet", [""]));
		Assert.Throws<InvalidOperationException>(() => StartupLaunch.CreateCommand("/" + new string('a', 260), []));
	}

	[Fact]
	public void StartupRegistrationWritesReadsAndRemovesTheRunValue()
	{
		var keyPath = @"Software\EcoModeTests";
		var command = "\"/apps/EcoMode.exe\" --startup";
		var registration = new WindowsStartupRegistration(Registry.CurrentUser, keyPath, () => command);
		try
		{
			Assert.Equal(new StartupRegistrationStatus(false, false), registration.Read());
			registration.SetEnabled(true);
			Assert.Equal(new StartupRegistrationStatus(true, true), registration.Read());
			command = "\"/other/EcoMode.exe\" --startup";
			Assert.Equal(new StartupRegistrationStatus(true, false), registration.Read());
			registration.SetEnabled(false);
			registration.SetEnabled(false);
			Assert.Equal(new StartupRegistrationStatus(false, false), registration.Read());
		}
		finally
		{
			Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
		}
	}

	[Fact]
	public void AutomaticEcoFollowsThePowerSourceAndYieldsToAHandChoiceUntilItChanges()
	{
		var battery = new BatterySnapshot(true, PowerConnection.Battery, 50, false, null, null);
		var plugged = battery with { Connection = PowerConnection.AC };
		var policy = new AutomaticEcoPolicy();
		Assert.Null(policy.DesiredState(battery, false));
		policy.Enabled = true;
		Assert.True(policy.DesiredState(battery, false));
		Assert.Null(policy.DesiredState(battery, true));
		Assert.False(policy.DesiredState(battery with { HasBattery = false }, false));
		Assert.Null(policy.DesiredState(BatterySnapshot.Unknown, false));

		policy.Override();
		Assert.Null(policy.DesiredState(battery, false));
		Assert.Null(policy.DesiredState(BatterySnapshot.Unknown, false));
		Assert.False(policy.DesiredState(plugged, false));
	}

	[Fact]
	public void DrainNeedsFiveMinutesOfUnbrokenDischarge()
	{
		var history = new BatteryHistory();
		void Add(int minutes, int percent, bool charging = false) => history.Add(TimeSpan.FromMinutes(minutes),
			DateTimeOffset.Now, new BatterySnapshot(true, PowerConnection.Battery, percent, charging, null, null), true);
		Add(0, 80);
		Add(2, 80);
		Add(4, 79);
		Assert.Null(history.DrainPercentPerHour);
		for (var minutes = 6; minutes <= 12; minutes += 2)
			Add(minutes, minutes == 12 ? 77 : 78);
		Assert.Equal(15, history.DrainPercentPerHour!.Value, 6);

		history.Break();
		Add(14, 76);
		Assert.Null(history.DrainPercentPerHour);
		Add(20, 75, charging: true);
		Assert.Null(history.DrainPercentPerHour);
	}

	[Fact]
	public void BatteryReadingMapsUnknownValuesToNulls()
	{
		var path = Path.Combine(_folder, "battery");
		Environment.SetEnvironmentVariable("ECOMODE_BATTERY", path);
		Assert.Equal(BatterySnapshot.Unknown, BatterySnapshot.Read());
		Directory.CreateDirectory(_folder);
		File.WriteAllText(path, "255 255 255 -1");
		Assert.Equal(BatterySnapshot.Unknown, BatterySnapshot.Read());
		File.WriteAllText(path, "1 128 255 -1");
		Assert.Equal(new BatterySnapshot(false, PowerConnection.AC, null, false, null, null), BatterySnapshot.Read());
		File.WriteAllText(path, "0 9 55 1800");
		Assert.Equal(new BatterySnapshot(true, PowerConnection.Battery, 55, true, TimeSpan.FromMinutes(30), null),
			BatterySnapshot.Read());
	}

	[Fact]
	public void SweepsComeAtMostOnceAMinuteUnlessForced()
	{
		var schedule = new ProcessSweepSchedule();
		Assert.True(schedule.Due(TimeSpan.FromSeconds(0), true));
		Assert.False(schedule.Due(TimeSpan.FromSeconds(50), true));
		Assert.True(schedule.Due(TimeSpan.FromSeconds(50), true, force: true));
		Assert.True(schedule.Due(TimeSpan.FromSeconds(110), true));
		Assert.False(schedule.Due(TimeSpan.FromSeconds(120), false));
		Assert.True(schedule.Due(TimeSpan.FromSeconds(130), true));
	}

	[Fact]
	public void OneInstanceRunsAndANonAdministratorRestartHandsOverOnlyWhenTheLaunchStarts()
	{
		var name = "EcoModeTests." + Guid.NewGuid();
		var messages = new List<MessageBoxIcon>();
		using (var first = StartupElevation.AcquireInstance(true, () => true, (_, icon) => messages.Add(icon), name))
		{
			Assert.NotNull(first);
			Assert.Null(StartupElevation.AcquireInstance(true, () => true, (_, icon) => messages.Add(icon), name));
			Assert.Null(StartupElevation.AcquireInstance(true, () => true, (_, icon) => messages.Add(icon), name,
				automaticStartup: true));
			Assert.Equal([MessageBoxIcon.Information], messages);
		}

		ProcessStartInfo? started = null;
		Assert.Null(StartupElevation.AcquireInstance(false, () => true, (_, icon) => messages.Add(icon), name,
			start => (started = start) is not null));
		Assert.Equal("runas", started!.Verb);
		using var kept = StartupElevation.AcquireInstance(false, () => true, (_, icon) => messages.Add(icon), name, _ => false);
		Assert.NotNull(kept);
		Assert.Equal(MessageBoxIcon.Warning, messages.Last());
	}
}
