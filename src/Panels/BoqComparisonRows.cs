using System;
using System.Collections.Generic;
using System.Globalization;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Panels
{
    /// <summary>Số hiển thị trong bảng so sánh giá: nhóm nghìn kiểu Việt Nam.</summary>
    public static class BoqComparisonFormat
    {
        public static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
    }

    /// <summary>Một lựa chọn phương pháp so sánh (combo "Phương pháp").</summary>
    public sealed class BoqEvaluationMethodOption
    {
        public BoqEvaluationMethodOption(BoqEvaluationMethod method, string label)
        {
            Method = method;
            Label = label;
        }

        public BoqEvaluationMethod Method { get; }
        public string Label { get; }
        public override string ToString() => Label;
    }

    /// <summary>Một dòng của bảng chi tiết: cột cố định + một ô mỗi nhà thầu (Cells[bidderId]).</summary>
    public class BoqComparisonRowVM
    {
        public string LineItemId { get; set; } = "";
        public string Code { get; set; } = "";
        public string Description { get; set; } = "";
        public string Unit { get; set; } = "";
        public double? Quantity { get; set; }
        public bool IsTotalRow { get; set; }
        public Dictionary<string, BoqComparisonCellVM> Cells { get; } = new(StringComparer.Ordinal);
    }

    public sealed class BoqComparisonLineRowVM : BoqComparisonRowVM { }

    /// <summary>Giá của một nhà thầu ở một dòng (đã hiệu chỉnh sai số).</summary>
    public sealed class BoqComparisonCellVM
    {
        public bool HasValue { get; set; }
        public double UnitPrice { get; set; }
        public double Amount { get; set; }
        public string Note { get; set; } = "";
        public bool IsCheapest { get; set; }
        public bool IsMostExpensive { get; set; }
        public string UnitPriceDisplay => HasValue && UnitPrice != 0 ? UnitPrice.ToString("N0", BoqComparisonFormat.Vn) : "";
        public string AmountDisplay => HasValue ? Amount.ToString("N0", BoqComparisonFormat.Vn) : "";
    }

    /// <summary>
    /// Một nhà thầu trong bảng xếp hạng theo phương pháp đang chọn. Ghim (IsPinned) giữ nhà thầu
    /// trong bảng chi tiết ngoài top-N.
    /// </summary>
    public sealed class BoqComparisonBidderRowVM : BaseViewModel
    {
        private readonly Action<BoqComparisonBidderRowVM>? _pinToggled;
        private bool _isPinned;
        private bool _isVisibleInDetail;

        public BoqComparisonBidderRowVM(BoqBidderComparisonRow row, BoqEvaluationMethod method, int dumpingWarningCount,
            bool isPinned, Action<BoqComparisonBidderRowVM>? pinToggled)
        {
            Row = row;
            _isPinned = isPinned;
            _pinToggled = pinToggled;
            DumpingWarningCount = dumpingWarningCount;
            Rank = row.HasSubmission && row.RankByMethod.TryGetValue(method, out var r) && r > 0 ? r : null;
            ScoreDisplay = !row.HasSubmission || row.Breakdown == null ? "" : method switch
            {
                BoqEvaluationMethod.LowestPrice => (row.Breakdown.BasePriceG + row.MissingAdjustment).ToString("N0", BoqComparisonFormat.Vn) + " đ",
                BoqEvaluationMethod.OfficialEvaluatedPrice => (row.Breakdown.EvaluatedPriceGDG + row.MissingAdjustment).ToString("N0", BoqComparisonFormat.Vn) + " đ",
                BoqEvaluationMethod.AverageRankAcrossLines => row.AverageRank?.ToString("N2", BoqComparisonFormat.Vn) ?? "",
                _ => row.MedianDeviationPercent is double d ? d.ToString("N1", BoqComparisonFormat.Vn) + " %" : "",
            };
        }

        public BoqBidderComparisonRow Row { get; }
        public string BidderId => Row.BidderId;
        public string BidderName => Row.BidderName;
        public string StatusText => Row.StatusText;
        public int? Rank { get; }
        public string RankDisplay => Rank?.ToString() ?? "-";
        /// <summary>Giá trị mà phương pháp đang chọn dùng để xếp hạng.</summary>
        public string ScoreDisplay { get; }
        public int DumpingWarningCount { get; }

        public bool IsPinned
        {
            get => _isPinned;
            set
            {
                if (SetProperty(ref _isPinned, value)) _pinToggled?.Invoke(this);
            }
        }

        public bool IsVisibleInDetail
        {
            get => _isVisibleInDetail;
            set => SetProperty(ref _isVisibleInDetail, value);
        }
    }
}
