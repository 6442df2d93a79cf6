/*
 * Exports a FolderScan to a caller-supplied stream in one of two forms. The CSV form has one row
 * per file across every folder, with the folder's path in the last column. The JSON form has a
 * summary object whose tree property nests each folder's subfolders and files recursively. Both
 * read folders and files through snapshot methods and leave the stream itself open.
 */
using System.Text.Json;
using SysAdminTools.Core.Scanning;

namespace SysAdminTools.Modules.FolderSize.Services;

public static class ScanExporter
{
    public static void WriteCsv(FolderScan scan, Stream output)
    {
        // The encoding writes no byte-order mark. Disposing the writer at the end of the method
        // flushes it, but leaveOpen keeps the caller's stream usable.
        using var w = new StreamWriter(output, new System.Text.UTF8Encoding(false), leaveOpen: true);
        w.WriteLine("FullPath,Size,LastWriteUtc,Folder");

        foreach (var node in scan.Root.EnumerateAllFolders())
        {
            var files = node.SnapshotFiles();
            foreach (var f in files)
            {
                var path    = EscapeCsv(f.FullPath);
                var size    = f.Size.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A tick value of 0 means the time is unknown and leaves the field empty. Any
                // other value is written in the round-trip "o" format.
                var mtime   = f.LastWriteTimeUtcTicks == 0 ? "" : new DateTime(f.LastWriteTimeUtcTicks, DateTimeKind.Utc).ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                var folder  = EscapeCsv(node.FullPath);
                w.Write(path); w.Write(','); w.Write(size); w.Write(','); w.Write(mtime); w.Write(','); w.WriteLine(folder);
            }
        }
    }

    static readonly char[] _csvSpecial = [',', '"', '\n', '\r'];

    /// <summary>
    /// A value is quoted only when it contains a comma, quote, CR or LF, and inner quotes are
    /// doubled, so a"b,c becomes "a""b,c". Size and time are written unescaped.
    /// </summary>
    static string EscapeCsv(string s)
        => s.IndexOfAny(_csvSpecial) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    public static void WriteJson(FolderScan scan, Stream output)
    {
        // Disposing the writer when the method returns flushes the buffered JSON to the stream.
        using var doc = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = false });
        doc.WriteStartObject();
        doc.WriteString("scanId", scan.Id);
        doc.WriteString("rootPath", scan.Root.FullPath);
        doc.WriteString("startedUtc", scan.StartedUtc);
        // completedUtc is left out entirely when the scan has no completion time.
        if (scan.CompletedUtc.HasValue) doc.WriteString("completedUtc", scan.CompletedUtc.Value);
        doc.WriteNumber("totalBytes",   scan.Root.TotalBytes);
        doc.WriteNumber("fileCount",    scan.Root.TotalFileCount);
        doc.WriteNumber("folderCount",  scan.Root.TotalFolderCount);

        doc.WritePropertyName("tree");
        WriteNode(doc, scan.Root);

        doc.WriteEndObject();
    }

    /// <summary>
    /// Recurses once per folder level, so the JSON nesting grows with the depth of the folder tree.
    /// </summary>
    static void WriteNode(Utf8JsonWriter w, FolderNode n)
    {
        w.WriteStartObject();
        w.WriteString("name",        n.Name);
        w.WriteString("fullPath",    n.FullPath);
        w.WriteNumber("totalBytes",  n.TotalBytes);
        w.WriteNumber("ownBytes",    n.OwnBytes);
        w.WriteNumber("totalFileCount",   n.TotalFileCount);
        w.WriteNumber("totalFolderCount", n.TotalFolderCount);

        w.WriteStartArray("folders");
        // Subfolders are written before the folder's own files.
        foreach (var child in n.SnapshotFolders())
            WriteNode(w, child);
        w.WriteEndArray();

        w.WriteStartArray("files");
        foreach (var f in n.SnapshotFiles())
        {
            w.WriteStartObject();
            w.WriteString("name", f.Name);
            w.WriteNumber("size", f.Size);
            // As in the CSV form, a tick value of 0 leaves out lastWriteUtc rather than writing a
            // date.
            if (f.LastWriteTimeUtcTicks != 0)
                w.WriteString("lastWriteUtc", new DateTime(f.LastWriteTimeUtcTicks, DateTimeKind.Utc));
            w.WriteEndObject();
        }
        w.WriteEndArray();

        w.WriteEndObject();
    }
}
