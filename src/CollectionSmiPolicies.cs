using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;

namespace Torritix.GalveVex.DataManager;

/// <summary>
/// SMI throttling policies: for each platform model, the actions and the BIOS versions each applies to
/// (<c>*</c>, <c>&lt;x.y</c> or an exact version). The newest <see cref="TimeStamp"/> wins.
/// </summary>
internal sealed class CollectionSmiPolicies
{
    public string TimeStamp { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public List<Platform> PlatformsList { get; set; } = [];

    internal sealed class Platform
    {
        public string Model { get; set; } = string.Empty;

        public List<Policy> SmiActions { get; set; } = [];
    }

    internal sealed class Policy
    {
        public SmiAction Action { get; set; }

        public List<string> BiosVersions { get; set; } = [];
    }
}
