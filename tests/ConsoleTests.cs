/*
 * Drives the reactor console dialog of a control made by Program.Build(0.5f) through the stubbed
 * mouse input, and checks the messages, auto-throttle state, rod target and multiplayer watch
 * calls that follow. Click, drag, button-up and the MP flags are static and shared with the other
 * tests of the collection, so the constructor resets them for every test. Each test then sets its
 * input and calls Draw, which lays the window out in the 400 x 500 rect whose button and slider
 * positions the class comment gives.
 */
using System;
using System.Reflection;
using System.Text;
using Multiplayer.API;
using Rimatomics;
using UnityEngine;
using Verse;
using Xunit;

/// <summary>
/// Draws the reactor console's rods panel in a 400 x 500 rect, where the A/T button lies at
/// x 187..207, y 116..136, the rod slider at x 212..222, y 88..480 and the nudge slider at
/// x 192..202, y 186..381.
/// </summary>
[Collection("mod")]
public class ConsoleTests : ModTest
{
	readonly ReactorControl rc = Program.Build(0.5f);

	readonly Dialog_ReactorConsole dialog;

	public ConsoleTests()
	{
		dialog = new Dialog_ReactorConsole(rc);
		Input.Click = Input.Drag = null;
		Input.ButtonUp[0] = false;
		MP.InMultiplayer = MP.Outdated = false;
		MP.Watched.Clear();
	}

	void Draw() => dialog.DoWindowContents(new Rect(0f, 0f, 400f, 500f));

	[Fact]
	public void ATButtonEngagesOnlyARunningCoreWithItsOwnId()
	{
		// (197, 126) is the middle of the A/T button, so every Draw below counts as one click on
		// it.
		Input.Click = (197f, 126f);
		rc.LoomNet.Cores.Add(new reactorCore());
		Draw();
		Assert.Equal("AutothrotIDCount Alpha", Messages.Received[0]);
		// A second core on the net gives the core-count message; with one core again, a GreekID
		// that differs from the core's gives a mismatch instead.
		rc.LoomNet.Cores.RemoveAt(1);
		rc.GreekID = 1;
		Draw();
		Assert.Equal("CoreIdMismatch", Messages.Received[1]);
		rc.GreekID = 0;
		rc.CoreLink.IsShutdown = true;
		Draw();
		// A shut-down core adds no message and stays disengaged; once it runs, each click toggles
		// auto-throttle on and then off.
		Assert.Equal(2, Messages.Received.Count);
		Assert.False(rc.AutoThrottle);

		rc.CoreLink.IsShutdown = false;
		Draw();
		Assert.True(rc.AutoThrottle);
		Draw();
		Assert.False(rc.AutoThrottle);
	}

	[Fact]
	public void DraggingTheRodSliderSetsTheTargetAndDisengages()
	{
		rc.EngageAutoThrottle();
		// y 186 is 98 of the 392 pixels down the 88..480 track, a quarter, and the expected 0.75
		// shows that the top of the track is a full target.
		Input.Drag = (217f, 186f);
		Draw();
		Assert.Equal(0.75f, rc.CoreLink.TargetControlRodTo, 3);
		Assert.False(rc.AutoThrottle);
	}

	[Fact]
	public void HeldNudgeMovesTheTargetUntilReleased()
	{
		rc.EngageAutoThrottle();
		rc.CoreLink.TargetControlRodTo = 0.5f;
		// (197, 190) lies near the top of the 186..381 nudge track, which must give a positive
		// nudge that is added to the 0.5 target.
		Input.Drag = (197f, 190f);
		Draw();
		Assert.True(rc.CoreLink.nudgeVal > 0f);
		Assert.Equal(0.5f + rc.CoreLink.nudgeVal, rc.CoreLink.TargetControlRodTo);
		Assert.False(rc.AutoThrottle);

		Input.Drag = null;
		Input.ButtonUp[0] = true;
		Draw();
		Assert.Equal(0f, rc.CoreLink.nudgeVal);
	}

	[Fact]
	public void MultiplayerWatchesTheTargetAndAnOutdatedModGetsOnlyItsMessage()
	{
		MP.InMultiplayer = true;
		Draw();
		Assert.Equal(new[] { "begin", "reactorCore.TargetControlRodTo", "end" }, MP.Watched);

		MP.Outdated = true;
		Widgets.Drawn.Clear();
		Draw();
		// An outdated Multiplayer mod draws only its warning label and nothing of the panel.
		Assert.StartsWith("Your current version of Multiplayer", Assert.Single(Widgets.Drawn));
	}

	[Fact]
	public void PanelAndSbShowTheTarget()
	{
		rc.CoreLink.TargetControlRodTo = 0.25f;
		Draw();
		Assert.Contains("25.000%", Widgets.Drawn);
		// sb is private, so reflection reads the tooltip text the panel built for the 0.25 target.
		var sb = (StringBuilder)typeof(Dialog_ReactorConsole).GetField("sb", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
		Assert.Equal("critTargetRod" + Environment.NewLine + "25.0%" + Environment.NewLine, sb.ToString());
	}
}
