using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GalvoFen.Services;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// Kết quả resolve quantity từ column → cell value.
    /// </summary>
    public class ResolverResult
    {
        public double Value { get; set; }
        public string Warning { get; set; }
        public bool HasValue { get; set; }

        public static ResolverResult Ok(double v) => new ResolverResult { Value = v, HasValue = true };
        public static ResolverResult Failed(string warn) => new ResolverResult { Value = 0, HasValue = false, Warning = warn };
    }

    /// <summary>
    /// Resolve "quantity source" theo 3 prefix syntax:
    ///
    ///   {builtin:NetSideArea}           → Quantity data tab
    ///   {fx:Area_Net_Side}              → Formula field TRONG CÙNG definition
    ///   {pset:Qto_BeamBaseQuantities.NetSideArea} → Pset value từ IFC
    ///
    /// Không prefix → tự đoán: thử Quantity → Formula → fail.
    /// </summary>
    public class QuantityResolver
    {
        private static readonly Lazy<QuantityResolver> _instance =
            new Lazy<QuantityResolver>(() => new QuantityResolver());
        public static QuantityResolver Instance => _instance.Value;

        private QuantityResolver() { }

        /// <summary>
        /// Resolve quantity source thành numeric value cho 1 row.
        /// </summary>
        /// <param name="source">Source string với prefix ({builtin:.../fx:.../pset:...})</param>
        /// <param name="row">Row hiện tại</param>
        /// <param name="def">Schedule definition (cần để lookup FormulaField)</param>
        public ResolverResult Resolve(string source, QuantityRow row, QuantityScheduleDefinition def)
        {
            if (string.IsNullOrWhiteSpace(source))
                return ResolverResult.Failed("Nguồn quantity rỗng");

            // Trimming first means the brace check and the custom expression see no outer
            // whitespace.
            source = source.Trim();

            // 1. Explicit prefix syntax: {prefix:value}
            if (source.StartsWith("{") && source.EndsWith("}"))
            {
                string inner = source.Substring(1, source.Length - 2);
                int colonIdx = inner.IndexOf(':');
                // A colon at index 0 or none at all means there is no prefix, and the whole inner
                // text is treated as a builtin name.
                if (colonIdx > 0)
                {
                    string prefix = inner.Substring(0, colonIdx).Trim();
                    string value = inner.Substring(colonIdx + 1).Trim();

                    switch (prefix.ToLowerInvariant())
                    {
                        case "builtin":
                            return ResolveBuiltin(value, row);
                        case "fx":
                            return ResolveFormula(value, row, def);
                        case "pset":
                            return ResolvePset(value, row);
                        default:
                            return ResolverResult.Failed($"Prefix không nhận diện: {prefix}");
                    }
                }
                // {expression} no prefix — treat as bare custom expression
                return ResolveBuiltin(inner.Trim(), row);
            }

            // No braces — try các nguồn theo thứ tự priority:
            // 1. Bare name = Quantity data tab (cũ)
            // 2. Bare name = Formula field tên này (nếu user dùng fx_X reference)
            // 3. Multi-token expression có operator → CUSTOM FORMULA
            var builtinResult = ResolveBuiltin(source, row);
            if (builtinResult.HasValue) return builtinResult;
            var formulaResult = ResolveFormula(source, row, def);
            if (formulaResult.HasValue) return formulaResult;
            return ResolveCustom(source, row, def);
        }

        /// <summary>
        /// Giống Resolve nhưng cũng apply Multiplier từ NormMapping.
        /// </summary>
        public ResolverResult ResolveWithMultiplier(NormMapping mapping, QuantityRow row, QuantityScheduleDefinition def)
        {
            var result = Resolve(mapping.QuantitySource, row, def);
            // Multiplier applies only to successful results; a failure keeps Value 0.
            if (result.HasValue && mapping.Multiplier != 1.0)
            {
                result.Value *= mapping.Multiplier;
            }
            return result;
        }

        // === Internal: builtin:X — bare Quantity column ===

        private ResolverResult ResolveBuiltin(string name, QuantityRow row)
        {
            if (string.IsNullOrWhiteSpace(name))
                return ResolverResult.Failed("Tên column rỗng");

            // Thử exact name trước (Qto_X, Qty_X, Prop_X đã prefix đã có)
            var attempts = new[] { name, "Qto_" + name, "Qty_" + name, "Qty_Net" + name, "Prop_" + name };
            foreach (var attempt in attempts)
            {
                // "-" is the empty-cell marker; a non-numeric value moves on to the next attempt
                // instead of failing.
                if (row.TryGetRaw(attempt, out string raw) && raw != "-" && !string.IsNullOrWhiteSpace(raw))
                {
                    if (TryParseNumeric(raw, out double value))
                    {
                        return ResolverResult.Ok(value);
                    }
                }
            }
            return ResolverResult.Failed($"Không tìm thấy column '{name}' hoặc giá trị không phải số");
        }

        // === Internal: fx:X — Formula field TRONG CÙNG definition ===

        private ResolverResult ResolveFormula(string fxName, QuantityRow row, QuantityScheduleDefinition def)
        {
            // Thử đọc từ row.Fields trước (nếu column đã apply formula trong resolution)
            string raw = row.TryGetRaw(fxName, out string val) ? val : row[fxName];
            if (raw != "-" && !string.IsNullOrWhiteSpace(raw) && TryParseNumeric(raw, out double cached))
            {
                return ResolverResult.Ok(cached);
            }

            // Fallback: tìm FormulaField trong def + eval với row context
            var fx = def.FormulaFields.FirstOrDefault(f => f.Name == fxName || "fx_" + f.Name == fxName);
            if (fx == null)
                return ResolverResult.Failed($"Không tìm thấy FormulaField '{fxName}'");

            var vars = BuildVariablesFromRow(row, def);
            double? result = ExpressionEvaluator.Evaluate(fx.Expression, vars);
            if (!result.HasValue)
                return ResolverResult.Failed($"Không eval được fx '{fxName}'");

            return ResolverResult.Ok(result.Value);
        }

        // === Internal: pset:Set.Prop ===

        private ResolverResult ResolvePset(string body, QuantityRow row)
        {
            if (string.IsNullOrWhiteSpace(body))
                return ResolverResult.Failed("Pset path rỗng");

            // Parse expressID từ row.EntityLabel
            if (!int.TryParse(row.EntityLabel, out int expressId))
                return ResolverResult.Failed($"EntityLabel không phải số: {row.EntityLabel}");

            var psets = PsetsDataService.Instance;
            // Either fully loaded Psets or Beltarix data is enough to try a lookup.
            if (!psets.IsLoaded && !psets.HasBeltarixData)
                return ResolverResult.Failed("Psets chưa load");

            try
            {
                // body format: "Set.PropertyName" — pass full vào GetFieldValue
                string val = psets.GetFieldValue(expressId, body);
                if (string.IsNullOrWhiteSpace(val) || val == "-")
                {
                    // Thử lại chỉ với tên thuộc tính (phần sau dấu chấm cuối)
                    var parts = body.Split('.');
                    var lastSegment = parts.LastOrDefault() ?? body;
                    // Retry only when the body holds a dot; a plain name would just repeat the
                    // same lookup.
                    if (lastSegment != body)
                    {
                        val = psets.GetFieldValue(expressId, lastSegment);
                    }
                }
                if (string.IsNullOrWhiteSpace(val) || val == "-")
                    return ResolverResult.Failed($"Pset '{body}' không có hoặc rỗng");

                if (TryParseNumeric(val, out double numeric))
                    return ResolverResult.Ok(numeric);

                return ResolverResult.Failed($"Pset '{body}' = '{val}' không phải số");
            }
            catch (Exception ex)
            {
                return ResolverResult.Failed($"Lỗi đọc Pset: {ex.Message}");
            }
        }

        // === Internal: bare expression fallback ===

        private ResolverResult ResolveCustom(string expression, QuantityRow row, QuantityScheduleDefinition def)
        {
            // Eval expression custom với variables từ row.
            // Variables: mọi Quantity column + Formula fields đã name.
            // User có thể viết: "fx_Area_Net_Side * Qty_Count" hoặc "Qty_Length * 2".

            var vars = BuildVariablesFromRow(row, def);
            double? result = ExpressionEvaluator.Evaluate(expression, vars);
            if (!result.HasValue)
                return ResolverResult.Failed($"Không eval được expression: {expression}");
            return ResolverResult.Ok(result.Value);
        }

        private Dictionary<string, double> BuildVariablesFromRow(QuantityRow row, QuantityScheduleDefinition def)
        {
            var vars = new Dictionary<string, double>(StringComparer.Ordinal);

            // Cả tên cột đầy đủ lẫn tên bỏ prefix Qty_/Prop_ đều resolve được

            foreach (var col in def.Columns)
            {
                string raw = row.TryGetRaw(col, out string v) ? v : row[col];
                // Empty or non-numeric columns get no variable, so an expression using them fails
                // to evaluate instead of using 0.
                if (raw == "-" || string.IsNullOrWhiteSpace(raw)) continue;
                if (!TryParseNumeric(raw, out double num)) continue;

                // Bare name
                vars[col] = num;

                // Strip prefix → register alias nếu khác
                if (col.StartsWith("Qty_"))
                {
                    string bare = col.Substring("Qty_".Length);
                    // The full column name is always registered; a short alias such as "Length"
                    // from "Qty_Length" keeps the first column that claims it.
                    if (!vars.ContainsKey(bare)) vars[bare] = num;
                }
                else if (col.StartsWith("Prop_"))
                {
                    string bare = col.Substring("Prop_".Length);
                    if (!vars.ContainsKey(bare)) vars[bare] = num;
                }
            }

            // Formula fields — register dưới tên fx_X
            foreach (var fx in def.FormulaFields)
            {
                string raw = row.TryGetRaw("fx_" + fx.Name, out string v) ? v : row["fx_" + fx.Name];
                if (raw == "-" || string.IsNullOrWhiteSpace(raw)) continue;
                if (!TryParseNumeric(raw, out double num)) continue;

                // Formula values come from the row's cached fx_ cells, not from re-evaluation, so
                // there is no recursion between formulas.
                vars["fx_" + fx.Name] = num;
            }

            return vars;
        }

        // === Numeric parser tolerant (parse "1.5 m²" → 1.5) ===

        /// <summary>
        /// Parse numeric string, tolerant với units/suffixes ("1.5 m²" → 1.5).
        /// </summary>
        private static bool TryParseNumeric(string raw, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // Direct parse
            if (double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;

            // Extract leading number từ "1.5 m²" / "100mm" / "1,234.5"
            var m = Regex.Match(raw.Trim(), @"^[-+]?[\d.,]+");
            if (!m.Success) return false;

            string numPart = m.Value;

            // Vietnamese format "1.234.567,89" / "683,77" — dấu chấm = nhóm nghìn,
            // dấu phẩy = thập phân. Qty_Length 683,77 m ra đúng shop drawing phải
            // là 683,77 (chấm rơi sẽ thành 68377 — sai 100 lần).
            if (numPart.Any(char.IsDigit) && VndNumberParser.TryParse(numPart, out value))
                return true;

            // Reached when the Vietnamese parser rejects the text; the invariant culture is tried
            // next.
            if (double.TryParse(numPart, NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return true;

            // Vẫn fail → thử replace , thành .
            return double.TryParse(numPart.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }
    }
}
