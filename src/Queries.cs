/*
 * Holds column names as string constants, one internal static class per table. The same column,
 * such as DatatypeId or ClientAppId, has a constant in each class whose table has it.
 */
namespace Torritix.GalveVex.DataManager.Queries;

/// <summary>Column names of the ScheduleRequests table.</summary>
internal static class ScheduleRequestsQuery
{
    public const string ClientAppIdFieldName = "ClientAppId";
    public const string DatatypeIdFieldName = "DatatypeId";
    public const string ItemIdFieldName = "ItemId";
}

/// <summary>Column names of the InstrumentationDatatypes table.</summary>
internal static class DatatypeQuery
{
    public const string DatatypeIdFieldName = "DatatypeId";
    public const string NameFieldName = "Name";
    public const string VersionFieldName = "Version";
    public const string StateFieldName = "State";
}

/// <summary>Column names of the InstrumentationRequestingAppIds table.</summary>
internal static class RequestingAppsQuery
{
    public const string ClientAppIdFieldName = "ClientAppId";
    /// <summary>
    /// The constant's name and its value differ: the column it gives is
    /// InstrumentationResultsRowId.
    /// </summary>
    public const string CollectionIdFieldName = "InstrumentationResultsRowId";
}

/// <summary>Column names of the InstrumentationResults table.</summary>
internal static class CollectionQuery
{
    public const string IdFieldName = "Id";
    public const string DatatypeIdFieldName = "DatatypeId";
    public const string ItemIdFieldName = "ItemId";
    /// <summary>
    /// From here on, the constant names do not match the column names: these three give Timestamp,
    /// Value and PluginVersion.
    /// </summary>
    public const string OnFieldName = "Timestamp";
    public const string CollectionStreamFieldName = "Value";
    public const string VersionFieldName = "PluginVersion";
    public const string CompletenessFieldName = "Completeness";
}
