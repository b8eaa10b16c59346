using System.Windows;
using System.Windows.Controls;
namespace GalvoFen.Terrain
{
    /// <summary>Một dòng hố đào.</summary>
    public sealed class TerrainDigPitRow : TerrainRowBase
    {
        public TerrainDigPitRow(TerrainPit p) { Pit = p; }
        public TerrainPit Pit { get; }
        public TerrainPitInfo Info { get; private set; }
        /// <summary>
        /// Reads straight through to the pit, so a rename shows without a change notice only when
        /// the row is rebound.
        /// </summary>
        public string Name { get { return Pit.Name; } }
        /// <summary>Số đợt đào của hố (rỗng khi chưa áp dụng biện pháp).</summary>
        public string StagesText
        {
            get
            {
                TerrainDig d = Pit.Dig;
                // Stays empty while digging is off or has no stages, so a count of zero is never
                // shown.
                return d != null && d.On && d.Stages.Count > 0
                    ? d.Stages.Count.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    : "";
            }
        }
        /// <summary>
        /// Only StagesText raises a change notice; Info is not bound to the view through a change
        /// notice.
        /// </summary>
        public void Apply(TerrainPitInfo info) { Info = info; Raise("StagesText"); }
    }

    /// <summary>Một lựa chọn trong dropdown phân đợt 4D.</summary>
    public sealed class TerrainPhaseOption
    {
        public TerrainPhaseOption(string key, string text, int level = 0)
        {
            Key = key;
            Text = text;
            // The indent comes from the nesting level; level 0 is the default for top-level
            // options.
            Indent = GalvoFen.Phasing.PhaseView3D.Indent(level);
        }
        /// <summary>Khoá của lựa chọn.</summary>
        public string Key { get; }
        /// <summary>Tên hiển thị trong dropdown.</summary>
        public string Text { get; }
        /// <summary>Lề thụt theo bậc.</summary>
        public Thickness Indent { get; }
        /// <summary>
        /// The dropdown shows Text wherever an item is rendered without a template.
        /// </summary>
        public override string ToString() { return Text; }
    }
}
