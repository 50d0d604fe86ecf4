// Stand-in for BepInEx 5, the plugin loader, which can't be had here: only the members that NoGore,
// the example and the tests call.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage (AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public BepInPlugin (string guid, string name, string version)
		{
			GUID = guid;
			Name = name;
		}

		public string GUID { get; }
		public string Name { get; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		// The loader reads the plugin's attribute, so the log and the settings file carry its name.
		protected BaseUnityPlugin ()
		{
			var info = (BepInPlugin) Attribute.GetCustomAttribute (GetType (), typeof (BepInPlugin));
			Logger = new ManualLogSource (info.Name);
			Config = new ConfigFile (Path.Combine ("BepInEx", "config", info.GUID + ".cfg"));
		}

		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource
	{
		readonly string source;

		public ManualLogSource (string source)
		{
			this.source = source;
		}

		public void LogMessage (object data)
		{
			Log ("Message", data);
		}

		public void LogWarning (object data)
		{
			Log ("Warning", data);
		}

		public void LogError (object data)
		{
			Log ("Error", data);
		}

		void Log (string level, object data)
		{
			Console.WriteLine ("[" + level + ":" + source + "] " + data);
		}
	}
}

namespace BepInEx.Configuration
{
	public sealed class ConfigEntry<T>
	{
		public T Value { get; set; }
	}

	// A setting the user set in the file wins; a missing one is written there with its default.
	public sealed class ConfigFile
	{
		readonly string path;

		public ConfigFile (string path)
		{
			this.path = path;
		}

		public ConfigEntry<T> Bind<T> (string section, string key, T defaultValue, string description)
		{
			var entry = new ConfigEntry<T> { Value = defaultValue };
			string current = null;
			foreach (var line in File.Exists (path) ? File.ReadAllLines (path) : new string[0]) {
				var text = line.Trim ();
				int equals = text.IndexOf ('=');
				if (text.StartsWith ("[") && text.EndsWith ("]")) {
					current = text.Substring (1, text.Length - 2);
				} else if (current == section && equals > 0 && text.Substring (0, equals).Trim () == key) {
					try {
						entry.Value = (T) Convert.ChangeType (text.Substring (equals + 1).Trim (), typeof (T), CultureInfo.InvariantCulture);
					} catch (FormatException) {
						// A value that doesn't parse leaves the default.
					}
					return entry;
				}
			}
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			File.AppendAllText (path, "[" + section + "]\n## " + description + "\n" + key + " = " + Convert.ToString (defaultValue, CultureInfo.InvariantCulture) + "\n\n");
			return entry;
		}
	}
}
