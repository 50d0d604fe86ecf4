/*
 * Hides ragdolls, gibs, detached hats and death blood by patching the player death RPC. The prefix
 * runs only while no ragdoll has been spawned yet. It stores whatever it changes in a State struct
 * that Harmony hands to the postfix. The postfix restores the swapped fields, hides the ragdoll
 * the kill cam refers to, and puts back the kill-cam values captured earlier. Separate postfixes
 * hide hats as they come off.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace NoGore
{
	internal static class Deaths
	{
		/// <summary>
		/// An empty array leaves the game's explosion code with no body parts to spawn. The
		/// originals are restored in the postfix.
		/// </summary>
		static readonly GameObject[] NoParts = new GameObject[0];

		static AccessTools.FieldRef<PlayerHealth, bool> _spawnedRagdoll;
		static AccessTools.FieldRef<PlayerHealth, GameObject[]> _bodyParts;
		static AccessTools.FieldRef<PlayerHealth, GameObject> _bloodFX;
		static AccessTools.FieldRef<PlayerHealth, KillCam> _killCam;

		internal static void Install (Harmony harmony)
		{
			_spawnedRagdoll = AccessTools.FieldRefAccess<PlayerHealth, bool> ("spawnedRagdoll");
			_bodyParts = AccessTools.FieldRefAccess<PlayerHealth, GameObject[]> ("bodyParts");
			_bloodFX = AccessTools.FieldRefAccess<PlayerHealth, GameObject> ("bloodFX");
			_killCam = AccessTools.FieldRefAccess<PlayerHealth, KillCam> ("killCamScript");

			harmony.Patch (NoGorePlugin.Rpc (typeof (PlayerHealth), "ExplodeForAll"),
				NoGorePlugin.Patch (typeof (Deaths), "DeathPrefix"),
				NoGorePlugin.Patch (typeof (Deaths), "DeathPostfix"));

			harmony.Patch (NoGorePlugin.Method (typeof (PlayerHealth), "Hat"),
				postfix: NoGorePlugin.Patch (typeof (Deaths), "HatPostfix"));

			harmony.Patch (NoGorePlugin.Method (typeof (Weapon), "TriggerEnvironment"),
				postfix: NoGorePlugin.Patch (typeof (Deaths), "ShotHatPostfix"));
		}

		static void DeathPrefix (PlayerHealth __instance, bool explode, out State __state)
		{
			__state = new State ();

			try {
				// Leaving Active false makes the postfix skip everything for a repeated death
				// call.
				if (_spawnedRagdoll (__instance)) {
					return;
				}
				__state.Active = true;

				if (NoGorePlugin.NoBlood.Value) {
					__state.BloodFX = _bloodFX (__instance);
					_bloodFX (__instance) = Blood.Placeholder ();
				}

				if (!NoGorePlugin.NoRagdoll.Value) {
					return;
				}

				// Exploding deaths only need their parts list emptied, and the postfix skips
				// ragdoll handling for them.
				if (explode) {
					__state.Parts = _bodyParts (__instance);
					_bodyParts (__instance) = NoParts;
					return;
				}

				// For the owner no kill-cam values are captured, so the postfix hides the ragdoll
				// but leaves the cam as the death call set it.
				if (__instance.IsOwner) {
					return;
				}

				var killCam = _killCam (__instance);
				if (killCam == null) {
					return;
				}

				__state.Cam = killCam;
				__state.CamRagdoll = killCam.ragdoll;
				__state.CamFirstPosition = killCam.firstPosition;
				__state.CamTrigger = killCam.triggerLookAtBody;
			} catch (Exception e) {
				NoGorePlugin.LogErrorOnce (e);
			}
		}

		static void DeathPostfix (PlayerHealth __instance, bool explode, State __state)
		{
			if (!__state.Active) {
				return;
			}

			try {
				// Only fields the prefix actually saved are written back, because each is saved
				// only when its option is on.
				if (__state.BloodFX != null) {
					_bloodFX (__instance) = __state.BloodFX;
				}
				if (__state.Parts != null) {
					_bodyParts (__instance) = __state.Parts;
				}
				if (explode || !NoGorePlugin.NoRagdoll.Value) {
					return;
				}

				var killCam = _killCam (__instance);
				if (killCam != null && killCam.ragdoll != null) {
					Hide (killCam.ragdoll.gameObject);
				}
				if (__state.Cam == null) {
					return;
				}

				// Puts the three kill-cam values back to what they were before the death call.
				__state.Cam.ragdoll = __state.CamRagdoll;
				__state.Cam.firstPosition = __state.CamFirstPosition;
				__state.Cam.triggerLookAtBody = __state.CamTrigger;
			} catch (Exception e) {
				NoGorePlugin.LogErrorOnce (e);
			}
		}

		static void HatPostfix (GameObject obj)
		{
			try {
				if (NoGorePlugin.NoRagdoll.Value && obj != null) {
					Hide (obj);
				}
			} catch (Exception e) {
				NoGorePlugin.LogErrorOnce (e);
			}
		}

		static void ShotHatPostfix (GameObject obj)
		{
			try {
				// TriggerEnvironment receives many objects, so only unparented objects tagged Hat
				// are hidden, meaning hats already knocked off.
				if (NoGorePlugin.NoRagdoll.Value && obj != null && obj.transform.parent == null && obj.CompareTag ("Hat")) {
					Hide (obj);
				}
			} catch (Exception e) {
				NoGorePlugin.LogErrorOnce (e);
			}
		}

		static void Hide (GameObject go)
		{
			// The true argument includes inactive children. Disabling renderers, colliders and
			// physics before deactivating covers anything the game later reactivates.
			foreach (var renderer in go.GetComponentsInChildren<Renderer> (true)) {
				renderer.enabled = false;
			}
			foreach (var collider in go.GetComponentsInChildren<Collider> (true)) {
				collider.enabled = false;
			}
			foreach (var rigidbody in go.GetComponentsInChildren<Rigidbody> (true)) {
				rigidbody.isKinematic = true;
			}
			go.SetActive (false);
		}

		internal struct State
		{
			/// <summary>
			/// A default State has Active false and null references, which the postfix reads as
			/// nothing to restore.
			/// </summary>
			public bool Active;
			public GameObject[] Parts;
			public GameObject BloodFX;
			public KillCam Cam;
			public Transform CamRagdoll;
			public Vector3 CamFirstPosition;
			public bool CamTrigger;
		}
	}
}
