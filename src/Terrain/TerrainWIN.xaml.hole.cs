using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GalvoFen.Terrain
{
	public partial class TerrainWIN
	{
		/// <summary>Kiểu toạ độ đang hiện/nhập ở bảng hố khoan.</summary>
		private string HoleCsKey =>
			(CbbHoleCs.SelectedItem as ComboBoxItem)?.Tag as string ?? "project";

		private TerrainHoleVM SelectedHole => GridHoles.SelectedItem as TerrainHoleVM;

		private void FillHoles(TerrainDoc doc, string selectId)
		{
			// The id is taken before the list is cleared, since clearing drops the selection.
			string keep = selectId ?? SelectedHole?.Id; // chọn hố vừa thêm, hoặc giữ hố đang chọn
			// _filling stops the combo and checkbox handlers from acting on values set here.
			_filling = true;
			RefreshLayerChoices(doc);
			CbbHoleCs.SelectedIndex = doc.HoleCs == "geo" ? 1 : 0;
			ChkHoles.IsChecked = doc.ShowHoles;
			_holes.Clear();
			foreach (TerrainBorehole b in doc.Boreholes)
			{
				_holes.Add(new TerrainHoleVM(b));
			}
			_filling = false;
			UpdateHoleHeaders();
			TerrainHoleVM pick = _holes.FirstOrDefault(h => h.Id == keep) ?? _holes.FirstOrDefault();
			GridHoles.SelectedItem = pick;
			GridHoleRows.ItemsSource = pick?.Rows;
			UpdateHoleWarn();
		}

		/// <summary>Danh sách chọn cho cột Lớp đất, giữ theo mã lớp; đổi tên hay thứ tự lớp thì danh sách đổi theo.</summary>
		private void RefreshLayerChoices(TerrainDoc doc)
		{
			List<TerrainLayer> now = doc.Layers.Count > 0 ? doc.Layers : TerrainDoc.DefaultLayers();
			// The loop runs backwards so RemoveAt does not skip entries. Existing choice objects
			// are updated and moved rather than replaced, so rows bound by key keep their
			// selection.
			for (int i = LayerChoices.Count - 1; i >= 0; i--)
			{
				if (now.All(l => l.Id != LayerChoices[i].Key))
				{
					LayerChoices.RemoveAt(i);
				}
			}
			for (int i = 0; i < now.Count; i++)
			{
				TerrainChoice c = LayerChoices.FirstOrDefault(x => x.Key == now[i].Id);
				if (c == null)
				{
					// Math.Min guards the insert index while the list is still shorter than the
					// layer list.
					LayerChoices.Insert(Math.Min(i, LayerChoices.Count), new TerrainChoice(now[i].Id, now[i].Name));
				}
				else
				{
					c.Text = now[i].Name;
					int from = LayerChoices.IndexOf(c);
					if (from != i && i < LayerChoices.Count)
					{
						LayerChoices.Move(from, i);
					}
				}
			}
		}

		private void UpdateHoleHeaders()
		{
			bool geo = HoleCsKey == "geo";
			ColHoleX.Header = geo ? "Bắc (N)" : "X";
			ColHoleY.Header = geo ? "Đông (E)" : "Y";
		}
	}
}
