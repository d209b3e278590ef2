/*
 * The export tool's sync of an exported environment folder to its dropzone (job 17), through
 * Export.Synchronizer and a caller's console, against the cloud stand-in: the platform's device
 * sign-in and dropzone link, AzCopy from the stand-in's download address, and blob storage.
 */
using System.Runtime.InteropServices;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Extensions.Logging.Abstractions;
using CliFx.Infrastructure;
using SOLVOTOR.CalvaVex.Environment.Management;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.Export;
using SOLVOTOR.CalvaVex.Environment.Management.Migration;
using Xunit;

namespace SOLVOTOR.Tests;

/// <summary>
/// The AzCopy that the stand-in hands out (from the npm package) is built for x86-64 only.
/// </summary>
public sealed class X64FactAttribute : FactAttribute
{
    /// <summary>
    /// Setting Skip in the constructor makes xUnit report every test marked with this attribute as
    /// skipped, not run, when the process is not x86-64.
    /// </summary>
    public X64FactAttribute()
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            Skip = "The AzCopy of @azure-tools/azcopy-linux runs on x86-64 only.";
    }
}

public class SyncJobTests
{
    [X64Fact]
    public async Task SyncReportsRepairsAndMirrorsTheFolderToTheDropzone()
    {
        var azure = new AzureClient(StandIn.AzureOptions);
        // A new deployment id gives a dropzone container that no earlier run has written to. The
        // blob lists asserted below therefore hold only this run's uploads.
        var deployment = Guid.NewGuid();
        // The dropzone must exist before the sync, which is given only the deployment id as a
        // string.
        var dropzone = await new DropZoneCreator(azure, NullLogger<DropZoneCreator>.Instance).CreateDropZoneAsync(deployment, Region.EastUs);
        // The container handle is used afterwards to list and download what the sync uploaded.
        var container = await new DataLocator(azure).GetDropzoneAsync(dropzone);
        // The environment folder sits one level down. The report is written beside it as root +
        // "_report.txt", so the report lands in the parent and is not uploaded. Deleting the
        // parent removes both.
        var parent = Directory.CreateTempSubdirectory("sync-").FullName;
        var root = Path.Combine(parent, "env01");
        var assetsData = Path.Combine(root, "Resources", "Assets", "data.xml");
        // The data.xml holds three faults to report and repair: an absolute path, a path with four
        // backslashes in a row (the string is verbatim), and a name with no extension.
        Write(assetsData, @"<Assets><items>
            <item name=""a.png"" relativePath=""C:\export\env01\Resources\Assets\img\a.png"" />
            <item name=""b.png"" relativePath=""img\\\\b.png"" />
            <item name=""noextension"" relativePath=""img\noextension"" /></items></Assets>");
        // Only a.png exists on disk. The data.xml items for b.png and noextension have no file.
        Write(Path.Combine(root, "Resources", "Assets", "img", "a.png"), "png");
        // An export holds every resource folder, empty or not.
        foreach (var resource in new[] { "Documents", "Fonts", "Templates" })
            Directory.CreateDirectory(Path.Combine(root, "Resources", resource));
        // With includeHistoryXml false, this history file is expected to stay out of the dropzone,
        // while fileInfo.xml is uploaded.
        Write(Path.Combine(root, "Private_Data", "Assets", "1", "history", "v1.xml"), "<history />");
        Write(Path.Combine(root, "Private_Data", "Assets", "1", "fileInfo.xml"), "<fileInfo />");
        var output = new StringWriter();
        // Console output goes into a StringWriter so the sign-in status can be checked after the
        // sync. The synchronized wrapper serializes writes to it.
        var synchronizer = new Synchronizer(new SystemConsole(TextWriter.Synchronized(output)));

        await synchronizer.SyncEnvironmentWithDropzone(root, deployment.ToString(), includeHistoryXml: false, transferRateLimit: 0);

        var report = File.ReadAllText(root + "_report.txt");
        // Each fault is reported with the full local path of the data.xml it was found in.
        Assert.Contains(@"Absolute path found in " + assetsData + @": C:\export\env01\Resources\Assets\img\a.png", report);
        Assert.Contains("Redundant slashes found in " + assetsData, report);
        Assert.Contains("Incorrect file name without extension found in " + assetsData + ": noextension", report);
        // After repair, the absolute path is relative to the Assets folder, doubled slashes are
        // single, and the item without an extension is gone.
        var repaired = File.ReadAllText(assetsData);
        Assert.Contains(@"relativePath=""img\a.png""", repaired);
        Assert.Contains(@"relativePath=""img\b.png""", repaired);
        Assert.DoesNotContain("noextension", repaired);
        // The empty Documents, Fonts and Templates folders add no blobs. Blob names start with the
        // folder name and use forward slashes.
        Assert.Equal(new[] { "env01/Private_Data/Assets/1/fileInfo.xml", "env01/Resources/Assets/data.xml", "env01/Resources/Assets/img/a.png" }, BlobNames(container));
        var uploaded = new MemoryStream();
        await container.GetBlockBlobReference("env01/Resources/Assets/data.xml").DownloadToStreamAsync(uploaded);
        // The uploaded data.xml equals the repaired local file byte for byte, so the upload
        // happens after the repair.
        Assert.Equal(File.ReadAllBytes(assetsData), uploaded.ToArray());
        Assert.Contains("Status: authorization_pending", output.ToString());

        // The second sync must mirror the deletion by removing the blob.
        File.Delete(Path.Combine(root, "Resources", "Assets", "img", "a.png"));
        await synchronizer.SyncEnvironmentWithDropzone(root, deployment.ToString(), includeHistoryXml: false, transferRateLimit: 0);
        Assert.Equal(new[] { "env01/Private_Data/Assets/1/fileInfo.xml", "env01/Resources/Assets/data.xml" }, BlobNames(container));
        // The temporary folder is removed only when every assertion has passed.
        Directory.Delete(parent, true);
    }

    [Fact]
    public async Task SyncRefusesAMissingFolderOrEnvironmentId()
    {
        var output = new StringWriter();
        var synchronizer = new Synchronizer(new SystemConsole(output));

        // A folder that does not exist and an empty environment id are each refused. Each call
        // prints one line and returns without throwing.
        await synchronizer.SyncEnvironmentWithDropzone(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), Guid.NewGuid().ToString(), false, 0);
        await synchronizer.SyncEnvironmentWithDropzone(Path.GetTempPath(), "", false, 0);

        Assert.Equal("Invalid input parameters." + System.Environment.NewLine + "Invalid input parameters." + System.Environment.NewLine, output.ToString());
    }

    /// <summary>
    /// The flat listing includes blobs under virtual folders. The ordinal sort makes the result
    /// comparable with the expected arrays whatever order the listing returns.
    /// </summary>
    private static List<string> BlobNames(CloudBlobContainer container) =>
        container.ListBlobs(useFlatBlobListing: true).OfType<CloudBlob>().Select(blob => blob.Name).Order(StringComparer.Ordinal).ToList();

    private static void Write(string path, string text)
    {
        // File.WriteAllText does not create missing folders, so the folder chain is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
