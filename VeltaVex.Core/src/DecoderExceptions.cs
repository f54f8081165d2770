namespace VeltaVex.Core;

/// <summary>
/// The machine lacks what it takes to decode this kind; the file is reported as needing a
/// codec rather than as broken.
/// </summary>
public sealed class CodecMissingException(string message) : Exception(message);

/// <summary>
/// A decoder that cannot handle this particular file throws this so the converter hands the
/// file on to the next decoder instead of failing it.
/// </summary>
public sealed class DecoderDeclinedException(string message) : Exception(message);
