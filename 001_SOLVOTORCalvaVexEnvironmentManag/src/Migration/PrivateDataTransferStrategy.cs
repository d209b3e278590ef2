/*
 * Options for how much private data a migration moves. All comes first, so an unset value of this
 * type means everything is transferred.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

public enum PrivateDataTransferStrategy
{
    /// <summary>
    /// All of the private data will be transferred.
    /// </summary>
    All,

    /// <summary>
    /// None of the private data will be transferred.
    /// </summary>
    None,

    /// <summary>
    /// All except the history of the tenant will be transferred.
    /// </summary>
    AllExceptHistory
}
