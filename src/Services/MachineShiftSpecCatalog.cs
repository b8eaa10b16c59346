using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;

namespace GalvoFen.Services
{
    /// <summary>
    /// Machine shift specs (TT 13/2021 Phụ lục VI and later) in master.db table MachineShiftSpecs,
    /// one set of rows per regulation.
    /// </summary>
    public class MachineShiftSpecCatalog
    {
        public static MachineShiftSpecCatalog? Instance { get; set; }

        private readonly MasterDbContext _db;
        public MachineShiftSpecCatalog(MasterDbContext db) => _db = db ?? throw new ArgumentNullException(nameof(db));

        public int Count() => _db.MachineShiftSpecs.Count();

        /// <summary>Regulation codes, oldest effective date first.</summary>
        public List<string> DistinctRegulations() =>
            _db.MachineShiftSpecs.GroupBy(s => s.RegulationCode)
               .Select(g => new { g.Key, Date = g.Max(s => s.EffectiveDate) }).ToList()
               .OrderBy(x => x.Date).ThenBy(x => x.Key).Select(x => x.Key).ToList();

        public string? LatestRegulation() => DistinctRegulations().LastOrDefault();

        /// <summary>Specs of a regulation (all regulations when null), one per code: the latest effective row.</summary>
        public IEnumerable<MachineShiftSpecEntity> AllEffective(string? regulationCode) =>
            _db.MachineShiftSpecs.Where(s => regulationCode == null || s.RegulationCode == regulationCode).ToList()
               .Where(s => s.EffectiveDate <= DateTime.Now)
               .GroupBy(s => (s.RegulationCode, s.Code)).Select(g => g.OrderByDescending(s => s.EffectiveDate).First())
               .OrderBy(s => s.Chapter).ThenBy(s => s.Code);

        public MachineShiftSpecEntity? GetEffective(string code, string? regulationCode) =>
            AllEffective(regulationCode).FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase));

        /// <summary>Spec whose code is the catalogue code or ends with "." + it (e.g. "TT13.CX.31301" for "CX.31301").</summary>
        public MachineShiftSpecEntity? GetByCatalogCodeEffective(string catalogCode, string? regulationCode) =>
            GetEffective(catalogCode, regulationCode)
            ?? AllEffective(regulationCode).FirstOrDefault(s => s.Code.EndsWith("." + catalogCode, StringComparison.OrdinalIgnoreCase));

        /// <summary>Replaces every row of the regulation with the given specs; returns how many were written.</summary>
        public int ReplaceRegulation(string regulationCode, IEnumerable<MachineShiftSpecEntity> specs)
        {
            _db.MachineShiftSpecs.RemoveRange(_db.MachineShiftSpecs.Where(s => s.RegulationCode == regulationCode));
            int n = 0;
            foreach (var s in specs)
            {
                s.RegulationCode = regulationCode;
                if (string.IsNullOrEmpty(s.Id)) s.Id = regulationCode + "|" + s.Code;
                _db.MachineShiftSpecs.Add(s);
                n++;
            }
            _db.SaveChanges();
            return n;
        }

        /// <summary>"mới nhất" or the newer regulations that follow it, for the footer of the spec dialog.</summary>
        public static string DescribeRegulationRelation(string? regulationCode)
        {
            var regs = Instance?.DistinctRegulations();
            if (string.IsNullOrEmpty(regulationCode) || regs == null) return "";
            int i = regs.IndexOf(regulationCode);
            if (i < 0) return "";
            return i == regs.Count - 1 ? "văn bản mới nhất" : "đã có văn bản mới hơn: " + string.Join(", ", regs.Skip(i + 1));
        }
    }
}

namespace GalvoFen.Services.Seeds
{
    /// <summary>*_MachineShiftSpec.json seed file.</summary>
    public sealed class MachineShiftSpecJsonDoc
    {
        public string RegulationCode { get; set; } = "";
        public string EffectiveDate { get; set; } = "";
        public List<Machine> Machines { get; set; } = new();

        public sealed class Machine
        {
            public string Code { get; set; } = "";
            public string Name { get; set; } = "";
            public string GroupName { get; set; } = "";
            public string FullName { get; set; } = "";
            public int Chapter { get; set; } = 1;
            public int Nca { get; set; }
            public double Dkh { get; set; }
            public double Dsc { get; set; }
            public double Gk { get; set; }
            public double G { get; set; }
            public List<MachineFuel> Fuels { get; set; } = new();
            public List<MachineOperator> Operators { get; set; } = new();
        }
    }

    public sealed class MachineShiftSpecSeedReport
    {
        public string FileName { get; set; } = "";
        public string RegulationCode { get; set; } = "";
        public int Count { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; } = "";
    }
}
