/*
 * Holds one planned sync step for a schedule group: the chosen action, the computed quantity set
 * against any existing item's quantity, how many rows and express ids fed it, and its warnings.
 * The two display properties turn the action and the quantities into the text of one plan row.
 */
namespace GalvoFen.Schedules
{
    public class SyncOperation
    {
        public string         ScheduleId            { get; set; } = "";
        public string         GroupKey              { get; set; } = "";
        public string         MappingId             { get; set; } = "";
        public string         NormCode              { get; set; } = "";
        public string         TaskName              { get; set; } = "";
        public string         Unit                  { get; set; } = "";
        public SyncAction     Action                { get; set; }
        public double         ComputedQuantity      { get; set; }
        public string?        ExistingItemId        { get; set; }
        public double?        ExistingQuantity      { get; set; }
        public int            RowCount              { get; set; }
        public List<string>   ContributingExpressIds { get; set; } = new();
        public string?        Warning               { get; set; }
        public List<string>   RowWarnings           { get; set; } = new();
        public bool           ForceApply            { get; set; }

        /// <summary>
        /// Any action value not listed here shows "?".
        /// </summary>
        public string ActionDisplay => Action switch
        {
            SyncAction.Create              => "TẠO",
            SyncAction.Update              => "UPDATE",
            SyncAction.NoChange            => "-",
            SyncAction.SkipManualEdit      => "SKIP (đã edit)",
            SyncAction.SkipResolverFailed  => "SKIP (lỗi)",
            _                              => "?"
        };

        /// <summary>
        /// Quantities use N3 in the current culture. Under a culture with a dot decimal separator,
        /// an update from 12.5 to 13 in m3 reads "12.500 → 13.000 m3"; a resolver failure shows
        /// only "-".
        /// </summary>
        public string QuantityDisplay => Action switch
        {
            SyncAction.Create             => $"- → {ComputedQuantity:N3} {Unit}",
            SyncAction.Update             => $"{ExistingQuantity:N3} → {ComputedQuantity:N3} {Unit}",
            SyncAction.NoChange           => $"{ComputedQuantity:N3} {Unit}",
            SyncAction.SkipManualEdit     => $"{ExistingQuantity:N3} {Unit} (đã edit)",
            SyncAction.SkipResolverFailed => "-",
            _                             => "?"
        };
    }
}
