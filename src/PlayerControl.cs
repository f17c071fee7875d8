/*
 * Turns player input into entity actions. In physics steps it maps stick input to camera-relative
 * movement and rolls when airborne and moving fast. Each frame it syncs the carried object with
 * the HUD's selected item and handles use and a charge-then-fire cycle. While enabled it is the
 * current player and UI target, and it can swap its entity's inventory for the save's shared one,
 * restoring it on disable.
 */
using UnityEngine;

public class PlayerControl : EntityBehaviour {
    public float dischargeTime=0.5f;
    public bool sharedInventory = false;

    Rigidbody body;
    Item activeItem;                 // from HUD

    public static PlayerControl current { get; private set; }

    InventoryDictionary oldInventory;
    
    public enum ChargeState { Idle, Charging, Cooldown }
    public ChargeState chargeState { get; private set; }
    public float chargeAmount { get; private set; }

    void OnEnable() {
        // The null check stops a repeat enable from stashing the shared inventory over the
        // entity's own.
        if (sharedInventory && oldInventory == null) {
            oldInventory = entity.inventory;
            entity.inventory = SaveGame.current.inventory;
        }
        UIWrangler.target = this;
        UIWrangler.selectedItem = entity.carrying?.GetComponent<Item>();
        body = GetComponent<Rigidbody>();
        chargeState = ChargeState.Idle;
        current = this;
    }

    void OnDisable() {
        if (UIWrangler.target == this) {
            UIWrangler.selectedItem = null;
            UIWrangler.target = null;
        }
        if (sharedInventory) {
            entity.inventory = oldInventory;
            oldInventory = null;
        }
        if (current == this)
            current = null;
    }

    // Physics related stuff goes here
    void FixedUpdate() {
        if (Game.inCutscene || UIWrangler.ui.gamePaused)
            return;

		// Rolls when in the air under 0.3 s, more than 0.7 above ground and moving faster than 1.5
		// horizontally.
		bool doRoll = !entity.onGround && entity.airTime < 0.3f && entity.groundDist > 0.7f
				   && Vector3.ProjectOnPlane(body.velocity, Vector3.up).magnitude > 1.5f;
		if (doRoll && !entity.isRolling) {
			entity.Roll(Vector3.zero);
		}

        // Interpret rotated player-relative input into something global-relative that the player controller can digest
        Vector2 input = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
        // Clamped to unit length so diagonals are not faster, while partial stick input stays
        // partial.
        if (input.magnitude > 1) input.Normalize();

        var cam = Game.camera.transform;
        // Camera forward is flattened so a downward tilt does not slow forward motion.
        Vector3 forward = new Vector3(cam.forward.x, 0, cam.forward.z).normalized;
        Vector3 dir = cam.right * input.x + forward * input.y;

        entity.Move(dir);
        entity.Turn(dir);
    }

    // Do non-physics stuff here
    void Update() {
        // Runs even in cutscenes and pause, so the held object follows the HUD selection; only
        // items with a carry mode are held.
        if (activeItem != UIWrangler.selectedItem) {
            activeItem = UIWrangler.selectedItem;
            entity.CarryObject(activeItem && activeItem.carried != Item.CarryMode.NotCarried ? activeItem : null);
        }

        if (Game.inCutscene || UIWrangler.ui.gamePaused)
            return;

        if (Input.GetButtonDown("Fire1")) {
            UseCheck();
        }

        // Pressing during Cooldown does nothing.
        if (Input.GetButtonDown("Fire2")) {
            if (chargeState != ChargeState.Cooldown)
                chargeState = ChargeState.Charging;
        }

        UpdateCharge();
    }

    /// <summary>
    /// Charging fills chargeAmount by deltaTime/chargeTime while Fire2 is held with something
    /// carried. Reaching 1, or a chargeTime of 0, sends OnFire and enters Cooldown. Early release
    /// or Cooldown drains at 1/dischargeTime per second back to Idle. E.g. chargeTime 2 fires after
    /// 2 s; with dischargeTime 0.5 a full charge drains in 0.5 s.
    /// </summary>
    void UpdateCharge() {
        bool discharging = false;
        switch (chargeState) {
            case ChargeState.Idle:
                break;

            case ChargeState.Charging:
                if (Input.GetButton("Fire2") && entity.carrying) {
                    bool fire = true;

                    if (entity.carrying.chargeTime > 0) {
                        chargeAmount += Time.deltaTime / entity.carrying.chargeTime;
                        if (chargeAmount < 1.0f)
                            fire = false;
                        else
                            chargeAmount = 1.0f;
                    }

                    if (fire) {
                        chargeState = ChargeState.Cooldown;
                        entity.carrying.SendMessage("OnFire", this.entity, SendMessageOptions.DontRequireReceiver);
                    }
                }
                else {
                    discharging = true;
                }

                break;

            case ChargeState.Cooldown:
                discharging = true;
                break;
        }
        if (discharging) {
            chargeAmount -= Time.deltaTime / dischargeTime;
            if (chargeAmount <= 0) {
                chargeState = ChargeState.Idle;
                chargeAmount = 0;
            }
        }
    }

    void UseCheck() {
        // Use Button Pressed
        Entity target = entity.FindUseTarget();
        if (target) {
            Debug.Log("Player used " + target.name + ".");
            target.Use(entity);
        }
    }
}
