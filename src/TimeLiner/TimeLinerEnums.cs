namespace GalvoFen.TimeLiner;

/// <summary>สถานะ Phase ของชิ้นงาน.</summary>
public enum PhaseStatus { Unlinked, ExistingBase, Existing, New, InProgress, Temporary, Demolished, Future, Gone }

/// <summary>How a duplicated task derives its text — keep verbatim or AutoCAD-style increment.</summary>
public enum TaskCopyTextMode { Keep, AutoIncrement }

/// <summary>How a duplicated task derives its dates — keep verbatim, follow the source, or shift by a typed amount.</summary>
public enum TaskCopyDateMode { Keep, Follow, Shift }

/// <summary>Where the 4D video export is currently in its record loop.</summary>
public enum Video4DExportPhase
{
    /// <summary>
    /// The members run in order from Idle to Saving over one export, and Idle means no export is
    /// running.
    /// </summary>
    Idle,        // no export running
    Preparing,   // just started
    Recording,   // mid-record
    /// <summary>
    /// Saving is the last stage: no frames are added and the encoder is finishing.
    /// </summary>
    Saving,      // last frame added — encoder finishing
}
