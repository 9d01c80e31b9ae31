/*
 * Gives the test classes a fresh start of the mod and checks ReactorControl's auto-throttle:
 * engaging and disengaging, the PID step each Tick takes from the working batteries, and the
 * faults that scram or disengage it. PIDController's three terms are also checked on their own.
 * ModTest clears the stub records of messages, typed text and drawn labels after the mod starts,
 * so assertions such as Messages.Received[0] see only what the test itself caused.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rimatomics;
using RimatomicsPIDAT;
using Verse;
using Xunit;

/// <summary>
/// Starts the mod as the game does, with a new settings folder and no input. The mod keeps static
/// state, so every test class that uses it is in the one collection "mod".
/// </summary>
public abstract class ModTest
{
	protected readonly PIDATMod mod;

	protected ModTest()
	{
		// A new folder per test keeps settings written by one test from being loaded by the next
		// Program.Start.
		Mod.SettingsFolder = Directory.CreateTempSubdirectory().FullName;
		mod = Program.Start();
		Messages.Received.Clear();
		Listing_Standard.Typed.Clear();
		Widgets.Drawn.Clear();
	}

	protected static string SaveFile => Path.Combine(Mod.SettingsFolder, "save.xml");

	/// <summary>Saves the reactor control as the game saves it and reads back what was written.</summary>
	protected static XElement Saved(ReactorControl rc)
	{
		Scribe.Save(SaveFile, rc.ExposeData);
		return XElement.Load(SaveFile);
	}
}

[Collection("mod")]
public class ReactorTests : ModTest
{
	[Fact]
	public void EngageNeedsAWorkingBattery()
	{
		ReactorControl rc = Program.Build(0.5f);
		rc.EngageAutoThrottle();
		Assert.True(rc.AutoThrottle);
		Assert.True(PIDAutoThrottle.rcDict.ContainsKey(rc));
		Assert.Equal("PID-AT ENABLED for reactor Alpha", Messages.Received.Single());

		// Both a control built with no battery and one whose only battery breaks must be refused.
		foreach (ReactorControl refused in new[] { Program.Build(), Program.Build(0.5f) })
		{
			refused.PowerComp.PowerNet.batteryComps.ForEach(b => b.parent.brokenDown = true);
			refused.EngageAutoThrottle();
			Assert.False(refused.AutoThrottle);
			Assert.StartsWith("Cannot enable PID-AT", Messages.Received.Last());
		}
	}

	[Fact]
	public void DisengageTurnsAutoThrottleOffOnce()
	{
		ReactorControl rc = Program.Build(0.5f);
		rc.EngageAutoThrottle();
		rc.DisengageAutoThrottle();
		rc.DisengageAutoThrottle();
		Assert.False(rc.AutoThrottle);
		Assert.Equal(new[] { "PID-AT ENABLED for reactor Alpha", "PID-AT DISABLED for reactor Alpha" }, Messages.Received);
	}

	[Fact]
	public void TickSetsTargetFromPidOnAverageOfWorkingBatteries()
	{
		ReactorControl rc = Program.Build(0.7f, 0.7f, 0f);
		rc.PowerComp.PowerNet.batteryComps[2].parent.brokenDown = true;
		rc.EngageAutoThrottle();
		rc.Tick();
		// Only the two 0.7 batteries count, so the error is 0.75 - 0.7 = 0.05 and the output is
		// 0.1 + 0.000002.
		Assert.Equal(2 * 0.05 + 0.00004 * 0.05, rc.CoreLink.TargetControlRodTo, 5);	// no derivative term on the first tick
		rc.PowerComp.PowerNet.batteryComps.ForEach(b => b.storedEnergy = 200f);
		rc.Tick();
		// At 200 stored the level reads 0.2, consistent with the 1000 capacity that the 720 in the
		// settings tests implies, so the error jumps from 0.05 to 0.55.
		Assert.Equal(0.6f, rc.CoreLink.TargetControlRodTo);	// 2 * 0.55 + 250 * 0.5 is over the effective cap
		rc.PowerComp.PowerNet.batteryComps.ForEach(b => b.storedEnergy = 800f);
		rc.Tick();
		// At 800 the error is -0.05, a change of -0.6 that makes the derivative term -150.
		Assert.Equal(0.001f, rc.CoreLink.TargetControlRodTo);	// a falling error drives the output below 0
	}

	[Fact]
	public void TickScramsOnEachFault()
	{
		// Each fault gets both the core and the control, since the battery fault lives on the
		// control's power net.
		var faults = new (Action<reactorCore, ReactorControl> make, string why)[]
		{
			((c, rc) => c.IsOverheating = true, "overheating"),
			((c, rc) => c.SteamNet.Turbines.Clear(), "no turbine connected to steam grid"),
			((c, rc) => c.ColdWaterNet.Turbines.Clear(), "no turbine connected to cold water grid"),
			((c, rc) => c.ColdWaterNet.CoolingCapacity = 0f, "no cooling capacity"),
			((c, rc) => rc.PowerComp.PowerNet.batteryComps.Clear(), "no battery capacity"),
		};
		foreach (var (make, why) in faults)
		{
			// A fresh build per fault is needed because a scram leaves the core shut down and
			// auto-throttle off.
			ReactorControl rc = Program.Build(0.5f);
			rc.EngageAutoThrottle();
			rc.CoreLink.TargetControlRodTo = 0.3f;
			make(rc.CoreLink, rc);
			rc.Tick();
			Assert.Equal("PID-AT: SCRAMMING reactor Alpha - " + why, Messages.Received.Last());
			Assert.True(rc.CoreLink.IsShutdown);
			Assert.Equal(0f, rc.CoreLink.TargetControlRodTo);
			Assert.False(rc.AutoThrottle);
		}
	}

	[Fact]
	public void TickDisengagesWithoutAWorkingBatteryOrACore()
	{
		ReactorControl rc = Program.Build(0.5f);
		rc.EngageAutoThrottle();
		rc.PowerComp.PowerNet.batteryComps[0].parent.brokenDown = true;
		rc.Tick();
		Assert.Equal("PID-AT DISABLED for reactor Alpha - no valid batteries on grid", Messages.Received.Last());
		// Losing every working battery also shuts the core down; the null core link test below
		// checks only the message and the disengaging.
		Assert.True(rc.CoreLink.IsShutdown);
		Assert.False(rc.AutoThrottle);

		rc = Program.Build(0.5f);
		rc.EngageAutoThrottle();
		rc.CoreLink = null;
		rc.Tick();
		Assert.Equal("PID-AT DISABLED for reactor Alpha - invalid reactor core link", Messages.Received.Last());
		Assert.False(rc.AutoThrottle);
	}
}

/// <summary>
/// Uses PIDController without the mod, so this class needs no collection.
/// </summary>
public class PIDControllerTests
{
	[Fact]
	public void IntegralGrowsOnlyNearTheSetpoint()
	{
		var pid = new PIDController(0, 1, 0) { Setpoint = 0.75 };
		// Errors are 0.05, 0.25, 0.05: the 0.25 error, far from the setpoint, adds nothing to the
		// sum, which goes 0.05, 0.05, 0.10.
		Assert.Equal(0.05, pid.Compute(0.70), 9);
		Assert.Equal(0.05, pid.Compute(0.50), 9);
		Assert.Equal(0.10, pid.Compute(0.70), 9);
	}

	[Fact]
	public void DerivativeIsTheChangeOfErrorPerCall()
	{
		var pid = new PIDController(0, 0, 1) { Setpoint = 0.75 };
		// Errors 0.05, 0.05, 0.15 give changes 0.05, 0, 0.10; the first change is measured from 0.
		Assert.Equal(0.05, pid.Compute(0.70), 9);
		Assert.Equal(0.00, pid.Compute(0.70), 9);
		Assert.Equal(0.10, pid.Compute(0.60), 9);
	}

	[Fact]
	public void ResetAndNewGainsClearTheErrorSum()
	{
		var pid = new PIDController(0, 1, 1) { Setpoint = 0.75 };
		pid.Compute(0.70);
		pid.Reset();
		Assert.Equal(0.05, pid.Compute(0.70), 9);	// the sum starts again and dError is 0
		pid.Derivative = 1;
		pid.Proportional = 0;
		// Assigning gains their current values keeps the sum, 0.05 + 0.05 = 0.10, while the
		// changed D below restarts it at 0.05.
		Assert.Equal(0.10, pid.Compute(0.70), 9);
		pid.Derivative = 2;
		Assert.Equal(0.05, pid.Compute(0.70), 9);
	}
}
