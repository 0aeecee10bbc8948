/*
 * Carries a nullable ReadOnly flag, false by default, that is read implicitly rather than through
 * direct references.
 */
using JetBrains.Annotations;

namespace ServerSync;

internal class ConfigurationManagerAttributes
{
	[UsedImplicitly]
	public bool? ReadOnly = false;
}
