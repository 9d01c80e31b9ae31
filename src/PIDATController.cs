using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Rimatomics;
using System.Text;
using Multiplayer.API;

namespace RimatomicsPIDAT
{ 
	/*
	 * This class provides the core autothrottle functionality. In terms of behavior, it more or less
	 * emulates the reactor control screen of Rimatomics with an autothrottle system with setpoint
	 * control.
	 */
	[StaticConstructorOnStartup]
	public static class PIDAutoThrottle
	{
		/// <summary>
		/// Lower bound for the rod target the tick writes. PID output below it is raised to it, so
		/// the autothrottle never commands a target of 0.
		/// </summary>
		const double MIN_ROD_SETTING = 0.001;

		/// <summary>
		/// One controller per reactor control, created lazily by CheckForRC. Entries keep integral
		/// and derivative state between ticks.
		/// </summary>
		public static readonly Dictionary<ReactorControl, PIDController> rcDict = new Dictionary<ReactorControl, PIDController>();

		/// <summary>
		/// Shared by all reactors and recounted before each use, so it holds no state between
		/// calls.
		/// </summary>
		static int batteryCount = 0;

		/*
		 * Harmony patch to apply prefix and postfix methods onto Rimatomics reactors
		 */
		static PIDAutoThrottle()
		{
			Log.Message($"Rimatomics PID-AT {Assembly.GetExecutingAssembly().GetName().Version}");

			Harmony harmony = new Harmony("com.PIDAutoThrottle");

			MethodInfo engageMethod = AccessTools.Method(typeof(ReactorControl), nameof(ReactorControl.EngageAutoThrottle), null, null);
			MethodInfo disengageMethod = AccessTools.Method(typeof(ReactorControl), nameof(ReactorControl.DisengageAutoThrottle), null, null);
			MethodInfo rcTickMethod = AccessTools.Method(typeof(ReactorControl), nameof(ReactorControl.Tick), null, null);
			MethodInfo dataExposeMethod = AccessTools.Method(typeof(ReactorControl), nameof(ReactorControl.ExposeData), null, null);
			MethodInfo drawRodsMethod = AccessTools.Method(typeof(Dialog_ReactorConsole), "DrawRods");

			MethodInfo engagePrefixMethod = AccessTools.Method(typeof(PIDAutoThrottle), nameof(RCEngageATPrefix), null, null);
			MethodInfo disengagePrefixMethod = AccessTools.Method(typeof(PIDAutoThrottle), nameof(RCDisengageATPrefix), null, null);
			MethodInfo rcTickPostfixMethod = AccessTools.Method(typeof(PIDAutoThrottle), nameof(RCTickPostfix), null, null);
			MethodInfo exposeDataPostfixMethod = AccessTools.Method(typeof(PIDAutoThrottle), nameof(RCExposeDataPostfix), null, null);
			MethodInfo drawRodsPrefixMethod = AccessTools.Method(typeof(PIDAutoThrottle), nameof(DrawRodsPrefix), null, null);

			harmony.Patch(engageMethod, new HarmonyMethod(engagePrefixMethod), null, null);
			harmony.Patch(disengageMethod, new HarmonyMethod(disengagePrefixMethod), null, null);
			harmony.Patch(rcTickMethod, null, new HarmonyMethod(rcTickPostfixMethod), null);
			harmony.Patch(dataExposeMethod, null, new HarmonyMethod(exposeDataPostfixMethod), null);
			harmony.Patch(drawRodsMethod, new HarmonyMethod(drawRodsPrefixMethod), null, null);
		}

