/*
 * Imports a drop zone's data into a SaaS environment. Transfer options, logging and dry run are
 * all optional.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

public interface IEnvironmentImporter
{
    Task ImportEnvironmentAsync(DropzoneEnvironment source, SaasEnvironment destination, TransferOptions? transferOptions = null,
        Action<string>? log = null, bool dryRun = false);
}
