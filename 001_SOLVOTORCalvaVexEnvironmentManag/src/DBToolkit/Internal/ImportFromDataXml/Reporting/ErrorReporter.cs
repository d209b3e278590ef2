/*
 * Collects import errors from concurrent callers and writes them to a CSV file in one go. Report
 * only adds to a thread-safe bag. Save takes out and writes everything gathered since the last
 * Save, appending to an existing file without a second header row.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CsvHelper;
using CsvHelper.Configuration;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Reporting;

internal sealed class ErrorReporter
{
    private readonly FileInfo file;
    /// <summary>
    /// Save takes the errors it writes out of the bag, so each error is written once.
    /// </summary>
    private readonly ConcurrentBag<ExportError> errors = new();

    public ErrorReporter(FileInfo file)
    {
        this.file = file;
    }

    public void Report(string tenant, string environment, string resource, string file, string error, string relativePath, string id, string action)
    {
        errors.Add(new ExportError(tenant, environment, resource, file, error, relativePath, id, action));
    }

    public void Save()
    {
        StreamWriter stream;
        var csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture);

        // The missing folder is created first because StreamWriter cannot create directories.
        if (file.Directory is { Exists: false })
        {
            file.Directory.Create();
        }

        var fileName = file.FullName;
        if (File.Exists(fileName))
        {
            // An existing file is taken to already have its header, so only data rows are
            // appended.
            csvConfiguration.HasHeaderRecord = false;
            stream = new StreamWriter(File.Open(fileName, FileMode.Append));
        }
        else
        {
            stream = new StreamWriter(fileName);
        }

        var csvWriter = new CsvWriter(stream, csvConfiguration);
        var saved = new List<ExportError>();
        while (errors.TryTake(out var error)) saved.Add(error);
        // ConcurrentBag keeps no insertion order, so Reverse only flips whatever order TryTake
        // gave. Columns follow ExportError's property order, where File comes before Resource,
        // unlike in Report's arguments.
        csvWriter.WriteRecords(Enumerable.Reverse(saved));
        csvWriter.Dispose();
        stream.Dispose();
    }

    private class ExportError
    {
        public ExportError(string tenant, string environment, string resource, string file, string error, string relativePath, string id, string action)
        {
            Tenant = tenant;
            Environment = environment;
            File = file;
            Error = error;
            Resource = resource;
            RelativePath = relativePath;
            Id = id;
            Action = action;
        }

        public string Tenant { get; set; }
        public string Environment { get; set; }
        public string File { get; set; }
        public string Resource { get; set; }
        public string Error { get; set; }
        public string RelativePath { get; set; }
        public string Id { get; set; }
        public string Action { get; set; }
    }
}
