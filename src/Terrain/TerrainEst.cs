using System.ComponentModel;
using System.Runtime.CompilerServices;
using GalvoFen.Models;

namespace GalvoFen.Terrain;

/// <summary>
/// Tuỳ chọn áp giá khối địa hình: mẫu công tác, máy tra đơn giá, cách thuê máy,
/// thông số tường vây và cừ.
/// </summary>
public sealed class TerrainEstOptions
{
	/// <summary>
	/// Values are template or machine ids looked up elsewhere; "auto" lets the template be chosen
	/// by pit.
	/// </summary>
	public string PitTemplate { get; set; } = "auto";                // đào hố (tự chọn)
	public string PitMachine { get; set; } = "mmyo08m3";             // máy đào tra đơn giá
	public string BackfillTemplate { get; set; } = "DAP_DAT_DAMCAMTAY70"; // đắp trả hố
	public string GradeCutTemplate { get; set; } = "DAO_SAN_MD";     // san nền
	public string GradeMachine { get; set; } = "mmyo125m3";
	public string GradeFillTemplate { get; set; } = "SANDAM_DAT_LUBANHTHEP16";
	public string ShoreInstallTemplate { get; set; } = "LD_KHUNGDAN_SANDAO";
	/// <summary>"rent" = thuê máy hoặc "direct" = lấy trực tiếp.</summary>
	public string KpMode { get; set; } = "rent";
	/// <summary>Làm tròn thời gian thuê: "day" hoặc "quarter".</summary>
	public string RentRound { get; set; } = "day";
	/// <summary>Tường vây – đổ bê tông: "pump" (bơm) hoặc "tremie" (ống đứng).</summary>
	public string DwConcrete { get; set; } = "pump";
	/// <summary>Tường vây – dung dịch khoan: "bentonite" hay "polyme".</summary>
	public string DwSlurry { get; set; } = "bentonite";
	/// <summary>Tường vây – thông số rọ thép.</summary>
	public string DwSteel { get; set; } = "150|0.75";
	/// <summary>
	/// Sheet piling has its own rent mode, separate from KpMode.
	/// </summary>
	public string SheetMethod { get; set; } = "ep";   // "ep" ép rung
	public string SheetMode { get; set; } = "rent";
}

/// <summary>Một dòng giá: khối lượng + mã/đơn giá + khối lượng dự toán + cách áp.</summary>
public sealed class TerrainEstLine : INotifyPropertyChanged
{
	public string Key { get; init; } = "";
	public string Group { get; init; } = "";
	public string What { get; init; } = "";
	public string Layer { get; init; } = "";
	/// <summary>
	/// Raw geometric volume before conversion; Quantity holds the figure in the priced unit.
	/// </summary>
	public double Volume { get; init; }          // nguyên m³
	public string BaseUnit { get; init; } = "";
	public NormItem? Norm { get; init; }
	/// <summary>Dòng dự toán hiện có ứng với dòng này.</summary>
	public EstimateItem? Existing { get; set; }
	public string TemplateId { get; init; } = "";
	public double Quantity { get; init; }        // khối lượng dự toán
	public string Unit { get; init; } = "";
	public string TaskId { get; init; } = "";
	public string TaskName { get; init; } = "";
	public bool Include
	{
		get => _include;
		set { if (_include != value) { _include = value; Raise(); } }
	}

	/// <summary>
	/// Falls back to the existing estimate line's code, so "remove" lines with no norm still show
	/// one.
	/// </summary>
	public string Code => Norm?.Code ?? Existing?.NormCode ?? "";
	public string NormName => Norm?.Name ?? Existing?.Name ?? "";
	/// <summary>
	/// Remove lines show no volume; an empty BaseUnit is shown as m³.
	/// </summary>
	public string VolumeText => Action == "remove" ? "" : $"{Coord.CoordText.F(Volume, 2)} {(BaseUnit.Length > 0 ? BaseUnit : "m³")}";
	/// <summary>
	/// Up to four decimals in Vietnamese number format, e.g. 12.5 shows as "12,5".
	/// </summary>
	public string QuantityText => Action == "remove" ? "" : $"{Quantity.ToString("0.####", Coord.CoordText.Vn)} {Unit}";
	/// <summary>Cách áp: thêm mới / cập nhật khối lượng / đổi công tác / đã
	/// đúng / xoá.</summary>
	public string Action { get; set; } = "add";
	/// <summary>
	/// Unknown action values are shown raw rather than hidden.
	/// </summary>
	public string ActionText => Action switch { "add" => "Thêm", "qty" => "Cập nhật khối lượng", "norm" => "Đổi công tác", "same" => "Không đổi", "remove" => "Xoá (không còn)", _ => Action };

	public string Note { get; init; } = "";
	public string Warning { get; set; } = "";
	/// <summary>
	/// The warning goes on its own line under the note; with no warning only the note shows.
	/// </summary>
	public string Tip => string.IsNullOrEmpty(Warning) ? Note : Note + "\n" + Warning;

	/// <summary>
	/// Lines start included; only Include raises change notices, because the other fields are
	/// init-only or set before binding.
	/// </summary>
	private bool _include = true;
	public event PropertyChangedEventHandler PropertyChanged;
	private void Raise([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>Lựa chọn trong ô tra có tìm kiếm.</summary>
public sealed class TerrainEstChoice(string key, string text)
{
	public string Key { get; } = key;
	public string Text { get; } = text;
}
