using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ecomode;

/// <summary>
/// The one window: eco mode and its automation, language, preset profiles, the advanced view's
/// settings and start with Windows. A 10-second tick reads the battery, switches eco mode and sweeps.
/// Captions are English here; Localizer.TranslateTree shows them in the current language.
/// </summary>
internal sealed class MainForm : Form
{
	private readonly CheckBox _eco = Box("Eco mode");
	private readonly CheckBox _automatic = Box("Turn on eco mode automatically on battery");
	private readonly Label _status = new() { AutoSize = true };
	private readonly ComboBox _language = new() { DropDownStyle = ComboBoxStyle.DropDownList };
	private readonly ComboBox _presets = new()
	{
		DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Preset profile", Width = 300
	};
	private readonly Label _description = new() { AutoSize = true, MaximumSize = new(420, 0) };
	private readonly CheckBox _powerPlan = Box("Power plan");
	private readonly CheckBox _edge = Box("Edge policies");
	private readonly CheckBox _chrome = Box("Chrome policies");
	private readonly CheckBox _gpuPref = Box("GPU preferences");
	private readonly CheckBox _ecoQos = Box("EcoQoS for background processes");
	private readonly TextBox _gpuApps = Lines();
	private readonly TextBox _bypass = Lines();
	private readonly CheckBox _startup = Box("Start with Windows");
	private readonly IStartupRegistration _registration = new WindowsStartupRegistration();
	private AppState _state = AppState.Load();
	private readonly AutomationPreferences _automation = new();
	private readonly AutomaticEcoPolicy _policy = new();
	private readonly BatteryHistory _history = new();
	private readonly ProcessSweepSchedule _sweeps = new();
	private readonly Stopwatch _clock = Stopwatch.StartNew();
	private readonly System.Windows.Forms.Timer _timer = new() { Interval = 10_000 };
	private bool _ecoByHand;

	/// <summary>
	/// Shows a failure's message.
	/// </summary>
	internal Action<string> ShowMessage = text =>
		MessageBox.Show(text, "EcoMode", MessageBoxButtons.OK, MessageBoxIcon.Warning);

	public MainForm(AppView view)
	{
		Text = "EcoMode";
		AutoSize = true;
		var layout = new FlowLayoutPanel
		{
			FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new(8)
		};
		layout.Controls.AddRange([
			_eco, _automatic, _status,
			Caption("Language"), _language,
			Caption("Preset profile"), _presets, _description, Command("Apply", () => Save(SelectedPreset.CreateState))
		]);
		if (view == AppView.Advanced)
			layout.Controls.AddRange([
				_powerPlan, _edge, _chrome, _gpuPref, _ecoQos,
				Caption("GPU applications, one .exe path a line"), _gpuApps,
				Caption("Bypass list, one process a line"), _bypass,
				Command("Save", () => Save(() => new AppState
				{
					IncludePowerPlan = _powerPlan.Checked,
					IncludeEdge = _edge.Checked,
					IncludeChrome = _chrome.Checked,
					IncludeGpuPref = _gpuPref.Checked,
					IncludeEcoQos = _ecoQos.Checked,
					GpuPrefApps = _gpuApps.Lines,
					BypassProcesses = _bypass.Lines
				}))
			]);
		layout.Controls.Add(_startup);
		Controls.Add(layout);

		_language.Items.AddRange(Localizer.Languages.ToArray());
		// Picking a language saves it first, so a failed save leaves the window as it was.
		_language.SelectionChangeCommitted += (_, _) =>
		{
			var code = ((AppLanguage)_language.SelectedItem).Code;
			if (Try(() => new LanguagePreferences().Save(code)))
				Localizer.SetLanguage(code);
			else
				ShowTexts();
		};
		_presets.SelectedIndexChanged += (_, _) => _description.Text = (_presets.SelectedItem as ProfilePreset)?.Description;
		_startup.Click += (_, _) =>
		{
			Try(() => _registration.SetEnabled(_startup.Checked));
			ShowStartup();
		};
		_automatic.Checked = _policy.Enabled = _automation.Load();
		_automatic.Click += (_, _) =>
		{
			if (Try(() => _automation.Save(_automatic.Checked)))
			{
				_policy.Enabled = _automatic.Checked;
				_policy.Resume();
			}
			else
				_automatic.Checked = _policy.Enabled;
		};
		// Eco turned on by hand stays on; turned off by hand, automation waits for the next power source.
		_eco.Click += (_, _) =>
		{
			_ecoByHand = _eco.Checked;
			if (!_eco.Checked)
				_policy.Override();
			SetEco(_eco.Checked);
		};

		ShowSettings();
		ShowStartup();
		ShowTexts();
		Localizer.LanguageChanged += ShowTexts;
		SystemEvents.PowerModeChanged += OnPowerModeChanged;
		FormClosed += (_, _) =>
		{
			Localizer.LanguageChanged -= ShowTexts;
			SystemEvents.PowerModeChanged -= OnPowerModeChanged;
			_timer.Dispose();
		};
		Tick();
		_timer.Tick += (_, _) => Tick();
		_timer.Start();
	}

