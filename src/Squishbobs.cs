/*
 * Adds squash-and-stretch to a rigidbody entity when it hits something. OnCollisionEnter turns the
 * impulse into an inward velocity and calls AddSquish, which takes a Bob from a pool shared by
 * every instance. Each Bob inserts a scaled "Squisher" transform between the body and its model
 * pivot, and drives it with a damped spring. FixedUpdate steps, places and scales the Bobs. A
 * settled Bob restores the hierarchy, gives the body its rebound velocity and returns to the pool.
 */
using UnityEngine;
using System.Collections.Generic;

public class Squishbobs : MonoBehaviour
{
	/// <summary>
	/// Inside a Settings object, time and bounce tune the spring. minimumSize is the smallest
	/// fraction of range the squash may reach. horizontalScale weakens impacts with little vertical
	/// component.
	/// </summary>
	[System.Serializable]
	public class Settings
	{
		public float time = 1;
		[Range(0, 1)]
		public float bounce = 0.9f;

		[Range(0, 1)]
		public float minimumSize = 0.3f;

		[Range(0, 1)]
		public float horizontalScale = 1;

		public bool preserveVolume = true;
	}

	public class Bob
	{
		public delegate void OnComplete(Vector3 exitVelocity);

		/// <summary>
		/// plane is the impact direction. offset is the compression along it, negative when
		/// squashed, and range is the uncompressed depth.
		/// </summary>
		Vector3 contact, plane;
		float offset, velocity;
		float range;
		Transform squisher;
		DampedSpring spring;
		Vector3 nextScale;
		Settings settings;
		public OnComplete onComplete;
		public Bob() { squisher = new GameObject("Squisher").transform; }

		public void Create(Vector3 origin, Vector3 dir, float _velocity, float _range, Transform child, Settings _settings) {
			plane = dir;
			contact = origin;
			offset = 0f;
			velocity = _velocity;
			range = _range;
			settings = _settings;
			spring = new DampedSpring(Time.fixedDeltaTime, settings.time, settings.bounce);
			// For example, with velocity -4 and horizontalScale 0.5, a horizontal impact (dir.y =
			// 0) gives -2, while a vertical one keeps -4.
			velocity = Mathf.Lerp(velocity * settings.horizontalScale, velocity, Mathf.Abs(dir.y));

			squisher.localScale = Vector3.one;
			squisher.localRotation = Quaternion.identity;
			squisher.localPosition = Vector3.zero;

			// Reparenting keeps the child's world pose, so inserting the squisher moves nothing.
			squisher.SetParent(child.parent, false);
			child.SetParent(squisher, true);

			squisher.gameObject.SetActive(true);
			squisher.gameObject.hideFlags = HideFlags.None;
		}

		/// <summary>
		/// Update springs offset toward 0. For example, with range 2 and minimumSize 0.3 the limit
		/// is -1.4, and any inward velocity at that limit is zeroed.
		/// </summary>
		public void Update() {
			spring.Apply(0, ref offset, ref velocity);
			float limit = -range * (1f - settings.minimumSize);
			if (offset < limit) { offset = limit; velocity = Mathf.Max(velocity, 0f); }
		}

		/// <summary>
		/// Scale is reset before children move out, so they keep their unsquashed size. The
		/// callback fires once, then the Bob goes back to the pool.
		/// </summary>
		public void Delete() {
			squisher.localScale = Vector3.one;
			for (int i = 0; i < squisher.childCount; i++)
				squisher.GetChild(i).SetParent(squisher.parent, true);
			squisher.parent = null;
			if (onComplete != null) { onComplete(velocity * plane); onComplete = null; }
			squisher.gameObject.SetActive(false);
			squisher.gameObject.hideFlags = HideFlags.HideAndDontSave;
			free.Push(this);
		}

		/// <summary>
		/// The squisher is anchored at the collider's far side opposite the impact. For example,
		/// range 2 and offset -1 give fraction 0.5 and width 0.5 + 2^-0.5 ≈ 1.21, and at rest both
		/// are 1. The scale is stored here and applied later.
		/// </summary>
		public void MoveTransform(Collider coll) {
			var world = FurthestPointOnColliderAlongDir(coll, -plane);
			float fraction = (range + offset)/range;
			float d = 0.5f + Mathf.Pow(2f, -fraction);
			if (!settings.preserveVolume) d = 1f;
			squisher.SetPositionAndRotation(world, Quaternion.LookRotation(plane));
			squisher.localScale = Vector3.one;
			nextScale = new Vector3(d, d, fraction);
		}

		public void ApplyScale() {
			squisher.localScale = nextScale;
		}