        // Telling the reactor control to engage the autothrottle, we instead replace with our own code here
        public static bool RCEngageATPrefix(ReactorControl __instance)
        {
            // Returning false skips the original engage method entirely. AutoThrottle is set only
            // if the power net has at least one battery that is not broken down.
            if (!__instance.AutoThrottle)
            {
                PowerNet pwrNet = __instance.powerComp.PowerNet;
				lock(pwrNet) {
					batteryCount = 0;
					foreach (CompPowerBattery pcb in __instance.PowerComp.PowerNet.batteryComps)
					{
						if (pcb.parent.IsBrokenDown()) continue;
						batteryCount++;
					}
					if(batteryCount > 0) {
						Messages.Message("PID-AT ENABLED for reactor " + greekAlpha.alphas[__instance.GreekID], MessageTypeDefOf.NeutralEvent);
						CheckForRC(__instance);
						// Reset clears errorSum and lastError, so the first tick after engaging
						// has no derivative term.
						rcDict[__instance].Reset();
						__instance.AutoThrottle = true;
					}
					else {
						Messages.Message("Cannot enable PID-AT: need at least one battery connected to the grid", MessageTypeDefOf.NeutralEvent);
					}
				}
            }
            // Returning false skips the original method whatever AutoThrottle was.
            return false;
        }
        
        // Do the same thing with disengaging the autothrottle
        public static bool RCDisengageATPrefix(ReactorControl __instance)
        {
            if (__instance.AutoThrottle)
            {
                Messages.Message("PID-AT DISABLED for reactor " + greekAlpha.alphas[__instance.GreekID], MessageTypeDefOf.NeutralEvent);

                __instance.AutoThrottle = false;
            }
            return false;
        }

