/*
 * Fixed shared names. Operations matches a key in AzureOptions.SubscriptionIds, and the other
 * constant is the database export file name.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management;

internal static class Constants
{
    internal static class SubscriptionNames
    {
        public const string Operations = "SAAS-Operations";
    }

    public const string DbExportFileName = "environment.cdb";
}
