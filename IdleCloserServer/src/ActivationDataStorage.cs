/*
 * Keeps the product's licensing state as one encrypted binary value in the machine-wide registry,
 * and works out from it whether the product is in trial, activated or expired. ActivationData
 * holds the install time, the last-use time and the serial keys entered so far.
 * ActivationDataSerialization turns that object into bytes by piping BinaryFormatter through an
 * AES CryptoStream whose key and IV come from fixed strings, and turns such bytes back into the
 * object. ActivationDataStorage creates, reads and overwrites that value under a key path built
 * from the executable's version info. After loading, Initialize must run before Update or
 * TryActivate, because both read the status it computes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;
using Microsoft.Win32;

namespace IdleCloser.Server
{
	internal static class ActivationDataSerialization
	{
		/// <summary>
		/// Returns only the ciphertext. Deserialize rebuilds the same AES setup, which is what lets
		/// these bytes be read back.
		/// </summary>
		public static byte[] Serialize(ActivationData data)
		{
			using (var cryptoAlgorythm = CreateCryptoAlgorythm())
			using (var memory = new System.IO.MemoryStream())
			using (var cryptoStrem = new System.Security.Cryptography.CryptoStream(memory, cryptoAlgorythm.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
			{
				_formatter.Serialize(cryptoStrem, data);
				// This must run before ToArray. Otherwise the last padded AES block is still held
				// inside the CryptoStream, and the returned array would be cut short.
				cryptoStrem.FlushFinalBlock();
				return memory.ToArray();
			}
		}
		
		/// <summary>
		/// Decrypts as it reads, so the formatter sees plaintext. A null, damaged or wrongly keyed
		/// buffer makes a constructor, the decryption or the deserialization throw. A graph of
		/// another type gives null through the as cast.
		/// </summary>
		public static ActivationData Deserialize(byte[] bytes)
		{
			using (var cryptoAlgorythm = CreateCryptoAlgorythm())
			using (var memory = new System.IO.MemoryStream(bytes))
			using (var cryptoStrem = new System.Security.Cryptography.CryptoStream(memory, cryptoAlgorythm.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read))
			{
				return _formatter.Deserialize(cryptoStrem) as ActivationData;
			}
		}

		/// <summary>
		/// Builds a new provider on every call, with the same key and IV each time, so data written
		/// in one run can be read in a later one. The caller disposes it.
		/// </summary>
		public static System.Security.Cryptography.SymmetricAlgorithm CreateCryptoAlgorythm()
		{
			var crypto = new System.Security.Cryptography.AesCryptoServiceProvider();
			
			crypto.IV = GenerateIV(crypto.BlockSize / 8);
			// For AES, BlockSize is 128 bits and the largest legal key is 256 bits, so the IV gets
			// 16 bytes and the key gets 32.
			crypto.Key = GenerateKey(crypto.LegalKeySizes[0].MaxSize / 8);
			return crypto;
		}
		
		static byte[] GenerateIV(int length)
		{
			return Bytes("IV_PLACEHOLDER", length);
		}
		
		static byte[] GenerateKey(int length)
		{
			return Bytes("KEY_PLACEHOLDER", length);
		}

		/// <summary>
		/// Copies the ASCII bytes of the string into a zeroed array of the requested length. A
		/// longer string is cut off, and a shorter one leaves trailing zeros. For example, a
		/// 10-character string with length 16 gives 10 text bytes followed by 6 zero bytes.
		/// </summary>
		static byte[] Bytes(string key, int length)
		{
			var bytes = System.Text.Encoding.ASCII.GetBytes(key);
			var result = new byte[length];
			Array.Copy(bytes, result, Math.Min(length, bytes.Length));
			return result;
		}
		
		/// <summary>
		/// A single static instance is used by both Serialize and Deserialize.
		/// </summary>
		static System.Runtime.Serialization.Formatters.Binary.BinaryFormatter _formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
	}
	
	// Implementation here very closely resembles real-world registry-based licensing solutions.
	// Almost nothing here (except some trivial data scrambling) can be called serious protection.
	internal static class ActivationDataStorage
	{
		static string _registryKeyName = null;
		/// <summary>
		/// Built on first read as Software\Company\Product from the running assembly's file version
		/// info, then cached. Every method below opens this path under HKLM.
		/// </summary>
		internal static string RegistryKeyName
		{
			get
			{
				if (_registryKeyName == null) {
					// It is huge overhead. However, during the application lifetime it will be called about once, so it is ok
					var info           = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
					var companyName    = info.CompanyName;
					var productName    = info.ProductName;
					_registryKeyName   = string.Format(@"Software\{0}\{1}", companyName, productName);
				}
				return _registryKeyName;
			}
		}
		
		/// <summary>
		/// Name of the single binary value under that key that holds the encrypted ActivationData.
		/// </summary>
		static readonly string RegistryValueName = "Data";
		
		/// <summary>
		/// Run through the /R switch. It creates the key if needed and writes a fresh trial record
		/// only when no value exists yet, so running it again keeps the first install date. It
		/// returns true also when a value was already there. Only SecurityException is turned into
		/// false.
		/// </summary>
		public static bool WriteFirstUsage()
		{
			try {
				using (var key = Registry.LocalMachine.CreateSubKey(RegistryKeyName)) {
					if (key == null) {
						return false;
					}

					if (key.GetValue(RegistryValueName) == null) {
						key.SetValue(RegistryValueName, ActivationDataSerialization.Serialize(ActivationData.NewTrial()));
					}
					return true;
				}
			} catch (System.Security.SecurityException) {
				return false;
			}
		}
		
		/// <summary>
		/// Opens the key read-only. Returns null when the key is missing, or when the value is
		/// absent, not a byte array or not decodable, because every exception is caught. The
		/// returned object has not been initialized yet.
		/// </summary>
		public static ActivationData Load()
		{
			try {
				using (var key = Registry.LocalMachine.OpenSubKey(RegistryKeyName)) {
					if (key == null) {
						return null;
					}
					
					return ActivationDataSerialization.Deserialize(key.GetValue(RegistryValueName) as byte[]);
				}
			} catch (Exception) {
				return null;
			}
		}
		
		/// <summary>
		/// Opens the key for writing and overwrites the value. Unlike WriteFirstUsage it never
		/// creates the key, so a missing key gives false, and so does any exception.
		/// </summary>
		public static bool Save(ActivationData data)
		{
			try {
				using (var key = Registry.LocalMachine.OpenSubKey(RegistryKeyName, true)) {
					if (key == null) {
						return false;
					}
					
					key.SetValue(RegistryValueName, ActivationDataSerialization.Serialize(data), RegistryValueKind.Binary);
					return true;
				}
			} catch (Exception) {
				return false;
			}
		}
	}

	/// <summary>
	/// Only the two dates and the key list are persisted; the computed status is rebuilt after
	/// loading.
	/// </summary>
	[Serializable]
	internal class ActivationData
	{
		public ActivationData(DateTime installDate, DateTime lastUseDate, System.Collections.Generic.IEnumerable<SerialKey> keys)
		{
			InstallDate = installDate;
			LastUseDate = lastUseDate;
			_keys = new System.Collections.Generic.List<SerialKey>(keys);
		}
		
		/// <summary>
		/// A new trial starts now, with both dates equal and no keys.
		/// </summary>
		public static ActivationData NewTrial()
		{
			return new ActivationData(Now(), Now(), new SerialKey[0]);
		}
		
		public DateTime InstallDate { get; private set; }
		public DateTime LastUseDate { get; private set; }
		public System.Collections.Generic.IEnumerable<SerialKey> Keys { get { return _keys; } }
		public int KeyCount { get { return _keys.Count; } }
		public ActivationInfo Info { get { return _info; } }
		public bool IsInitialized { get { return _info != null; } }

		// Correctness should be validated after deserialization.
		// If validation fails, InFormationCorrupted state will be set
		public ActivationInfo Initialize()
		{
			_info = CalculateStatus();
			return _info;
		}
		
		/// <summary>
		/// Sets the last-use time to now and recomputes the status without checking the keys again.
		/// While the previous status reports an inconsistent system time, LastUseDate is left as it
		/// was, so the saved record keeps the last accepted time.
		/// </summary>
		public ActivationInfo Update()
		{
			if (_info.Failure != ActivationFailure.InconsitentSystemTime)
			{
				LastUseDate = Now();
			}
			_info = CalculateStatusFast();
			return _info;
		}

		/// <summary>
		/// Refused once the product is already activated. Otherwise the key must be in the built-in
		/// set and must not already be stored (compared by WholeKey). An accepted key is appended,
		/// and the status is recomputed with full key validation.
		/// </summary>
		public ActivationResult TryActivate(SerialKey serial)
		{
			if (_info.Status == ActivationStatus.Activated) {
				return ActivationResult.ActivationImpossible;
			}
			
			if (!ValidateKey(serial)) {
				return ActivationResult.BadSerial;
			}
			
			if (_keys.Any(x => x.WholeKey == serial.WholeKey)) {
				return ActivationResult.SerialAlreadyUsed;
			}
			
			_keys.Add(serial);
			_info = CalculateStatus();
			return ActivationResult.Success;
		}
		
		/// <summary>
		/// If any stored key is not in the valid set, the whole record counts as corrupted. An
		/// empty key list passes, because All on an empty sequence is true.
		/// </summary>
		ActivationInfo CalculateStatus()
		{
			if (!ValidateKeys()) {
				return ActivationInfo.InformationCorrupted;
			}
			
			return CalculateStatusFast();
		}

		/// <summary>
		/// Trace with no keys and install on day 0: trialStop is day 14. On day 10 the result is
		/// Trial until day 14. At day 14 plus 2 hours it is still Trial, because of the 3-hour
		/// AllowedGap. On day 15 it is Expired.
		/// </summary>
		ActivationInfo CalculateStatusFast()
		{
			DateTime now = Now();

			// A last-use time more than 3 hours before the install time, or an install time more
			// than 3 hours after now, is reported as an inconsistent system time.
			if (LastUseDate < InstallDate - AllowedGap) {
				return ActivationInfo.InconsitentSystemTime;
			}
			
			if (InstallDate > now + AllowedGap) {
				return ActivationInfo.InconsitentSystemTime;
			}
			
			var trialStop = InstallDate + TrialLength;
			var trialStopAnyway = trialStop + Helpers.Times(LicenseLength, KeyCount);
			
			// When at least one key is stored, being before the end of the paid period wins over
			// the trial check. With no keys this branch is skipped, even though trialStopAnyway
			// then sits near trialStop.
			if (now < trialStopAnyway + AllowedGap && KeyCount > 0)
			{
				return ActivationInfo.Activated(trialStopAnyway, KeyCount);
			}
			
			if (now < trialStop + AllowedGap)
			{
				return ActivationInfo.Trial(trialStop);
			}

			// Expired still carries the last end date and the key count, so a formerly activated
			// install reports when its period ran out.
			return ActivationInfo.Expired(trialStopAnyway, KeyCount);
		}
		
		bool ValidateKeys()
		{
			return _keys.All(x => ValidateKey(x));
		}
		
		bool ValidateKey(SerialKey key)
		{
			// Plain set lookup on the full key string; HashSet's default string comparer matches
			// exact, case-sensitive text.
			return ValidKeys.Contains(key.WholeKey);
		}
		
		/// <summary>
		/// All comparisons use UTC, so changes of time zone or daylight saving do not move the
		/// boundaries.
		/// </summary>
		public static DateTime Now()
		{
			return DateTime.UtcNow;
		}

		static readonly TimeSpan AllowedGap     = TimeSpan.FromHours(3);
		static readonly TimeSpan TrialLength    = TimeSpan.FromDays(14);
		static readonly TimeSpan LicenseLength  = TimeSpan.FromDays(365);
		
		// NOT the most secure solution. Know it, don't like it -- doesn't matter.
		// The purpose of protection is #1 to consume CPU while checking, and #2 to force quite naive users to buy the product.
		// If you purchases the product we might consider your security needs, we can discuss and upgrade protection.
		static readonly System.Collections.Generic.HashSet<string> ValidKeys = new System.Collections.Generic.HashSet<string>() {
			"LICENSE_KEY_PLACEHOLDER_1",
			"LICENSE_KEY_PLACEHOLDER_2",
			"LICENSE_KEY_PLACEHOLDER_3",
			"LICENSE_KEY_PLACEHOLDER_4",
			"LICENSE_KEY_PLACEHOLDER_5",
		};
		
		/// <summary>
		/// Not serialized, so it is null after loading until Initialize runs.
		/// </summary>
		[NonSerialized] ActivationInfo _info;
		/// <summary>
		/// Only TryActivate adds to it, and TryActivate rejects a key that is already stored.
		/// </summary>
		System.Collections.Generic.List<SerialKey> _keys;
	}
}
