namespace VeltaVex.Core;

/// <summary>
/// Where a converted file goes. The primary target is the name a user expects; Resolve never
/// hands back a name that is taken, so a conversion never overwrites an existing file.
/// </summary>
public static class OutputNaming
{
    public static string PrimaryTarget(string source, OutputFormat format, OutputMode mode, string? folder)
    {
        var name = Path.GetFileNameWithoutExtension(source) + (format == OutputFormat.Png ? ".png" : ".jpg");
        if (mode != OutputMode.Folder) return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(source))!, name);
        if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("Choose an output folder first");
        return Path.Combine(folder, name);
    }

    /// <summary>The primary target, or the first free "name (2).jpg", "name (3).jpg" and so on.</summary>
    public static string Resolve(string source, OutputFormat format, OutputMode mode, string? folder)
    {
        var target = PrimaryTarget(source, format, mode, folder);
        var stem = Path.Combine(Path.GetDirectoryName(target)!, Path.GetFileNameWithoutExtension(target));
        var extension = Path.GetExtension(target);
        for (var n = 2; File.Exists(target); n++)
            target = $"{stem} ({n}){extension}";
        return target;
    }
}
