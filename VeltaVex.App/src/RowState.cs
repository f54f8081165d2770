namespace VeltaVex.App;

/// <summary>Where a row stands in the queue; remembered rows keep theirs across launches.</summary>
public enum RowState { Queued, Working, Done, Skipped, Failed, CodecMissing, Cancelled }
