/*
 * Holds the default resource classification groups as (code, name, type) tuples. Material codes
 * use the VL prefix, labor NC and machines MTC. GetCategoriesForType filters this shared list by
 * type on each enumeration. The list is a public, mutable List, so additions made at runtime also
 * show up in later queries.
 */
using System.Collections.Generic;

namespace GalvoFen.Models
{
    /// <summary>
    /// Registry các nhóm phân loại tài nguyên
    /// V (Vật liệu), N (Nhân công), M (Máy thi công)
    /// </summary>
    public static class ResourceCategoryRegistry
    {
        /// <summary>
        /// Danh sách đầy đủ các nhóm mặc định
        /// </summary>
        public static readonly List<(string Code, string Name, ResourceType Type)> DefaultCategories = new()
        {
            // VẬT LIỆU (V)
            ("VL.XM", "Xi măng", ResourceType.Material),
            ("VL.CD", "Cát đá", ResourceType.Material),
            ("VL.GACH", "Gạch", ResourceType.Material),
            ("VL.THEP", "Thép", ResourceType.Material),
            ("VL.GO", "Gỗ", ResourceType.Material),
            ("VL.VUA", "Vữa", ResourceType.Material),
            ("VL.BT", "Bê tông thương phẩm", ResourceType.Material),
            ("VL.HT", "Vật liệu hoàn thiện", ResourceType.Material),
            ("VL.SON", "Sơn", ResourceType.Material),
            ("VL.OL", "Gạch ốp lát", ResourceType.Material),
            ("VL.KIM", "Kim loại - cơ khí", ResourceType.Material),
            ("VL.DIEN", "Điện", ResourceType.Material),
            ("VL.NUOC", "Cấp thoát nước", ResourceType.Material),
            ("VL.KHAC", "Vật liệu khác", ResourceType.Material),

            // NHÂN CÔNG (N)
            ("NC.XD", "Thợ xây dựng", ResourceType.Labor),
            ("NC.CK", "Thợ cơ khí", ResourceType.Labor),
            ("NC.HT", "Thợ hoàn thiện", ResourceType.Labor),
            ("NC.DN", "Thợ điện nước", ResourceType.Labor),
            ("NC.PT", "Phụ trợ", ResourceType.Labor),

            // MÁY (M)
            ("MTC.TR", "Máy trộn", ResourceType.Machine),
            ("MTC.DAM", "Máy đầm", ResourceType.Machine),
            ("MTC.CAN", "Máy cẩu, vận thăng", ResourceType.Machine),
            ("MTC.CK", "Máy cơ khí", ResourceType.Machine),
            ("MTC.DT", "Máy đào, ủi", ResourceType.Machine),
            ("MTC.OT", "Ô tô vận tải", ResourceType.Machine),
            ("MTC.KHAC", "Máy khác", ResourceType.Machine),
        };

        /// <summary>
        /// Lấy danh sách nhóm theo loại
        /// </summary>
        public static IEnumerable<(string Code, string Name)> GetCategoriesForType(ResourceType type)
        {
            // Enumeration is lazy and follows the list's declaration order. Changing the list
            // while a caller is still iterating throws, as with any List enumerator.
            foreach (var cat in DefaultCategories)
            {
                // A type with no entries yields an empty sequence, not null.
                if (cat.Type == type)
                    yield return (cat.Code, cat.Name);
            }
        }
    }
}
