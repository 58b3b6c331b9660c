/*
 * Holds a captured frame together with its repair recognition and window instance string.
 */
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

public sealed record HistoryRepairLiveObservation(
    CapturedFrame Frame,
    HistoryRepairRecognition Recognition,
    string WindowInstance);
