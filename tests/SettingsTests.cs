using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rimatomics;
using RimatomicsPIDAT;
using UnityEngine;
using Verse;
using Xunit;

[Collection("mod")]
public class SettingsTests : ModTest
{
	static float[] Values() => new[] { PIDATMod.settings.batterySetpoint, PIDATMod.settings.pidGainP, PIDATMod.settings.pidGainI, PIDATMod.settings.pidGainD };

	[Fact]
	public void LoadReadsTheSettingsFile()
	{
		Assert.Equal(new[] { 0.75f, 2f, 0.00004f, 250f }, Values());
		PIDATMod.settings.batterySetpoint = 0.5f;
		PIDATMod.settings.pidGainP = 3f;
		mod.WriteSettings();
		Program.Start();
		Assert.Equal(new[] { 0.5f, 3f, 0.00004f, 250f }, Values());

		// A file holding only pidGainP gives that value and the defaults for the rest.
		File.WriteAllText(Directory.GetFiles(Mod.SettingsFolder).Single(), "<saved><pidGainP>3</pidGainP></saved>");
		Program.Start();
		Assert.Equal(new[] { 0.75f, 3f, 0.00004f, 250f }, Values());
	}

	[Fact]
	public void SettingsWindowTakesTypedNumbersWithinBounds()
	{
		Assert.Equal("Rimatomics PID-AT", mod.SettingsCategory());
		Listing_Standard.Typed["Battery level setpoint: "] = "0.6";
		Listing_Standard.Typed["Proportional gain: "] = "2E+10";
		Listing_Standard.Typed["Integral gain: "] = "abc";
		Listing_Standard.Typed["Derivative gain: "] = "";
		mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 400f));
		// 2E+10 is clamped to the 1E+09 maximum, and "abc" and "" leave their values as they were;
		// the labels show the typed text, or the value when nothing was typed.
		Assert.Equal(new[] { 0.6f, 1E+09f, 0.00004f, 250f }, Values());
		Assert.Equal(new[] { "Battery level setpoint: 0.6", "Proportional gain: 2E+10", "Integral gain: abc", "Derivative gain: 250" }, Widgets.Drawn);
	}

	[Fact]
	public void WriteSettingsUpdatesEveryLiveController()
	{
		ReactorControl rc = Program.Build(0.7f), other = Program.Build(0.7f);
		rc.EngageAutoThrottle();
		rc.Tick();
		other.Tick();
		PIDATMod.settings.batterySetpoint = 0.8f;
		mod.WriteSettings();
		// Changing only the setpoint keeps the 0.05 error sum of the first tick, while a changed
		// gain below clears it to 0.
		Assert.Equal(0.05, (double)Saved(rc).Element("errorSum"), 6);
		Assert.Equal(0.8f, PIDAutoThrottle.rcDict[other].Setpoint);

		PIDATMod.settings.pidGainI = 0.001f;
		mod.WriteSettings();
		Assert.Equal(0.0, (double)Saved(rc).Element("errorSum"));
		Assert.Equal(0.001f, PIDAutoThrottle.rcDict[other].Integral);
	}

	[Fact]
	public void GameSaveKeepsThePidState()
	{
		ReactorControl rc = Program.Build(0.7f);
		rc.EngageAutoThrottle();
		rc.Tick();
		rc.PowerComp.PowerNet.batteryComps[0].storedEnergy = 720f;
		rc.Tick();
		XElement saved = Saved(rc);
		// After errors 0.05 and then 0.75 - 0.72 = 0.03, the saved values include that last error,
		// the sum 0.08 and the change -0.02.
		Assert.Equal(new[] { 0.03, 0.08, 0.03, -0.02 }, saved.Elements().Select(e => System.Math.Round((double)e, 6)));

		ReactorControl loaded = Program.Build();
		Scribe.Load(SaveFile, loaded.ExposeData);
		// Loading into a fresh control and saving again must write exactly the same XML.
		Assert.Equal(saved.ToString(), Saved(loaded).ToString());
	}
}
