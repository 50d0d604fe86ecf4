/*
 * Serves as the plugin entry point. Awake binds two on-by-default options, which the patches read
 * on every call, so changes apply without reinstalling hooks. It then installs the death and blood
 * hook groups separately under one Harmony id. The class also supplies lookup helpers that throw
 * on missing members and an error logger shared by all patches.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace NoGore
{
	[BepInPlugin (Guid, Name, Version)]
	public sealed class NoGorePlugin : BaseUnityPlugin
	{
		public const string Guid = "brarafen.straftat.nogore";
		public const string Name = "NoGore";
		public const string Version = "1.1.1";

		internal static ManualLogSource Log;
		internal static ConfigEntry<bool> NoRagdoll;
		internal static ConfigEntry<bool> NoBlood;
		/// <summary>
		/// One flag for the whole plugin, so after the first logged error the errors from every
		/// patch are dropped.
		/// </summary>
		static bool _errorLogged;

		void Awake ()
		{
			Log = Logger;
			Log.LogMessage ("Brarafen was here");

			NoRagdoll = Config.Bind ("NoRagdoll", "Enabled", true, "Hides ragdolls (yours too), gibs and hats that come off players.");
			NoBlood = Config.Bind ("NoBlood", "Enabled", true, "Removes blood effects.");

			var harmony = new Harmony (Guid);
			Install ("deaths", () => Deaths.Install (harmony));
			Install ("blood", () => Blood.Install (harmony));
		}

		// A hook that doesn't fit this game version shouldn't keep the others from working.
		static void Install (string feature, Action install)
		{
			try {
				install ();
			} catch (Exception e) {
				Log.LogWarning ("The " + feature + " hooks don't fit this game version, so they're off. (" + e.Message + ")");
			}
		}

		internal static void LogErrorOnce (Exception e)
		{
			if (_errorLogged) return;
			_errorLogged = true;
			Log.LogError ("Error (further errors are not logged): " + e);
		}

		// Every lookup reports what it couldn't find.
		internal static MethodInfo Method (Type type, string name)
		{
			// AccessTools.Method also finds non-public members. The exception lets callers record
			// which member is absent.
			MethodInfo method = AccessTools.Method (type, name);
			if (method == null) {
				throw new MissingMethodException (type.Name, name);
			}
			return method;
		}

		internal static MethodInfo Rpc (Type type, string name)
		{
			foreach (MethodInfo method in AccessTools.GetDeclaredMethods (type)) {
				// Matching requires the trailing underscore, so a lookup for SpawnVFX never
				// matches a method whose name merely starts with SpawnVFX plus more letters. Only
				// methods declared on the type itself are searched, and the first match is
				// returned.
				if (method.Name.StartsWith ("RpcLogic___" + name + "_", StringComparison.Ordinal)) {
					return method;
				}
			}
			throw new MissingMethodException (type.Name, "RpcLogic___" + name);
		}

		internal static HarmonyMethod Patch (Type type, string name)
		{
			// Used to wrap this plugin's private static patch methods by name.
			return new HarmonyMethod (Method (type, name));
		}
	}
}
