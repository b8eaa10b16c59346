using System.Collections.Generic;
using System.Windows.Media;

namespace GalvoFen.Types;

/// <summary>ชนิดของ Param: number/text/bool/choice.</summary>
public enum ParamKind
{
    /// <summary>
    /// Each kind corresponds to a value type: number, text, boolean, or one of a set of choices.
    /// </summary>
    Num,
    Text,
    Bool,
    /// <summary>
    /// For a Choice, the stored value is the selected option.
    /// </summary>
    Choice,
}

/// <summary>Source ของ param.</summary>
public enum ParamOrigin { BuiltIn, Shared, Family }

/// <summary>ชนิดการเปลี่ยนแปลงของ Type.</summary>
public enum TypeChange { Load, Edit, Undo, Hosts }

/// <summary>Scope ของ Type: ระดับ App หรือ Project.</summary>
public enum TypeSourceScope { App, Project }

/// <summary>วาดภาพ Type ลง DrawingContext; v = ค่าของ type, w/h = ขนาดการ์ด.</summary>
public delegate void TypeDraw(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large);
