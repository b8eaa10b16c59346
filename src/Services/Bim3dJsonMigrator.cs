using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GalvoFen.Services
{
    /// <summary>
    /// 历史工程量清单 JSON → 工程数据库的单次幂等迁移（由 manifest.FormatVersion 守门）。
    ///
    /// 幂等语义：
    ///   1) manifest.FormatVersion >= 2 → 已迁移过，直接返回
    ///   2) JSON 不存在 → 升版返回
    ///   3) 数据库未就绪 → 放弃本轮
    ///   4) 表已有任意清单 → 视作已迁移（防重复插入），重命名 JSON 并升版
    ///   5) JSON 无法解析或为空 → 重命名 JSON 并升版
    ///   6) 逐条 SaveSchedule；单条失败跳过，只统计成功数
    ///   7) 重命名 JSON 为 .migrated（冲突时附加时间戳）
    ///   8) 版本升到 2
    ///   9) ScheduleService.Instance.Reload()
    ///
    /// 任何路径下都不抛出异常阻断工程打开。
    /// </summary>
    public static class Bim3dJsonMigrator
    {
        /// <summary>目标格式版本：迁移完成后写入 manifest.FormatVersion。</summary>
        public const int TargetFormatVersion = 2;

        private const string MigratedSuffix = ".migrated";

        /// <summary>
        /// 单次幂等迁移。返回 true = 本次至少成功写入一条清单；
        /// false = 已迁移过 / 没有 JSON / 写入失败。本方法任何路径下都不抛异常。
        /// </summary>
        public static bool MigrateIfNeeded(ProjectContext ctx)
        {
            if (ctx == null) return false;
            try
            {
                // 1) 守门：manifest 上已写入 v2 → 不再迁移
                if (ctx.Manifest.FormatVersion >= TargetFormatVersion)
                    return false;

                // 2) JSON 不存在 → 直接升版
                string jsonPath = ctx.SchedulesJsonPath;
                // With no legacy file there is nothing to import, so the version is bumped and
                // later opens stop checking for it.
                if (!File.Exists(jsonPath))
                {
                    BumpFormatVersion(ctx);
                    return false;
                }

                // 3) 迁移目标库必须已初始化，否则放弃本轮
                if (!EstimateContext.Instance.IsInitialized || EstimateContext.Instance.Db == null)
                    return false;

                var repo = new Bim3dRepository(EstimateContext.Instance.Db);

                // 4) 幂等：表已有数据 → 视为已迁移（防止重复插入）
                if (repo.HasAnySchedule())
                {
                    RenameJsonAsMigrated(jsonPath);
                    BumpFormatVersion(ctx);
                    return false;
                }

                // 5) 反序列化旧 JSON
                List<Schedules.QuantityScheduleDefinition> items = LoadFromJson(jsonPath);
                // An unparsable file is also renamed and the version bumped, so one bad file does
                // not make every later open retry and fail.
                if (items == null)
                {
                    // 无法解析：改名后跳过、升版
                    RenameJsonAsMigrated(jsonPath);
                    BumpFormatVersion(ctx);
                    return false;
                }
                if (items.Count == 0)
                {
                    RenameJsonAsMigrated(jsonPath);
                    BumpFormatVersion(ctx);
                    return false;
                }

                // 6) 逐条写入；单条失败跳过
                int okCount = 0;
                foreach (var sch in items)
                {
                    try
                    {
                        // Items without an id get a fresh GUID so each one can still be saved
                        // under its own key.
                        if (string.IsNullOrEmpty(sch.Id)) sch.Id = Guid.NewGuid().ToString();
                        repo.SaveSchedule(sch);
                        // The view options (phase, Itemize, totals, TplRev) are kept apart from the table.
                        Schedules.ScheduleOptsStore.Save(EstimateContext.Instance.Db, sch);
                        okCount++;
                    }
                    catch (Exception)
                    {
                    }
                }

                // 7) 重命名 JSON 为 .migrated
                RenameJsonAsMigrated(jsonPath);

                // 8) 升版
                BumpFormatVersion(ctx);

                // 9) Reload 内存缓存
                ScheduleService.Instance.Reload();

                // A result of false does not always mean nothing was done: the file may have been
                // renamed and the version bumped even when no item was saved.
                return okCount > 0;
            }
            catch (Exception)
            {
                // 任何未预期异常都不得阻断工程打开
                return false;
            }
        }

        /// <summary>
        /// 反序列化旧版 JSON；失败或内容为空时返回 null。
        /// </summary>
        private static List<Schedules.QuantityScheduleDefinition> LoadFromJson(string path)
        {
            try
            {
                string json = File.ReadAllText(path);
                // A blank file is treated the same as an unreadable one. A literal "null" in the
                // JSON also deserializes to null.
                if (string.IsNullOrWhiteSpace(json)) return null;
                return JsonSerializer.Deserialize<List<Schedules.QuantityScheduleDefinition>>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>把 JSON 文件改名为 *.migrated；同名冲突时附加时间戳。</summary>
        private static void RenameJsonAsMigrated(string jsonPath)
        {
            try
            {
                if (!File.Exists(jsonPath)) return;
                string mig = jsonPath + MigratedSuffix;
                // If a .migrated file from an earlier run already exists, File.Move would throw,
                // so a timestamp such as "x.json.20240101-120000.migrated" is used instead. Two
                // renames within the same second can still collide, and the catch below absorbs
                // that.
                if (File.Exists(mig))
                {
                    // 目标已存在 → 用时间戳后缀兜底，避免 File.Move 抛异常
                    string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    mig = jsonPath + "." + stamp + MigratedSuffix;
                }
                File.Move(jsonPath, mig);
            }
            catch (Exception)
            {
                // 改名失败（只读盘等）：保留原文件
            }
        }

        /// <summary>把 manifest.FormatVersion 升到当前版本并落盘。</summary>
        private static void BumpFormatVersion(ProjectContext ctx)
        {
            try
            {
                // If the manifest cannot be saved, only the version in memory changes, so this
                // session skips migration but the next open runs it again.
                ctx.Manifest.FormatVersion = TargetFormatVersion;
                ctx.SaveManifest();
            }
            catch (Exception)
            {
                // 写失败时仅本次会话内的 Manifest 对象被改
            }
        }
    }
}
