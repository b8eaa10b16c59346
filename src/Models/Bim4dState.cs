namespace GalvoFen.Models
{
    /// <summary>
    /// Snapshot of the 4D model at a simulation date.
    /// All IDs are GlobalId strings (matching GanttTask.IfcGuid).
    /// </summary>
    public class Bim4dState
    {
        /// <summary>True while the simulation is playing.</summary>
        public bool IsPlaying
        {
            // Not a date or list field; read by whoever drives the playback loop.
            get; set;
        }

        /// <summary>Current simulation date.</summary>
        public DateTime SimDate
        {
            get; set;
        } = DateTime.Today;

        /// <summary>Elements whose work has not started yet — GlobalId only.</summary>
        public List<string> FutureIds
        {
            // Future elements carry no colour, so only their IDs are kept.
            get; set;
        } = new();

        /// <summary>Elements under construction at SimDate, with colour and progress.</summary>
        public List<Bim4dElementColor> ActiveElements
        {
            get; set;
        } = new();

        /// <summary>Elements already finished before SimDate.</summary>
        public List<Bim4dElementColor> CompletedElements
        {
            get; set;
        } = new();

        /// <summary>Elements shown with a tint colour.</summary>
        public List<Bim4dElementColor> TintedElements
        {
            get; set;
        } = new();

        // ── Fast lookups ───────────────────────────────────────────────────

        /// <summary>IDs of the active elements, for O(1) lookups.</summary>
        public HashSet<string> ActiveIds
        {
            // Must be kept in step with ActiveElements by whoever fills the state; this class does
            // not sync them.
            get; set;
        } = new();

        /// <summary>IDs of the elements shown but not under way (built, or kept by a pending span's look), for O(1) lookups.</summary>
        public HashSet<string> CompletedIds
        {
            // Same rule as ActiveIds, but for CompletedElements.
            get; set;
        } = new();
    }
}
