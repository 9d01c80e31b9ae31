// Stand-in for RimWorld, the game: power nets with their batteries, breakdowns and message types.
using System.Collections.Generic;
using Verse;

namespace RimWorld
{
	public class PowerNet
	{
		public List<CompPowerBattery> batteryComps = new();
	}

	public class CompPower
	{
		public Thing parent;

		public PowerNet PowerNet;
	}

	public class CompPowerBattery : CompPower
	{
		public float storedEnergy, storedEnergyMax;

		public float StoredEnergyPct => storedEnergy / storedEnergyMax;
	}

	public static class BreakdownableUtility
	{
		public static bool IsBrokenDown(this Thing t) => t.brokenDown;
	}

	public static class MessageTypeDefOf
	{
		public static MessageTypeDef NeutralEvent = new(), NegativeEvent = new();
	}
}
