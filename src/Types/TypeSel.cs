using System.Collections.Generic;
using System.Windows.Media;

namespace GalvoFen.Types;

/// <summary>One row of the consolidated type picker, either a model type or a library type.
/// W marks a placement dropdown. N is the item count of the list slot. L is the dropdown's own
/// length cap, or null when it has none.</summary>
public sealed class TypeSelItem
{
	public string T { get; init; } = "";      // type name
	public string H { get; init; } = "";      // host tag
	public string S { get; init; } = "";      // sort / display section key
	public bool W { get; init; }              // placement dropdown
	public int N { get; init; }               // list slot's item count
	/// <summary>
	/// Null means the dropdown has no cap of its own, which differs from zero, a cap allowing no
	/// entries.
	/// </summary>
	public int? L { get; init; }              // dropdown's own length cap
	public string K { get; init; } = "";      // element kind / library entry id
}

/// <summary>A single slot in the consolidated type picker. It stands for one family or library
/// entry when CanChange is true, and for one fixed title otherwise.</summary>
public sealed class TypeSlot
{
	/// <summary>
	/// TypeId has no default, so a slot built without it holds null, unlike the string members that
	/// start empty.
	/// </summary>
	public string TypeId { get; init; }                  // type id as read from host
	/// <summary>
	/// A library slot stores the LibFamily constant here; keep this value and TypeSel.LibFamily
	/// identical, since a check may use either.
	/// </summary>
	public string Family { get; init; } = "";            // family id or "@lib"
	public string FamilyName { get; init; } = "";        // display family name
	public string TypeName { get; init; } = "";          // display type name
	public List<string> Hosts { get; init; } = new(); // effective host tags for filtering
	public string Footer { get; init; } = "";            // hover tooltip for the title bar
	public string Note { get; init; } = "";              // hover caption below the title
	public string Tip { get; init; } = "";               // hover tooltip for the picker control
	public string EditTip { get; init; } = "";           // hover tooltip for the picker text box
	public string LibGroup { get; init; } = "";          // library category
	/// <summary>
	/// Image also has no default and stays null when no thumbnail was set, so readers must allow
	/// for a missing picture.
	/// </summary>
	public ImageSource Image { get; init; }              // cached thumbnail
	public int Count { get; init; }                      // placed count badge (0 = hidden)
	public bool CanChange { get; init; }                 // dropdown vs. fixed title
	public bool CanEdit { get; init; }                   // inline-editable name box
	public bool IsLib { get; init; }                     // library slot
}

/// <summary>Consolidated type picker data: one ordered entry per slot plus the enriched type rows.</summary>
public sealed class TypeSel
{
	/// <summary>Family tag of a library slot.</summary>
	public const string LibFamily = "@lib";

	public string Src { get; init; } = "";               // active type source
	/// <summary>
	/// The list order is the slot order, so inserting or sorting here changes that order.
	/// </summary>
	public List<TypeSlot> Slots { get; init; } = new(); // ordered
	/// <summary>
	/// Rows are kept flat and hold no index into Slots.
	/// </summary>
	public List<TypeSelItem> Items { get; init; } = new();
}