        // Do the actual autothrottle things after the reactor control tick, updating rod setting according to battery percentage
        public static void RCTickPostfix(ReactorControl __instance)
        {
            // Runs before the null check; CheckForRC ignores null.
            CheckForRC(__instance);
			if(__instance == null || !__instance.AutoThrottle) return;

			// Make sure we have a valid reactor core before reading it
			if(__instance.CoreLink == null) {
				Messages.Message("PID-AT DISABLED for reactor " + greekAlpha.alphas[__instance.GreekID] + " - invalid reactor core link", MessageTypeDefOf.NegativeEvent);
				__instance.AutoThrottle = false;
				return;
			}

			// Check for overheat
			if(__instance.CoreLink.IsOverheating) {
				Messages.Message("PID-AT: SCRAMMING reactor " + greekAlpha.alphas[__instance.GreekID] + " - overheating", MessageTypeDefOf.NegativeEvent);
				__instance.CoreLink.IsShutdown = true;
				__instance.AutoThrottle = false;
				__instance.CoreLink?.SCRAM();
				return;
			}

			// Integrity checks below to make sure we're not compiling a PID-AT call with something that's going to crash
			// Check steam net
			SteamNet steamNet = __instance.CoreLink.SteamNet;
			lock(steamNet) {
				if(__instance.CoreLink.SteamNet.Turbines.Count == 0) {
					Messages.Message("PID-AT: SCRAMMING reactor " + greekAlpha.alphas[__instance.GreekID] + " - no turbine connected to steam grid", MessageTypeDefOf.NegativeEvent);
					__instance.CoreLink.IsShutdown = true;
					__instance.AutoThrottle = false;
					__instance.CoreLink?.SCRAM();
					return;
				}
				
				// Add up all generation capacities from all connected turbines
				rcDict[__instance].turbineCap = 0;
				foreach(Turbine turbine in __instance.CoreLink.SteamNet.Turbines) {
					rcDict[__instance].turbineCap += turbine.GenerationCapacity;
				}

				// Since the steam net acts as a single volume, we just have to grab the cooling capacity from the first turbine
				rcDict[__instance].coolingCap = __instance.CoreLink.SteamNet.Turbines[0].CoolingNet.CoolingCapacity;
			}
			// Check cold water net
			ColdWaterNet coldWaterNet = __instance.CoreLink.ColdWaterNet;
			lock(coldWaterNet) {
				if(__instance.CoreLink.ColdWaterNet.Turbines.Count == 0) {
					Messages.Message("PID-AT: SCRAMMING reactor " + greekAlpha.alphas[__instance.GreekID] + " - no turbine connected to cold water grid", MessageTypeDefOf.NegativeEvent);
					__instance.CoreLink.IsShutdown = true;
					__instance.AutoThrottle = false;
					__instance.CoreLink?.SCRAM();
					return;
				}
			}

			// Don't do anything if cooling cap is zero
			if(rcDict[__instance].coolingCap == 0) {
				Messages.Message("PID-AT: SCRAMMING reactor " + greekAlpha.alphas[__instance.GreekID] + " - no cooling capacity", MessageTypeDefOf.NegativeEvent);
				__instance.CoreLink.IsShutdown = true;
				__instance.AutoThrottle = false;
				
				__instance.CoreLink?.SCRAM();
				return;
			}

			// Max effective cap is proportional to turbine generation cap, cooling cap, or 1, whichever is smallest
			rcDict[__instance].effectiveCap = Math.Min(Math.Min(rcDict[__instance].turbineCap / __instance.CoreLink.MaxPowerPossible, rcDict[__instance].coolingCap / __instance.CoreLink.MaxPowerPossible), 1);

			PowerNet pwrNet = __instance.PowerComp.PowerNet;
			lock(pwrNet) {
				// Cleared before summing so the average covers only this tick.
				rcDict[__instance].batPct = 0;
				// Integrity check to see if there are any valid batteries on the net
				if(__instance.PowerComp.PowerNet.batteryComps == null || __instance.PowerComp.PowerNet.batteryComps.Count == 0) {
					Messages.Message("PID-AT: SCRAMMING reactor " + greekAlpha.alphas[__instance.GreekID] + " - no battery capacity", MessageTypeDefOf.NegativeEvent);
					__instance.CoreLink.IsShutdown = true;
					__instance.AutoThrottle = false;
					__instance.CoreLink?.SCRAM();
					return;
				}

				// Iterate through all batteries on the grid and add up their charge pct
				batteryCount = 0;
				foreach (CompPowerBattery compPowerBattery in __instance.PowerComp.PowerNet.batteryComps)
				{
					if (compPowerBattery.parent.IsBrokenDown()) continue;
					rcDict[__instance].batPct += compPowerBattery.StoredEnergyPct;
					batteryCount++;
				}

				// Another check to make sure we don't have a bunch of broken down batteries
				if(batteryCount == 0) {
					Messages.Message("PID-AT DISABLED for reactor " + greekAlpha.alphas[__instance.GreekID] + " - no valid batteries on grid", MessageTypeDefOf.NegativeEvent);
					__instance.CoreLink.IsShutdown = true;
					__instance.AutoThrottle = false;
					return;
				}

				// Set the battery percent to the average of all the battery storage pcts on the grid
				rcDict[__instance].batPct /= batteryCount;
				rcDict[__instance].pidOut = rcDict[__instance].Compute(rcDict[__instance].batPct);
			}

			// Clamp the pidOut within appropriate values
			if(rcDict[__instance].pidOut < MIN_ROD_SETTING) { 
				rcDict[__instance].pidOut = MIN_ROD_SETTING;
			}
			else if(rcDict[__instance].pidOut > rcDict[__instance].effectiveCap) {
				rcDict[__instance].pidOut = rcDict[__instance].effectiveCap;
			}

			// Make sure we have a valid reactor core before trying to set things
			if(__instance.CoreLink != null) __instance.CoreLink.TargetControlRodTo = (float)rcDict[__instance].pidOut;
			else {
				Messages.Message("PID-AT DISABLED for reactor " + greekAlpha.alphas[__instance.GreekID] + " - invalid reactor core link", MessageTypeDefOf.NegativeEvent);
				__instance.AutoThrottle = false;
			}
        }

        // Load error, errorSum, lastError values from the game save
        public static void RCExposeDataPostfix(ReactorControl __instance)
        {
            // Creates the entry first so a loading save can restore the PID state into it. Gains
            // are not saved; they come from the mod settings.
            CheckForRC(__instance);
            if (rcDict.ContainsKey(__instance))
            {
                Scribe_Values.Look<double>(ref rcDict[__instance].error, "error", 0);
                Scribe_Values.Look<double>(ref rcDict[__instance].errorSum, "errorSum", 0);
                Scribe_Values.Look<double>(ref rcDict[__instance].lastError, "lastError", 0);
                Scribe_Values.Look<double>(ref rcDict[__instance].dError, "dError", 0);
            }
        }

