using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ecomode.Tests;

/// <summary>
/// Drives the window as Program builds it, with the application-data folder and the stand-in's battery
/// file in a scratch folder, and standard output (where the stand-in shows EcoQoS) captured.
/// </summary>
public sealed class MainFormTests : IDisposable
{
	private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
	private readonly List<string> _messages = [];
	private readonly TextWriter _console = Console.Out;
	private readonly StringWriter _output = new();
	private readonly MainForm _form;

	public MainFormTests()
	{
		Directory.CreateDirectory(_folder);
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
		Environment.SetEnvironmentVariable("ECOMODE_BATTERY", Path.Combine(_folder, "battery"));
		Console.SetOut(_output);
		_form = new MainForm(AppView.Advanced);
		_form.ShowMessage = _messages.Add;
		_form.Show();
	}

	public void Dispose()
	{
		_form.Close();
		Console.SetOut(_console);
		Localizer.SetLanguage("en");
		if (Directory.Exists(_folder))
			Directory.Delete(_folder, recursive: true);
	}

	private IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(control => All(control).Prepend(control));

	private T Find<T>(string text) where T : Control => All(_form).OfType<T>().Single(control => control.Text == text);

	private static void Raise(Control control, string method) => control.GetType()
		.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(EventArgs)], null)!
		.Invoke(control, [EventArgs.Empty]);

	private void Tick(string battery)
	{
		File.WriteAllText(Path.Combine(_folder, "battery"), battery);
		_form.Tick();
	}

	[Fact]
	public void OnBatteryAutomationTurnsEcoOnAndSweepsAllButThisProgramAndTheBypassList()
	{
		using var bypassed = Process.Start("sleep", "60");
		using var other = Process.Start("tail", "-f /dev/null");
		try
		{
			All(_form).OfType<TextBox>().Last().Text = "SLEEP.exe";
			Raise(Find<Button>("Save"), "OnClick");
			Raise(Find<CheckBox>("Turn on eco mode automatically on battery"), "OnClick");
			Tick("0 1 80 3600");
			Assert.True(Find<CheckBox>("Eco mode").Checked);
			Find<Label>("On battery, Battery 80%");
			Tick("1 1 80 -1");
			Assert.False(Find<CheckBox>("Eco mode").Checked);
		}
		finally
		{
			bypassed.Kill();
			other.Kill();
		}
		var lines = _output.ToString().Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries);
		Assert.Contains($"EcoQoS on {other.Id}", lines);
		Assert.Contains($"EcoQoS off {other.Id}", lines);
		Assert.DoesNotContain($"EcoQoS on {bypassed.Id}", lines);
		Assert.DoesNotContain($"EcoQoS on {Process.GetCurrentProcess().Id}", lines);
		Assert.True(new AutomationPreferences().Load());
	}

	[Fact]
	public void AHandChoiceHoldsUntilThePowerSourceChanges()
	{
		var eco = Find<CheckBox>("Eco mode");
		Raise(Find<CheckBox>("Turn on eco mode automatically on battery"), "OnClick");
		Tick("0 1 80 3600");
		Raise(eco, "OnClick");
		Tick("0 1 79 3600");
		Assert.False(eco.Checked);
		Tick("1 9 79 -1");
		Raise(eco, "OnClick");
		Tick("1 9 80 -1");
		Assert.True(eco.Checked);
		Raise(eco, "OnClick");
		Tick("1 9 80 -1");
		Assert.False(eco.Checked);
		Tick("0 1 80 3600");
		Assert.True(eco.Checked);
	}

	[Fact]
	public void PickingFrenchRetranslatesTheWindowAndIsRemembered()
	{
		var language = All(_form).OfType<ComboBox>().First();
		language.SelectedIndex = 1;
		Raise(language, "OnSelectionChangeCommitted");
		Assert.Equal("fr", Localizer.Language);
		Assert.Equal("fr", new LanguagePreferences().Load());
		Find<Button>("Appliquer");
		Find<Label>("Profil prédéfini");
		Find<Label>(ProfilePresets.Get("balanced").Description);
		Assert.Equal("Équilibré", All(_form).OfType<ComboBox>().Last().Text);
	}

	[Fact]
	public void ApplyingAPresetSavesAndShowsItsSettings()
	{
		All(_form).OfType<ComboBox>().Last().SelectedIndex = 2;
		Raise(Find<Button>("Apply"), "OnClick");
		Assert.False(AppState.Load().IncludeGpuPref);
		Assert.False(Find<CheckBox>("GPU preferences").Checked);
	}

	[Fact]
	public void ABadGpuPathIsRefusedAndTheSavedSettingsStay()
	{
		Raise(Find<Button>("Save"), "OnClick");
		var saved = File.ReadAllText(AppState.ConfigPath);
		All(_form).OfType<TextBox>().First().Text = "chrome.exe";
		Raise(Find<Button>("Save"), "OnClick");
		Assert.Equal([Localizer.Translate("GPU applications must be absolute paths to .exe files.")], _messages);
		Assert.Equal(saved, File.ReadAllText(AppState.ConfigPath));
	}

	[Fact]
	public void TheStartupBoxWritesAndRemovesTheRunValue()
	{
		var box = Find<CheckBox>("Start with Windows");
		try
		{
			Raise(box, "OnClick");
			Assert.True(box.Checked);
			Assert.Equal(StartupLaunch.CurrentCommand(), Registry.CurrentUser.OpenSubKey(WindowsStartupRegistration.RunKey)!
				.GetValue(WindowsStartupRegistration.ValueName));
			Raise(box, "OnClick");
			Assert.False(box.Checked);
			Assert.Null(Registry.CurrentUser.OpenSubKey(WindowsStartupRegistration.RunKey)!.GetValue(WindowsStartupRegistration.ValueName));
		}
		finally
		{
			new WindowsStartupRegistration().SetEnabled(false);
		}
	}
}
