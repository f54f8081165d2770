using Microsoft.VisualBasic.FileIO;

using VeltaVex.Core;

namespace VeltaVex.App;

/// <summary>
/// Replace-original sends the original to the Recycle Bin, where the user can still get it back.
/// </summary>
public sealed class RecycleBin : IRecycler
{
    /// <summary>A dismissed error dialog does nothing instead of reporting a converted file as cancelled.</summary>
    public void Recycle(string path) =>
        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
}
