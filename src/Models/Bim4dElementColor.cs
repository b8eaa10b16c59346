namespace GalvoFen.Models
{
    /// <summary>One IFC element visible at a given date, together with its display colour.</summary>
    public class Bim4dElementColor
    {
        /// <summary>IfcRoot GlobalId of the element (compressed 22-char form).</summary>
        public string Id
        {
            // Matched against GanttTask.IfcGuid; an empty string means no element.
            get; set;
        } = "";

        /// <summary>Linked task's WBS code (e.g. "1.2.3"); empty if unlinked.</summary>
        public string WbsCode
        {
            get; set;
        } = "";

        /// <summary>Red component 0–1.</summary>
        public float R
        {
            // Colour channels are floats in 0–1, not bytes; nothing here clamps them.
            get; set;
        }

        /// <summary>Green component 0–1.</summary>
        public float G
        {
            get; set;
        }

        /// <summary>Blue component 0–1.</summary>
        public float B
        {
            get; set;
        }

        /// <summary>Alpha component 0–1; 1 = fully opaque.</summary>
        public float A
        {
            // Defaults to opaque, so an element built without setting A is drawn solid.
            get; set;
        } = 1f;

        /// <summary>Linked task's name (may be empty if unlinked).</summary>
        public string TaskName
        {
            get; set;
        } = "";

        /// <summary>Progress fraction 0–1.</summary>
        public float Percent
        {
            // Fraction, not percent: 0.5 means half done.
            get; set;
        }
    }
}
