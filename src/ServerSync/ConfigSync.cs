/*
 * Keeps chosen configuration values on clients equal to the server's. On each new connection both
 * sides register a version RPC and a values RPC per instance and send their version; RPC_Version
 * drops a peer below the minimum and, on the server, answers with every synchronized value as
 * text. On a client, RPC_ConfigSync parses that package into serverValues and then either applies
 * it, holding each local value aside, or puts the held values back when the locking entry reads 0.
 * The applyingValues flag marks the class's own writes so the change handlers skip them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

/// <summary>
/// Sends the server's synchronized values to its clients. While the server's locking entry is on,
/// a client holds its own values aside and uses the server's; when the lock is off or the client
/// disconnects, its own values stand again. Peers whose version is too old are refused.
/// </summary>
[PublicAPI]
internal class ConfigSync
{
	/// <summary>
	/// Holds all instances made; the static patches walk this list, and nothing removes them.
	/// </summary>
	private static readonly List<ConfigSync> configSyncs = new();
	private static readonly ManualLogSource Log = Logger.CreateLogSource("ServerSync");

	public readonly string Name;
	public string? DisplayName;
	public string? CurrentVersion;
	public string? MinimumRequiredVersion;
	public bool ModRequired = false;

	/// <summary>
	/// False while this client has taken the server's values.
	/// </summary>
	public bool IsSourceOfTruth { get; private set; } = true;

	private readonly List<OwnConfigEntryBase> allConfigs = new();
	private readonly List<CustomSyncedValueBase> allCustomValues = new();
	private OwnConfigEntryBase? lockedConfig;
	/// <summary>
	/// The values last received from the server, keyed by entry or custom value.
	/// </summary>
	private readonly Dictionary<object, object> serverValues = new();
	private readonly HashSet<ZRpc> peersWithVersion = new();
	private bool applyingValues;

	static ConfigSync() => new Harmony(typeof(ConfigSync).FullName).CreateClassProcessor(typeof(NetworkPatches)).Patch();

	public ConfigSync(string name)
	{
		Name = name;
		configSyncs.Add(this);
	}

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		// Adding the same entry again returns its existing wrapper, so the entry is not subscribed
		// twice.
		if (allConfigs.Find(config => config.BaseConfig == configEntry) is SyncedConfigEntry<T> existing)
		{
			return existing;
		}

		SyncedConfigEntry<T> syncedEntry = new(configEntry);
		allConfigs.Add(syncedEntry);
		configEntry.SettingChanged += (_, _) => OnLocalChange(syncedEntry);
		return syncedEntry;
	}

	/// <summary>
	/// The server's value of this entry, read as a number, locks the configuration when not 0.
	/// </summary>
	public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible => lockedConfig = AddConfigEntry(lockingConfig);

	internal void AddCustomValue(CustomSyncedValueBase customValue)
	{
		allCustomValues.Add(customValue);
		customValue.ValueChanged += () => OnLocalChange(customValue);
	}

	/// <summary>
	/// Entries with SynchronizedConfig false are neither sent nor matched on receipt; custom values
	/// follow the entries, highest Priority first.
	/// </summary>
	private IEnumerable<object> SyncedItems() => allConfigs.Where(config => config.SynchronizedConfig).Cast<object>().Concat(allCustomValues.OrderByDescending(value => value.Priority));

	/// <summary>
	/// Ids must match on both sides: "[Section] Key" for an entry, e.g. "[General] Lock", and
	/// Identifier for a custom value.
	/// </summary>
	private static string Id(object item) => item is OwnConfigEntryBase config ? $"[{config.BaseConfig.Definition.Section}] {config.BaseConfig.Definition.Key}" : ((CustomSyncedValueBase)item).Identifier;

	private static Type ValueType(object item) => item is OwnConfigEntryBase config ? config.BaseConfig.SettingType : ((CustomSyncedValueBase)item).Type;

	private static object? GetValue(object item) => item is OwnConfigEntryBase config ? config.BaseConfig.BoxedValue : ((CustomSyncedValueBase)item).BoxedValue;

	private static ref object? LocalBaseValue(object item)
	{
		if (item is OwnConfigEntryBase config)
		{
			return ref config.LocalBaseValue;
		}

		return ref ((CustomSyncedValueBase)item).LocalBaseValue;
	}

	/// <summary>
	/// Both branches raise the item's change event, which reaches OnLocalChange; callers set
	/// applyingValues first so that call returns at once.
	/// </summary>
	private static void SetValue(object item, object? value)
	{
		if (item is CustomSyncedValueBase customValue)
		{
			customValue.BoxedValue = value;
			return;
		}

		// Not saved, so the file keeps the local values.
		ConfigEntryBase config = ((OwnConfigEntryBase)item).BaseConfig;
		// Restored right after the set, so later local edits save as before.
		bool saveOnConfigSet = config.ConfigFile.SaveOnConfigSet;
		config.ConfigFile.SaveOnConfigSet = false;
		config.BoxedValue = value!;
		config.ConfigFile.SaveOnConfigSet = saveOnConfigSet;
	}

	private ZPackage ValuesPackage()
	{
		ZPackage package = new();
		// Layout is a count, then an id and TOML text per item; two items give 2, id, text, id,
		// text.
		List<object> items = SyncedItems().ToList();
		package.Write(items.Count);
		foreach (object item in items)
		{
			package.Write(Id(item));
			package.Write(TomlTypeConverter.ConvertToString(GetValue(item)!, ValueType(item)));
		}

		return package;
	}

	private void OnLocalChange(object item)
	{
		if (applyingValues || ZNet.instance == null)
		{
			return;
		}

		if (ZNet.instance.IsServer())
		{
			// Any change except one to an unsynchronized entry resends the whole package to each
			// peer that passed the version check.
			if (item is not OwnConfigEntryBase { SynchronizedConfig: false })
			{
				ZPackage package = ValuesPackage();
				foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(peer => peersWithVersion.Contains(peer.m_rpc)))
				{
					peer.m_rpc.Invoke(Name + " ConfigSync", package);
				}
			}
		}
		else if (LocalBaseValue(item) != null && serverValues.TryGetValue(item, out object? serverValue))
		{
			// While the server's value is in force, a local change only replaces the value held aside.
			LocalBaseValue(item) = GetValue(item);
			// Guarded so that setting the value back is not seen as a local edit; a locked entry
			// of 5 edited to 7 holds 7 aside and shows 5.
			applyingValues = true;
			SetValue(item, serverValue);
			applyingValues = false;
		}
	}

	private void RPC_Version(ZRpc rpc, ZPackage package)
	{
		string version = package.ReadString();
		// A peer at 1.0.0 against a minimum of 1.2.0 is dropped and never joins peersWithVersion;
		// text that is not a version makes new Version throw.
		if (MinimumRequiredVersion != null && new Version(version) < new Version(MinimumRequiredVersion))
		{
			Log.LogWarning($"{DisplayName}: refused the {(ZNet.instance.IsServer() ? "client" : "server")}: its version {version} is below the minimum {MinimumRequiredVersion} (this side has {CurrentVersion})");
			ZNet.instance.Disconnect(ZNet.instance.GetPeer(rpc)!);
			return;
		}

		peersWithVersion.Add(rpc);
		if (ZNet.instance.IsServer())
		{
			rpc.Invoke(Name + " ConfigSync", ValuesPackage());
		}
	}

	private void RPC_ConfigSync(ZRpc rpc, ZPackage package)
	{
		if (ZNet.instance.IsServer())
		{
			return;
		}

		List<object> items = SyncedItems().ToList();
		// Cleared so only this package's values apply; unknown ids are still read, which keeps the
		// reading in step.
		serverValues.Clear();
		for (int count = package.ReadInt(); count > 0; --count)
		{
			string id = package.ReadString();
			string text = package.ReadString();
			if (items.Find(item => Id(item) == id) is { } item)
			{
				serverValues[item] = TomlTypeConverter.ConvertToValue(text, ValueType(item));
			}
		}

		// With no locking entry, or one the server did not send, the values apply; otherwise 0
		// unlocks, and any other number, such as true read as 1, applies.
		if (lockedConfig != null && serverValues.TryGetValue(lockedConfig, out object? locked) && Convert.ToInt32(locked, CultureInfo.InvariantCulture) == 0)
		{
			RestoreLocalValues();
			return;
		}

		applyingValues = true;
		foreach (KeyValuePair<object, object> pair in serverValues)
		{
			// ??= keeps the first held value, so a later package never holds a server value aside
			// as the local one.
			LocalBaseValue(pair.Key) ??= GetValue(pair.Key);
			SetValue(pair.Key, pair.Value);
		}

		applyingValues = false;
		IsSourceOfTruth = false;
		Log.LogInfo($"{DisplayName}: the server's values are applied; the configuration is locked");
	}

	private void RestoreLocalValues()
	{
		if (IsSourceOfTruth)
		{
			return;
		}

		applyingValues = true;
		foreach (object item in SyncedItems())
		{
			if (LocalBaseValue(item) is { } localValue)
			{
				SetValue(item, localValue);
				// Cleared so that the next package captures the local value anew.
				LocalBaseValue(item) = null;
			}
		}

		applyingValues = false;
		IsSourceOfTruth = true;
		Log.LogInfo($"{DisplayName}: the local values are restored");
	}

	[HarmonyPatch(typeof(ZNet))]
	private static class NetworkPatches
	{
		/// <summary>
		/// Each side sends its version first, before the game's own handshake.
		/// </summary>
		[HarmonyPatch(nameof(ZNet.OnNewConnection))]
		[HarmonyPrefix]
		private static void OnNewConnection(ZNetPeer peer)
		{
			foreach (ConfigSync configSync in configSyncs)
			{
				// Names carry the instance's Name as a prefix, so several instances share a
				// connection without mixing messages.
				peer.m_rpc.Register(configSync.Name + " Version", configSync.RPC_Version);
				peer.m_rpc.Register(configSync.Name + " ConfigSync", configSync.RPC_ConfigSync);
				ZPackage package = new();
				package.Write(configSync.CurrentVersion ?? "0.0.0");
				// A missing CurrentVersion goes out as "0.0.0", which fails any minimum above it
				// on the other side.
				peer.m_rpc.Invoke(configSync.Name + " Version", package);
			}
		}

		/// <summary>
		/// The client's PeerInfo ends the handshake, so a client with the mod has sent its version by then.
		/// </summary>
		[HarmonyPatch("RPC_PeerInfo")]
		[HarmonyPrefix]
		private static bool RPC_PeerInfo(ZNet __instance, ZRpc rpc)
		{
			// Only the server checks; returning false skips the game's own PeerInfo handling for
			// the refused client.
			if (__instance.IsServer() && configSyncs.Find(configSync => configSync.ModRequired && !configSync.peersWithVersion.Contains(rpc)) is { } missing)
			{
				Log.LogWarning($"{missing.DisplayName}: refused a client without the mod; version {missing.MinimumRequiredVersion} or above is required");
				__instance.Disconnect(__instance.GetPeer(rpc)!);
				return false;
			}

			return true;
		}

		[HarmonyPatch(nameof(ZNet.Disconnect))]
		[HarmonyPostfix]
		private static void Disconnect(ZNet __instance, ZNetPeer peer)
		{
			foreach (ConfigSync configSync in configSyncs)
			{
				// On either side the peer's version is forgotten; a client also drops the server's
				// values and restores its own.
				configSync.peersWithVersion.Remove(peer.m_rpc);
				if (!__instance.IsServer())
				{
					configSync.serverValues.Clear();
					configSync.RestoreLocalValues();
				}
			}
		}
	}
}
