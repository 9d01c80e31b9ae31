// Stand-in for Multiplayer.API, the multiplayer mod's API: whether a game is in multiplayer, and the
// fields watched for syncing.
using System;

namespace Multiplayer.API
{
	public static class MP
	{
		public static bool IsInMultiplayer => false;

		public static void WatchBegin() { }

		public static void Watch(Type type, string fieldName, object target) { }

		public static void WatchEnd() { }
	}
}
