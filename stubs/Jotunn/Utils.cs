// Stand-in for the modding library (Jotunn): utilities and network compatibility.
namespace Jotunn.Utils
{
    public partial class NetworkCompatibilityAttribute : System.Attribute {}
    /// <summary>
    /// Only this level exists here; Jotunn's enum has several more.
    /// </summary>
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }
}
namespace Jotunn.Utils
{
    public partial class NetworkCompatibilityAttribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) { EnforceModOnClients = enforce; EnforceSameVersion = strictness; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
