/*
 * Server-wide settings store. Each value is cached in a static field after its first read and
 * written back on every set, as a binary-serialized REG_BINARY value under the same HKLM key as
 * the activation data. A missing key, a missing value or a failed read yields the given default. A
 * failed write is swallowed, so the cached value still holds for the rest of the run. Per-client
 * close settings live in one dictionary, which is saved whole on each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using IdleCloser.Common.Protocol;
using Microsoft.Win32;

namespace IdleCloser.Server
{
	/// <summary>
	/// What the administrator set. Kept in the registry beside the activation data, so that a restart keeps it
	/// </summary>
	internal static class Settings
	{
		public static ProcessSearchCriteria SearchCriteria
		{
			// Load runs only while the field is null, so after the first read, later changes to
			// the registry value are not seen.
			get { return _searchCriteria ?? (_searchCriteria = Load("SearchCriteria", ProcessSearchCriteria.SearchNothing)); }
			// The field is assigned before Save, so the new value stands even when Save fails.
			set { Save("SearchCriteria", _searchCriteria = value); }
		}
		
		public static AutoCloseSettings AutoCloseSettings
		{
			get { return _autoCloseSettings ?? (_autoCloseSettings = Load("AutoCloseSettings", AutoCloseSettings.Default)); }
			set { Save("AutoCloseSettings", _autoCloseSettings = value); }
		}
		
		public static CpuCloseSettings CpuCloseSettings
		{
			get { return _cpuCloseSettings ?? (_cpuCloseSettings = Load("CpuCloseSettings", CpuCloseSettings.Default)); }
			set { Save("CpuCloseSettings", _cpuCloseSettings = value); }
		}
		
		// null when the client doesn't override the global settings
		public static AutoCloseSettings CloseSettingsFor(ClientInfo client)
		{
			AutoCloseSettings settings;
			return ClientCloseSettings.TryGetValue(client, out settings) ? settings : null;
		}
		
		public static void SetCloseSettingsFor(ClientInfo client, AutoCloseSettings settings)
		{
			// A null argument removes the client's override, so that client falls back to the
			// global AutoCloseSettings; either way the whole dictionary is written again.
			if (settings != null) {
				ClientCloseSettings[client] = settings;
			} else {
				ClientCloseSettings.Remove(client);
			}
			Save("ClientCloseSettings", ClientCloseSettings);
		}
		
		public static bool CheckAdminPassword(string password)
		{
			// Until SetAdminPassword stores a password, the comparison is against the initial one;
			// the loaded value is then cached like the other settings.
			return password == (_adminPassword ?? (_adminPassword = Load("AdminPassword", InitialAdminPassword)));
		}
		
		public static void SetAdminPassword(string password)
		{
			Save("AdminPassword", _adminPassword = password);
		}
		
		static Dictionary<ClientInfo, AutoCloseSettings> ClientCloseSettings
		{
			get {
				return _clientCloseSettings ??
					(_clientCloseSettings = Load("ClientCloseSettings", new Dictionary<ClientInfo, AutoCloseSettings>()));
			}
		}
		
		static T Load<T>(string name, T defaultValue) where T : class
		{
			try {
				using (var key = Registry.LocalMachine.OpenSubKey(ActivationDataStorage.RegistryKeyName)) {
					var bytes = key == null ? null : key.GetValue(name) as byte[];
					// A value that is not a byte array counts as absent; a deserialization error
					// or a failed cast falls to the catch and yields the default.
					return bytes == null ? defaultValue : (T) _formatter.Deserialize(new MemoryStream(bytes));
				}
			} catch (Exception) {
				return defaultValue;
			}
		}
		
		static void Save(string name, object value)
		{
			try {
				using (var key = Registry.LocalMachine.CreateSubKey(ActivationDataStorage.RegistryKeyName))
				using (var memory = new MemoryStream()) {
					_formatter.Serialize(memory, value);
					// CreateSubKey opens the key or creates it, which needs write access to HKLM.
					key.SetValue(name, memory.ToArray(), RegistryValueKind.Binary);
				}
			} catch (Exception) {
				// Without access to the registry the setting lasts until the server stops
			}
		}
		
		const string InitialAdminPassword = "administrator";
		
		static BinaryFormatter                           _formatter = new BinaryFormatter();
		static ProcessSearchCriteria                     _searchCriteria;
		static AutoCloseSettings                         _autoCloseSettings;
		static CpuCloseSettings                          _cpuCloseSettings;
		static Dictionary<ClientInfo, AutoCloseSettings> _clientCloseSettings;
		static string                                    _adminPassword;
	}
}
