using System.Security;
using System.Windows.Forms;

namespace ecomode;

/// <summary>
/// The one window: language, preset profiles, the advanced view's settings and start with Windows.
/// Captions are English here; Localizer.TranslateTree shows them in the current language.
/// </summary>
internal sealed class MainForm : Form
{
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

		ShowSettings();
		ShowStartup();
		ShowTexts();
		Localizer.LanguageChanged += ShowTexts;
		FormClosed += (_, _) => Localizer.LanguageChanged -= ShowTexts;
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
			ShowSettings();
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
