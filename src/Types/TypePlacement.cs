using GalvoFen.Plan;
using GalvoFen.Terrain;

namespace GalvoFen.Types;

/// <summary>
/// "Loại đang chọn cho tường mới vẽ": bấm loại trong tab Loại thì tường sinh ra ngay lần đầu
/// mang giá trị của loại đó, thay vì sinh mặc định rồi đổi loại sau.
/// Cờ hết hạn sau Life; huỷ vẽ (WallSketchChanged báo "cancel") thì xoá cờ.
/// </summary>
public static class TypePlacement
{
	public static readonly TimeSpan Life = TimeSpan.FromMinutes(15);
	static string _family, _typeId;
	static DateTime _at;
	static bool _hooked;

	/// <summary>
	/// The flag counts only while both ids are set and no more than Life has passed since Begin;
	/// e.g. set at 10:00 UTC, it still holds at 10:15 and lapses after.
	/// </summary>
	public static (string family, string typeId)? Pending =>
		_family != null && _typeId != null && DateTime.UtcNow - _at <= Life ? (_family, _typeId) : null;

	/// <summary>Đặt cờ khi bấm loại trong tab Loại. Huỷ vẽ ("cancel") → xoá cờ kẻo tường vẽ
	/// sau nhận loại cũ.</summary>
	public static void Begin(string family, string typeId)
	{
		_family = family;
		_typeId = typeId;
		_at = DateTime.UtcNow;
		// The cancel handler is attached once per process; later Begin calls only refresh the
		// family, type and timestamp.
		if (_hooked) return;
		_hooked = true;
		try
		{
			PlanViewService.WallSketchChanged += (_, _, state) =>
			{
				if (state == "cancel") Clear();
			};
		}
		catch (Exception ex) { System.Diagnostics.Debug.WriteLine("TypePlacement: " + ex.Message); }
	}

	public static void Clear() { _family = null; _typeId = null; }

	/// <summary>Họ loại → khối vẽ trên mặt bằng (pw → pile, dw → dw, còn lại → sheet).</summary>
	public static string PlanFamily(string family) => family switch { "pw" => "pile", "dw" => "dw", _ => "sheet" };

	/// <summary>Cờ đang chờ: dán giá trị loại vào tường mới vẽ rồi xoá cờ; cờ hỏng/loại
	/// không còn → xoá cờ, để tường tự dựng mặc định như cũ.</summary>
	public static bool ApplyPending(TerrainWall w)
	{
		var pend = Pending;
		// An expired flag is cleared so stale ids do not linger for a later check.
		if (pend == null) { Clear(); return false; }
		try
		{
			var f = RetainingFamilies.Get(pend.Value.family);
			var t = TypeService.Instance.Get(pend.Value.typeId);
			// A type removed since Begin, or one belonging to another family, discards the flag so
			// the wall builds its defaults.
			if (f == null || t == null || t.Family != f.Id) { Clear(); return false; }
			// Họ chưa được quản loại trên tường này → không áp, giữ nguyên cờ.
			if (!TypeCore.IsActive(w, f.Id)) return false;
			TypeCore.ApplyTo(w, f, t);
			TypeCore.SetTypeId(w, f.Id, t.Id);
			Clear();
			return true;
		}
		catch (Exception ex)
		{
			System.Diagnostics.Debug.WriteLine("TypePlacement.ApplyPending: " + ex.Message);
			Clear();
			return false;
		}
	}
}
