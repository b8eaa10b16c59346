using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace GalvoFen.Types;

/// <summary>
/// Chọn loại thay thế khi xoá một loại mà các đối tượng trên bản vẽ đang dùng: chọn loại thay,
/// các đối tượng đó dùng loại vừa chọn, rồi loại bị xoá được bỏ hẳn.
/// </summary>
public partial class TypePickWIN
{
	/// <summary>Kết quả: id loại thay; null = huỷ (giữ nguyên loại).</summary>
	public string ResultId { get; private set; }

	public TypePickWIN(string message, IReadOnlyList<Row> rows, string selectId)
	{
		InitializeComponent();
		TxtMsg.Text = message;
		LstTypes.ItemsSource = rows;
		LstTypes.SelectedItem = rows.FirstOrDefault(r => r.Id == selectId) ?? rows.FirstOrDefault();
		Loaded += (_, _) =>
		{
			// Cuộn tới loại đang chọn và focus vào hàng đó để Enter/Esc dùng được ngay.
			LstTypes.ScrollIntoView(LstTypes.SelectedItem);
			LstTypes.Focus();
			// Focusing the item container, not only the list, makes keyboard navigation start from
			// the selected type.
			if (LstTypes.ItemContainerGenerator.ContainerFromItem(LstTypes.SelectedItem) is UIElement c) c.Focus();
		};
	}

	/// <summary>
	/// Hỏi thay thế cho việc xoá loại họ f đang dùng: không còn loại khác, hoặc bấm huỷ → null
	/// (huỷ luôn cả việc xoá).
	/// </summary>
	public static string PickReplacement(Window owner, FamilyDef f, TypeDef t, string useText)
	{
		var rows = TypeService.Instance.Of(f.Id)
			.Where(x => x.Id != t.Id)
			.Select(x => new Row { Id = x.Id, Name = x.Name, Sum = f.Summary(f.Canon(x.Values)), Image = TypePreview.Icon(f.Id, x.Values) })
			.ToList();
		// With no other type in the family there is nothing to switch to, and null cancels the
		// delete too.
		if (rows.Count == 0) return null;
		// Prefer the family default as the preselected replacement, falling back to the first
		// remaining type.
		string selected = rows.Any(r => r.Id == f.DefaultTypeId) ? f.DefaultTypeId : rows[0].Id;
		var dlg = new TypePickWIN($"Loại \"{t.Name}\" đang dùng cho {useText}. Chọn loại thay thế: các đối tượng đó dùng loại đang chọn ở dưới, rồi loại \"{t.Name}\" bị xoá (Ctrl+Z để hoàn tác).", rows, selected);
		// An owner that is not visible cannot center the dialog, so the screen is used instead.
		if ((owner?.IsVisible) == true) dlg.Owner = owner;
		else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		// Closing by any path other than Accept leaves DialogResult not true, so the result is
		// null and the delete is cancelled.
		return dlg.ShowDialog() == true ? dlg.ResultId : null;
	}

	private void Accept()
	{
		// With nothing selected, OK and Enter do nothing and the dialog stays open.
		if (LstTypes.SelectedItem is not Row r) return;
		ResultId = r.Id;
		DialogResult = true;
	}

	private void BtnOk_Click(object sender, RoutedEventArgs e) => Accept();
	private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
	private void LstTypes_MouseDoubleClick(object sender, MouseButtonEventArgs e) { if (LstTypes.SelectedItem is Row) Accept(); }
	private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; }
		else if (e.Key == Key.Enter) { e.Handled = true; Accept(); }
	}

	/// <summary>Một dòng chọn thay loại.</summary>
	public sealed class Row
	{
		public ImageSource Image { get; init; }
		public string Id { get; init; } = "";
		public string Name { get; init; } = "";
		public string Sum { get; init; } = "";
	}
}
