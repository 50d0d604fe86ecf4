// Plays the host's part: BepInEx loading the plugin, then the game going through one round in which
// every hooked method runs. The working folder stands for the game's folder.
using System;
using System.Linq;
using NoGore;
using UnityEngine;

/// <summary>
/// Attaches the plugin to a manager object first, then drives every hooked game method through
/// Show, one scene event at a time. Show runs the event, counts the tagged objects it left behind,
/// prints the counts and destroys those objects, so each printed line reflects that event alone.
/// Untagged objects such as the weapons survive Show. That is why the gun made for the first line
/// can be used again for the crate and hat shots.
/// </summary>
static class Program
{
	static void Main ()
	{
		// The plugin goes on first so that its hooks are in place before any game method below
		// runs.
		new GameObject ("BepInEx_Manager").AddComponent<NoGorePlugin> ();

		var gun = new GameObject ("Gun").AddComponent<Gun> ();
		// Each shot runs the server method and then the two RpcLogic methods, in that order, as
		// one event.
		Show ("Gun shoots", () => { gun.ShootServer (); gun.RpcLogic___ObserversFX_2 (); gun.RpcLogic___SpawnVFX_3 (); });
		var beam = new GameObject ("BeamGun").AddComponent<BeamGun> ();
		Show ("BeamGun shoots", () => { beam.ShootServer (); beam.RpcLogic___ObserversFX_5 (); beam.RpcLogic___SpawnVFX_6 (); });
		var charge = new GameObject ("ChargeGun").AddComponent<ChargeGun> ();
		Show ("ChargeGun shoots", () => { charge.ShootServer (); charge.RpcLogic___ObserversFX_8 (); charge.RpcLogic___SpawnVFX_9 (); });
		var minigun = new GameObject ("Minigun").AddComponent<Minigun> ();
		Show ("Minigun shoots", () => { minigun.ShootServer (); minigun.RpcLogic___ObserversFX_11 (); minigun.RpcLogic___SpawnVFX_12 (); });
		var shotgun = new GameObject ("Shotgun").AddComponent<Shotgun> ();
		Show ("Shotgun shoots", () => { shotgun.ShootServer (); shotgun.RpcLogic___ObserversFX_14 (); shotgun.RpcLogic___SpawnVFX_15 (); });
		var large = new GameObject ("LargeRaycastGun").AddComponent<LargeRaycastGun> ();
		Show ("LargeRaycastGun shoots", () => { large.ShootServer (); large.RpcLogic___ObserversFX_17 (); large.RpcLogic___SpawnVFX_18 (); });
		Show ("LargeRaycastGun box shot", large.ShootServerBox);
		var sword = new GameObject ("Sword");
		var melee = sword.AddComponent<MeleeWeapon> ();
		Show ("MeleeWeapon hits", () => { melee.HitServer (); melee.RpcLogic___SpawnVFX_20 (); });
		Show ("a melee blade's collision", sword.AddComponent<MeleeChildCollision> ().OnCollisionEnter);
		Show ("Taser hits", new GameObject ("Taser").AddComponent<Taser> ().RpcLogic___SpawnVFX_22);
		Show ("RepulsiveGun hits", new GameObject ("RepulsiveGun").AddComponent<RepulsiveGun> ().RpcLogic___SpawnVFX_24);
		// The crate is untagged, so Show neither counts nor destroys the crate itself; only what
		// the shot's hook adds would show up.
		Show ("a shot at a crate", () => gun.TriggerEnvironment (new GameObject ("Crate")));
		Show ("a shot at a worn hat", () => gun.TriggerEnvironment (WornHat ()));

		var projectile = new GameObject ("Projectile").AddComponent<PredictedProjectile> ();
		Show ("a projectile hits a body", () => projectile.HitPlayer (false));
		Show ("a projectile hits a head", () => projectile.HitPlayer (true));
		Show ("shrapnel hits a player", new GameObject ("Shrapnel").AddComponent<ShrapnelBallistic> ().HitPlayer);
		Show ("a grenade explodes", new GameObject ("Grenade").AddComponent<PhysicsGrenade> ().RpcLogic___HandleExplosion_26);
		Show ("a prop hits a player", new GameObject ("Crate").AddComponent<PhysicsProp> ().HitPlayer);

		// These three deaths differ only in IsOwner and in the argument passed to
		// RpcLogic___ExplodeForAll_28.
		Show ("another player dies", () => Player (false).RpcLogic___ExplodeForAll_28 (false));
		Show ("the owner dies", () => Player (true).RpcLogic___ExplodeForAll_28 (false));
		Show ("a player explodes", () => Player (false).RpcLogic___ExplodeForAll_28 (true));
		Show ("a hat comes off on death", () => Player (false).Hat (WornHat ()));
	}

	static PlayerHealth Player (bool owner)
	{
		var player = new GameObject ("Player").AddComponent<PlayerHealth> ();
		player.IsOwner = owner;
		return player;
	}

	/// <summary>
	/// The Hat tag and a Head parent make a worn hat. Show counts a hat only once its parent is
	/// null, so a hat still on its head adds nothing.
	/// </summary>
	static GameObject WornHat ()
	{
		var hat = new GameObject ("Hat") { tag = "Hat" };
		hat.transform.parent = new GameObject ("Head").transform;
		return hat;
	}

	// Counts what the event left in the scene, then clears it so the next line starts empty.
	static void Show (string name, Action happen)
	{
		happen ();
		// Keeps loose hats and every other tagged object, while worn hats and untagged objects are
		// left out and so outlive the cleanup below. For example, after "Gun shoots" the Gun
		// object stays, while any Blood-tagged object is counted and then destroyed.
		var left = GameObject.FindObjectsOfType<GameObject> ().Where (o => o.CompareTag ("Hat") ? o.transform.parent == null : !o.CompareTag ("Untagged")).ToArray ();
		Func<string, int> count = tag => left.Count (o => o.CompareTag (tag));
		Console.WriteLine (name + ": blood " + count ("Blood") + ", gibs " + count ("Gib") + ", ragdolls shown " + count ("Ragdoll") + ", loose hats shown " + count ("Hat"));
		foreach (var obj in left) {
			GameObject.Destroy (obj);
		}
	}
}
