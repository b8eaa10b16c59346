namespace GalvoFen.Services.Estimates;

/// <summary>How <see cref="BracketLookup"/> reads a value between two thresholds.</summary>
public enum InterpolationMode { Linear, StepDown, StepUp }
