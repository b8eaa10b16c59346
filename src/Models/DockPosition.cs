namespace GalvoFen.Models;

/// <summary>Edge of the workspace a dock panel sits on.</summary>
public enum DockPosition { Left, Right, Top, Bottom }
