using System;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class CustomSyncedValueBase
{
	/// <summary>
	/// Null means no local value is being held aside.
	/// </summary>
	public object? LocalBaseValue;
	public readonly string Identifier;
	public readonly Type Type;
	public readonly int Priority;
	private readonly ConfigSync configSync;
	private object? boxedValue;

	public event Action? ValueChanged;

	/// <summary>
	/// The local side owns the value, except on a client that has taken the server's values.
	/// </summary>
	protected bool localIsOwner => configSync.IsSourceOfTruth;

	public object? BoxedValue
	{
		get => boxedValue;
		set
		{
			boxedValue = value;
			ValueChanged?.Invoke();
		}
	}

	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
	{
		this.configSync = configSync;
		Identifier = identifier;
		Type = type;
		Priority = priority;
		configSync.AddCustomValue(this);
	}
}
