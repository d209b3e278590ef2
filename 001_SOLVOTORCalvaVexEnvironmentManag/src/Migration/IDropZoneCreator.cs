/*
 * Creates a region's drop zone for a deployment GUID; dryRun defaults to false.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

public interface IDropZoneCreator
{
    Task<DropzoneEnvironment> CreateDropZoneAsync(Guid deploymentGuid, Region region, bool dryRun = false);   
}
