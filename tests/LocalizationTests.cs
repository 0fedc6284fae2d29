using System.Windows.Forms;
using Xunit;

namespace ecomode.Tests;

public sealed class LocalizationTests : IDisposable
{
	public void Dispose() => Localizer.SetLanguage("en");

	[Fact]
	public void EveryPresetGivesTheStateItsDescriptionPromises()
	{
		var states = ProfilePresets.All.ToDictionary(preset => preset.Id, preset => preset.CreateState());
		bool[] Flags(string id) => [states[id].IncludePowerPlan, states[id].IncludeEdge, states[id].IncludeChrome,
			states[id].IncludeGpuPref, states[id].IncludeEcoQos];
		Assert.Equal([false, false, false, true, true], Flags("balanced"));
		Assert.Equal([true, true, true, true, true], Flags("battery-saver"));
		foreach (var id in new[] { "gaming", "development", "production", "video-calls" })
			Assert.Equal([false, false, false, false, true], Flags(id));
		Assert.Empty(states["gaming"].BypassProcesses);
		Assert.Contains("dotnet.exe", states["development"].BypassProcesses);
		Assert.Contains("ffmpeg.exe", states["production"].BypassProcesses);
		Assert.Contains("Zoom.exe", states["video-calls"].BypassProcesses);
	}

	[Fact]
	public void MessagesAndPresetNamesFollowTheLanguage()
	{
		Localizer.SetLanguage("fr");
		Assert.Equal("Le préréglage Jeux est introuvable.", Localizer.Translate("The {0} preset is missing.", ProfilePresets.Get("gaming").Name));
		Localizer.SetLanguage("zh-Hans");
		Assert.Equal("缺少预设“视频通话”。", Localizer.Translate("The {0} preset is missing.", ProfilePresets.Get("video-calls").Name));
		Assert.StartsWith("EcoMode 正在以非管理员权限运行。\r\n\r\n以管理员身份", StartupElevation.Confirmation);
		Localizer.SetLanguage("es");
		Assert.Equal("Ahorro de batería", ProfilePresets.Get("battery-saver").Name);
	}

	[Fact]
	public void TranslateTreeSwitchesCatalogedCaptionsBackAndForthAndLeavesOthersAlone()
	{
		var menu = new ToolStripMenuItem("Save");
		menu.DropDownItems.Add("Language");
		var strip = new ToolStrip(menu);
		var root = new Panel { AccessibleName = "Preset profile" };
		root.Controls.AddRange([new Button { Text = "Apply" }, new Label { Text = "Not catalogued" }, strip]);

		Localizer.SetLanguage("fr");
		Localizer.TranslateTree(root);
		Assert.Equal(["Appliquer", "Not catalogued", ""], root.Controls.Cast<Control>().Select(control => control.Text));
		Assert.Equal("Profil prédéfini", root.AccessibleName);
		Assert.Equal("Enregistrer", menu.Text);
		Assert.Equal("Langue", menu.DropDownItems[0].Text);

		Localizer.SetLanguage("en");
		Localizer.TranslateTree(root);
		Assert.Equal("Apply", root.Controls[0].Text);
		Assert.Equal("Language", menu.DropDownItems[0].Text);
	}
}
