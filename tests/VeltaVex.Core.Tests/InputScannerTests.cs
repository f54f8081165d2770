/*
 * Checks that scanning a mix of file and folder paths takes each image's kind from its bytes.
 * Files named directly are kept whatever their extension, folders are walked into subfolders with
 * extensions matched regardless of case, and paths that do not exist are left out.
 */
using VeltaVex.Core;

namespace VeltaVex.Core.Tests;

public sealed class InputScannerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes along with
    /// everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("veltavex-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void FilesAreSniffedByTheirBytesAndFoldersWalkedForInputExtensions()
    {
        var webp = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Fixtures", "oriented.webp"));
        var nested = Directory.CreateDirectory(Path.Combine(_dir, "album", "2024")).FullName;
        File.WriteAllBytes(Path.Combine(nested, "b.WEBP"), webp);
        File.WriteAllBytes(Path.Combine(_dir, "album", "a.heic"), webp);
        // These are the same WebP bytes under a .txt name inside the folder, and the expected
        // result leaves them out, while the directly named renamed.txt is kept.
        File.WriteAllBytes(Path.Combine(_dir, "album", "c.txt"), webp);
        var renamed = Path.Combine(_dir, "renamed.txt");
        File.WriteAllBytes(renamed, webp);

        var inputs = InputScanner.Scan([renamed, Path.Combine(_dir, "album"), Path.Combine(_dir, "missing.webp")]);

        // Order matters: the nested album/2024 file is expected before album/a.heic, and a.heic is
        // reported as WebP because its bytes decide its kind.
        Assert.Equal(
            [new ScannedInput(renamed, SourceKind.WebP), new ScannedInput(Path.Combine(_dir, "album", "2024", "b.WEBP"), SourceKind.WebP),
             new ScannedInput(Path.Combine(_dir, "album", "a.heic"), SourceKind.WebP)],
            inputs);
    }
}
