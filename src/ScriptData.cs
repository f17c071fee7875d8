/*
 * Stores a compiled script as a Unity asset that ScriptVM executes. It holds bytecode functions, a
 * string table for dialogue lines, and a symbol table. It also holds conditions, each of which
 * maps a verb plus subject and object symbol indices to the index of the function to run. A
 * symbol's position in symbols is the same index the VM uses for its globals and prefabs slots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ScriptData : ScriptableObject
{
	[Flags]
	public enum StorageFlags : byte
	{
		Local = 0,
		External = 1,
		Dynamic = 2, // instantiated from prefab
	}

	public enum Opcode : byte
	{
		DefFn,
		DefSaved,
		DefLocal,
		SetVar,
		PushVar,
		Return,
		JFalse,
		Jump,
		Says,
		WalksTo,
		HeadsFor,
		Exits,
		Waits,
		Starts,
		Stops,
		Uses,
		Drops,
		Receives,
		Toots,
		EntersVia,
		Enters,
		Not,
		StaysFocused,
		Has,
		ClearVar,
		Sees,
		LosesFocus,
		Opens,
		Closes,
	}

	[Flags]
	public enum DlgFlags : byte
	{
		None = 0,
		Caption = 1 << 0,
		First = 1 << 1,
		Second = 1 << 2,
		Third = 1 << 3,
		Nth = 1 << 4,
	}

	[Serializable]
	public class Function
	{
		public string name;
		public List<byte> bytes = new List<byte>();
		public List<int> lineTable = new List<int>();
	}

	[Serializable]
	public struct Symbol
	{
		public string type;
		public string name;
		public StorageFlags storage;
	}

	[Serializable]
	public struct Condition
	{
		/// <summary>
		/// The subject and obj fields are symbol indices. The VM uses 0 when an event has no object
		/// or its GameObject is not bound, so a condition with 0 matches that case.
		/// </summary>
		public ushort subject;
		public ushort obj;
		public Opcode verb;
		public ushort function;
	}

	public List<Function> functions = new List<Function>();
	public List<Condition> conditions = new List<Condition>();
	public List<string> strings = new List<string>();
	public List<Symbol> symbols = new List<Symbol>();
}
