/*
 * Wraps a config entry for syncing. The base class holds an optional local base value and a sync
 * flag, and the generic subclass reads and writes the source entry's value. AssignLocalValue
 * writes directly to the entry while no local base value is stored, and otherwise replaces that
 * stored value.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
	public abstract ConfigEntryBase BaseConfig { get; }
	public object? LocalBaseValue;
	public bool SynchronizedConfig = true;
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
	public readonly ConfigEntry<T> SourceConfig;

	public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

	public override ConfigEntryBase BaseConfig => SourceConfig;
	public T Value
	{
		get => SourceConfig.Value;
		set => SourceConfig.Value = value;
	}
	public void AssignLocalValue(T value)
	{
		if (LocalBaseValue == null)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}
