namespace VeltaVex.Core;

/// <summary>The kinds of source image the converter knows.</summary>
public enum SourceKind { Unknown, Jpeg, Png, WebP, Heif, Avif }
