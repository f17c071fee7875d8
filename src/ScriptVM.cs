/*
 * Interprets ScriptData bytecode against the running scene. The globals array has one slot per
 * symbol and holds GameObjects, items, functions or float locals. A null slot means a saved
 * variable, which is read and written in SaveGame by symbol name. globalLookup maps bound
 * GameObjects back to their symbol index, so MatchCondition can turn a gameplay event into a
 * condition and run its function. Run advances a Thread until it returns or suspends on an action
 * or dialogue. Threads started by the Starts opcode are resumed by RunBackground.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Action = System.Action;

public class ScriptVM
{
	/// <summary>
	/// A Thread is a read position in one function's bytes plus a value stack. The action field is
	/// the behaviour the thread is blocked on, if any.
	/// </summary>
	public class Thread
	{
		public int pc = 0;
		public bool dead = false;
		public bool background = false;
		public ScriptData.Function func;
		public Stack<object> stack = new Stack<object>();
		public EntityBehaviour action;

		/// <summary>
		/// Starts the action on the owner's Entity and records it, so Run returns Waiting until the
		/// action reports finished.
		/// </summary>
		public T WaitFor<T>(GameObject owner) where T : EntityBehaviour
		{
			var ent = owner.GetComponent<Entity>();
			if (!ent) Debug.LogError(owner.name + " is not an entity.", owner);
			var ret = ent.StartAction<T>();
			action = ret;
			return ret;
		}

		/// <summary>
		/// Stops any pending action before marking the thread dead. Run then ends it, and
		/// RunBackground drops it from the list.
		/// </summary>
		public void Kill() {
			if (action) {
				action.StopAction();
				action = null;
			}
			dead = true;
		}

		public byte Byte() {
			return func.bytes[pc++];
		}

		/// <summary>
		/// Operands are little-endian. For example, the bytes 0x34 then 0x12 give 0x1234.
		/// </summary>
		public UInt16 Word() {
			byte lo = Byte();
			byte hi = Byte();
			return (UInt16)((hi << 8) + lo);
		}

		public int Int() {
			byte lo = Byte();
			byte lm = Byte();
			byte hm = Byte();
			byte hi = Byte();
			return (hi << 24) + (hm << 16) + (lm << 8) + lo;
		}

		/// <summary>
		/// The 32-bit value is read as signed 16.16 fixed point. For example, 0x00018000 (98304)
		/// gives 1.5.
		/// </summary>
		public float Number() {
			return Int() / 65536f; // Fixed-point 16.16
		}
	}

	public enum Status
	{
		Waiting,
		Ended
	}

	ScriptData data;
	object[] globals;
	List<Thread> threads = new List<Thread>();
	Dictionary<GameObject,ushort> globalLookup = new Dictionary<GameObject,ushort>();
	/// <summary>
	/// A slot is filled only for Dynamic symbols. It holds the prefab loaded from Resources under
	/// the symbol's name.
	/// </summary>
	GameObject[] prefabs;

	/// <summary>
	/// The new thread starts at pc 0 and is not added to threads. The caller either runs it
	/// directly or registers it.
	/// </summary>
	public Thread Spawn(ScriptData.Function func) {
		var thread = new Thread() { func = func };
		return thread;
	}

	/// <summary>
	/// Only registered threads are searched, and functions are matched by reference.
	/// </summary>
	public void KillAll(ScriptData.Function func) {
		foreach (var t in threads)
			if (t.func == func) t.Kill();
	}

	void SetGlobalObject(UInt16 i, GameObject value) {
		globals[i] = value;
		globalLookup[value] = i;
	}

	/// <summary>
	/// The reverse entry is removed while the slot still holds the object. Clearing the slot first
	/// would leave nothing to look up.
	/// </summary>
	void ClearGlobalObject(UInt16 i) {
		var go = globals[i] as GameObject;
		globalLookup.Remove(go);
		globals[i] = null;
	}

	/// <summary>
	/// Points the old object's symbol index at newObj. The old object's lookup entry is left in
	/// place, so both objects resolve to that index.
	/// </summary>
	public void Bind(GameObject oldObj, GameObject newObj) {
		if (!globalLookup.ContainsKey(oldObj))
			Debug.LogError("No object '" + oldObj.name + "' to re-bind!", oldObj);
		var i = globalLookup[oldObj];
		globals[i] = newObj;
		globalLookup[newObj] = i;
	}

	/// <summary>
	/// The constructor binds External symbols once. A missing GameObject is reported only when
	/// there is no prefab to spawn it later. Saved variables are only checked, and their slot stays
	/// null so reads and writes go to SaveGame.
	/// </summary>
	public ScriptVM(ScriptData data) {
		this.data = data;
		globals = new object[data.symbols.Count];
		prefabs = new GameObject[data.symbols.Count];
		for (var i = 0; i < data.symbols.Count; ++i) {
			ScriptData.Symbol sym = data.symbols[i];
			if (sym.storage.HasFlag(ScriptData.StorageFlags.Dynamic)) {
				var prefab = Resources.Load<GameObject>(sym.name);
				if (!prefab) Debug.LogError("No prefab '"+sym.name+"' found in project.");
				prefabs[i] = prefab;
			}
			if (sym.storage.HasFlag(ScriptData.StorageFlags.External)) {
				switch (sym.type) {
				case "GameObject":
					var go = GameObject.Find(sym.name);
					if (go) {
						SetGlobalObject((UInt16)i, go);
					} else {
						if (!prefabs[i]) Debug.LogError("No entity '"+sym.name+"' found in scene.");
					}
					break;
				case "Variable":
					if (!SaveGame.current.vars.ContainsKey(sym.name))
						Debug.LogError("No saved variable '"+sym.name+"' was declared.");
					break;
				case "Item":
					var item = Game.game.inventoryDatabase.Find(sym.name);
					if (item == null) Debug.LogError("No item '"+sym.name+"' found in project.");
					globals[i] = item;
					break;
				default:
					Debug.LogError("Unknown symbol type '"+sym.type+"'.");
					break;
				}
			}
		}
	}

	/// <summary>
	/// Only the first condition whose verb, subject and object all match is used. Its function runs
	/// at once. The thread is returned if it suspended, and the caller must keep calling Run on it.
	/// Null is returned when it finished or nothing matched.
	/// </summary>
	public Thread MatchCondition(ScriptData.Opcode verb, GameObject subject, GameObject obj = null) {
		UInt16 subjIndex = 0;
		UInt16 objIndex = 0;
		if (subject) globalLookup.TryGetValue(subject, out subjIndex);
		if (obj) globalLookup.TryGetValue(obj, out objIndex);
		foreach (var condition in data.conditions) {
			if (condition.verb == verb && condition.subject == subjIndex && condition.obj == objIndex) {
				var thread = Spawn(data.functions[condition.function]);
				var status = Run(thread);
				if (status != ScriptVM.Status.Ended) return thread;
				return null;
			}
		}
		return null;
	}

	/// <summary>
	/// Runs over a snapshot because Starts can add threads mid-loop; those new threads first run on
	/// the next call. Dead threads are removed afterwards, and the index is decremented so the item
	/// that shifts down is not skipped.
	/// </summary>
	public void RunBackground()
	{
		foreach (var thread in threads.ToArray())
			Run(thread);
		for (int i = 0; i < threads.Count; ++i) {
			if (threads[i].dead) {
				threads.RemoveAt(i); --i;
			}
		}
	}

	/// <summary>
	/// A thread blocked on an unfinished action returns Waiting without reading any bytes.
	/// Executing 1000 opcodes without suspending or returning throws, which stops scripts that loop
	/// forever.
	/// </summary>
	public Status Run(Thread thread) {
		if (thread.dead) return ScriptVM.Status.Ended;
		if (thread.action) {
			if (!thread.action.finished) return ScriptVM.Status.Waiting;
			thread.action = null;
		}
		int timeout;
		for (timeout = 1000; timeout > 0; --timeout) {
			var opcode = (ScriptData.Opcode)thread.Byte();
			switch (opcode) {
			// Binds symbol i to function j, so Starts and Stops can name the function by symbol.
			case ScriptData.Opcode.DefFn: {
				var i = thread.Word();
				var j = thread.Word();
				globals[i] = data.functions[j];
				break;
			}
			// Sets the saved value to 0 only if it is absent, so values loaded from a save are
			// kept.
			case ScriptData.Opcode.DefSaved: {
				var i = thread.Word();
				var name = data.symbols[i].name;
				if (!SaveGame.current.vars.ContainsKey(name))
					SaveGame.current.vars[name] = 0;
				break;
			}
			// A non-null float marks the slot as a local, which sends SetVar, ClearVar and PushVar
			// to globals instead of SaveGame.
			case ScriptData.Opcode.DefLocal: {
				var i = thread.Word();
				globals[i] = 0f;
				break;
			}
			case ScriptData.Opcode.SetVar: {
				var i = thread.Word();
				var name = data.symbols[i].name;
				if (globals[i] == null) {
					SaveGame.current.vars[name] = 1;
					Debug.Log("Global '"+name+"' became set.");
				} else {
					globals[i] = 1f;
					Debug.Log("Local '"+name+"' became set.");
				}
				break;
			}
			case ScriptData.Opcode.ClearVar: {
				var i = thread.Word();
				var name = data.symbols[i].name;
				if (globals[i] == null) {
					SaveGame.current.vars[name] = 0;
					Debug.Log("Global '"+name+"' was cleared.");
				} else {
					globals[i] = 0f;
					Debug.Log("Local '"+name+"' was cleared.");
				}
				break;
			}
			case ScriptData.Opcode.PushVar: {
				UInt16 i = thread.Word();
				if (globals[i] == null) {
					var name = data.symbols[i].name;
					thread.stack.Push(SaveGame.current.vars[name]);
				}
				else {
					thread.stack.Push(globals[i]);
				}
				break;
			}
			case ScriptData.Opcode.Return: {
				thread.dead = true;
				return ScriptVM.Status.Ended;
			}
			// The jump target is an absolute byte offset within the current function.
			case ScriptData.Opcode.Jump: {
				thread.pc = thread.Word();
				break;
			}
			// The condition is popped before the target operand is read. A non-zero value falls
			// through past the 2-byte operand.
			case ScriptData.Opcode.JFalse: {
				var flag = (float)thread.stack.Pop();
				UInt16 i = thread.Word();
				if (flag == 0f) thread.pc = i;
				break;
			}
			case ScriptData.Opcode.Not: {
				var flag = (float)thread.stack.Pop();
				thread.stack.Push(flag == 0f ? 1f : 0f);
				break;
			}
			// The operands are the actor symbol, a string index and a flags byte. Caption lines
			// and background threads don't block. Other lines return Waiting with no action
			// recorded, so the next Run resumes at the following opcode.
			case ScriptData.Opcode.Says: {
				var actor = (globals[thread.Word()] as GameObject);
				var str = data.strings[thread.Word()];
				var flags = (ScriptData.DlgFlags)thread.Byte();

				if (flags != 0) Debug.Log(string.Format("{0} says <{1}>: {2}", actor.name, flags, str));
				else Debug.Log(actor.name + " says: " + str);

				var useCaption = flags.HasFlag(ScriptData.DlgFlags.Caption) || thread.background;
				Game.SayDialogue(actor, str, useCaption);
				if (!useCaption) return ScriptVM.Status.Waiting;
				break;
			}
			// Both verbs start a WalkToPoint toward the destination object's current position.
			case ScriptData.Opcode.WalksTo:
			case ScriptData.Opcode.HeadsFor: {
				var actor = globals[thread.Word()] as GameObject;
				var dest = globals[thread.Word()] as GameObject;
				Debug.Log(actor.name + " walks to: " + dest.name);

				var walk = thread.WaitFor<WalkToPoint>(actor);
				walk.target = dest.transform.position;
				if (opcode == ScriptData.Opcode.HeadsFor) {
					// Er. This is a bit dodgy, but basically undo
					// WaitFor if the opcode was "HeadsFor" and not
					// "WalksTo". Needed for NPC movement scripts.
					thread.action = null;
				} else {
					return ScriptVM.Status.Waiting;
				}
				break;
			}
			// The duration operand is 16.16 fixed point and is handed to a WaitDuration action.
			case ScriptData.Opcode.Waits: {
				var actor = globals[thread.Word()] as GameObject;
				float duration = thread.Number();
				Debug.Log($"{actor.name} waits {duration}");

				var wait = thread.WaitFor<WaitDuration>(actor);
				wait.timer = duration;
				return ScriptVM.Status.Waiting;
			}
			// Unbinding the symbol means later conditions can no longer match the destroyed
			// object.
			case ScriptData.Opcode.Exits: {
				var i = thread.Word();
				var actor = globals[i] as GameObject;
				Debug.Log(actor.name + " exits");
				// Assume we're instantiated from prefab.
				GameObject.Destroy(actor);
				ClearGlobalObject(i);
				break;
			}
			// The operand order is actor, count, item. The count is rounded to a whole number, so
			// for example 2.4 gives 2.
			case ScriptData.Opcode.Drops: {
				var actor = globals[thread.Word()] as GameObject;
				float count = thread.Number();
				var item = globals[thread.Word()] as Item;
				Game.DropObject(actor, item.gameObject, Mathf.RoundToInt(count));
				break;
			}
			case ScriptData.Opcode.Receives: {
				var actor = globals[thread.Word()] as GameObject;
				float count = thread.Number();
				var item = globals[thread.Word()] as Item;
				Game.GiveObject(actor, item, Mathf.RoundToInt(count));
				break;
			}
			// The started thread is only registered, not run, and its dialogue is shown as
			// captions.
			case ScriptData.Opcode.Starts: {
				var fn = globals[thread.Word()] as ScriptData.Function;
				var other = Spawn(fn);
				other.background = true;
				threads.Add(other);
				break;
			}
			// Every registered thread running this function is killed, along with its pending
			// action.
			case ScriptData.Opcode.Stops: {
				var fn = globals[thread.Word()] as ScriptData.Function;
				KillAll(fn);
				break;
			}
			case ScriptData.Opcode.StaysFocused: {
				var actor = globals[thread.Word()] as GameObject;
				Game.FollowEntity(actor, true);
				break;
			}
			case ScriptData.Opcode.LosesFocus: {
				var actor = globals[thread.Word()] as GameObject;
				Game.FollowEntity(actor, false);
				break;
			}
			// The first operand is the entering symbol. Its prefab is spawned at the entry object
			// and bound to that symbol.
			case ScriptData.Opcode.EntersVia: {
				var i = thread.Word();
				var entry = globals[thread.Word()] as GameObject;
				Debug.Log(data.symbols[i].name + " enters via " + entry.name + ".");
				SetGlobalObject(i, Game.Spawn(prefabs[i], entry));
				break;
			}
			// The entry point is the save's checkpoint object, or "DevSpawn" when the checkpoint
			// is empty.
			case ScriptData.Opcode.Enters: {
				var i = thread.Word();
				string checkpoint = SaveGame.current.checkPoint == "" ? "DevSpawn" : SaveGame.current.checkPoint;
				var entry = GameObject.Find(checkpoint);
				if (!entry) Debug.LogError("No such entrance '"+checkpoint+"' defined in scene.");
				Debug.Log(data.symbols[i].name + " enters via " + entry.name + ".");
				SetGlobalObject(i, Game.Spawn(prefabs[i], entry));
				break;
			}
			case ScriptData.Opcode.Opens: {
				var actor = globals[thread.Word()] as GameObject;
				Debug.Log(actor.name + " opens.");
				Game.ChangeDoor(actor, true);
				break;
			}
			case ScriptData.Opcode.Closes: {
				var actor = globals[thread.Word()] as GameObject;
				Debug.Log(actor.name + " closes.");
				Game.ChangeDoor(actor, false);
				break;
			}
			// The actor comes from the stack, while the count and item come from operands. The
			// result is pushed as 1f or 0f for JFalse and Not.
			case ScriptData.Opcode.Has: {
				var actor = thread.stack.Pop() as GameObject;
				float count = thread.Number();
				var item = globals[thread.Word()] as Item;
				var result = Game.CheckInventory(actor, item, Mathf.RoundToInt(count));
				thread.stack.Push(result ? 1f : 0f);
				break;
			}
			default:
				throw new Exception(string.Format("Invalid opcode '{0}'.", opcode));
			}
		}
		throw new Exception("Script timeout.");
	}
}
