/*
 * Carries a storage account name, its Id and a key string.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Azure;

public sealed record StorageAccountKey(string StorageAccountName, string Key, string Id);
