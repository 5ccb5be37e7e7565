// Stand-in for Jotunn (Valheim modding library): the NetworkCompatibility attribute the plug-in
// declares, and one small type in each namespace the plug-in's files import.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    // Declares what peers must run for this plug-in; read by Jotunn's version check on connect.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforceModOnClients;
        public VersionStrictness EnforceSameVersion { get; } = enforceSameVersion;
    }
}

namespace Jotunn.Configs
{
    // A requirement of a custom recipe or piece.
    public class RequirementConfig { }
}

namespace Jotunn.Entities
{
    // Base of the things a mod registers with Jotunn's managers.
    public abstract class CustomEntity { }
}

namespace Jotunn.Managers
{
    // Jotunn's manager interface.
    public interface IManager { }
}
