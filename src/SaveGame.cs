/*
 * Holds one save slot's state and moves it to and from disk. It is serialized as JSON with
 * JsonUtility, encrypted with Rijndael using a fixed static key and a random IV written ahead of
 * the ciphertext.
 */
using UnityEngine;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public class SaveGame : ScriptableObject
{
	public int version = 1;
	static byte[] magic = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY!");

	public string scenePath;
	public string checkPoint;

	public InventoryDictionary inventory = new InventoryDictionary();
	public VarsDictionary vars = new VarsDictionary();

	public static SaveGame current;

	public bool damaged { get; private set; }
	public int slot { get; private set; }

	private static string GetPath(int slot) {
		// E.g. slot 0 maps to slot0.save under the platform's persistent data path.
		return String.Format("{0}/slot{1}.save", Application.persistentDataPath, slot);
	}

	public static SaveGame New(int slot) {
		Debug.Log(String.Format("Creating new save in slot {0}.", slot));
		var sg = ScriptableObject.CreateInstance<SaveGame>();
		sg.slot = slot;
		sg.checkPoint = "";
		sg.scenePath = "";
		return sg;
	}

	public static bool Exists(int slot) {
		var fileName = GetPath(slot);
		return File.Exists(fileName);
	}

	/// <summary>
	/// Any read, decrypt or parse failure, or a version other than 1, sets damaged instead of
	/// throwing; the object is still returned with its slot set.
	/// </summary>
	public static SaveGame Load(int slot) {
		var sg = ScriptableObject.CreateInstance<SaveGame>();
		Debug.Log(String.Format("Loading game from slot {0}.", slot));
		try {
			var fileName = GetPath(slot);
			var packed = File.ReadAllBytes(fileName);
			var data = Decrypt(packed);
			JsonUtility.FromJsonOverwrite(data, sg);
			if (sg.version != 1) {
				Debug.Log(String.Format("Invalid savegame version {0}.", sg.version));
				sg.damaged = true;
			}
		}
		catch (Exception e){
			Debug.LogWarning(String.Format("Error loading game: {0}", e));
			sg.damaged = true;
		}
		sg.slot = slot;
		return sg;
	}

	/// <summary>
	/// Failures are logged rather than thrown, so callers cannot tell whether the write succeeded.
	/// </summary>
	public void Save() {
		Debug.Log(String.Format("Saving game to slot {0}.", slot));
		try {
			var data = JsonUtility.ToJson(this);
			var fileName = GetPath(slot);
			File.WriteAllBytes(fileName, Encrypt(data));
		}
		catch (Exception e){
			Debug.LogWarning(String.Format("Error saving game: {0}", e));
		}
	}

	private static byte[] Encrypt(string plaintext) {
		byte[] bytes = Encoding.UTF8.GetBytes(plaintext);
		using (RijndaelManaged rmCrypto = new RijndaelManaged() {Key = magic})
		using (ICryptoTransform cTransform = rmCrypto.CreateEncryptor()) {
			byte[] encryptedBytes = cTransform.TransformFinalBlock(bytes, 0, bytes.Length);
			// The IV goes first so Decrypt can read it back without storing it separately.
			return rmCrypto.IV.Concat(encryptedBytes).ToArray();
		}
	}

	private static string Decrypt(byte[] packed) {
		using (RijndaelManaged rmCrypto = new RijndaelManaged() {Key = magic})
		{
			// BlockSize is in bits; the default of 128 means a 16-byte IV prefix, with the rest of
			// the file as ciphertext.
			int blocklen = rmCrypto.BlockSize / 8;
			rmCrypto.IV = packed.Take(blocklen).ToArray();
			using (ICryptoTransform cTransform = rmCrypto.CreateDecryptor())
			{
				var bytes = cTransform.TransformFinalBlock(packed, blocklen, packed.Length-blocklen);
				return Encoding.UTF8.GetString(bytes);
			}
		}
	}
}
