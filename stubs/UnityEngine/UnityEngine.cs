// Stand-in for the Unity engine, which can't be had here: only the members that NoGore, the other
// stand-ins, the example and the tests call. It has no frames, so a new component's Awake and Start
// run at once.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public enum HideFlags
	{
		None = 0,
		HideAndDontSave = 61
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3 (float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

#pragma warning disable 660, 661 // == is all that Unity's null check needs
	public class Object
	{
		// The scene's live objects, so that FindObjectsOfType can count what is left.
		internal static readonly List<GameObject> _scene = new List<GameObject> ();

		internal bool destroyed;
		public string name;
		public HideFlags hideFlags;

		static bool IsNull (Object obj)
		{
			return ReferenceEquals (obj, null) || obj.destroyed;
		}

		// As in Unity, a destroyed object compares equal to null.
		public static bool operator == (Object a, Object b)
		{
			return IsNull (a) ? IsNull (b) : !IsNull (b) && ReferenceEquals (a, b);
		}

		public static bool operator != (Object a, Object b)
		{
			return !(a == b);
		}

		public static void Destroy (GameObject obj)
		{
			obj.destroyed = obj.transform.destroyed = true;
			_scene.Remove (obj);
			foreach (var component in obj.components) {
				component.destroyed = true;
			}
		}

		public static GameObject Instantiate (GameObject original)
		{
			var copy = new GameObject (original.name + "(Clone)");
			copy.tag = original.tag;
			foreach (var component in original.components) {
				copy.Attach ((Component) component.MemberwiseClone ());
			}
			GameObject.Wake (copy.components.ToArray ());
			return copy;
		}

		// Like Unity's, it leaves out inactive objects and those that hideFlags keep out of the scene.
		public static T[] FindObjectsOfType<T> () where T : Object
		{
			var found = new List<T> ();
			foreach (var obj in _scene) {
				if (obj.activeSelf && obj.hideFlags == HideFlags.None) {
					if (obj is T match) {
						found.Add (match);
					}
					foreach (var component in obj.components) {
						if (component is T part) {
							found.Add (part);
						}
					}
				}
			}
			return found.ToArray ();
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component> ();
		public string tag = "Untagged";

		public GameObject (string name)
		{
			this.name = name;
			transform = new Transform ();
			transform.gameObject = this;
			_scene.Add (this);
		}

		public Transform transform { get; }
		public bool activeSelf { get; private set; } = true;

		public void SetActive (bool value)
		{
			activeSelf = value;
		}

		public bool CompareTag (string value)
		{
			return tag == value;
		}

		public T AddComponent<T> () where T : Component
		{
			var component = (T) Activator.CreateInstance (typeof (T), true);
			Attach (component);
			Wake (component);
			return component;
		}

		internal void Attach (Component component)
		{
			component.gameObject = this;
			components.Add (component);
		}

		// Unity calls these messages by name, private or not; a component destroyed on the way
		// gets no more of them.
		internal static void Wake (params Component[] components)
		{
			foreach (var message in new [] { "Awake", "Start" }) {
				foreach (var component in components) {
					if (!component.destroyed) {
						var method = component.GetType ().GetMethod (message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
						method?.Invoke (component, null);
					}
				}
			}
		}

		public T GetComponent<T> ()
		{
			foreach (var component in components) {
				if (component is T match) {
					return match;
				}
			}
			return default (T);
		}

		// The object itself and everything below it.
		public T[] GetComponentsInChildren<T> (bool includeInactive)
		{
			var found = new List<T> ();
			if (activeSelf || includeInactive) {
				foreach (var component in components) {
					if (component is T match) {
						found.Add (match);
					}
				}
				foreach (var child in transform.children) {
					found.AddRange (child.gameObject.GetComponentsInChildren<T> (includeInactive));
				}
			}
			return found.ToArray ();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
	}

	public sealed class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform> ();
		Transform parentTransform;
		public Vector3 position;

		public Transform parent {
			get { return parentTransform; }
			set {
				parentTransform?.children.Remove (this);
				parentTransform = value;
				value?.children.Add (this);
			}
		}
	}

	public class MonoBehaviour : Component
	{
	}

	public class Renderer : Component
	{
		public bool enabled = true;
	}

	public class Collider : Component
	{
		public bool enabled = true;
	}

	public class Rigidbody : Component
	{
		public bool isKinematic;
	}
}
