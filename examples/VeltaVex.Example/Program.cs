using VeltaVex.Core;

// Converts the files and folders named on the command line with the default options, the way
// the desktop program does: dotnet run --project examples/VeltaVex.Example -- [--replace] PATH...
var paths = args.Where(arg => arg != "--replace").ToList();
if (paths.Count == 0)
{
    Console.Error.WriteLine("usage: VeltaVex.Example [--replace] PATH...");
    return 2;
}

var options = args.Contains("--replace") ? new ConversionOptions { Mode = OutputMode.ReplaceOriginal } : new ConversionOptions();
var converter = new Converter([new AvifDecoder(), new HeifDecoder(), new WebPDecoder()], new TrashRecycler());
foreach (var outcome in await converter.ConvertManyAsync(InputScanner.Scan(paths), options, null, CancellationToken.None))
    Console.WriteLine($"{outcome.Status}\t{outcome.Source}\t{outcome.Output ?? "-"}\t{outcome.Message ?? ""}\t{outcome.InputBytes} -> {outcome.OutputBytes} bytes");
return 0;

/// <summary>
/// Linux's counterpart of the Recycle Bin: the original goes into the desktop trash folder, so
/// --replace never deletes a photo outright.
/// </summary>
sealed class TrashRecycler : IRecycler
{
    public void Recycle(string path)
    {
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(dataHome))
            dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        var trash = Directory.CreateDirectory(Path.Combine(dataHome, "Trash", "files")).FullName;
        File.Move(path, Path.Combine(trash, Path.GetFileName(path)));
    }
}