        // ********************
        // UI stuff
        // ********************
		// Replace draw rods method with one with extra UI controls (disengages autothrottle when the sliders are moved, and adds an "autothrottle" button)
        public static bool DrawRodsPrefix(Dialog_ReactorConsole __instance, ref StringBuilder ___sb, Rect rect)
        {
			Widgets.DrawMenuSection(rect);
			bool isMpActive;
			// Reading MP.IsInMultiplayer can throw if the installed Multiplayer mod does not match
			// the API. In that case the panel shows only a message.
			try {
				isMpActive = MP.IsInMultiplayer;
			}
			catch(Exception) {
				Widgets.Label(rect, "Your current version of Multiplayer by Oldmaker is out of date and is incompatible with the new Multiplayer API, you must remove the mod or update to the latest version of Multiplayer by Newkeeper for the UI to work, it can be found on steam and github");
				return false;
			}

            GUI.BeginGroup(rect.ContractedBy(1f));
            Rect position = new Rect(0f, 0f, 192f, 448f);
            Widgets.DrawTextureFitted(position, GraphicsCache.coldRods, 1f);
            float realTempPct = __instance.reactor.RealTempPct;
            if (realTempPct > 0f)
            {
                GUI.color = new Color(1f, 1f, 1f, realTempPct);
                GUI.DrawTexture(position, GraphicsCache.warmRods, ScaleMode.StretchToFill, true);
                GUI.color = new Color(1f, 1f, 1f, 1f);
            }
            Text.Anchor = TextAnchor.LowerCenter;
            Text.Font = GameFont.Small;
            Widgets.Label(position.ContractedBy(60f), __instance.reactor.postReturnTemp.ToStringTemperature("F0"));
            float rodOffset = GenMath.LerpDoubleClamped(0f, 1f, 0f, 0.4f, __instance.reactor.RealControlRodPosition);
            position.y -= position.height * rodOffset;
            Widgets.DrawTextureFitted(position, GraphicsCache.controlRods, 1f);
            Text.Font = GameFont.Tiny;

            position = new Rect(position.xMax, 0f, rect.width - position.width - 10f, 48f);
            Widgets.DrawTextureFitted(position, GraphicsCache.UIatom, 1f);
            position.y = position.yMax;
            position.height = 20f;
            Widgets.DrawMenuSection(position);
            Widgets.Label(position, __instance.reactor.TargetControlRodTo.ToStringPercent("0.000"));
            Rect rodSliderRect = new Rect(position.x + 20f, position.yMax + 20f, 10f, rect.height - position.yMax - 40f);
			
			// Watching TargetControlRodTo lets Multiplayer sync slider and nudge changes. It must
			// pair with the WatchEnd below.
			if(isMpActive) {
				MP.WatchBegin();
				MP.Watch(typeof(reactorCore), "TargetControlRodTo", __instance.reactor);
			}

            TooltipHandler.TipRegion(rodSliderRect, "Dragtoincreasefluxlevel".Translate());

            float oldval = __instance.reactor.TargetControlRodTo;
			__instance.reactor.TargetControlRodTo = DubUtils.VerticalSlider(rodSliderRect, __instance.reactor.TargetControlRodTo, 1f, 0f, -1f);

			// DisengageAutoThrottle is patched, so this runs RCDisengageATPrefix.
			if (__instance.rc.AutoThrottle && oldval != __instance.reactor.TargetControlRodTo) {
				__instance.rc.DisengageAutoThrottle();
			}

			//RCAT button things
			Text.Font = GameFont.Small;
			Rect nudgeRect = rodSliderRect;
			nudgeRect.x -= 20;
			nudgeRect.height *= 0.6f;
			nudgeRect = nudgeRect.CenteredOnYIn(rodSliderRect);
			Rect autotrotButtonRect = new Rect(0, nudgeRect.y-20, 20, 20).CenteredOnXIn(nudgeRect);
			autotrotButtonRect.y -= 30;
			Widgets.DrawMenuSection(autotrotButtonRect);
			Widgets.DrawHighlightIfMouseover(autotrotButtonRect);
			if (Widgets.ButtonInvisible(autotrotButtonRect)) {
				if (__instance.rc.AutoThrottle) {
					__instance.rc.DisengageAutoThrottle();
				} else if (!__instance.reactor.IsShutdown && __instance.reactor.overheating < 10) {
					if (__instance.reactor.GreekID == __instance.rc.GreekID) {
						int numCores = __instance.rc.LoomNet.Cores.Count(x => { return x.GreekID == __instance.rc.GreekID; });
						if (numCores > 1) Messages.Message("AutothrotIDCount".Translate(greekAlpha.getAlpha(__instance.rc.GreekID)), MessageTypeDefOf.NegativeEvent, false);
						else __instance.rc.EngageAutoThrottle();
					} else {
						Messages.Message("CoreIdMismatch".Translate(), MessageTypeDefOf.NegativeEvent, false);
					}
				}
			}
			float pulse = Pulser.PulseBrightness(0.7f, Pulser.PulseBrightness(0.7f));
			Color pulseColor = new Color(pulse, pulse, pulse) * Color.yellow;
			Widgets.DrawBoxSolid(autotrotButtonRect.ContractedBy(4), __instance.rc.AutoThrottle ? pulseColor : Color.grey);
			TooltipHandler.TipRegion(autotrotButtonRect, "AutothrotTip".Translate());

			autotrotButtonRect.y -= 20;
			Text.Anchor = TextAnchor.UpperCenter;
			Text.Font = GameFont.Tiny;
			Widgets.Label(autotrotButtonRect, "A/T");

			Text.Font = GameFont.Small;
			Text.Anchor = TextAnchor.UpperCenter;
			Widgets.Label(nudgeRect, "+");
			Text.Anchor = TextAnchor.LowerCenter;
			Widgets.Label(nudgeRect, "-");
			nudgeRect.height -= 40f;
			nudgeRect = nudgeRect.CenteredOnYIn(rodSliderRect);
			oldval = __instance.reactor.nudgeVal;
            __instance.reactor.nudgeVal = DubUtils.VerticalSlider(nudgeRect, __instance.reactor.nudgeVal, 0.0001f, -0.0001f, -1f);
			if (__instance.rc.AutoThrottle && oldval != __instance.reactor.nudgeVal) {
				__instance.rc.DisengageAutoThrottle();
			}

			Text.Font = GameFont.Tiny;
            // The nudge slider snaps back to 0 on mouse release. While it is held, every repaint
            // adds nudgeVal (at most ±0.0001) to the target, clamped to 0..1. Example: at full +
            // with a target of 0.5, the next frame reads 0.5001.
            if (Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1))
            {
                __instance.reactor.nudgeVal = 0f;
            }
			else {
				__instance.reactor.TargetControlRodTo = Mathf.Clamp01(__instance.reactor.TargetControlRodTo + __instance.reactor.nudgeVal);
			}

