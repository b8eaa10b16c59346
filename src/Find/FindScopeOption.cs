using System.Collections.Generic;

namespace GalvoFen.Find
{
    /// <summary>Một lựa chọn phạm vi tìm kiếm trong ô chọn; giá trị kỹ thuật là
    /// <see cref="Kind"/> + <see cref="ModelId"/> + <see cref="Ids"/>.</summary>
    public class FindScopeOption : GalvoFen.ViewModels.BaseViewModel
    {
        private readonly string _baseDisplay;

        public FindScopeOption(FindScopeKind kind, string modelId, string display)
        {
            Kind = kind;
            ModelId = modelId;
            _baseDisplay = display;
        }

        public FindScopeKind Kind { get; }

        /// <summary>Id mô hình nếu phạm vi gắn với một mô hình cụ thể (Selected) hoặc xuất phát từ kết
        /// quả tìm kiếm/thống kê trên một mô hình cụ thể. Rỗng nếu phạm vi Mọi mô hình.</summary>
        public string ModelId { get; }

        /// <summary>Danh sách id xuất phát từ kết quả Lọc hoặc Thống kê — <c>null</c> với loại không phụ thuộc.</summary>
        public List<int>? Ids { get; private set; }

        /// <summary>
        /// The count suffix appears only for the Ids kind once ids are set. Other kinds always show
        /// the base label. For example, 1234 ids display as "label (1,234)" under an English
        /// culture.
        /// </summary>
        public string Display => Kind == FindScopeKind.Ids && Ids != null ? $"{_baseDisplay} ({Ids.Count:N0})" : _baseDisplay;

        public void SetIds(List<int>? ids)
        {
            // Null becomes an empty list, so an Ids scope then shows "(0)" rather than the bare
            // label.
            Ids = ids ?? new List<int>();
            OnPropertyChanged(nameof(Ids));
            OnPropertyChanged(nameof(Display));
        }

        public override string ToString() => Display;
    }
}
