using System.Collections.Generic;
using System.Linq;
using GalvoFen.Services;

namespace GalvoFen.Clash
{
    /// <summary>
    /// Dữ liệu cho phía JS: gom GlobalId xung đột theo model (modelId + danh sách ItemId) và dựng nhãn
    /// cặp model đọc được.
    /// </summary>
    public static class ClashJsBridge
    {
        /// <summary>Entry <c>{modelId, ids}</c> gom từ mảng GlobalId xung đột.</summary>
        public static object[] BuildGroupsPayload(IEnumerable<int> globalIds)
        {
            Dictionary<string, List<int>> byModel = new Dictionary<string, List<int>>();
            foreach (int globalId in globalIds)
            {
                // IDs that fail to decode are dropped without notice, so the result may hold fewer
                // IDs than the input.
                if (PsetsDataService.Instance.TryDecodeGlobalId(globalId, out string modelId, out int itemId))
                {
                    if (!byModel.TryGetValue(modelId, out List<int> ids))
                    {
                        ids = new List<int>();
                        byModel[modelId] = ids;
                    }
                    // Duplicates are not removed; a repeated GlobalId appears twice in ids.
                    ids.Add(itemId);
                }
            }
            // Anonymous objects with lower-case property names, so they serialize as {modelId,
            // ids} for the JS side.
            return byModel.Select(kv => new { modelId = kv.Key, ids = kv.Value }).ToArray();
        }

        /// <summary>
        /// ModelId A + ModelId B thành 1 nhãn đọc được: trùng nhau → "TenModelA"; khác nhau →
        /// "TenModelA ⟷ TenModelB". Tên hiển thị resolve qua <see cref="PsetsDataService.GetLoadedModels"/>
        /// (modelId không khớp model nào → trả nguyên chuỗi id).
        /// </summary>
        public static string BuildModelPairLabel(string modelIdA, string modelIdB)
        {
            // ToDictionary throws if two loaded models share a ModelId.
            Dictionary<string, string> byId = PsetsDataService.Instance.GetLoadedModels()
                .ToDictionary(m => m.ModelId, m => m.DisplayName);
            string nameA = byId.TryGetValue(modelIdA, out string na) ? na : modelIdA;
            string nameB = byId.TryGetValue(modelIdB, out string nb) ? nb : modelIdB;
            // Decided by the raw IDs, so two models with the same name but different IDs still
            // show both names.
            return modelIdA == modelIdB ? nameA : $"{nameA} ⟷ {nameB}";
        }
    }
}
