namespace BelviRa.Capture;

/// <summary>StitchOutcome.</summary>
public enum StitchOutcome
{
    /// <summary>Appended.</summary>
    Appended = 0,

    /// <summary>NothingNew.</summary>
    NothingNew = 1,

    /// <summary>NoMatch.</summary>
    NoMatch = 2,
}
