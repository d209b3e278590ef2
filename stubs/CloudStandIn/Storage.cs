/*
 * Part of the cloud stand-in: Azure Storage's blob service (<account>.blob.core.windows.net) and
 * file service (<account>.file.core.windows.net), for the REST calls that the 11.x blob and file
 * clients, DataMovement's TransferManager, the 12.x share client and AzCopy make. Contents are kept
 * in a folder (STANDIN_DATA_DIR, a temporary one by default); properties and metadata in memory.
 * Blobs: containers (exists, create, list by prefix, with or without a delimiter), blobs (read with
 * ranges, properties, upload whole or in blocks, delete). Files: shares (always there), directories
 * (create, properties, list, delete), files (create, write ranges, read with ranges, properties,
 * attributes, metadata, delete, server-side copy from a blob or file); a file with the ReadOnly
 * attribute is not deleted. File paths resolve without regard to case, as in Azure Files.
 * Signatures and SAS tokens are not checked.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace CloudStandIn;

public sealed class Storage(string root)
{
    private readonly object _lock = new();
    private readonly ConcurrentDictionary<string, Properties> _properties = new(StringComparer.OrdinalIgnoreCase);

    private sealed class Properties
    {
        public string? ContentType;
        public string? ContentMd5;
        public string? FileAttributes;
        public Dictionary<string, string> Metadata = new();
        public Dictionary<string, string> Copy = new();
        public DateTimeOffset LastModified = DateTimeOffset.UtcNow;
        public string ETag = NewETag();
        public ConcurrentDictionary<string, byte[]> Blocks = new();
    }

    public void Map(WebApplication app)
    {
        // Only the host name routes a request here. Conditional headers such as If-Match and
        // If-None-Match, and lease ids, are never read, so every read and write goes ahead. Azure
        // Storage instead refuses a request whose condition or lease does not hold.
        app.Map("/{**path}", BlobAsync).RequireHost("*.blob.core.windows.net");
        app.Map("/{**path}", FileAsync).RequireHost("*.file.core.windows.net");
    }

    #region Blobs

    private async Task BlobAsync(HttpContext context)
    {
        var request = context.Request;
        var account = request.Host.Host.Split('.')[0];
        var path = Uri.UnescapeDataString(request.Path.Value!.TrimStart('/'));
        var slash = path.IndexOf('/');
        var container = slash < 0 ? path : path[..slash];
        var blob = slash < 0 ? "" : path[(slash + 1)..];
        var containerDir = Path.Combine(root, "blob", account, container);
        var comp = request.Query["comp"].ToString();

        // Containers keep no stored properties: create and get-properties each answer with a new
        // Properties, so the ETag changes on every call and any x-ms-meta headers are dropped.
        // Azure keeps a container's ETag and metadata until the container is changed.
        if (blob.Length == 0 && request.Query["restype"] == "container")
        {
            if (comp == "list")
                await ListBlobsAsync(context, account, container, containerDir);
            else if (HttpMethods.IsPut(request.Method))
                await (Directory.Exists(containerDir) ? ErrorAsync(context, 409, "ContainerAlreadyExists") : CreatedContainerAsync(context, containerDir));
            else if (!Directory.Exists(containerDir))
                await ErrorAsync(context, 404, "ContainerNotFound");
            else if (HttpMethods.IsDelete(request.Method))
            {
                Directory.Delete(containerDir, true);
                context.Response.StatusCode = 202;
            }
            else
                Headers(context, new Properties { LastModified = Directory.GetCreationTimeUtc(containerDir) });
            return;
        }

        if (!Directory.Exists(containerDir))
        {
            await ErrorAsync(context, 404, "ContainerNotFound");
            return;
        }

        var file = Path.Combine(containerDir, Uri.EscapeDataString(blob));
        var key = $"blob/{account}/{container}/{blob}";
        // x-ms-blob-type is never read, so every PUT makes a block blob here, whereas Azure
        // creates page and append blobs when asked.
        if (HttpMethods.IsPut(request.Method))
            await PutBlobAsync(context, file, key, comp);
        else if (!File.Exists(file))
            await ErrorAsync(context, 404, "BlobNotFound");
        else if (HttpMethods.IsDelete(request.Method))
            DeleteFile(context, file, key);
        else
            await ReadAsync(context, file, PropertiesOf(key), "x-ms-blob-type", "BlockBlob");
    }

    private static Task CreatedContainerAsync(HttpContext context, string containerDir)
    {
        Directory.CreateDirectory(containerDir);
        Headers(context, new Properties());
        context.Response.StatusCode = 201;
        return Task.CompletedTask;
    }

    private async Task PutBlobAsync(HttpContext context, string file, string key, string comp)
    {
        var request = context.Request;
        var body = await ReadBodyAsync(request);
        var properties = _properties.GetOrAdd(key, _ => new Properties());
        switch (comp)
        {
            case "block":
                properties.Blocks[request.Query["blockid"].ToString()] = body;
                context.Response.StatusCode = 201;
                return;
            case "blocklist":
                // The ids are taken from every child element, whatever its name (Committed,
                // Uncommitted or Latest). They can only match blocks staged since the last commit,
                // because a commit clears them. A list that names blocks of the already committed
                // blob therefore fails with InvalidBlockList here, while Azure accepts committed
                // blocks.
                var ids = XElement.Parse(Encoding.UTF8.GetString(body)).Elements().Select(element => element.Value).ToList();
                if (ids.Any(id => !properties.Blocks.ContainsKey(id)))
                {
                    await ErrorAsync(context, 400, "InvalidBlockList");
                    return;
                }

                WriteBlob(file, ids.SelectMany(id => properties.Blocks[id]).ToArray(), properties, request);
                properties.Blocks.Clear();
                break;
            case "properties":
                SetContentHeaders(properties, request, "x-ms-blob-");
                break;
            case "metadata":
                properties.Metadata = MetadataOf(request);
                break;
            default:
                WriteBlob(file, body, properties, request);
                break;
        }

        properties.LastModified = DateTimeOffset.UtcNow;
        properties.ETag = NewETag();
        Headers(context, properties);
        context.Response.StatusCode = comp is "properties" or "metadata" ? 200 : 201;
    }

    private void WriteBlob(string file, byte[] content, Properties properties, HttpRequest request)
    {
        lock (_lock)
            File.WriteAllBytes(file, content);
        properties.ContentType = null;
        // An MD5 is computed for a block-list commit as well as for a single upload. Azure stores
        // no Content-MD5 for a committed block list unless the client sends x-ms-blob-content-md5.
        properties.ContentMd5 = Convert.ToBase64String(MD5.HashData(content));
        SetContentHeaders(properties, request, "x-ms-blob-");
        properties.Metadata = MetadataOf(request);
    }

    private async Task ListBlobsAsync(HttpContext context, string account, string container, string containerDir)
    {
        if (!Directory.Exists(containerDir))
        {
            await ErrorAsync(context, 404, "ContainerNotFound");
            return;
        }

        var prefix = context.Request.Query["prefix"].ToString();
        var delimiter = context.Request.Query["delimiter"].ToString();
        var names = Directory.GetFiles(containerDir).Select(file => Uri.UnescapeDataString(Path.GetFileName(file)))
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal)).Order(StringComparer.Ordinal).ToList();

        var entries = new XElement("Blobs");
        var prefixes = new HashSet<string>();
        foreach (var name in names)
        {
            var cut = delimiter.Length > 0 ? name.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal) : -1;
            if (cut >= 0)
            {
                var blobPrefix = name[..(cut + delimiter.Length)];
                if (prefixes.Add(blobPrefix))
                    entries.Add(new XElement("BlobPrefix", new XElement("Name", blobPrefix)));
                continue;
            }

            var properties = PropertiesOf($"blob/{account}/{container}/{name}");
            // Creation-Time repeats Last-Modified, and the blob type, access tier, lease state and
            // encryption flag are fixed values. Azure reports each blob's own creation time, tier
            // and lease.
            entries.Add(new XElement("Blob",
                new XElement("Name", name),
                new XElement("Properties",
                    new XElement("Creation-Time", properties.LastModified.ToString("R")),
                    new XElement("Last-Modified", properties.LastModified.ToString("R")),
                    new XElement("Etag", properties.ETag.Trim('"')),
                    new XElement("Content-Length", new FileInfo(Path.Combine(containerDir, Uri.EscapeDataString(name))).Length),
                    new XElement("Content-Type", properties.ContentType ?? "application/octet-stream"),
                    new XElement("Content-MD5", properties.ContentMd5 ?? ""),
                    new XElement("BlobType", "BlockBlob"),
                    new XElement("AccessTier", "Hot"),
                    new XElement("LeaseStatus", "unlocked"),
                    new XElement("LeaseState", "available"),
                    new XElement("ServerEncrypted", "true")),
                new XElement("Metadata", properties.Metadata.Select(pair => new XElement(pair.Key, pair.Value)))));
        }

        // All matching entries go out in one answer with an empty NextMarker, and maxresults and
        // marker are not read. Azure returns at most 5000 entries per page, with a marker for the
        // rest.
        await XmlAsync(context, new XElement("EnumerationResults",
            new XAttribute("ServiceEndpoint", $"https://{context.Request.Host.Host}/"),
            new XAttribute("ContainerName", container),
            new XElement("Prefix", prefix),
            new XElement("Delimiter", delimiter),
            entries,
            new XElement("NextMarker")));
    }

    #endregion

    #region Files

    private async Task FileAsync(HttpContext context)
    {
        var request = context.Request;
        var account = request.Host.Host.Split('.')[0];
        var segments = Uri.UnescapeDataString(request.Path.Value!).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var shareDir = Path.Combine(root, "file", account, segments[0]);
        Directory.CreateDirectory(shareDir);
        var restype = request.Query["restype"].ToString();
        var comp = request.Query["comp"].ToString();

        if (restype == "share")
        {
            Headers(context, new Properties());
            context.Response.StatusCode = HttpMethods.IsPut(request.Method) ? 201 : 200;
            return;
        }

        string fullPath;
        lock (_lock)
            fullPath = Resolve(shareDir, segments[1..]);
        var parentExists = Directory.Exists(Path.GetDirectoryName(fullPath));
        var key = "file/" + fullPath[root.Length..];

        if (restype == "directory")
            await DirectoryAsync(context, fullPath, parentExists, comp, key);
        else if (HttpMethods.IsPut(request.Method))
            await PutFileAsync(context, fullPath, parentExists, comp, key);
        else if (!File.Exists(fullPath))
            await ErrorAsync(context, 404, parentExists ? "ResourceNotFound" : "ParentNotFound");
        else if (HttpMethods.IsDelete(request.Method) && PropertiesOf(key).FileAttributes?.Contains("ReadOnly") == true)
            await ErrorAsync(context, 409, "ReadOnlyAttribute");
        else if (HttpMethods.IsDelete(request.Method))
            DeleteFile(context, fullPath, key);
        else
            await ReadAsync(context, fullPath, PropertiesOf(key), "x-ms-type", "File");
    }

    private async Task DirectoryAsync(HttpContext context, string directory, bool parentExists, string comp, string key)
    {
        var request = context.Request;
        if (HttpMethods.IsPut(request.Method) && comp.Length == 0)
        {
            if (!parentExists)
                await ErrorAsync(context, 404, "ParentNotFound");
            else if (Directory.Exists(directory) || File.Exists(directory))
                await ErrorAsync(context, 409, "ResourceAlreadyExists");
            else
            {
                lock (_lock)
                    Directory.CreateDirectory(directory);
                var properties = _properties[key] = new Properties { Metadata = MetadataOf(request) };
                Headers(context, properties);
                context.Response.StatusCode = 201;
            }

            return;
        }

        if (!Directory.Exists(directory))
        {
            await ErrorAsync(context, 404, parentExists ? "ResourceNotFound" : "ParentNotFound");
            return;
        }

        if (comp == "list")
        {
            await ListFilesAsync(context, directory);
        }
        else if (HttpMethods.IsDelete(request.Method))
        {
            lock (_lock)
            {
                if (Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    context.Response.StatusCode = 409;
                }
                else
                {
                    Directory.Delete(directory);
                    context.Response.StatusCode = 202;
                }
            }

            if (context.Response.StatusCode == 409)
                await ErrorAsync(context, 409, "DirectoryNotEmpty");
        }
        else
        {
            var properties = PropertiesOf(key);
            if (comp == "metadata")
                properties.Metadata = MetadataOf(request);
            Headers(context, properties);
        }
    }

    private async Task ListFilesAsync(HttpContext context, string directory)
    {
        var prefix = context.Request.Query["prefix"].ToString();
        var entries = new XElement("Entries");
        // Entries carry only Content-Length and are all returned in one page with an empty
        // NextMarker. Azure Files pages its listings and can include further properties.
        foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos().Where(entry => entry.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).OrderBy(entry => entry.Name, StringComparer.Ordinal))
        {
            var properties = entry is FileInfo file
                ? new XElement("Properties", new XElement("Content-Length", file.Length))
                : new XElement("Properties");
            entries.Add(new XElement(entry is FileInfo ? "File" : "Directory", new XElement("Name", entry.Name), properties));
        }

        var segments = context.Request.Path.Value!.Trim('/').Split('/', 2);
        await XmlAsync(context, new XElement("EnumerationResults",
            new XAttribute("ServiceEndpoint", $"https://{context.Request.Host.Host}/"),
            new XAttribute("ShareName", segments[0]),
            new XAttribute("DirectoryPath", segments.Length > 1 ? Uri.UnescapeDataString(segments[1]) : ""),
            new XElement("Prefix", prefix),
            entries,
            new XElement("NextMarker")));
    }

    private async Task PutFileAsync(HttpContext context, string file, bool parentExists, string comp, string key)
    {
        var request = context.Request;
        if (!parentExists)
        {
            await ErrorAsync(context, 404, "ParentNotFound");
            return;
        }

        if (comp.Length > 0 && !File.Exists(file))
        {
            await ErrorAsync(context, 404, "ResourceNotFound");
            return;
        }

        var properties = comp.Length == 0 ? new Properties() : PropertiesOf(key);
        var status = comp.Length == 0 ? 201 : 200;
        // The copy is finished before the answer is sent, so x-ms-copy-status is always success.
        // Azure may answer pending and complete the copy later.
        if (request.Headers["x-ms-copy-source"].ToString() is { Length: > 0 } copySource)
        {
            if (await ReadSourceAsync(copySource) is not { } content)
            {
                await ErrorAsync(context, 404, "CannotVerifyCopySource");
                return;
            }

            lock (_lock)
                File.WriteAllBytes(file, content.Bytes);
            properties.ContentType = content.Properties?.ContentType;
            properties.ContentMd5 = content.Properties?.ContentMd5;
            properties.Metadata = request.Headers.Keys.Any(name => name.StartsWith("x-ms-meta-", StringComparison.OrdinalIgnoreCase))
                ? MetadataOf(request)
                : new Dictionary<string, string>(content.Properties?.Metadata ?? new());
            var copyId = Guid.NewGuid().ToString();
            properties.Copy = new Dictionary<string, string>
            {
                ["x-ms-copy-id"] = copyId,
                ["x-ms-copy-status"] = "success",
                ["x-ms-copy-source"] = copySource,
                ["x-ms-copy-progress"] = $"{content.Bytes.Length}/{content.Bytes.Length}",
                ["x-ms-copy-completion-time"] = DateTimeOffset.UtcNow.ToString("R"),
            };
            status = 202;
        }
        else if (comp == "range")
        {
            var (start, end) = RangeOf(request) ?? (0, -1);
            var body = await ReadBodyAsync(request);
            lock (_lock)
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Write);
                stream.Position = start;
                if (request.Headers["x-ms-write"] == "clear")
                    stream.Write(new byte[end - start + 1]);
                else
                    stream.Write(body);
            }

            status = 201;
        }
        else if (comp == "metadata")
        {
            properties.Metadata = MetadataOf(request);
        }
        else
        {
            // Create (comp empty) or set properties: the length, content type and MD5 headers.
            if (long.TryParse(request.Headers["x-ms-content-length"], out var length))
            {
                lock (_lock)
                {
                    using var stream = new FileStream(file, comp.Length == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write);
                    stream.SetLength(length);
                }
            }

            SetContentHeaders(properties, request, "x-ms-");
            if (request.Headers["x-ms-file-attributes"].ToString() is { Length: > 0 } attributes && !attributes.Equals("preserve", StringComparison.OrdinalIgnoreCase))
                properties.FileAttributes = attributes;
            if (comp.Length == 0)
                properties.Metadata = MetadataOf(request);
        }

        properties.LastModified = DateTimeOffset.UtcNow;
        properties.ETag = NewETag();
        _properties[key] = properties;
        Headers(context, properties);
        foreach (var (name, value) in properties.Copy.Where(_ => status == 202))
            context.Response.Headers[name] = value;
        context.Response.StatusCode = status;
    }

    /// <summary>
    /// The content of a copy source of this stand-in: a blob or a file URL (its query, a SAS, is
    /// not checked).
    /// </summary>
    private async Task<(byte[] Bytes, Properties? Properties)?> ReadSourceAsync(string url)
    {
        var source = new Uri(url);
        var account = source.Host.Split('.')[0];
        var path = Uri.UnescapeDataString(source.AbsolutePath.TrimStart('/'));
        string file;
        string key;
        if (source.Host.Contains(".blob.", StringComparison.OrdinalIgnoreCase))
        {
            var slash = path.IndexOf('/');
            file = Path.Combine(root, "blob", account, path[..slash], Uri.EscapeDataString(path[(slash + 1)..]));
            key = $"blob/{account}/{path}";
        }
        else
        {
            var segments = path.Split('/');
            lock (_lock)
                file = Resolve(Path.Combine(root, "file", account, segments[0]), segments[1..]);
            key = "file/" + file[root.Length..];
        }

        if (!File.Exists(file))
            return null;
        return (await File.ReadAllBytesAsync(file), _properties.GetValueOrDefault(key));
    }

    /// <summary>
    /// Finds each segment among the existing entries without regard to case; segments that do not
    /// exist yet keep the case they were given.
    /// </summary>
    private static string Resolve(string directory, string[] segments)
    {
        foreach (var segment in segments)
        {
            var existing = Directory.Exists(directory)
                ? Directory.EnumerateFileSystemEntries(directory).FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), segment, StringComparison.OrdinalIgnoreCase))
                : null;
            directory = existing ?? Path.Combine(directory, segment);
        }

        return directory;
    }

    #endregion

    #region For the other stand-ins

    public bool ContainerExists(string account, string container) => Directory.Exists(Path.Combine(root, "blob", account, container));

    /// <summary>
    /// The text of a file of a share, or null when there is none.
    /// </summary>
    public string? ReadFile(string account, string share, string path)
    {
        lock (_lock)
        {
            var file = Resolve(Path.Combine(root, "file", account, share), path.Split('/'));
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
    }

    /// <summary>
    /// Writes a file of a share, with the directories it needs.
    /// </summary>
    public void WriteFile(string account, string share, string path, string text)
    {
        lock (_lock)
        {
            var file = Resolve(Path.Combine(root, "file", account, share), path.Split('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
        }
    }

    public void DeleteDirectory(string account, string share, string path)
    {
        lock (_lock)
        {
            var directory = Resolve(Path.Combine(root, "file", account, share), path.Split('/'));
            if (Directory.Exists(directory))
                Directory.Delete(directory, true);
        }
    }

    #endregion

    #region Shared

    private Properties PropertiesOf(string key) => _properties.GetOrAdd(key, _ => new Properties());

    private void DeleteFile(HttpContext context, string file, string key)
    {
        lock (_lock)
            File.Delete(file);
        _properties.TryRemove(key, out _);
        context.Response.StatusCode = 202;
    }

    /// <summary>
    /// Answers GET (whole or a range) and HEAD of a blob or file.
    /// </summary>
    private async Task ReadAsync(HttpContext context, string file, Properties properties, string typeHeader, string type)
    {
        byte[] content;
        lock (_lock)
            content = File.ReadAllBytes(file);
        var response = context.Response;
        Headers(context, properties);
        response.Headers[typeHeader] = type;
        response.Headers.ContentType = properties.ContentType ?? "application/octet-stream";
        foreach (var (name, value) in properties.Copy)
            response.Headers[name] = value;

        var range = RangeOf(context.Request);
        var (start, end) = range ?? (0, content.Length - 1);
        end = Math.Min(end, content.Length - 1);
        if (range is not null && content.Length > 0 && start >= content.Length)
        {
            await ErrorAsync(context, 416, "InvalidRange");
            return;
        }

        var part = content.Length == 0 ? content : content[(int)start..(int)(end + 1)];
        if (range is not null)
        {
            response.StatusCode = 206;
            response.Headers.ContentRange = $"bytes {start}-{end}/{content.Length}";
            if (properties.ContentMd5 is not null)
                response.Headers[typeHeader == "x-ms-type" ? "x-ms-content-md5" : "x-ms-blob-content-md5"] = properties.ContentMd5;
            if (context.Request.Headers["x-ms-range-get-content-md5"] == "true")
                response.Headers["Content-MD5"] = Convert.ToBase64String(MD5.HashData(part));
        }
        else if (properties.ContentMd5 is not null)
        {
            response.Headers["Content-MD5"] = properties.ContentMd5;
        }

        response.ContentLength = part.Length;
        if (!HttpMethods.IsHead(context.Request.Method))
            await response.Body.WriteAsync(part);
    }

    private static (long Start, long End)? RangeOf(HttpRequest request)
    {
        var header = request.Headers["x-ms-range"].ToString() is { Length: > 0 } msRange ? msRange : request.Headers.Range.ToString();
        if (!header.StartsWith("bytes=", StringComparison.Ordinal))
            return null;
        var parts = header[6..].Split('-');
        return (long.Parse(parts[0], CultureInfo.InvariantCulture), parts[1].Length > 0 ? long.Parse(parts[1], CultureInfo.InvariantCulture) : long.MaxValue);
    }

    private static void SetContentHeaders(Properties properties, HttpRequest request, string prefix)
    {
        if (request.Headers[prefix + "content-type"].ToString() is { Length: > 0 } contentType)
            properties.ContentType = contentType;
        if (request.Headers[prefix + "content-md5"].ToString() is { Length: > 0 } md5)
            properties.ContentMd5 = md5;
    }

    private static Dictionary<string, string> MetadataOf(HttpRequest request) =>
        request.Headers.Where(header => header.Key.StartsWith("x-ms-meta-", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(header => header.Key["x-ms-meta-".Length..], header => header.Value.ToString());

    private static void Headers(HttpContext context, Properties properties)
    {
        var headers = context.Response.Headers;
        headers.ETag = properties.ETag;
        headers.LastModified = properties.LastModified.ToString("R");
        headers["x-ms-request-id"] = Guid.NewGuid().ToString();
        headers["x-ms-version"] = context.Request.Headers["x-ms-version"].ToString() is { Length: > 0 } version ? version : "2019-07-07";
        headers["x-ms-request-server-encrypted"] = "true";
        foreach (var (name, value) in properties.Metadata)
            headers["x-ms-meta-" + name] = value;
        if (context.Request.Host.Host.Contains(".file.", StringComparison.OrdinalIgnoreCase))
        {
            // The SMB properties that the file clients read from every file or directory answer.
            var time = properties.LastModified.UtcDateTime.ToString("o");
            headers["x-ms-file-creation-time"] = time;
            headers["x-ms-file-last-write-time"] = time;
            headers["x-ms-file-change-time"] = time;
            headers["x-ms-file-attributes"] = context.Request.Query["restype"] == "directory" ? "Directory" : properties.FileAttributes ?? "Archive";
            // Permission key, file id and parent id are the same fixed value for every file and
            // directory. Azure Files gives each entry its own ids.
            headers["x-ms-file-permission-key"] = "0";
            headers["x-ms-file-id"] = "0";
            headers["x-ms-file-parent-id"] = "0";
        }
    }

    private static async Task<byte[]> ReadBodyAsync(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private static async Task XmlAsync(HttpContext context, XElement body)
    {
        context.Response.Headers["x-ms-request-id"] = Guid.NewGuid().ToString();
        context.Response.ContentType = "application/xml";
        await context.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + body.ToString(SaveOptions.DisableFormatting));
    }

    private static async Task ErrorAsync(HttpContext context, int status, string code)
    {
        context.Response.StatusCode = status;
        context.Response.Headers["x-ms-error-code"] = code;
        context.Response.Headers["x-ms-request-id"] = Guid.NewGuid().ToString();
        if (HttpMethods.IsHead(context.Request.Method))
            return;
        context.Response.ContentType = "application/xml";
        await context.Response.WriteAsync($"<?xml version=\"1.0\" encoding=\"utf-8\"?><Error><Code>{code}</Code><Message>{code}</Message></Error>");
    }

    private static string NewETag() => $"\"0x{DateTime.UtcNow.Ticks:X}{RandomNumberGenerator.GetInt32(0x10000):X4}\"";

    #endregion
}
