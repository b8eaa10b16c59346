/*
 * Keeps per-schedule options (Itemize, GrandTotals, PhaseId, PhaseFilterId, TplRev) as one JSON
 * row per schedule Id in b3d_ScheduleOpts, apart from the definition itself. Each public method
 * calls Ensure and then runs raw SQL on the EF Core context's own connection, joining the current
 * transaction when there is one. Apply overlays stored rows onto definitions once they are loaded,
 * Save upserts or deletes one row, and Delete removes a row. Each method swallows failures, so
 * options then stay as they are in memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoFen.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GalvoFen.Schedules
{
    /// <summary>Tùy chọn (itemize / grand totals / giai đoạn) của từng bảng — lưu riêng
    /// trong bảng b3d_ScheduleOpts.</summary>
    internal static class ScheduleOptsStore
    {
        /// <summary>
        /// Shape of the stored JSON.
        /// </summary>
        private sealed class Opts
        {
            public bool? Itemize { get; set; }
            public bool? GrandTotals { get; set; }
            public string PhaseId { get; set; }
            public string PhaseFilterId { get; set; }
            public int? TplRev { get; set; }
        }

        /// <summary>
        /// Camel-case names and omitted nulls keep rows short: options with only Itemize set to
        /// true are written as {"itemize":true}.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false
        };

        /// <summary>
        /// Opens the context's connection if needed and attaches the active EF Core transaction, so
        /// these statements commit or roll back with it; the caller disposes the command.
        /// </summary>
        private static DbCommand Raw(EstimateDbContext ctx, string sql)
        {
            var conn = ctx.Database.GetDbConnection();
            if (conn.State != ConnectionState.Open) conn.Open();
            var cmd = conn.CreateCommand();
            cmd.Transaction = ctx.Database.CurrentTransaction?.GetDbTransaction();
            cmd.CommandText = sql;
            return cmd;
        }

        private static void Param(DbCommand cmd, string name, object value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = value;
            cmd.Parameters.Add(p);
        }

        private static void Ensure(EstimateDbContext ctx)
        {
            // IF NOT EXISTS lets this run before every operation without error once the table
            // exists.
            using var cmd = Raw(ctx, "CREATE TABLE IF NOT EXISTS b3d_ScheduleOpts (Id TEXT NOT NULL PRIMARY KEY, Json TEXT NOT NULL, UpdatedAt TEXT)");
            cmd.ExecuteNonQuery();
        }

        /// <summary>Gán tùy chọn đã lưu vào bộ định nghĩa vừa mở.</summary>
        public static void Apply(EstimateDbContext ctx, IEnumerable<QuantityScheduleDefinition> defs)
        {
            try
            {
                Ensure(ctx);
                // Ids are matched case-sensitively.
                var map = new Dictionary<string, Opts>(StringComparer.Ordinal);
                using (var cmd = Raw(ctx, "SELECT Id, Json FROM b3d_ScheduleOpts"))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // Rows with a null Id or Json, and rows whose JSON fails to parse, are
                        // skipped instead of ending the load.
                        if (r.IsDBNull(0) || r.IsDBNull(1)) continue;
                        try
                        {
                            var o = JsonSerializer.Deserialize<Opts>(r.GetString(1), Json);
                            if (o != null) map[r.GetString(0)] = o;
                        }
                        catch { /* json hỏng — bỏ qua */ }
                    }
                foreach (var d in defs)
                {
                    // Definitions without a stored row are left as they are; with a row, every
                    // option is overwritten, set to null where the stored value is absent.
                    if (d?.Id == null || !map.TryGetValue(d.Id, out var o)) continue;
                    d.Itemize = o.Itemize;
                    d.GrandTotals = o.GrandTotals;
                    // "" trong PhaseId coi như không chọn giai đoạn
                    d.PhaseId = string.IsNullOrEmpty(o.PhaseId) ? null : o.PhaseId;
                    d.PhaseFilterId = string.IsNullOrEmpty(o.PhaseFilterId) ? null : o.PhaseFilterId;
                    d.TplRev = o.TplRev;
                }
            }
            catch { /* bảng mới chưa có */ }
        }

        /// <summary>Lưu tùy chọn; không có gì thì xóa dòng.</summary>
        public static void Save(EstimateDbContext ctx, QuantityScheduleDefinition def)
        {
            if (def?.Id == null) return;
            try
            {
                Ensure(ctx);
                // Empty strings become null, PhaseFilterId is dropped whenever PhaseId is empty
                // even if a filter is set, and a TplRev of zero or below is stored as absent.
                var opts = new Opts
                {
                    Itemize = def.Itemize,
                    GrandTotals = def.GrandTotals,
                    // PhaseFilterId chỉ có nghĩa khi đã chọn giai đoạn
                    PhaseId = string.IsNullOrEmpty(def.PhaseId) ? null : def.PhaseId,
                    PhaseFilterId = string.IsNullOrEmpty(def.PhaseId) || string.IsNullOrEmpty(def.PhaseFilterId)
                        ? null : def.PhaseFilterId,
                    TplRev = def.TplRev > 0 ? def.TplRev : null
                };
                // PhaseFilterId needs no check here because it is already null whenever PhaseId
                // is.
                if (opts.Itemize == null && opts.GrandTotals == null && opts.PhaseId == null
                    && opts.TplRev == null)
                {
                    Delete(ctx, def.Id);
                    return;
                }
                // Inserts the row or, when the Id already exists, replaces its Json and UpdatedAt.
                using var cmd = Raw(ctx,
                    "INSERT INTO b3d_ScheduleOpts (Id, Json, UpdatedAt) VALUES ($k, $j, $u) "
                  + "ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt");
                Param(cmd, "$k", def.Id);
                Param(cmd, "$j", JsonSerializer.Serialize(opts, Json));
                // Invariant culture keeps the timestamp format independent of the machine's
                // culture.
                Param(cmd, "$u", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }
            catch { /* best effort — tùy chọn vẫn còn trên bộ định nghĩa trong bộ nhớ */ }
        }

        public static void Delete(EstimateDbContext ctx, string id)
        {
            // A null or empty Id does nothing.
            if (string.IsNullOrEmpty(id)) return;
            try
            {
                Ensure(ctx);
                using var cmd = Raw(ctx, "DELETE FROM b3d_ScheduleOpts WHERE Id = $k");
                Param(cmd, "$k", id);
                cmd.ExecuteNonQuery();
            }
            catch { /* best effort */ }
        }
    }
}