		/// <summary>
		/// A Bob is complete when offset is back near 0 and it is no longer moving inward.
		/// </summary>
		public bool complete { get { return offset > -0.01f && velocity >= -0.01f; } }
	}

	static Stack<Bob> free = new Stack<Bob>();
	List<Bob> bobs = new List<Bob>();

	public Settings walkSettings;
	public Settings rollSettings;
	Rigidbody body;
	Collider coll;
	public Transform model;
	Transform localCoordFixer;
	Entity entity;

	void Awake() {
		body = GetComponent<Rigidbody>();
		entity = GetComponent<Entity>();

		localCoordFixer = new GameObject("Local-coord Fixer").transform;
		localCoordFixer.SetParent(transform, false);
		model.SetParent(localCoordFixer, true);
	}

	/// <summary>
	/// For spheres, the result is the center plus dir times the radius and the largest scale axis.
	/// For capsules, it takes the end-cap center on dir's side of the axis and adds the radius.
	/// Other collider types return the bounds center.
	/// </summary>
	static Vector3 FurthestPointOnColliderAlongDir(Collider coll, Vector3 dir) {
		var sc = coll.transform.lossyScale;
		float scale = Mathf.Max(Mathf.Max(sc.x, sc.y), sc.z);
		var localDir = coll.transform.InverseTransformDirection(dir);
		var sphere = coll as SphereCollider;
		if (sphere) {
			return coll.transform.TransformPoint(sphere.center) + dir * sphere.radius * scale;
		}
		var capsule = coll as CapsuleCollider;
		if (capsule) {
			var side = Vector3.zero;
			side[capsule.direction] = 1.0f;
			Vector3 a;
			if (Vector3.Dot(side, localDir) > 0)
				a = capsule.center + side * (capsule.height*0.5f - capsule.radius);
			else
				a = capsule.center - side * (capsule.height*0.5f - capsule.radius);
			return coll.transform.TransformPoint(a) + dir * capsule.radius * scale;
		}
		Debug.LogError("Collider type not supported.");
		return coll.bounds.center;
	}

	/// <summary>
	/// The search keeps the last enabled, non-trigger collider found.
	/// </summary>
	void FixedUpdate() {
		if (!coll || !coll.enabled) {
			// Exhaustive search for the currently active collider.
			coll = null;
			foreach (var cp in GetComponentsInChildren<Collider>())
				if (cp.enabled && !cp.isTrigger) coll = cp;
			if (!coll) Debug.LogError("No active collider found.", this);
		}

		for (int i = 0; i < bobs.Count; ++i) {
			var b = bobs[i];
			b.Update();
			if (b.complete) {
				bobs.RemoveAt(i); b.Delete(); --i;
			} else {
				b.MoveTransform(coll);
			}
		}

		// Squishers are still at unit scale here, so the fixer is placed at the entity's true pose
		// and the scales applied next squash it about each anchor.
		localCoordFixer.SetPositionAndRotation(transform.position, transform.rotation);
		localCoordFixer.localScale = transform.localScale;

		for (int i = 0; i < bobs.Count; ++i) bobs[i].ApplyScale();
	}

	/// <summary>
	/// Dividing the impulse by mass gives the velocity change. The contact point is the mean of all
	/// contacts.
	/// </summary>
	void OnCollisionEnter(Collision collision) {
		if (collision.contactCount <= 0 || !enabled) return;
		var impactVelocity = collision.impulse / body.mass;
		float squish = -impactVelocity.magnitude;
		var dir = impactVelocity.normalized;
		Vector3 mid = Vector3.zero;
		for (int i = 0; i < collision.contactCount; ++i)
			mid += collision.GetContact(i).point;
		mid /= collision.contactCount;
		var settings = entity.isRolling ? rollSettings : walkSettings;
		var bob = AddSquish(mid, dir, squish, settings);
		if (bob != null) bob.onComplete += OnCollisionSquishFinished;
	}

	void OnCollisionSquishFinished(Vector3 exitVelocity) {
		body.AddForce(exitVelocity, ForceMode.VelocityChange);
	}

	public Bob AddSquish(Vector3 contact, Vector3 dir, float velocity, Settings settings) {
		// origin mirrors the contact through the center of mass, so range is twice the projected
		// depth. Near-zero depth, or a velocity that is not inward, produces no Bob.
		Vector3 origin = body.worldCenterOfMass + (body.worldCenterOfMass - contact);
		float range = Vector3.Dot(origin - contact, dir);
		if (range < 0.01f || velocity > -0.01f) return null;
		var bob = free.Count > 0 ? free.Pop() : new Bob();
		bob.Create(contact, dir, velocity, range, localCoordFixer, settings);
		bobs.Add(bob);
		return bob;
	}
}
