/*
 * Suppresses blood visuals by replacing blood prefab references with one empty placeholder object.
 * Weapon calls get a prefix that saves the weapon's four impact and splatter fields into a Saved
 * struct and swaps in the placeholder. A postfix then restores those fields from the same struct,
 * so the swap lasts only for that call. Projectile, grenade and prop methods instead get a shared
 * prefix that overwrites the fields listed for that method in SpawnFields and never restores them.
 * Every clone of the placeholder destroys itself on Awake.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NoGore
{
	internal static class Blood
	{
		static GameObject _placeholder;
		/// <summary>
		/// Keyed by the patched method so the single SpawnPrefix can pick the right fields through
		/// __originalMethod.
		/// </summary>
		static readonly Dictionary<MethodBase, AccessTools.FieldRef<object, GameObject>[]> SpawnFields =
			new Dictionary<MethodBase, AccessTools.FieldRef<object, GameObject>[]> ();
		static AccessTools.FieldRef<MeleeChildCollision, MeleeWeapon> _meleeWeapon;

		internal struct Saved
		{
			public Weapon Weapon;
			public GameObject Head;
			public GameObject Body;
			public GameObject Generic;
			public GameObject Splatter;
		}

		internal static void Install (Harmony harmony)
		{
			_meleeWeapon = AccessTools.FieldRefAccess<MeleeChildCollision, MeleeWeapon> ("weaponScript");

			var prefix = NoGorePlugin.Patch (typeof (Blood), "WeaponPrefix");
			var postfix = NoGorePlugin.Patch (typeof (Blood), "WeaponPostfix");

			var missing = new List<string> ();
			// The lookup is passed as a delegate so that a member missing from the game throws
			// inside the try. The failure is recorded, and the remaining weapons still get
			// patched.
			Action<Func<MethodInfo>, HarmonyMethod> patchWeapon = (find, pre) => {
				try {
					harmony.Patch (find (), prefix: pre, postfix: postfix);
				} catch (Exception e) {
					missing.Add (e.Message);
				}
			};

			foreach (var gun in new [] { typeof (Gun), typeof (BeamGun), typeof (ChargeGun),
				typeof (Minigun), typeof (Shotgun), typeof (LargeRaycastGun) }) {
				patchWeapon (() => NoGorePlugin.Method (gun, "ShootServer"), prefix);
				patchWeapon (() => NoGorePlugin.Rpc (gun, "ObserversFX"), prefix);
				patchWeapon (() => NoGorePlugin.Rpc (gun, "SpawnVFX"), prefix);
			}
			patchWeapon (() => NoGorePlugin.Method (typeof (LargeRaycastGun), "ShootServerBox"), prefix);
			patchWeapon (() => NoGorePlugin.Method (typeof (MeleeWeapon), "HitServer"), prefix);
			patchWeapon (() => NoGorePlugin.Rpc (typeof (MeleeWeapon), "SpawnVFX"), prefix);
			patchWeapon (() => NoGorePlugin.Rpc (typeof (Taser), "SpawnVFX"), prefix);
			patchWeapon (() => NoGorePlugin.Rpc (typeof (RepulsiveGun), "SpawnVFX"), prefix);
			patchWeapon (() => NoGorePlugin.Method (typeof (Weapon), "TriggerEnvironment"), prefix);
			// The melee collision has no Weapon instance of its own, so it gets its own prefix
			// that reaches the weapon through the field ref. It shares WeaponPostfix because Saved
			// carries the weapon.
			patchWeapon (() => NoGorePlugin.Method (typeof (MeleeChildCollision), "OnCollisionEnter"),
				NoGorePlugin.Patch (typeof (Blood), "MeleePrefix"));

			Action<Func<MethodInfo>, Type, string[]> swapOnSpawn = (find, type, fields) => {
				try {
					SwapOnSpawn (harmony, find (), type, fields);
				} catch (Exception e) {
					missing.Add (e.Message);
				}
			};
			swapOnSpawn (() => NoGorePlugin.Method (typeof (PredictedProjectile), "Awake"), typeof (PredictedProjectile),
				new [] { "bloodVfx", "headBloodVfx", "bloodSplatter" });
			swapOnSpawn (() => NoGorePlugin.Method (typeof (ShrapnelBallistic), "Awake"), typeof (ShrapnelBallistic),
				new [] { "bloodSplatter" });
			swapOnSpawn (() => NoGorePlugin.Rpc (typeof (PhysicsGrenade), "HandleExplosion"), typeof (PhysicsGrenade),
				new [] { "bloodSplatter" });
			swapOnSpawn (() => NoGorePlugin.Method (typeof (PhysicsProp), "Start"), typeof (PhysicsProp),
				new [] { "bloodImpact" });

			// All failures are gathered into one warning rather than one per member.
			if (missing.Count > 0) {
				NoGorePlugin.Log.LogWarning ("NoBlood skipped what's not in this game version: " + string.Join ("; ", missing.ToArray ()));
			}
		}

		/// <summary>
		/// Every field is resolved before anything is registered, so one missing field throws and
		/// leaves neither a SpawnFields entry nor a patch for that method.
		/// </summary>
		static void SwapOnSpawn (Harmony harmony, MethodInfo method, Type type, string[] fields)
		{
			var refs = new AccessTools.FieldRef<object, GameObject>[fields.Length];
			for (int i = 0; i < fields.Length; i++) {
				var info = AccessTools.Field (type, fields[i]);
				if (info == null) {
					throw new MissingFieldException (type.Name, fields[i]);
				}
				refs[i] = AccessTools.FieldRefAccess<object, GameObject> (info);
			}
			SpawnFields[method] = refs;
			harmony.Patch (method, prefix: NoGorePlugin.Patch (typeof (Blood), "SpawnPrefix"));
		}

		static void WeaponPrefix (Weapon __instance, out Saved __state)
		{
			// With the option off, Weapon stays null and WeaponPostfix returns without touching
			// anything.
			__state = new Saved ();
			if (NoGorePlugin.NoBlood.Value) {
				Swap (__instance, ref __state);
			}
		}

		static void MeleePrefix (MeleeChildCollision __instance, out Saved __state)
		{
			__state = new Saved ();
			if (NoGorePlugin.NoBlood.Value) {
				Swap (_meleeWeapon (__instance), ref __state);
			}
		}

		static void Swap (Weapon w, ref Saved s)
		{
			// A melee collision whose weaponScript is unset ends up here with null.
			if (w == null) {
				return;
			}

			var placeholder = Placeholder ();
			s.Weapon = w;
			s.Head = w.headImpact;
			s.Body = w.bodyImpact;
			s.Generic = w.genericBodyImpact;
			s.Splatter = w.bloodSplatter;
			w.headImpact = w.bodyImpact = w.genericBodyImpact = w.bloodSplatter = placeholder;
		}

		static void WeaponPostfix (Saved __state)
		{
			var w = __state.Weapon;
			// ReferenceEquals tests for a real null reference and skips Unity's destroyed-object
			// equality, so a weapon destroyed during the call still gets its fields written back.
			if (ReferenceEquals (w, null)) {
				return;
			}

			w.headImpact = __state.Head;
			w.bodyImpact = __state.Body;
			w.genericBodyImpact = __state.Generic;
			w.bloodSplatter = __state.Splatter;
		}

		static void SpawnPrefix (object __instance, MethodBase __originalMethod)
		{
			try {
				if (!NoGorePlugin.NoBlood.Value) {
					return;
				}

				var placeholder = Placeholder ();
				foreach (var field in SpawnFields[__originalMethod]) {
					// The overwrite is permanent for this instance, so objects spawned while the
					// option is on keep the placeholder even after it is switched off.
					field (__instance) = placeholder;
				}
			} catch (Exception e) {
				// Exceptions are swallowed so the game's own method still runs.
				NoGorePlugin.LogErrorOnce (e);
			}
		}

		internal static GameObject Placeholder ()
		{
			// Unity's == also reports a destroyed object as null, so a destroyed placeholder is
			// recreated.
			if (_placeholder == null) {
				// It is assigned before AddComponent because Awake runs inside AddComponent, and
				// it must already see this object as the placeholder to keep it alive.
				_placeholder = new GameObject ("NoGore_EmptyBlood");
				_placeholder.hideFlags = HideFlags.HideAndDontSave;
				_placeholder.AddComponent<EmptyEffect> ();
			}
			return _placeholder;
		}

		sealed class EmptyEffect : MonoBehaviour
		{
			void Awake ()
			{
				// When the game instantiates the placeholder as an effect, the clone runs Awake,
				// differs from the original and removes itself.
				if (gameObject != _placeholder) {
					Destroy (gameObject);
				}
			}
		}
	}
}
