/*
 * Fixed shared names. Operations matches a key in AzureOptions.SubscriptionIds, and the other
 * constant is the database export file name. The export tool checks the data.xml files of the
 * Resources folders, and signs in at the platform host with its client id.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management;

internal static class Constants
{
    internal static class SubscriptionNames
    {
        public const string Operations = "SAAS-Operations";
    }

    public const string DbExportFileName = "environment.cdb";

    public static readonly string[] Resources = { "Assets", "Documents", "Fonts", "Templates" };

    public const string CalvaVexBaseUrl = "platform.example";

    public const string ClientId = "environment-export";
}
