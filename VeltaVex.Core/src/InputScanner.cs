namespace VeltaVex.Core;

/// <summary>
/// Turns the paths a user hands over into rows to convert. Files are taken whatever their
/// extension, since the bytes decide the kind; folders are walked for the extensions listed as
/// inputs, so a photo library's other files do not flood the queue.
/// </summary>
public static class InputScanner
{
    public static List<ScannedInput> Scan(IEnumerable<string> paths)
    {
        var inputs = new List<ScannedInput>();
        var walk = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var path in paths.Select(Path.GetFullPath))
        {
            if (File.Exists(path))
                inputs.Add(new ScannedInput(path, FormatSniffer.SniffFile(path)));
            else if (Directory.Exists(path))
                inputs.AddRange(Directory.EnumerateFiles(path, "*", walk)
                    .Where(file => FormatSniffer.InputExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                    .Order(StringComparer.OrdinalIgnoreCase)
                    .Select(file => new ScannedInput(file, FormatSniffer.SniffFile(file))));
        }
        return inputs;
    }
}
