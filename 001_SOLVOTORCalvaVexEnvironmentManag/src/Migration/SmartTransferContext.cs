/*
 * Identifies the two ends of a transfer: a dropzone environment, found by storage account,
 * container and name, and a hosted environment, found by tenant and name.
 */
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;

namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

public sealed record DropzoneEnvironment(
    string StorageAccountName,
    string ContainerName,
    string? EnvironmentName = null)
{
    public override string ToString() => Path.Combine(StorageAccountName, ContainerName, EnvironmentName ?? string.Empty);
}

public sealed record SaasEnvironment(
    Tenant Tenant,
    string EnvironmentName);
