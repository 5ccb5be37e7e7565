using System;
using CyribexPlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Hex.Runtime.Native;

// Asks the admin-permission capability, when one is provided, whether a player holds a permission.
// Anything missing or failing answers no.
internal static class AdminPermissionLink
{
	internal const string Id = "cyribex.thing.admin_permission";
	internal static readonly Version Version = new(1, 0);

	internal static bool Has(string platform, string name)
	{
		// Blank arguments, or Cyribex not ready, answer false without a lookup.
		if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(name) || !CyribexPlugin.IsReady)
		{
			return false;
		}

		// A throwing lookup or capability also answers false.
		try
		{
			if (!CyribexPlugin.Services.Capabilities.TryResolve<Func<string, string, bool>>(Id, Version, out var has) || has == null)
			{
				return false;
			}

			return has(platform, name);
		}
		catch
		{
			return false;
		}
	}
}
