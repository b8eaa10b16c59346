using System.Collections.Generic;
using System.Text.Json;
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services
{
    /// <summary>
    /// Kết quả nhập BoQ đã báo giá (Excel). <see cref="Outcome"/> cho biết
    /// nhập thành công, thành công nhưng còn dòng thiếu đơn giá, hay lỗi
    /// không tạo được submission (<see cref="FatalError"/>; khi đó
    /// <see cref="Submission"/> là null).
    /// </summary>
    public sealed class BoqBidImportResult
    {
        /// <summary>
        /// This defaults to the first enum member until it is set, so Success depends on that value
        /// when Outcome is never assigned.
        /// </summary>
        public BoqBidImportOutcome Outcome { get; set; }
        public BoqBidSubmission? Submission { get; set; }
        public string? FatalError { get; set; }

        /// <summary>Success cho cả trường hợp còn dòng thiếu đơn giá.</summary>
        public bool Success => Outcome != BoqBidImportOutcome.Fatal;

        /// <summary>Số dòng submission thực sự được tạo ra (0 nếu Fatal).</summary>
        public int ReceivedLineCount { get; set; }

        /// <summary>Code (hiển thị) của các dòng submission thiếu đơn giá — nhập
        /// vẫn thành công nhưng UI cần nêu rõ dòng nào chưa có giá.</summary>
        public List<string> MissingPriceLineCodes { get; set; } = new();
    }
}
