/*
 * Runs a physics-driven game object that other code drives through public calls. Awake adds a
 * Rigidbody and two child trigger boxes, whose enter, stay and exit callbacks fill the usable,
 * user and unnoticed lists and pick an interest. FixedUpdate ground-tests with one raycast,
 * derives drag and acceleration from the halt times and speeds, and walks back to lastGoodPosition
 * when no action runs. Actions form a stack of EntityBehaviour components in which only the top
 * one is enabled. The inventory holds counts keyed by item name, with Heart counts serving as
 * health, and disguising swaps in a new instance while this one is hidden.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;

public class Entity : MonoBehaviour
{
	public enum LootDropMode
	{
		OnUse,
		OnDeath,
	}

	enum RollState
	{
		None,
		Rolling,
		Stopping,
	}

	[Header("Movement")]
	public bool				canMove				= false;
	public float			walkSpeed			= 2.0f;
	public float			walkHalt			= 0.5f;
	[Range(0, 1)]
	public float			turnControl			= 0.15f;
	public float			turnSpeed			= 600.0f;
	public float			turnDrag			= 30.0f;
	[Header("Rolling")]
	public float			rollSpeed			= 2.0f;
	public float			rollExitSpeed		= 1.0f;
	public float			rollHalt			= 0.5f;
	public float			rollMaxTime			= 1.0f;
	[Range(0, 1)]
	public float			rollControl			= 0.5f;
	[Header("Zones")]
	public Rect				vision				= new Rect(-2, -2, 4, 4);
	public Rect				useRange			= new Rect(-1, -1, 2, 2);
	public Rect				home				= new Rect(-4, -4, 8, 8);
	public float			triggerHeight		= 4.0f;
	[Header("Loot")]
	public LootDropMode		lootDropMode		= LootDropMode.OnDeath;
	public int				loot				= 0;
	public int				initialHealth		= 0;
	public bool				lookAtPlayer		= false;
	public bool				cameraTarget		= false;
	[Header("Misc")]
	public GameObject		speechPrefab;
	public InventoryDictionary	inventory		= new InventoryDictionary();
	[HideInInspector]
	public Vector3			lastGoodPosition;
	/// <summary>
	/// The averaged hit point and the normalized ground normal from the last GroundTest; both are
	/// reset to zero at the start of each test.
	/// </summary>
	Vector3					groundPos;
	Vector3					groundPlane;
	/// <summary>
	/// Shared by every Entity and reassigned in each Awake; only the Default layer counts as
	/// ground.
	/// </summary>
	static int				groundMask;
	/// <summary>
	/// Recomputed each FixedUpdate from the current drag so that v = (v + a·dt)(1 − drag·dt)
	/// settles at walkSpeed or rollSpeed.
	/// </summary>
	float					accelValue			= 0.0f;
	RollState				rollState			= RollState.None;
	// initialized externally
	[HideInInspector]
	public TriggerUtility	triggerVision;
	[HideInInspector]
	public TriggerUtility	triggerUsable;
	// initialized locally on awake
	bool					isInCameraList		= false;
	float					interestLevel		= 0.0f;
	float					interestCooldown	= 0.0f;
	private List<EntityBehaviour>	actions		= new List<EntityBehaviour>();
	/// <summary>
	/// Entities whose use range contains this one, filled by their OnUseEnter.
	/// </summary>
	private List<Entity>			usables		= new List<Entity>();
	/// <summary>
	/// Entities inside this one's use range.
	/// </summary>
	private List<Entity>			users		= new List<Entity>();
	/// <summary>
	/// Entities in vision that have not yet been reported through SeeEvent.
	/// </summary>
	private List<Entity>			unnoticed	= new List<Entity>();
	Rigidbody				body;
	TMPro.TextMeshProUGUI	speechBubble		= null;
	Collider				coll;
	Squishbobs				bobs;
	CharacterAnimation		anim;
	PlayerControl			pc;
	float					speechTimer			= 0;
	// public accessors
	Entity					undisguised			= null;
	public Item				carrying			{ get; private set; }
	public Entity			interest			{ get; private set; }
	public bool				isSpeaking			{ get { return Game.speaker == gameObject || speechBubble; } }
	public bool				isDisguised			{ get { return undisguised != null; } }
	public bool				onGround			{ get; private set; }
	public float			airTime				{ get; private set; }
	public float			groundTime			{ get; private set; }
	public float			groundDist			{ get; private set; }
	public bool				isRolling			{ get { return rollState != RollState.None; } }
	public float			rollTime			{ get; private set; }

	void Awake()
	{
		coll			= gameObject.GetComponent<Collider>();
		// The Rigidbody is added here rather than looked up; it is kinematic when canMove is
		// false, and gravity is applied by hand in FixedUpdate.
		body			= gameObject.AddComponent<Rigidbody>();
		bobs			= gameObject.GetComponent<Squishbobs>();
		anim			= gameObject.GetComponent<CharacterAnimation>();
		pc				= gameObject.GetComponent<PlayerControl>();
		body.freezeRotation = true;
		body.interpolation = RigidbodyInterpolation.Interpolate;
		body.useGravity = false;
		body.isKinematic = !canMove;
		body.maxDepenetrationVelocity = 0.2f;
		gameObject.layer= LayerMask.NameToLayer("Entity");
		lastGoodPosition = transform.position;
		onGround		= false;
		rollState		= RollState.None;
		groundDist		= 9999;
		airTime			= groundTime = rollTime = 0.0f;
		groundMask		= LayerMask.GetMask("Default");
		// setup trigger zones
		triggerVision				= AddTrigger("Vision");
		triggerUsable				= AddTrigger("Usable");
		triggerUsable.onEnter		+= OnUseEnter;
		triggerUsable.onExit		+= OnUseExit;
		triggerVision.onStay		+= OnVisionStay;
		triggerVision.onEnter		+= OnVisionEnter;
		triggerVision.onExit		+= OnVisionExit;
		// add default actions
		foreach( EntityBehaviour a in gameObject.GetComponents<EntityBehaviour>() )
		{
			if( a.enabled )
			{
				if( actions.Count > 0 )
					Debug.LogError( gameObject.name + " has multiple default behaviours.", gameObject );
				actions.Add( a );
			}
		}
		OnZonesChanged();
	}

	void OnDestroy()
	{
		Game.camera.targets.Remove(transform);
		// The speech bubble lives under the UI's world-text object, so it has to be destroyed
		// explicitly.
		if( speechBubble )
			Destroy(speechBubble.gameObject);
		if( carrying )
			Destroy(carrying.gameObject);
	}

	void Start()
	{
		Disguise startDisguise = null;
		// Scans the whole item database in order; the last Disguise item with a nonzero count
		// wins, and it is applied unless this object already is that disguise, matched by name.
		foreach(Item item in Game.game.inventoryDatabase.items)
		{
			Disguise d = item.GetComponent<Disguise>();
			if( d && GetItemCount(item) > 0 )
				startDisguise = d;
		}
		// An initialHealth of zero keeps whatever Heart count the inventory already holds.
		if( initialHealth != 0 )
			health = initialHealth;
		if( startDisguise && !IsWearing(startDisguise) )
			Disguise(startDisguise);
	}

	Bounds rectToBounds( Rect r )
	{
		// Rect x and y map to world x and z at height zero; with the defaults, vision (-2,-2,4,4)
		// gives a box centered at (0,0,0) with size (4,4,4).
		return new Bounds( new Vector3( r.center.x, 0, r.center.y ), new Vector3( r.width, triggerHeight, r.height ) );
	}

	public EntityBehaviour[] GetActions()
	{
		return actions.ToArray();
	}

	public Bounds visionBounds	{ get { return rectToBounds(vision); } }
	public Bounds usableBounds	{ get { return rectToBounds(useRange); } }
	public Bounds homeBounds	{ get { return rectToBounds(home); } }

	public int health
	{
		get
		{
			return inventory[ "Heart" ].count;
		}
		set
		{
			// Clamped to 0..capacity; a capacity of 0 or less means unlimited, as in Award.
			int capacity = inventory[ "Heart" ].capacity;
			inventory[ "Heart" ].count = Mathf.Clamp(value, 0, capacity > 0 ? capacity : int.MaxValue);
		}
	}

	public int GetItemCount(Item item)
	{
		if( !inventory.ContainsKey( item.name ) )
			return 0;
		return inventory[ item.name ].count;
	}

	public int Award( Item item, int count )
	{
		if( !inventory.ContainsKey( item.name ) )
		{
			// A new entry takes the item's defaultLimit as its capacity.
			inventory[item.name] = new Inventory { count = 0, capacity = item.defaultLimit };
		}
		Inventory inv = inventory[ item.name ];
		// The count is cut to the remaining room; for example, with capacity 5 holding 3, an award
		// of 4 adds 2. A capacity of 0 or less means no limit.
		if( inv.capacity > 0 )
			count = Mathf.Min( inv.capacity - inv.count, count );
		inventory[ item.name ].count += count;
		// Requests a save only when this dictionary is the very object held by the current save.
		if( item.triggersSave && inventory == SaveGame.current.inventory )
			Game.saveRequested = true;
		Disguise disguise = item.GetComponent<Disguise>();
		if( disguise )
			Disguise(disguise);
		// Shows the amount actually added in a bubble; disguises and zero gains show nothing.
		if( count > 0 && !disguise )
			Say( "" + count );
		return count;
	}

	public bool Pay( Item item, int count )
	{
		if( !inventory.ContainsKey( item.name ) )
			return false;
		Inventory inv = inventory[ item.name ];
		// Fails without any change when the entry is missing or too small; reaching exactly zero
		// removes the entry and clears a matching UI selection.
		if( inv.count < count )
			return false;
		inv.count -= count;
		if( inv.count == 0 )
			RemoveItem(item);
		Say( "-" + count );
		return true;
	}

	public void RemoveItem( Item item )
	{
		inventory.Remove( item.name );
		if( UIWrangler.selectedItem && item.name == UIWrangler.selectedItem.name )
			UIWrangler.selectedItem = null;
	}

	public bool IsWearing( Disguise disguise )
	{
		// Compares object names, which works because Disguise names the clone after the prefab.
		return gameObject.name == disguise.disguiseAs.name;
	}

	public void Disguise( Disguise disguise )
	{
		Debug.Log(gameObject.name+" disguised as "+disguise.disguiseAs.name+".");
		// Spawns the prefab in place and hides this object; the clone keeps a link back through
		// undisguised so that Undisguise can restore it.
		GameObject disguisedAs = Instantiate(disguise.disguiseAs);
		disguisedAs.name = disguise.disguiseAs.name;
		disguisedAs.transform.SetPositionAndRotation(transform.position, transform.rotation);
		gameObject.SetActive(false);
		disguisedAs.GetComponent<Entity>().undisguised = this;
		Game.Bind( gameObject, disguisedAs );
		UIWrangler.selectedItem = disguise.GetComponent<Item>();
	}

	public Entity Undisguise()
	{
		// Must be called on a clone: it moves the hidden original to the clone's pose, reactivates
		// it, destroys the clone and returns the original.
		Debug.Log(gameObject.name+" reverted to "+undisguised.name+".");
		Game.Bind( gameObject, undisguised.gameObject );
		undisguised.transform.SetPositionAndRotation( transform.position, transform.rotation );
		undisguised.gameObject.SetActive(true);
		Destroy( this.gameObject );
		return undisguised;
	}

	public void CarryObject( Item prefab )
	{
		// Any object already carried is destroyed first, so passing null just empties the hand.
		if( carrying )
		{
			Destroy(carrying.gameObject);
			carrying = null;
		}
		if( !prefab )
			return;
		GameObject g = Instantiate(prefab.gameObject);
		g.name = prefab.name;
		carrying = g.GetComponent<Item>();
		Transform hand = Utils.Find(transform, "Hand_R_end");
		if( hand )
		{
			g.transform.parent = hand;
		}
		else
		{
			g.transform.parent = transform;
			g.transform.localScale = Vector3.zero;
		}
	}

	public void OnZonesChanged()
	{
		triggerVision.SetBoxBounds(visionBounds);
		triggerUsable.SetBoxBounds(usableBounds);
	}

	private TriggerUtility AddTrigger( string name )
	{
		GameObject g = new GameObject( name, typeof(BoxCollider) );
		g.layer = LayerMask.NameToLayer("Entity Trigger");
		g.transform.SetParent( transform, false );
		return g.AddComponent<TriggerUtility>();
	}

	// allows actions to be nested, i.e. starting a new action enabled and disables others
	public T StartAction<T>() where T : EntityBehaviour
	{
		// Pauses the current top action; the new action goes on top of the stack.
		if( actions.Count > 0 )
			actions[actions.Count-1].enabled = false;
		T action = null;
		// Reuses a component of type T that is not already on the stack; such spares are asserted
		// to be disabled.
		foreach( T a in gameObject.GetComponents<T>() )
		{
			if( !actions.Contains( a ) )
			{
				Assert.IsFalse( a.enabled );
				action = a;
				break;
			}
		}
		// create one from copy of first component, as a template
		if( !action )
		{
			var template = gameObject.GetComponent<T>();
			if( !template )
				Debug.LogError( gameObject.name+" has no "+typeof(T).Name+" configured."); // will crash next
			// Copies the template's serialized fields onto the new component through a JSON round
			// trip.
			action = gameObject.AddComponent<T>();
			var json = JsonUtility.ToJson( template );
			JsonUtility.FromJsonOverwrite( json, action );
		}
		action.enabled = true;
		actions.Add( action );
		return action;
	}

	public bool IsActionFinished( EntityBehaviour action )
	{
		// Any action off the stack counts as finished, including one that was never started.
		return !actions.Contains( action );
	}

	public void StopAction( EntityBehaviour action )
	{
		Assert.IsTrue( actions.Contains(action) );
		action.enabled = false;
		actions.Remove( action );
		// Re-enables the new top action, which the StartAction that covered it had disabled.
		if( actions.Count > 0 )
		{
			var behaviour = actions[actions.Count-1];
			Assert.IsFalse( behaviour.enabled );
			behaviour.enabled = true;
		}
	}

	// movement helpers
	public void Move( Vector3 vec )
	{
		// While a roll is Stopping, input is ignored so that drag can bring the body to rest.
		if( isRolling && rollState == RollState.Stopping )
		{
			return;
		}
		if( isRolling )
		{
			var dir = body.velocity;
			dir = dir.normalized + vec * rollControl;
			vec = dir.normalized;
		}
		vec.y = 0;
		// Tilts the flat direction onto the ground slope given by groundPlane.
		vec = Quaternion.FromToRotation( Vector3.up, groundPlane ) * vec;
		// Time.deltaTime with VelocityChange matches the fixed step when this is called from
		// FixedUpdate.
		Vector3 moveVec		= accelValue * vec * Time.deltaTime;
		body.AddForce( moveVec, ForceMode.VelocityChange );
	}

	public void Turn( Vector3 dir )
	{
		if( isRolling )
		{
			dir = body.velocity;
			if( Vector3.Dot(transform.forward, dir) < 0 )
				dir = -dir;
			dir = dir + transform.forward;
		}
		dir.y = 0;
		dir = dir.normalized;
		float dot = Vector3.Dot(dir, transform.forward);
		// A target behind is replaced by the side vector on its side, since a direct reversal
		// would give a zero cross product and no torque.
		if( dot < 0 )
		{
			if( Vector3.Dot(dir, transform.right) > 0 )
				dir = transform.right;
			else
				dir = -transform.right;
		}
		// The yaw torque shrinks to zero as forward lines up with dir, and turnDrag as angular
		// drag damps the swing.
		Vector3 torque	= -Vector3.Cross(dir, transform.forward);
		body.AddTorque(torque * turnSpeed, ForceMode.Acceleration);
	}

	public bool MoveToTarget(Vector3 target, float closeDistance)
	{
		Vector3 dir = target - transform.position;
		float dist = dir.magnitude;
		dir.Normalize();
		// Returns true without moving once within closeDistance; for example, a target 0.4 away
		// with a closeDistance of 0.5 stops here.
		if( dist < closeDistance )
			return true;
		Move(dir);
		Turn(dir);
		return false;
	}

	void GroundTest()
	{
		onGround		= false;
		groundDist		= 9999;
		float count		= 0;
		groundPos		= groundPlane = Vector3.zero;

		var capColl		= GetComponent<CapsuleCollider>();
		if( capColl )
		{
			// The ray starts at the capsule center; a hit counts as ground only within half the
			// height plus the radius, on a normal whose y is above 0.5 (under 60 degrees of
			// slope), and not on the capsule itself.
			float dist = capColl.height * 0.5f + capColl.radius;
			var center = transform.TransformPoint(capColl.center);
			RaycastHit hit;
			if (Physics.Raycast( center, Vector3.down, out hit, 9999, groundMask, QueryTriggerInteraction.Ignore))
			{
				// groundDist is measured from the transform origin for any hit, even one too far
				// away to count as ground.
				groundDist = Mathf.Min(groundDist, transform.position.y - hit.point.y);
				if (hit.collider != capColl && hit.normal.y > 0.5f && hit.distance <= dist) {
					onGround = true;
					groundPos += hit.point;
					groundPlane += hit.normal;
					count++;
				}
			}
		}
		if( count > 0 )
		{
			groundPos /= count;
			groundPlane.Normalize();
		}
		if( onGround )
		{
			// Moving away from the ground at 0.5 or more along its normal counts as airborne, so a
			// jump is not pulled back down.
			if( Vector3.Dot( body.velocity, groundPlane ) >= 0.5f )
			{
				onGround = false;
			}
			else if( !isRolling )
			{
				// While walking on the ground, a spring of strength 80 pulls the origin toward the
				// hit point along the normal in place of gravity.
				float heightOff = transform.position.y - groundPos.y;
				body.AddForce( -heightOff * groundPlane * 80.0f, ForceMode.Acceleration );
			}
		}
	}

	static float SolveForDrag( float time )
	{
		return 2.71f / Mathf.Max( time, 0.001f );
	}

	static float SolveForAccel( float speed, float drag )
	{
		return speed * drag / (1 - drag * Time.fixedDeltaTime);
	}

	static float SolveForAirDrag( float gravity, float terminalVelocity )
	{
		float term = gravity / Mathf.Max( terminalVelocity, 0.0001f );
		return term/(1 + term * Time.fixedDeltaTime);
	}

	void FixedUpdate()
	{
		// Entities that cannot move skip ground tests, drag, interest turning and the walk home.
		if( !canMove )
			return;
		GroundTest();
		if( onGround )
		{
			airTime = 0.0f;
			groundTime += Time.deltaTime;
		}
		else
		{
			groundTime = 0.0f;
			airTime += Time.deltaTime;
		}
		if( isRolling )
			rollTime += Time.deltaTime;
		else
			rollTime = 0;
		// With walkHalt 0.5, the drag is 2.71/0.5 = 5.42; with walkSpeed 2 and a 0.02 step,
		// SolveForAccel gives 10.84/0.8916 ≈ 12.2.
		float walkDrag = SolveForDrag( walkHalt );
		float rollDrag = SolveForDrag( rollHalt );
		if( isRolling )
		{
			// In the air, a drag of 0.01 makes the acceleration tiny (about 0.02 for speed 2), so
			// steering in the air is weak.
			body.drag			= onGround ? rollDrag : 0.01f;
			body.angularDrag	= turnDrag;
			accelValue = SolveForAccel( rollSpeed, body.drag );
		}
		else
		{
			body.drag = onGround ? walkDrag : 0.01f;
			body.angularDrag = turnDrag;
			accelValue = SolveForAccel( walkSpeed, body.drag );
		}
		// Gravity is added in the air and throughout a roll, while grounded walking relies on the
		// spring in GroundTest.
		if( !onGround || isRolling )
			body.AddForce(Physics.gravity, ForceMode.Acceleration);
		if( isRolling )
			UpdateRoll();
		UpdateInterest();
		// With no running action, the entity keeps a roll going or walks back toward
		// lastGoodPosition, stopping within 0.5.
		if( actions.Count == 0 )
		{
			if( isRolling )
			{
				KeepRolling();
			}
			else
			{
				MoveToTarget( lastGoodPosition, 0.5f );
			}
		}
	}

	void UpdateRoll()
	{
		// Rolling ends at once on a clean animation exit; otherwise, once grounded after 0.1 s, it
		// moves to Stopping when slower than rollExitSpeed or past rollMaxTime, and Stopping ends
		// when grounded and nearly still.
		if( rollState == RollState.Rolling && anim && anim.didCleanlyExitRoll )
		{
			rollState = RollState.None;
		}
		if( rollState == RollState.Rolling && onGround && ( body.velocity.magnitude < rollExitSpeed || rollTime > rollMaxTime ) && rollTime > 0.1f )
			rollState = RollState.Stopping;
		if( rollState == RollState.Stopping && onGround && body.velocity.magnitude < 0.1f )
		{
			rollState = RollState.None;
		}
	}

	public void Roll( Vector3 kick )
	{
		// The state is set before the kick, so the next FixedUpdate already applies roll drag and
		// gravity.
		rollState = RollState.Rolling;
		body.AddForce( kick, ForceMode.VelocityChange );
	}

	public void KeepRolling()
	{
		Move( Vector3.zero );
		Turn( transform.forward );
	}

	void UpdateInterest()
	{
		// The cooldown counts down to zero, and OnVisionStay may replace the interest only after
		// it has run out.
		interestCooldown = Mathf.Max( 0, interestCooldown - Time.deltaTime );
		if( lookAtPlayer && interest && !Game.inCutscene )
		{
			Turn( interest.transform.position - transform.position );
		}
	}

	// called after some death/dialogue/whatever
	public void DropLoot()
	{
		if( loot > 0 )
		{
			var coinPrefab = Game.game.inventoryDatabase.Find("Coin");
			Game.DropObject( gameObject, coinPrefab.gameObject, loot );
			// Zeroed so that the coins drop only once.
			loot = 0;
		}
	}

	// entity's own speech bubble
	public void Say( string text )
	{
		// An empty string removes the bubble; any other text reuses or creates one and restarts
		// its fade timer.
		if( text == "" )
		{
			if( speechBubble )
			{
				Destroy( speechBubble.gameObject );
				speechBubble = null;
			}
		}
		else
		{
			if( !speechBubble )
			{
				var go = Instantiate(speechPrefab, UIWrangler.ui.worldText.transform);
				go.name = gameObject.name;
				speechBubble = go.GetComponent<TMPro.TextMeshProUGUI>();
			}
			speechBubble.text = text;
			speechTimer = 0;
		}
	}

	public void OnFire()
	{
		if( carrying )
		{
			carrying.SendMessage("OnFire", SendMessageOptions.DontRequireReceiver);
		}
	}

	public void Use( Entity byWhom )
	{
		if( lootDropMode == LootDropMode.OnUse )
			DropLoot();
		SendMessage("OnUseObject", byWhom, SendMessageOptions.DontRequireReceiver);
		Game.UseEvent(byWhom.gameObject, gameObject);
	}

	void TrackSpeechBubble()
	{
		if( speechBubble )
		{
			speechTimer += UIWrangler.deltaTime;
			// The bubble is fully opaque for 3 s, then fades linearly over 0.5 s; at 3.25 s the
			// alpha is 0.5, and at 3.5 s the bubble is removed.
			if( speechTimer < 3 )
				speechBubble.alpha = 1;
			else
				speechBubble.alpha = 1-Mathf.Clamp01((speechTimer-3)/0.5f);
			Vector3 speechPos = transform.position;
			// Anchored at the top of the collider, or one unit above the origin when there is no
			// collider.
			speechPos.y = coll ? coll.bounds.max.y : (transform.position.y+1);
			Camera camera = Game.camera.GetComponent<Camera>();
			speechBubble.transform.position = camera.WorldToScreenPoint( speechPos );
			if( speechTimer >= 3.5f )
				Say("");
		}
	}

	void TrackCamera()
	{
		var camera	= Game.camera;
		// A camera target, a speaker, or the active player.
		bool shouldBeInList = cameraTarget || isSpeaking || (pc && pc.enabled);
		// camera will not track targets it was spawned into, so exception is needed
		if( camera.transform == transform.parent )
			shouldBeInList = false;
		// Acts only on transitions; removing before adding keeps the transform from being listed
		// twice.
		if( shouldBeInList == isInCameraList )
			return;
		isInCameraList = shouldBeInList;
		camera.targets.Remove(transform);
		if( shouldBeInList )
			camera.targets.Add(transform);
	}

	void TrackSeen()
	{
		// Each entity in view is reported once through SeeEvent unless it is disguised, in which
		// case it stays pending; i-- keeps the index valid after a removal.
		for( int i = 0; i < unnoticed.Count; i++ )
		{
			var entity = unnoticed[i];
			if( entity && !entity.isDisguised )
			{
				Debug.Log(gameObject.name+" saw "+entity.name+".");	
				unnoticed.RemoveAt(i--);
				Game.SeeEvent( gameObject, entity.gameObject );
			}
		}
	}

	void Update()
	{
		TrackSeen();
	}

	void LateUpdate()
	{
		TrackSpeechBubble();
		TrackCamera();
	}

	public Entity FindUseTarget()
	{
		Entity bestTarget = null;
		// Picks the usable most directly in front, which needs a dot product above 0.1 (within
		// about 84 degrees of forward); destroyed entries are pruned along the way.
		float closest = 0.1f;
		for( int i = 0; i < usables.Count; i++ )
		{
			Entity target = usables[i];
			if( !target )
			{
				usables.RemoveAt(i--);
				continue;
			}
			var dir = (target.transform.position - transform.position).normalized;
			float dot = Vector3.Dot(dir, transform.forward);
			if( dot > closest )
			{
				closest = dot;
				bestTarget = target;
			}
		}
		return bestTarget;
    }
    
	public PlayerControl playerApproached
	{
		get
		{
			// Returns the first user in use range with an enabled PlayerControl, pruning destroyed
			// users on the way.
			for( int i = 0; i < users.Count; i++ )
			{
				Entity target = users[i];
				if( !target )
				{
					users.RemoveAt(i--);
					continue;
				}
				PlayerControl pc = target.GetComponent<PlayerControl>();
				if( pc && pc.enabled )
					return pc;
			}
			return null;
		}
	}

	void OnUseEnter(Collider coll)
	{
		var entity = coll.gameObject.GetComponent<Entity>();
		if( entity )
		{
			// Links both sides, so the entering entity can use this one and this one records the
			// entity as a user; OnUseExit undoes both.
			entity.usables.Add(this);
			users.Add(entity);
		}
	}

	void OnUseExit(Collider coll)
	{
		var entity = coll.gameObject.GetComponent<Entity>();
		if( entity )
		{
			entity.usables.Remove(this);
			users.Remove(entity);
		}
	}

	void SetInterest( Entity who, float level )
	{
		interestCooldown = 1;
		interestLevel = level;
		interest = who;
	}

	void OnVisionStay(Collider coll)
	{
		var g = coll.gameObject;
		var entity = g.GetComponent<Entity>();
		if( !entity )
			return;
		float atkLevel = 0;
		var control = g.GetComponent<PlayerControl>();
		// Only an enabled player scores 10 and anything else scores 0; a higher score replaces the
		// interest once the cooldown has run out, and any entity is taken when there is no
		// interest.
		if( control && control.enabled )
			atkLevel = 10;
		if( !interest || (atkLevel > interestLevel && interestCooldown <= 0) )
			SetInterest(entity, atkLevel);
	}

	void OnVisionEnter(Collider coll)
	{
		var entity = coll.gameObject.GetComponent<Entity>();
		if( !entity )
			return;
		unnoticed.Add(entity);
	}

	void OnVisionExit(Collider coll)
	{
		var entity = coll.gameObject.GetComponent<Entity>();
		if( !entity )
			return;
		// Leaving vision clears the interest only when the leaving entity is the current interest.
		if( interest && coll.gameObject == interest.gameObject )
			SetInterest(null, 0);
		unnoticed.Remove(entity);
	}
};

public class EntityBehaviour : MonoBehaviour
{
    public Entity entity { get; private set; }
	/// <summary>
	/// True whenever this component is not on its Entity's action stack, so entity must already be
	/// cached by Awake.
	/// </summary>
	public bool finished { get { return entity.IsActionFinished(this); } }

    void Awake()
    {
        entity = GetComponent<Entity>();
    }

	public void StopAction()
	{
		entity.StopAction( this );
	}
};

public static class Utils
{
	// The descendant of root with that name, searched depth first, or null.
	public static Transform Find( Transform root, string name )
	{
		foreach( Transform child in root )
		{
			if( child.name == name )
				return child;
			// Searches each child's whole subtree before checking the child's later siblings.
			var found = Find( child, name );
			if( found )
				return found;
		}
		return null;
	}
};