			if(isMpActive) MP.WatchEnd();

			float tickSpacing = rodSliderRect.height / 10f;
			for (int i = 0; i < 10; i++)
			{
				// Ticks at 0 and 5 are skipped because the 100% and 50% labels sit there.
				if (i != 0 && i != 5)
				{
					Widgets.DrawLineHorizontal(rodSliderRect.xMax + 5f, rodSliderRect.y + tickSpacing * i, 6f);
				}
			}

			Text.Anchor = TextAnchor.MiddleLeft;
			Rect labelPos = new Rect(rodSliderRect.xMax + 5f, rodSliderRect.y - 10f, 60f, 20f);
			Widgets.Label(labelPos, "100%");
			labelPos.y = rodSliderRect.y + rodSliderRect.height / 2f - 10f;
			Widgets.Label(labelPos, "50%");
			labelPos.y = rodSliderRect.yMax - 10f;
			Widgets.Label(labelPos, "0%");
            
			// ___sb is the dialog's private field, injected by Harmony. It is refilled on each
			// draw with the target rod percentage.
			___sb.Clear();
			___sb.AppendLine("critTargetRod".Translate());
			___sb.AppendLine(__instance.reactor.TargetControlRodTo.ToStringPercent("0.0"));
			GUI.EndGroup();
			Text.Anchor = TextAnchor.UpperLeft;
			Text.Font = GameFont.Small;
			return false;
		}

