// Stand-in for the game's classes, which can't be had here: each method that NoGore hooks, under the
// game's names (RPC bodies as the networking code generates them), doing the game's part plainly.
using UnityEngine;

static class Prefab
{
	// Kept out of the scene, as a prefab is; its copies are in it.
	internal static GameObject Make (string name, string tag)
	{
		return new GameObject (name) { tag = tag, hideFlags = HideFlags.HideAndDontSave };
	}
}

public class Weapon : MonoBehaviour
{
	public GameObject headImpact = Prefab.Make ("HeadImpact", "Blood");
	public GameObject bodyImpact = Prefab.Make ("BodyImpact", "Blood");
	public GameObject genericBodyImpact = Prefab.Make ("GenericBodyImpact", "Blood");
	public GameObject bloodSplatter = Prefab.Make ("BloodSplatter", "Blood");

	// A hit spawns all four of the weapon's effects.
	internal void Hit ()
	{
		Instantiate (headImpact);
		Instantiate (bodyImpact);
		Instantiate (genericBodyImpact);
		Instantiate (bloodSplatter);
	}

	// A worn hat that a shot hits is knocked off.
	public void TriggerEnvironment (GameObject obj)
	{
		Hit ();
		if (obj.CompareTag ("Hat")) {
			obj.transform.parent = null;
		}
	}
}

public class Gun : Weapon
{
	public void ShootServer () => Hit ();
	public void RpcLogic___ObserversFX_2 () => Hit ();
	public void RpcLogic___SpawnVFX_3 () => Hit ();
}

public class BeamGun : Weapon
{
	public void ShootServer () => Hit ();
	public void RpcLogic___ObserversFX_5 () => Hit ();
	public void RpcLogic___SpawnVFX_6 () => Hit ();
}

public class ChargeGun : Weapon
{
	public void ShootServer () => Hit ();
	public void RpcLogic___ObserversFX_8 () => Hit ();
	public void RpcLogic___SpawnVFX_9 () => Hit ();
}

public class Minigun : Weapon
{
	public void ShootServer () => Hit ();
	public void RpcLogic___ObserversFX_11 () => Hit ();
	public void RpcLogic___SpawnVFX_12 () => Hit ();
}

public class Shotgun : Weapon
{
	public void ShootServer () => Hit ();
	public void RpcLogic___ObserversFX_14 () => Hit ();
	public void RpcLogic___SpawnVFX_15 () => Hit ();
}

public class LargeRaycastGun : Weapon
{
	public void ShootServer () => Hit ();
	public void ShootServerBox () => Hit ();
	public void RpcLogic___ObserversFX_17 () => Hit ();
	public void RpcLogic___SpawnVFX_18 () => Hit ();
}

public class MeleeWeapon : Weapon
{
	public void HitServer () => Hit ();
	public void RpcLogic___SpawnVFX_20 () => Hit ();
}

public class Taser : Weapon
{
	public void RpcLogic___SpawnVFX_22 () => Hit ();
}

public class RepulsiveGun : Weapon
{
	public void RpcLogic___SpawnVFX_24 () => Hit ();
}

public class MeleeChildCollision : MonoBehaviour
{
	MeleeWeapon weaponScript;

	// The blade sits on its weapon's object, and links to it as the prefab does.
	void Awake ()
	{
		weaponScript = gameObject.GetComponent<MeleeWeapon> ();
	}

	public void OnCollisionEnter () => weaponScript.Hit ();
}

public class PredictedProjectile : MonoBehaviour
{
	public GameObject bloodVfx = Prefab.Make ("BloodVfx", "Blood");
	public GameObject headBloodVfx = Prefab.Make ("HeadBloodVfx", "Blood");
	public GameObject bloodSplatter = Prefab.Make ("BloodSplatter", "Blood");

	void Awake ()
	{
	}

	public void HitPlayer (bool head)
	{
		Instantiate (head ? headBloodVfx : bloodVfx);
		Instantiate (bloodSplatter);
	}
}

public class ShrapnelBallistic : MonoBehaviour
{
	public GameObject bloodSplatter = Prefab.Make ("BloodSplatter", "Blood");

	void Awake ()
	{
	}

	public void HitPlayer () => Instantiate (bloodSplatter);
}

public class PhysicsGrenade : MonoBehaviour
{
	public GameObject bloodSplatter = Prefab.Make ("BloodSplatter", "Blood");

	public void RpcLogic___HandleExplosion_26 () => Instantiate (bloodSplatter);
}

public class PhysicsProp : MonoBehaviour
{
	public GameObject bloodImpact = Prefab.Make ("BloodImpact", "Blood");

	void Start ()
	{
	}

	public void HitPlayer () => Instantiate (bloodImpact);
}

public class KillCam : MonoBehaviour
{
	public Transform ragdoll;
	public Vector3 firstPosition;
	public bool triggerLookAtBody;
}

public class PlayerHealth : MonoBehaviour
{
	public bool IsOwner;
	bool spawnedRagdoll;
	GameObject[] bodyParts = { Prefab.Make ("Head", "Gib"), Prefab.Make ("Torso", "Gib") };
	GameObject bloodFX = Prefab.Make ("BloodFX", "Blood");
	KillCam killCamScript;

	void Awake ()
	{
		killCamScript = gameObject.AddComponent<KillCam> ();
	}

	// A player with no ragdoll yet dies: its blood, then gibs when it explodes, else a ragdoll
	// that its kill cam turns to.
	public void RpcLogic___ExplodeForAll_28 (bool explode)
	{
		if (spawnedRagdoll) {
			return;
		}
		Instantiate (bloodFX);
		if (explode) {
			foreach (var part in bodyParts) {
				Instantiate (part);
			}
			return;
		}
		var ragdoll = new GameObject ("Ragdoll") { tag = "Ragdoll" };
		ragdoll.AddComponent<Renderer> ();
		ragdoll.AddComponent<Collider> ();
		ragdoll.AddComponent<Rigidbody> ();
		spawnedRagdoll = true;
		killCamScript.ragdoll = ragdoll.transform;
		killCamScript.firstPosition = transform.position;
		killCamScript.triggerLookAtBody = true;
	}

	public void Hat (GameObject obj)
	{
		obj.transform.parent = null;
	}
}
