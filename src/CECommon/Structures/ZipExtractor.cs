using System.IO.Compression;

namespace CECommon.Structures;

/// <summary>Unpacks an archive of a batch into documents below the archive's document.</summary>
public class ZipExtractor
{
    private readonly IProgress<ProgressMessage> progress;
    private readonly int processId;

    public ZipExtractor(IProgress<ProgressMessage> progress, int processId)
    {
        this.progress = progress;
        this.processId = processId;
    }

    /// <summary>
    /// Extracts every file of the zip archive into targetFolder (keeping its folders) and adds
    /// each as a child document of doc. Returns the number of files extracted. Only zip archives
    /// can be read; any other file throws InvalidDataException.
    /// </summary>
    public int ExtractZip(string zipFile, string targetFolder, SettingsProfile contentSettings, WorkflowDocument doc)
    {
        Directory.CreateDirectory(targetFolder);
        ZipFile.ExtractToDirectory(zipFile, targetFolder, true);

        var files = Directory.GetFiles(targetFolder, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var file in files)
        {
            doc.Children.Add(new WorkflowDocument(Path.GetFileName(file), file) { OriginType = OriginTypes.File, Parent = doc });
        }
        progress?.Report(new ProgressMessage($"{files.Count} file(s) extracted from {Path.GetFileName(zipFile)}", processId));
        return files.Count;
    }
}