        // Mid-game mod addition code to make sure that we still have an rcDict entry for existing reactors in a running save
        private static void CheckForRC(ReactorControl rc)
        {
            if (rc != null && !rcDict.ContainsKey(rc))
            {
                // Gains and setpoint are copied from the current settings at creation. Later
                // changes reach existing entries through WriteSettings.
                rcDict.Add(rc, new PIDController { Setpoint = PIDATMod.settings.batterySetpoint, Proportional = PIDATMod.settings.pidGainP, Integral = PIDATMod.settings.pidGainI, Derivative = PIDATMod.settings.pidGainD });
            }

        }
	}

	/*
	 * PID controller for use with the Rimatomics reactor PID autothrottle
	 * output = P * error + I * errorSum + D * dError, where error = setpoint - batteryLevel,
	 * dError = error - previousError and errorSum is the sum of past errors
	 * whose magnitude was at most 0.1
	 */
	public class PIDController
	{
		private double kP;
        private double kI;
        private double kD;

        internal double error = 0;
        internal double errorSum = 0;
        internal double lastError = 0;
        internal double dError = 0;
        internal float batPct = 0;
        internal double pidOut = 0;

        // Effective cap determined by the minimum of turbine (generation only) and cooling (water/steam capacity)
        internal double turbineCap = 0;
        internal double coolingCap = 0;
        internal double effectiveCap = 0;

        public double Setpoint { get; set; }

        public bool Running { get; set; }

		/// <summary>
		/// Setting any gain, P and D included, to a different value clears errorSum. Setting the
		/// same value leaves it.
		/// </summary>
		public double Proportional
        {
            get => kP;
            set
            {
                if (kP != value)
                {
                    kP = value;
                    errorSum = 0;
                }
            }
        }

        public double Integral
        {
            get => kI;
            set
            {
                if (kI != value)
                {
                    kI = value;
                    errorSum = 0;
                }
            }
        }

        public double Derivative
        {
            get => kD;
            set
            {
                if (kD != value)
                {
                    kD = value;
                    errorSum = 0;
                }
            }
        }

        /// <summary>
        /// Leaves all gains and the setpoint at 0 until they are set through the properties.
        /// </summary>
        public PIDController() { }
        public PIDController(double proportional, double integral, double derivative)
        {
            this.Proportional = proportional;
            this.Integral = integral;
            this.Derivative = derivative;
        }

        public double Compute(double input)
        {
            error = Setpoint - input;
            // The sum only grows while input is within 0.1 of the setpoint, so a large startup
            // offset does not wind it up. Example: setpoint 0.75 and battery 0.70 give error 0.05,
            // which is added. A battery at 0.5 gives 0.25, which is not added.
            if(Math.Abs(error) <= 0.1)
			{
                errorSum += error;
            }
            // Measured per call. With the default D of 250, a 0.001 drop in charge between ticks
            // adds 0.25 to the output.
            dError = double.IsNaN(lastError) ? 0 : error - lastError;
            lastError = error;
            return kP * error + kI * errorSum + kD * dError;
        }

        public void Reset()
        {
            // The next Compute has no previous error, so its derivative term is 0.
            errorSum = 0;
            lastError = double.NaN;
        }
    }
}
