using System.Globalization;
using System.Security.Principal;
using System.Windows.Forms;

namespace ecomode;

static class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		ApplicationConfiguration.Initialize();
		Localizer.SetLanguage(new LanguagePreferences().Load() ?? Localizer.DetectLanguage(CultureInfo.CurrentUICulture));
		var automatic = StartupLaunch.IsAutomatic(args);
		// Held for the program's life; null means another instance runs or an elevated copy took over.
		using var instance = StartupElevation.AcquireInstance(
			new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator),
			() => MessageBox.Show(StartupElevation.Confirmation, "EcoMode", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
				== DialogResult.Yes,
			(text, icon) => MessageBox.Show(text, "EcoMode", MessageBoxButtons.OK, icon),
			automaticStartup: automatic);
		if (instance is null)
			return;

		var view = StartupLaunch.SelectView(automatic, new ViewPreferences(),
			() => MessageBox.Show(Localizer.Translate("Show every setting?\r\n\r\nYes opens the advanced view, No the simple one."),
				"EcoMode", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes ? AppView.Advanced : AppView.Simple,
			text => MessageBox.Show(text, "EcoMode", MessageBoxButtons.OK, MessageBoxIcon.Warning));
		Application.Run(new MainForm(view));
	}
}
