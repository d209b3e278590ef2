/*
 * Options for how much cached data a migration moves. All is the first member, so it is the enum's
 * default value.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

public enum CacheDataTransferStrategy
{
    /// <summary>
    /// All
    /// </summary>
    All,

    /// <summary>
    /// None
    /// </summary>
    None,

    /// <summary>
    /// All except documents.
    /// </summary>
    AllExceptDocuments
}
