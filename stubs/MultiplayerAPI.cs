// Stand-in for Multiplayer.API, the multiplayer mod's API: whether a game is in multiplayer, and the
// fields watched for syncing.
using System;
using System.Collections.Generic;

namespace Multiplayer.API
{
	public static class MP
	{
		/// <summary>Whether the game is in multiplayer, as the caller set it.</summary>
		public static bool InMultiplayer;

		/// <summary>Set by the caller to act as an outdated multiplayer mod, whose API throws.</summary>
		public static bool Outdated;

		/// <summary>What was watched, in order.</summary>
		public static readonly List<string> Watched = new();

		public static bool IsInMultiplayer => Outdated ? throw new MissingMethodException("MP", "IsInMultiplayer") : InMultiplayer;

		public static void WatchBegin() => Watched.Add("begin");

		public static void Watch(Type type, string fieldName, object target) => Watched.Add(type.Name + "." + fieldName);

		public static void WatchEnd() => Watched.Add("end");
	}
}
