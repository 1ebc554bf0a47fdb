namespace CaldeTo.Core.Search;

/// <summary>
/// Aesthetics is null when there is no score.
/// </summary>
public sealed record PhotoFacts(float? Aesthetics, bool IsUtility, bool HasPeople, bool HasText, double Aspect);

/// <summary>A label matched to one photo, with its confidence.</summary>
public sealed record LabelHit(string Label, string Path, float Confidence);