	internal void Tick()
	{
		var battery = BatterySnapshot.Read();
		_history.Add(_clock.Elapsed, DateTimeOffset.Now, battery, _eco.Checked);
		if (_policy.DesiredState(battery, _ecoByHand) is { } desired && desired != _eco.Checked)
			SetEco(desired);
		SweepIfDue();
		ShowStatus();
	}

	private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
	{
		// Elapsed time does not show a sleep, so the history must not span it.
		if (e.Mode == PowerModes.Resume)
			_history.Break();
	}

	private void SetEco(bool on)
	{
		_eco.Checked = on;
		// Off, Due forgets the last sweep and the EcoQoS that sweeps gave is lifted once.
		SweepIfDue(force: true);
		if (!on)
			Sweep(false);
	}

	private void SweepIfDue(bool force = false)
	{
		if (_sweeps.Due(_clock.Elapsed, _eco.Checked && _state.IncludeEcoQos, force))
			Sweep(true);
	}

	/// <summary>
	/// Sets or lifts EcoQoS on every process but this one and the bypass list. A process that can't be
	/// opened, or has gone, is skipped.
	/// </summary>
	private void Sweep(bool on)
	{
		var throttling = new NativeMethods.PROCESS_POWER_THROTTLING_STATE
		{
			Version = 1,
			ControlMask = NativeMethods.PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
			StateMask = on ? NativeMethods.PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0
		};
		foreach (var process in Process.GetProcesses())
		{
			using (process)
			{
				try
				{
					if (process.Id == Environment.ProcessId
						|| _state.BypassProcesses.Contains(process.ProcessName + ".exe", StringComparer.OrdinalIgnoreCase))
						continue;
				}
				catch (InvalidOperationException)
				{
					// The process ended after the list was taken, and its name is gone with it.
					continue;
				}
				var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_SET_INFORMATION, false, process.Id);
				if (handle == IntPtr.Zero)
					continue;
				NativeMethods.SetProcessInformation(handle, NativeMethods.ProcessPowerThrottling, ref throttling,
					Marshal.SizeOf(throttling));
				NativeMethods.CloseHandle(handle);
			}
		}
	}

	private void ShowStatus()
	{
		var battery = _history.Samples.LastOrDefault()?.Battery ?? BatterySnapshot.Unknown;
		List<string> parts = [Localizer.Translate(battery.Connection switch
		{
			PowerConnection.Battery => "On battery",
			PowerConnection.AC => "Plugged in",
			_ => "Power source unknown"
		})];
		if (battery.Percent is { } percent)
			parts.Add(Localizer.Translate("Battery {0}%", percent));
		if (_history.DrainPercentPerHour is { } drain)
			parts.Add(Localizer.Translate("Using {0:0.0}% an hour", drain));
		_status.Text = string.Join(", ", parts);
	}

	private ProfilePreset SelectedPreset => (ProfilePreset)_presets.SelectedItem;

	private void ShowTexts()
	{
		Localizer.TranslateTree(this);
		_language.SelectedItem = Localizer.Languages.First(language => language.Code == Localizer.Language);
		// Preset names come from ToString, so the items are added again to show the new language.
		var preset = Math.Max(_presets.SelectedIndex, 0);
		_presets.Items.Clear();
		_presets.Items.AddRange(ProfilePresets.All.ToArray());
		_presets.SelectedIndex = preset;
		ShowStatus();
	}

	private void ShowSettings()
	{
		_powerPlan.Checked = _state.IncludePowerPlan;
		_edge.Checked = _state.IncludeEdge;
		_chrome.Checked = _state.IncludeChrome;
		_gpuPref.Checked = _state.IncludeGpuPref;
		_ecoQos.Checked = _state.IncludeEcoQos;
		_gpuApps.Lines = _state.GpuPrefApps;
		_bypass.Lines = _state.BypassProcesses;
	}

	private void ShowStartup()
	{
		var status = _registration.Read();
		_startup.Checked = status.Enabled && status.UsesCurrentCopy;
	}

	/// <summary>
	/// Saves the settings that create gives and shows them, or shows why not and keeps the old ones.
	/// </summary>
	private void Save(Func<AppState> create)
	{
		if (Try(() =>
			{
				var state = create();
				state.Save();
				_state = state;
			}))
		{
			ShowSettings();
			SweepIfDue(force: true);
		}
	}

	private bool Try(Action action)
	{
		try
		{
			action();
			return true;
		}
		catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException
			or UnauthorizedAccessException or SecurityException)
		{
			ShowMessage(ex.Message);
			return false;
		}
	}

	private static Label Caption(string text) => new() { Text = text, AutoSize = true };

	private static CheckBox Box(string text) => new() { Text = text, AutoSize = true };

	private static TextBox Lines() => new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 420, Height = 60 };

	private static Button Command(string text, Action click)
	{
		var button = new Button { Text = text, AutoSize = true };
		button.Click += (_, _) => click();
		return button;
	}
}
