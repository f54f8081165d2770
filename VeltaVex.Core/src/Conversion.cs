/*
 * Defines enums for output format, output placement and conversion outcome status.
 */
namespace VeltaVex.Core;

public enum OutputFormat { Auto, Jpeg, Png }

public enum OutputMode { BesideOriginal, Folder, ReplaceOriginal }

public enum OutcomeStatus { Converted, Skipped, Failed, CodecMissing, Cancelled }
