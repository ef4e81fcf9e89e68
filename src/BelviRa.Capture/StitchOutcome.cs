namespace BelviRa.Capture;

/// <summary>What <see cref="Stitcher.Add"/> did with a frame.</summary>
public enum StitchOutcome
{
    /// <summary>Its new rows were added to the image.</summary>
    Appended = 0,

    /// <summary>Nothing had scrolled, so nothing was added; this is not a miss.</summary>
    NothingNew = 1,

    /// <summary>It could not be placed, and counts as a miss.</summary>
    NoMatch = 2,
}
