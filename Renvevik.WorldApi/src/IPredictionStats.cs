namespace Renvevik.WorldApi;

/// <summary>
/// Prediction telemetry: correction and snap counts, the last and largest correction distances, and the
/// inputs not yet confirmed.
/// </summary>
public interface IPredictionStats
{
    /// <summary>
    /// Snaps are counted apart from ordinary corrections.
    /// </summary>
    int Corrections { get; }

    int Snaps { get; }

    float LastCorrectionMeters { get; }

    float LargestCorrectionMeters { get; }

    /// <summary>
    /// Inputs sent but not yet confirmed, still awaiting reconciliation.
    /// </summary>
    int UnconfirmedInputs { get; }
}
