using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ecomode.Tests;

/// <summary>
/// Drives the window as Program builds it, with the application-data folder in a scratch folder.
/// </summary>
public sealed class MainFormTests : IDisposable
{
	private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
	private readonly List<string> _messages = [];
	private readonly MainForm _form;

	public MainFormTests()
	{
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
		_form = new MainForm(AppView.Advanced);
		_form.ShowMessage = _messages.Add;
	}

	public void Dispose()
	{
		_form.Dispose();
		Localizer.SetLanguage("en");
		if (Directory.Exists(_folder))
			Directory.Delete(_folder, recursive: true);
	}

	private IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(control => All(control).Prepend(control));

	private T Find<T>(string text) where T : Control => All(_form).OfType<T>().Single(control => control.Text == text);

	private static void Raise(Control control, string method) => control.GetType()
		.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(EventArgs)], null)!
		.Invoke(control, [EventArgs.Empty]);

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
