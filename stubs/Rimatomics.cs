// Stand-in for Rimatomics, the reactor mod that this mod patches: a reactor control, its core, the
// steam and cold-water nets with their turbines, and the reactor console.
using System.Collections.Generic;
using System.Text;
using RimWorld;
using UnityEngine;
using Verse;

namespace Rimatomics
{
	public class reactorCore
	{
		public int GreekID, overheating;

		public bool IsOverheating, IsShutdown;

		public float MaxPowerPossible, TargetControlRodTo, RealTempPct, postReturnTemp, RealControlRodPosition, nudgeVal;

		public SteamNet SteamNet;

		public ColdWaterNet ColdWaterNet;

		/// <summary>Shuts the core down and drops the rods to no flux.</summary>
		public void SCRAM()
		{
			IsShutdown = true;
			TargetControlRodTo = 0f;
		}
	}

	public class SteamNet
	{
		public List<Turbine> Turbines = new();
	}

	public class ColdWaterNet
	{
		public List<Turbine> Turbines = new();

		public float CoolingCapacity;
	}

	public class Turbine
	{
		public float GenerationCapacity;

		public ColdWaterNet CoolingNet;
	}

	public class LoomNet
	{
		public List<reactorCore> Cores = new();
	}

	public class ReactorControl : Building
	{
		public bool AutoThrottle;

		public int GreekID;

		public reactorCore CoreLink;

		public LoomNet LoomNet = new();

		public CompPower powerComp => PowerComp;

		public void EngageAutoThrottle() => AutoThrottle = true;

		public void DisengageAutoThrottle() => AutoThrottle = false;

		public override void Tick() { }

		public override void ExposeData() { }
	}

	public static class greekAlpha
	{
		public static readonly string[] alphas = { "Alpha", "Beta", "Gamma", "Delta", "Epsilon", "Zeta", "Eta", "Theta", "Iota", "Kappa", "Lambda", "Mu",
			"Nu", "Xi", "Omicron", "Pi", "Rho", "Sigma", "Tau", "Upsilon", "Phi", "Chi", "Psi", "Omega" };

		public static string getAlpha(int id) => alphas[id];
	}

	public static class GraphicsCache
	{
		public static Texture2D coldRods = new(), warmRods = new(), controlRods = new(), UIatom = new();
	}

	public static class DubUtils
	{
		/// <summary>The value under a drag inside the rect, from topValue at its top to bottomValue at its bottom.</summary>
		public static float VerticalSlider(Rect rect, float value, float topValue, float bottomValue, float roundTo) =>
			rect.Contains(Input.Drag) ? topValue + (bottomValue - topValue) * (Input.Drag.Value.y - rect.y) / rect.height : value;
	}

	public class Dialog_ReactorConsole
	{
		public ReactorControl rc;

		public reactorCore reactor;

		StringBuilder sb = new();

		public Dialog_ReactorConsole(ReactorControl rc)
		{
			this.rc = rc;
			reactor = rc.CoreLink;
		}

		public void DoWindowContents(Rect inRect) => DrawRods(inRect);

		void DrawRods(Rect rect) { }
	}
}
