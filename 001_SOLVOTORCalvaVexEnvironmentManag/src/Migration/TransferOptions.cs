/*
 * Transfer settings whose defaults run service-side, copy all cache data and all private data
 * except history, and keep admin credentials.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

public sealed record TransferOptions(
    bool ServiceSide = true,
    CacheDataTransferStrategy CacheData = CacheDataTransferStrategy.All,
    PrivateDataTransferStrategy PrivateData = PrivateDataTransferStrategy.AllExceptHistory,
    bool RetainAdminCredentials = true);
