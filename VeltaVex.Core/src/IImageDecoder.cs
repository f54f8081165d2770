namespace VeltaVex.Core;

/// <summary>One way of getting pixels out of a file.</summary>
public interface IImageDecoder
{
    /// <summary>
    /// Lets callers choose a decoder by source kind before calling Decode.
    /// </summary>
    bool CanDecode(SourceKind kind);
    DecodedImage Decode(string path, SourceKind kind);
}

public interface IRecycler
{
    void Recycle(string path);
}
