// Stand-in for the agent host's SDK: plug-in attributes, plug-in info, the agent, client applications, profiles and exceptions.
using System.Security.Cryptography;
using System.Text;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager;

namespace Torritix.GalveVex.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPluginAttribute(string id, string name, string description) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Description { get; } = description;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPublisherAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublishedInterfaceAttribute(params Type[] interfaces) : Attribute
    {
        public Type[] Interfaces { get; } = interfaces;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public bool AllowDynamicResolving { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The agent that hosts the plug-ins.</summary>
    public interface IAgent;
}

namespace Torritix.GalveVex.Sdk.Common.PluginInterfaces
{
    public sealed class AgentPluginInfo
    {
        public string PluginName { get; init; } = string.Empty;
        public Guid PluginGuid { get; init; }
        public string PluginVersion { get; init; } = string.Empty;
        public string PluginDescription { get; init; } = string.Empty;
        public bool PluginEnabled { get; init; }
        public string PluginApiVersion { get; init; } = string.Empty;
    }

    public interface IFrameworkPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
    }

    public interface IAgentPlugin : IFrameworkPlugin, IInitializationNotificationSupport;
}

namespace Torritix.GalveVex.Common
{
    public sealed record ClientApplication(ClientAppId ClientAppId, string Name);

    /// <summary>The client applications known to the host, each with a stable id.</summary>
    public static class ApplicationContracts
    {
        public static IReadOnlyList<ClientApplication> KnownApplications { get; } =
            new[] { "DDVLite", "Dominator", "TorritixOptimizer", "Nova", "IntelligentAndSmartTelemetryAcquisition", "SupportAssist" }
                .Select(name => new ClientApplication(new ClientAppId { Value = NameGuid.Of("ClientApplication." + name) }, name))
                .ToList();

        public static ClientApplication Application(string name) => KnownApplications.First(a => a.Name == name);
    }

    public interface IConfigurationProfile
    {
        ProfileId ProfileId { get; }
        string ProfileName { get; }
        IEnumerable<ClientApplication> AssociatedClientApplications { get; }
        IEnumerable<DatatypeId> DatatypeIds { get; }
        ProfileState State { get; }
    }

    public sealed class ConfigurationProfile : IConfigurationProfile
    {
        public ProfileId ProfileId { get; init; } = null!;
        public string ProfileName { get; init; } = string.Empty;
        public IEnumerable<ClientApplication> AssociatedClientApplications { get; init; } = [];
        public IEnumerable<DatatypeId> DatatypeIds { get; init; } = [];
        public ProfileState State { get; init; }
    }

    public static class PluginInformation
    {
        public static class Instrumentation
        {
            public static class DataManager
            {
                public static readonly Guid Guid = new("{2f2b6c6b-b306-4a6c-933a-71ac7ae1db30}");
            }
        }
    }

    /// <summary>A stable id made from a name.</summary>
    internal static class NameGuid
    {
        public static Guid Of(string name) => new(MD5.HashData(Encoding.UTF8.GetBytes(name)));
    }
}

namespace Torritix.GalveVex.Sdk.Exceptions
{
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message) { }
        public DtpException(Exception innerException) : base(innerException.Message, innerException) { }
    }

    public sealed class DtpStreamingException(string message) : DtpException(message)
    {
        public static DtpStreamingException ClientDisconnected() => new("The client disconnected.");
    }
}

namespace Torritix.GalveVex.Sdk.Exceptions.DataManager
{
    public sealed class DataStoreException(string message) : Sdk.Exceptions.DtpException(message);

    public sealed class NoRecordsDeletedException(string message) : Sdk.Exceptions.DtpException(message);
}
