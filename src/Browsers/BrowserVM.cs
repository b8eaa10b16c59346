using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalvoFen.Commands;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Browsers
{
    /// <summary>
    /// ViewModel cho Project Browser (giống cây Model Tree).
    /// Build tree từ model đang load (PsetsDataService)
    /// </summary>
    public class BrowserVM : BaseViewModel
    {
        private string _statusText = "IFC file not yet opened...";

        /// <summary>Tất cả model đã load vào tree.</summary>
        private ObservableCollection<BrowserItem> _modelNodes = new();

        /// <summary>ExpressId của các phần tử đang được chọn.</summary>
        private List<int> _selectedElementIds = new();

        /// <summary>Các nút đang được multi-select.</summary>
        private readonly List<BrowserItem> _multiSelected = new();

        private bool _isLoading;

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        private BrowserItem? _selectedItem;
        public BrowserItem? SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        public List<int> SelectedElementIds
        {
            get => _selectedElementIds;
            private set => SetProperty(ref _selectedElementIds, value);
        }

        /// <summary>Số phần tử đang được chọn (để hiện status bar "X elements are selected").</summary>
        public int SelectedElementCount => _selectedElementIds.Count;

        public RelayCommand RefreshCommand { get; }
        public RelayCommand HelpCommand { get; }
        public ObservableCollection<BrowserItem> BrowserItems { get; } = new();

        /// <summary>Tăng mỗi lần build tree. Một lần build chậm không được ghi đè kết quả
        /// của lần build mới hơn (async), và chỉ build mới nhất được phép tắt spinner.</summary>
        private int _buildSeq;

        public BrowserVM()
        {
            // Refresh dựng lại cây; tắt khi đang build.
            RefreshCommand = new RelayCommand(
                async () => await BuildTreeFromModelTree(),
                () => !_isLoading);
            HelpCommand    = new RelayCommand(_ =>
                Process.Start(new ProcessStartInfo(HelpURL.HelpSearch) { UseShellExecute = true }));
        }

        /// <summary>Lưu danh sách phần tử đang được chọn.</summary>
        public void SetSelectedElements(List<int> ids)
        {
            // A null argument becomes an empty list, so SelectedElementCount never has to handle
            // null.
            SelectedElementIds = ids ?? new List<int>();
            // SelectedElementCount is computed and has no setter, so the status bar only refreshes
            // when it is raised by hand here.
            OnPropertyChanged(nameof(SelectedElementCount));   // status bar (X elements are selected)
        }

        // ==================== MULTI-SELECT DANH SÁCH NÚT TREE ====================
        /// <summary>Các nút trong tree đang được multi-select.</summary>
        public IReadOnlyList<BrowserItem> MultiSelectedItems => _multiSelected;
        public bool IsMultiSelecting => _multiSelected.Count > 0;

        public void AddToMultiSelection(BrowserItem item)
        {
            // Null and duplicates are ignored, so each node appears at most once in the
            // multi-selection.
            if (item == null || _multiSelected.Contains(item)) return;
            item.IsMultiSelected = true;
            _multiSelected.Add(item);
        }

        public void RemoveFromMultiSelection(BrowserItem item)
        {
            if (item == null) return;
            item.IsMultiSelected = false;
            _multiSelected.Remove(item);
        }

        public void ClearMultiSelection()
        {
            // Reset each node's flag before emptying the list; otherwise nodes would stay
            // highlighted after they leave the selection.
            foreach (var i in _multiSelected) i.IsMultiSelected = false;
            _multiSelected.Clear();
        }

        // ==================== BUILD TREE TỪ MODEL ĐÃ LOAD ====================
        // Tree build từ bản đồ Level → nhóm → ElementIds của PsetsDataService.
        // Không có dữ liệu ⇒ tree empty.

        public async Task BuildTreeFromModelTree()
        {
            // Each call takes a new sequence number. Every later check compares against it, so a
            // slower earlier build sees a mismatch and leaves both the tree and the spinner alone.
            int seq = ++_buildSeq;
            IsLoading = true;
            StatusText = "Đang xây dựng Project Browser...";
            RefreshCommand.RaiseCanExecuteChanged();
            try
            {
                // Xây cây trên luồng nền (một model lớn vẫn hàng chục nghìn node) rồi mới chạm UI.
                var nodes = await Task.Run(BuildModelNodes);
                // After the await, a newer build or Clear() may have bumped _buildSeq. Publishing
                // these nodes then would swap the newer tree for an older one.
                if (seq != _buildSeq) return;   // đã có lần build mới hơn — bỏ, kẻo tree chồng nhau

                // Replace the node set and the visible list in one step on the UI thread.
                // Multi-selection is cleared because it points at nodes that are being discarded.
                _modelNodes = nodes;
                ClearMultiSelection();
                BrowserItems.Clear();
                foreach (var model in _modelNodes) BrowserItems.Add(model);

                // The total counts every id per group, not the capped 200 element nodes. For
                // example, a group holding 350 ids adds 350 here even though only 200 child nodes
                // exist.
                int elementCount = _modelNodes.Sum(m => CountElements(m.Browers));
                StatusText = _modelNodes.Count == 0
                    ? "IFC file not yet opened..."
                    : _modelNodes.Count == 1
                        ? $"{elementCount:N0} elements"
                        : $"{elementCount:N0} elements • {_modelNodes.Count} models";
            }
            catch (System.Exception ex)
            {
                // A failure from an outdated build is dropped, so it can't overwrite the status of
                // a newer build.
                if (seq == _buildSeq) StatusText = $"Error: {ex.Message}";
            }
            finally
            {
                // Chỉ build mới nhất được tắt spinner/mở lại Refresh.
                if (seq == _buildSeq)
                {
                    IsLoading = false;
                    RefreshCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>Xây cây node từ PsetsData — KHÔNG chạm BrowserItems (chạy trên luồng nền).</summary>
        private static ObservableCollection<BrowserItem> BuildModelNodes()
        {
            // Mỗi model đang load là 1 nhánh gốc "Model".
            var result = new ObservableCollection<BrowserItem>();
            // Runs on a background thread. It only builds fresh BrowserItem objects and never
            // touches BrowserItems.
            foreach (var (modelId, fileName) in PsetsDataService.Instance.GetLoadedModels())
            {
                var models = BuildLevelsForModel(modelId);
                var item = new BrowserItem
                {
                    Group   = Group.Model,
                    Name    = fileName,
                    ModelId = modelId,
                    Browers = models,
                };
                result.Add(item);
            }
            return result;
        }

        /// <summary>Xây Level → nhóm → phần tử cho 1 model.
        /// Mỗi GroupCode (<c>"IfcSlab"</c>, <c>"IfcBeam"</c>...) là 1 nhóm (Family);
        /// mỗi nhóm hiện tối đa 200 phần tử. <c>"No Level"</c> luôn xếp cuối.</summary>
        private static ObservableCollection<BrowserItem> BuildLevelsForModel(string modelId)
        {
            var models = new ObservableCollection<BrowserItem>();
            var map = PsetsDataService.Instance.GetLevelMap(modelId);
            if (map == null || map.Count == 0) return models;

            // Levels are sorted by the first run of digits in their name, and names without digits
            // sort as 0. "No Level" gets 9999 so it lands at the end. This assumes a real level
            // number stays below 9999. int.Parse throws on a digit run too long for an int.
            var levelKeys = map.Keys
                .OrderBy(name => name == "No Level"
                    ? 9999
                    : Regex.Match(name, @"\d+") is { Success: true } m ? int.Parse(m.Value) : 0)
                .ToList();

            foreach (var levelName in levelKeys)
            {
                var typeDict = map[levelName];

                var nhoms = new ObservableCollection<BrowserItem>();
                foreach (var (typeName, ids) in typeDict.OrderBy(kv => kv.Key))
                {
                    // Empty groups are skipped. A level left with no groups is dropped further
                    // down.
                    if (ids.Count == 0) continue;

                    // Strips the "Ifc" prefix for display only, so "IfcBeam" is shown as "Beam".
                    // The raw name is kept in Type.
                    var displayName = typeName.StartsWith("Ifc", System.StringComparison.OrdinalIgnoreCase)
                        ? typeName[3..]
                        : typeName;

                    // At most 200 element nodes are created per group to limit tree size. The full
                    // id list is kept in ElementIds.
                    var elementItems = new ObservableCollection<BrowserItem>(
                        ids.Take(200).Select(id => new BrowserItem
                        {
                            Group     = Group.Element,
                            Name      = $"{displayName} [{id}]",
                            Type      = id.ToString(),
                            ModelId   = modelId,
                        }));

                    // Nhóm giữ typeName thô làm Type và đủ bộ ElementIds.
                    nhoms.Add(new BrowserItem
                    {
                        Group      = Group.Family,
                        Name       = $"{displayName} ({ids.Count})",
                        Type       = typeName,
                        ModelId    = modelId,
                        Browers    = elementItems,
                        ElementIds = ids.ToList(),
                    });
                }

                if (nhoms.Count > 0)
                {
                    models.Add(new BrowserItem
                    {
                        Group   = Group.Level,
                        Name    = levelName,
                        ModelId = modelId,
                        Browers = nhoms,
                    });
                }
            }

            return models;
        }

        /// <summary>Xóa tree khi user Close All/ tắt File Viewer.</summary>
        public void Clear()
        {
            // Bumping the sequence makes any in-flight build treat itself as outdated, so it
            // neither fills the tree nor turns the spinner back on after the clear.
            _buildSeq++;    // huỷ mọi lần BuildTreeFromModelTree() còn chạy dở (await Task.Run)
            ClearMultiSelection();
            _modelNodes.Clear();
            BrowserItems.Clear();
            StatusText = "IFC file not yet opened...";
            // This is set directly because the build that was cancelled will now skip its own
            // finally block.
            IsLoading = false;
            RefreshCommand.RaiseCanExecuteChanged();
        }

        /// <summary>Node gốc "Model" của đúng model có <c>modelId</c> trong tree;
        /// trả về <c>null</c> nếu không còn node / không có id.</summary>
        public BrowserItem? FindModelNode(string? modelId)
            => !string.IsNullOrEmpty(modelId)
                ? BrowserItems.FirstOrDefault(m => m.Group == Group.Model && m.ModelId == modelId)
                : null;

        /// <summary>Tìm parent node (duyệt từ gốc) chứa <paramref name="child"/>
        /// trong <c>BrowserItem.Browers</c>.</summary>
        public BrowserItem? FindParent(BrowserItem? child)
        {
            if (child == null) return null;
            // Cây nhiều gốc (mỗi model 1 node): có node model của phần tử thì chỉ tìm trong đó,
            // không thì duyệt từng gốc.
            var modelNode = FindModelNode(child.ModelId);
            // When the child's model node is found, the search stays inside that branch only. The
            // other roots are scanned only when ModelId matches no root.
            if (modelNode != null) return Find(modelNode);
            foreach (var model in BrowserItems)
            {
                var parent = Find(model);
                if (parent != null) return parent;
            }
            return null;

            BrowserItem? Find(BrowserItem node)
            {
                foreach (var c in node.Browers)
                {
                    if (ReferenceEquals(c, child)) return node;
                    // Element nodes are leaves, so the search does not descend into them.
                    if (c.Group != Group.Element)
                    {
                        var found = Find(c);
                        if (found != null) return found;
                    }
                }
                return null;
            }
        }

        // ==================== HELPERS ====================

        /// <summary>Số phần tử thực sự: model root = Σ ElementIds.Count của Level⊳nhóm
        /// (fallback Browers.Count nếu nhóm nào chưa có ElementIds).</summary>
        private static int CountElements(ObservableCollection<BrowserItem> levels)
        {
            int count = 0;
            foreach (var level in levels)
                foreach (var type in level.Browers)
                    count += type.ElementIds?.Count ?? type.Browers.Count;
            return count;
        }
    }
}
