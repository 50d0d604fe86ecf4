/*
 * Loads the plugin once, as on a first run, and checks what the hooked game methods leave in the
 * scene under the plugin's two settings. Every test shares the scene and the plugin's static
 * settings. Left therefore measures only what a call adds, by counting tagged objects before and
 * after it. With switches the settings for one block and always sets both back to true, the
 * first-run defaults the other tests expect. Capture swaps the console writer to read what the
 * plugin logs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using NoGore;
using UnityEngine;
using Xunit;

// Harmony's patches last for the process, so every test shares one load of the plugin, in one class.
public class NoGoreTests
{
	/// <summary>
	/// Console output from the plugin's load, kept for the first test to inspect.
	/// </summary>
	static readonly string LoadLog;

	// As BepInEx loads it, on a first run with no settings file, before any test.
	static NoGoreTests ()
	{
		// Removing the folder means no settings file exists, so the load writes one with the
		// defaults, which the first test then reads back.
		if (Directory.Exists ("BepInEx")) {
			Directory.Delete ("BepInEx", true);
		}
		LoadLog = Capture (() => new GameObject ("BepInEx_Manager").AddComponent<NoGorePlugin> ());
	}

	static string Capture (Action act)
	{
		var console = Console.Out;
		var text = new StringWriter ();
		Console.SetOut (text);
		try {
			act ();
		} finally {
			// Restored even when act throws, so later output doesn't keep going into the discarded
			// StringWriter.
			Console.SetOut (console);
		}
		return text.ToString ();
	}

	static int Count (string tag)
	{
		// A hat counts only when its parent is null, so a hat made by WornHat and still on its
		// head is not counted.
		return GameObject.FindObjectsOfType<GameObject> ().Count (o => o.CompareTag (tag) && (tag != "Hat" || o.transform.parent == null));
	}

	// What the call added to the scene, by the tags that the game stand-in gives.
	static string Left (Action act)
	{
		var tags = new [] { "Blood", "Gib", "Ragdoll", "Hat" };
		// Counts are taken first because the scene keeps objects from earlier tests, and the
		// result is the difference. For example, 3 Blood objects before and 4 after give "Blood
		// 1".
		var before = tags.Select (Count).ToArray ();
		act ();
		return string.Join (" ", tags.Select ((tag, i) => tag + " " + (Count (tag) - before[i])));
	}

	/// <summary>
	/// What Left returns when a call adds no tagged object of any kind.
	/// </summary>
	const string Nothing = "Blood 0 Gib 0 Ragdoll 0 Hat 0";

	static void With (bool noBlood, bool noRagdoll, Action act)
	{
		NoGorePlugin.NoBlood.Value = noBlood;
		NoGorePlugin.NoRagdoll.Value = noRagdoll;
		try {
			act ();
		} finally {
			// Both go back to true even when an assertion inside act fails, so one test's settings
			// never carry into the next.
			NoGorePlugin.NoBlood.Value = NoGorePlugin.NoRagdoll.Value = true;
		}
	}

	static PlayerHealth Player (bool owner)
	{
		var player = new GameObject ("Player").AddComponent<PlayerHealth> ();
		player.IsOwner = owner;
		return player;
	}

	static GameObject WornHat ()
	{
		var hat = new GameObject ("Hat") { tag = "Hat" };
		hat.transform.parent = new GameObject ("Head").transform;
		return hat;
	}

	[Fact]
	public void LoadsWithItsSettingsAndEveryHook ()
	{
		Assert.Contains ("[Message:NoGore] Brarafen was here", LoadLog);
		Assert.DoesNotContain ("Warning", LoadLog);
		var settings = File.ReadAllText ("BepInEx/config/brarafen.straftat.nogore.cfg");
		// Each pattern wants the section header, then one line of any text, then the value line
		// right after it.
		Assert.Matches (@"\[NoRagdoll\]\n.*\nEnabled = True", settings);
		Assert.Matches (@"\[NoBlood\]\n.*\nEnabled = True", settings);
		Assert.True (NoGorePlugin.NoRagdoll.Value && NoGorePlugin.NoBlood.Value);
	}

	[Fact]
	public void WeaponHitsSpawnNoBloodAndKeepTheirEffects ()
	{
		var gun = new GameObject ("Gun").AddComponent<Gun> ();
		var beam = new GameObject ("BeamGun").AddComponent<BeamGun> ();
		var charge = new GameObject ("ChargeGun").AddComponent<ChargeGun> ();
		var minigun = new GameObject ("Minigun").AddComponent<Minigun> ();
		var shotgun = new GameObject ("Shotgun").AddComponent<Shotgun> ();
		var large = new GameObject ("LargeRaycastGun").AddComponent<LargeRaycastGun> ();
		var melee = new GameObject ("Sword").AddComponent<MeleeWeapon> ();
		var blade = melee.gameObject.AddComponent<MeleeChildCollision> ();
		var taser = new GameObject ("Taser").AddComponent<Taser> ();
		var repulsive = new GameObject ("RepulsiveGun").AddComponent<RepulsiveGun> ();
		// A snapshot of every weapon's four effect fields, compared after the calls to show that
		// the hooks stop the blood without replacing these fields.
		Func<GameObject[]> effects = () => new Weapon[] { gun, beam, charge, minigun, shotgun, large, melee, taser, repulsive }
			.SelectMany (w => new [] { w.headImpact, w.bodyImpact, w.genericBodyImpact, w.bloodSplatter }).ToArray ();
		var own = effects ();

		Assert.Equal (Nothing, Left (() => {
			gun.ShootServer (); gun.RpcLogic___ObserversFX_2 (); gun.RpcLogic___SpawnVFX_3 ();
			beam.ShootServer (); beam.RpcLogic___ObserversFX_5 (); beam.RpcLogic___SpawnVFX_6 ();
			charge.ShootServer (); charge.RpcLogic___ObserversFX_8 (); charge.RpcLogic___SpawnVFX_9 ();
			minigun.ShootServer (); minigun.RpcLogic___ObserversFX_11 (); minigun.RpcLogic___SpawnVFX_12 ();
			shotgun.ShootServer (); shotgun.RpcLogic___ObserversFX_14 (); shotgun.RpcLogic___SpawnVFX_15 ();
			large.ShootServer (); large.ShootServerBox (); large.RpcLogic___ObserversFX_17 (); large.RpcLogic___SpawnVFX_18 ();
			melee.HitServer (); melee.RpcLogic___SpawnVFX_20 (); blade.OnCollisionEnter ();
			taser.RpcLogic___SpawnVFX_22 (); repulsive.RpcLogic___SpawnVFX_24 ();
			gun.TriggerEnvironment (new GameObject ("Crate"));
		}));
		Assert.Equal (own, effects ());
	}

	[Fact]
	public void SpawnedThingsSpawnNoBlood ()
	{
		var projectile = new GameObject ("Projectile").AddComponent<PredictedProjectile> ();
		var shrapnel = new GameObject ("Shrapnel").AddComponent<ShrapnelBallistic> ();
		var grenade = new GameObject ("Grenade").AddComponent<PhysicsGrenade> ();
		var prop = new GameObject ("Crate").AddComponent<PhysicsProp> ();

		Assert.Equal (Nothing, Left (() => {
			projectile.HitPlayer (false);
			projectile.HitPlayer (true);
			shrapnel.HitPlayer ();
			grenade.RpcLogic___HandleExplosion_26 ();
			prop.HitPlayer ();
		}));
		// Unlike the weapons' fields, the projectile's head blood effect is the shared placeholder
		// after the hits.
		Assert.Same (Blood.Placeholder (), projectile.headBloodVfx);
	}

	[Fact]
	public void DeathsSpawnNoBloodOrGibsAndGiveBackThePlayersOwn ()
	{
		var player = Player (false);
		Assert.Equal (Nothing, Left (() => player.RpcLogic___ExplodeForAll_28 (true)));
		Assert.Equal (Nothing, Left (() => Player (false).RpcLogic___ExplodeForAll_28 (false)));
		// The same player again, with both off: its own effect and parts spawn.
		With (false, false, () => Assert.Equal ("Blood 1 Gib 2 Ragdoll 0 Hat 0", Left (() => player.RpcLogic___ExplodeForAll_28 (true))));
	}

	[Fact]
	public void RagdollsAreHiddenOnceAndOnlyOtherPlayersKillCamsRestored ()
	{
		var other = Player (false);
		// A nonzero position means that firstPosition staying at its default shows it was not
		// taken from the player.
		other.transform.position = new Vector3 (1, 2, 3);
		var cam = other.gameObject.GetComponent<KillCam> ();
		Assert.Equal (Nothing, Left (() => other.RpcLogic___ExplodeForAll_28 (false)));
		Assert.Null (cam.ragdoll);
		Assert.Equal (default (Vector3), cam.firstPosition);
		Assert.False (cam.triggerLookAtBody);

		var owner = Player (true);
		owner.RpcLogic___ExplodeForAll_28 (false);
		var ownCam = owner.gameObject.GetComponent<KillCam> ();
		// The owner's kill cam still gets a ragdoll and is set to look at the body, but the
		// ragdoll must be inactive, unrendered, without collisions and kinematic.
		var ragdoll = ownCam.ragdoll.gameObject;
		Assert.True (ownCam.triggerLookAtBody);
		Assert.False (ragdoll.activeSelf);
		Assert.False (ragdoll.GetComponent<Renderer> ().enabled);
		Assert.False (ragdoll.GetComponent<Collider> ().enabled);
		Assert.True (ragdoll.GetComponent<Rigidbody> ().isKinematic);

		// A player whose ragdoll already spawned, shown, is left alone.
		var shown = Player (true);
		With (true, false, () => shown.RpcLogic___ExplodeForAll_28 (false));
		// The second death runs with the defaults back on, after the first death already spawned
		// the ragdoll and showed it.
		shown.RpcLogic___ExplodeForAll_28 (false);
		Assert.True (shown.gameObject.GetComponent<KillCam> ().ragdoll.gameObject.activeSelf);
	}

	[Fact]
	public void LooseHatsAreHiddenAndNothingElse ()
	{
		var shot = WornHat ();
		var fallen = WornHat ();
		var crate = new GameObject ("Crate");
		// An untagged object that is shot must stay active; only hats are hidden.
		new GameObject ("Gun").AddComponent<Gun> ().TriggerEnvironment (crate);
		Assert.True (crate.activeSelf);
		Assert.Equal (Nothing, Left (() => {
			new GameObject ("Gun").AddComponent<Gun> ().TriggerEnvironment (shot);
			Player (false).Hat (fallen);
		}));
		// Both the shot hat and the one passed to Hat end up inactive.
		Assert.False (shot.activeSelf || fallen.activeSelf);
	}

	[Fact]
	public void EachFeatureTurnsOffAlone ()
	{
		var gun = new GameObject ("Gun").AddComponent<Gun> ();
		// Each setting is checked alone. Turning blood back on must bring blood but no ragdoll,
		// and turning ragdolls back on must bring ragdolls, gibs and loose hats but no blood.
		With (false, true, () => {
			Assert.Equal ("Blood 4 Gib 0 Ragdoll 0 Hat 0", Left (gun.ShootServer));
			Assert.Equal ("Blood 1 Gib 0 Ragdoll 0 Hat 0", Left (() => Player (false).RpcLogic___ExplodeForAll_28 (false)));
		});
		With (true, false, () => {
			Assert.Equal ("Blood 0 Gib 0 Ragdoll 1 Hat 0", Left (() => Player (false).RpcLogic___ExplodeForAll_28 (false)));
			Assert.Equal ("Blood 0 Gib 2 Ragdoll 0 Hat 0", Left (() => Player (false).RpcLogic___ExplodeForAll_28 (true)));
			Assert.Equal ("Blood 0 Gib 0 Ragdoll 0 Hat 1", Left (() => gun.TriggerEnvironment (WornHat ())));
		});
	}

	[Fact]
	public void PlaceholderCopiesDestroyThemselvesAndALostOneIsRebuilt ()
	{
		var placeholder = Blood.Placeholder ();
		// Unity's overloaded == makes a destroyed object equal null, so this shows that a copy of
		// the placeholder is already destroyed by the time Instantiate returns.
		Assert.True (GameObject.Instantiate (placeholder) == null);
		Assert.Same (placeholder, Blood.Placeholder ());
		GameObject.Destroy (placeholder);
		// Once the placeholder is destroyed, the next call builds a new one instead of returning
		// the destroyed one.
		Assert.True (Blood.Placeholder () != null);
		Assert.NotSame (placeholder, Blood.Placeholder ());
	}

	[Fact]
	public void LookupsSayWhatTheyCouldNotFind ()
	{
		Assert.Contains ("Gun.Reload", Assert.Throws<MissingMethodException> (() => NoGorePlugin.Method (typeof (Gun), "Reload")).Message);
		Assert.Contains ("Taser.RpcLogic___ObserversFX", Assert.Throws<MissingMethodException> (() => NoGorePlugin.Rpc (typeof (Taser), "ObserversFX")).Message);
		// Install is private, so it is reached by reflection and given a lookup that throws, to
		// see the warning it logs instead of failing.
		var install = typeof (NoGorePlugin).GetMethod ("Install", BindingFlags.NonPublic | BindingFlags.Static);
		Action missing = () => NoGorePlugin.Method (typeof (PlayerHealth), "Revive");
		Assert.Contains ("[Warning:NoGore] The deaths hooks don't fit this game version, so they're off. (Method 'PlayerHealth.Revive' not found.)",
			Capture (() => install.Invoke (null, new object[] { "deaths", missing })));
	}

	[Fact]
	public void OnlyTheFirstErrorIsLogged ()
	{
		var log = Capture (() => {
			NoGorePlugin.LogErrorOnce (new Exception ("first"));
			NoGorePlugin.LogErrorOnce (new Exception ("second"));
		});
		Assert.Contains ("first", log);
		Assert.DoesNotContain ("second", log);
	}
}
