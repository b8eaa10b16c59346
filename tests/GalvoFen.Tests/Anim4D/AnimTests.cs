/*
 * Unit tests for the animation module: keyframe evaluation and easing, the planners that turn dig,
 * lift and hoist parameters into timed steps, level resolution, lamp and task-effect parsing, rig
 * files, and GLB import. Each test builds its own inputs and checks exact numbers derived from
 * them, so a changed constant or fraction in a planner shows up as a mismatch here. Tests that
 * touch the disk use a fresh GUID-named temp path and delete it in a finally block, so they can
 * run in parallel and leave nothing behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvoFen.Anim4D;
using Xunit;

namespace GalvoFen.Tests.Anim4D;

public class AnimTests
{
    [Fact]
    public void Eval_interpolates_move_and_joints_between_keys_and_holds_show()
    {
        var obj = new AnimSceneObject();
        obj.Keys.Add(new AnimKey { T = 0, Show = true, Move = new[] { 0.0, 0, 0 }, J = new() { ["boom"] = 0 } });
        obj.Keys.Add(new AnimKey { T = 10, Show = false, Move = new[] { 10.0, 20, 0 }, Ease = "linear", J = new() { ["boom"] = 40 } });
        // Keys at t=0 and t=10 with linear ease give progress 0.25 at t=2.5, so move is (2.5, 5,
        // 0) and the "boom" joint is 0.25·40 = 10; Show is not interpolated but held from the
        // earlier key until t reaches 10.
        var p = AnimEval.Evaluate(obj, 2.5);
        Assert.Equal(2.5, p.Move[0], 9);
        Assert.Equal(5, p.Move[1], 9);
        Assert.Equal(10, p.J["boom"], 9);
        Assert.True(p.Show);
        Assert.False(AnimEval.Evaluate(obj, 10).Show);
        // Past the last key the object stays at that key's values instead of extrapolating.
        Assert.Equal(10, AnimEval.Evaluate(obj, 99).Move[0]);
    }

    /// <summary>
    /// Progress outside 0..1 is clamped first, so outBack at 2.0 gives exactly 1; step stays at 0
    /// until progress reaches 1, hence 0 at 0.99.
    /// </summary>
    [Theory]
    [InlineData("linear", 0.25, 0.25)]
    [InlineData("step", 0.99, 0.0)]
    [InlineData("inQuad", 0.5, 0.25)]
    [InlineData("inOutSine", 0.5, 0.5)]
    [InlineData("outBack", 2.0, 1.0)]
    public void Ease_curves_map_clamped_progress(string name, double u, double want)
        => Assert.Equal(want, AnimEase.Apply(name, u), 9);

    [Fact]
    public void Dig_cycle_plans_six_steps_a_round_each_deeper()
    {
        var p = new AnimDigParams { Start = 10, Count = 2, Cycle = 20, Dig = new[] { 0.0, 5, 0 }, Dump = new[] { 8.0, 6, 0 }, FirstDepth = 0.5, DepthStep = 0.25 };
        // Two rounds of six steps give 12; with Start 10 and Cycle 20 the first round's times
        // 13.6, 18, 21, 24.4, 26.8, 30 sit at fractions 0.18, 0.4, 0.55, 0.72, 0.84 and 1 of the
        // cycle.
        var s = AnimDigCycle.Plan(p);
        Assert.Equal(12, s.Count);
        Assert.Equal(new[] { 13.6, 18, 21, 24.4, 26.8, 30 }, s.Take(6).Select(x => x.T));
        // Dig height 5 minus FirstDepth 0.5 gives 4.5; round two digs DepthStep 0.25 deeper, at
        // 4.25.
        Assert.Equal(4.5, s[0].Spec.P[1], 9);
        Assert.Equal(4.25, s[6].Spec.P[1], 9);
        Assert.Equal(2, s[6].Cycle);
        // A count of 0 still yields steps, all tagged with a single cycle number.
        Assert.Single(AnimDigCycle.Plan(new AnimDigParams { Count = 0, Cycle = 1 }).Select(x => x.Cycle).Distinct());
    }

    [Fact]
    public void Lift_cycle_travels_above_the_higher_of_load_and_destination()
    {
        var p = new AnimLiftParams { Start = 0, Cycle = 40, Dest = new[] { 20.0, 8, 0 }, Sling = 2, Clearance = 3 };
        var s = AnimLiftCycle.Plan(p, top: new[] { 0.0, 3, 0 }, bottom: new[] { 0.0, 1, 0 });
        Assert.Equal(6, s.Count);
        // With Cycle 40 the times fall at fractions 0.25, 0.35, 0.5, 0.8, 0.92 and 1 of the cycle.
        Assert.Equal(new[] { 10, 14, 20, 32, 36.8, 40 }, s.Select(x => x.T));
        // móc ở cao 5 (đỉnh 3 + dây 2), tải treo dưới móc 4 m: bay ở max(1, 8) + 3 + 4 = 15
        Assert.Equal(15, s[0].Spec.P[1], 9);
        // Set-down puts the hook at the destination height 8 plus the same 4 m of hanging load,
        // giving 12.
        Assert.Equal(12, s[4].Spec.P[1], 9);
        // Even with Cycle 1 the plan is expected to end at 8, not at 1.
        Assert.Equal(8, AnimLiftCycle.Plan(new AnimLiftParams { Cycle = 1, Dest = new double[3] }, new double[3], new double[3]).Last().T);
    }

    [Fact]
    public void Hoist_cycle_runs_door_travel_and_dwell_for_each_trip()
    {
        var cage = new AnimHoistCage { Id = "long", Floor0 = 0, S = 1, Min = 0, Max = 30, Door = "cua", DoorOpen = 1, DoorClosed = 0 };
        var p = new AnimHoistParams { Low = 0, High = 18, Start = 0, Trips = 2, Speed = 36, DoorTime = 3, DwellTop = 10, DwellBottom = 10 };
        // Two trips give 16 steps, eight per trip.
        var s = AnimHoistCycle.Plan(p, cage);
        Assert.Equal(16, s.Count);
        // 18 m at speed 36 take 18/36·60 = 30 s, so the first travel step ends after the 3 s door
        // time plus 30.
        Assert.Equal(3 + 30, s[1].T);
        Assert.Equal(p.End(cage), s.Last().T);
        // With default timings, one trip is expected to produce only four steps.
        Assert.Equal(4, AnimHoistCycle.Plan(new AnimHoistParams { High = 18, Trips = 1 }, new AnimHoistCage { Max = 30 }).Count);
    }

    [Fact]
    public void Level_resolution_reports_why_a_scene_cannot_follow_a_level()
    {
        // A first argument of 0 leaves the scene inactive, whatever the levels are.
        Assert.False(AnimLevelService.Resolve(0, "L2", "L1", null).Active);
        // A blank base level makes the scene active but not resolvable, and the problem text says
        // why.
        var noBase = AnimLevelService.Resolve(1, "L2", "  ", null);
        Assert.True(noBase.Active);
        Assert.False(noBase.Ok);
        Assert.Contains("Tầng dựng cảnh", noBase.Problem);
        // A null task level marks the result as taken from the task, with no anchor level and no
        // height offset.
        var noTask = AnimLevelService.Resolve(1, null, "L1", null);
        Assert.True(noTask.FromTask);
        Assert.Null(noTask.AnchorLevel);
        Assert.Contains("chưa gắn cấu kiện", noTask.Problem);
        Assert.Equal(0, noTask.Dz);
    }

    [Fact]
    public void Lamps_with_text_beam_or_dir_entries_keep_beam_and_tilt_null()
    {
        // Beam and dir are given as JSON strings rather than numbers, so only kind and wattage are
        // expected to be read.
        using var doc = System.Text.Json.JsonDocument.Parse("""[{"kind":"flood","w":400,"beam":["100","35"],"dir":["1","-1","0"]}]""");
        var rig = new RigDocument { Extra = new() { ["lights"] = doc.RootElement.Clone() } };
        var lamp = Assert.Single(SiteLighting.LampsOf(rig));
        Assert.Equal(("flood", 400.0), (lamp.Kind, lamp.W!.Value));
        Assert.Null(lamp.Beam);
        Assert.Null(lamp.Tilt);
    }

    [Fact]
    public void TaskEffect_json_round_trip_normalizes_the_definition()
    {
        // Every field is outside what the definition keeps: "UP" comes back as "+x", Dist 500 as
        // 100, and From/To 0.8/0.2 as 0 and 1.
        var d = new TaskEffectDef { Kind = "slide", Dir = "UP", Dist = 500, From = 0.8, To = 0.2, Order = "stagger" };
        var back = TaskEffectDef.FromJson(d.ToJson())!;
        Assert.Equal(("slide", "+x", 100.0, 0.0, 1.0, "stagger"), (back.Kind, back.Dir, back.Dist, back.From, back.To, back.Order));
        // Malformed JSON gives null rather than an exception.
        Assert.Null(TaskEffectDef.FromJson("{oops"));
        Assert.Equal("+x", TaskEffectDef.FromJson("{\"kind\":\"drop\",\"dir\":\"up\"}")!.Dir);
    }

    [Fact]
    public void Rig_document_saves_and_loads_its_parts()
    {
        var rig = new RigDocument { Id = "cau_thap", Name = "Cẩu tháp", Kind = "equipment" };
        rig.Parts.Add(new RigPart { Id = "mam", Name = "Mâm", Joint = "rot", Min = -180, Max = 180 });
        var path = Path.Combine(Path.GetTempPath(), "rig_" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            rig.Save(path);
            var back = RigDocument.Load(path)!;
            // Schema is not set on the saved object but is expected on load, filled with
            // RigDocument.SchemaName.
            Assert.Equal(("cau_thap", "Cẩu tháp", RigDocument.SchemaName), (back.Id, back.Name, back.Schema));
            Assert.Equal(("mam", "rot", -180.0, 180.0), (back.Parts[0].Id, back.Parts[0].Joint, back.Parts[0].Min!.Value, back.Parts[0].Max!.Value));
            // Loading a path that does not exist gives null.
            Assert.Null(RigDocument.Load(path + ".none"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Import_of_a_glb_leaves_its_model_and_node_rig()
    {
        // một tam giác, dùng cho nút "Base" và nút con "Arm" dời lên 1 m; "Arm" là xương của skin
        var bin = new byte[36];
        // Three VEC3 float points take 3·3·4 = 36 bytes, matching the accessor, bufferView and
        // buffer lengths in the JSON.
        float[] pts = { 0, 0, 0, 1, 0, 0, 0, 2, 0 };
        Buffer.BlockCopy(pts, 0, bin, 0, 36);
        var json = System.Text.Encoding.UTF8.GetBytes("""
            {"asset":{"version":"2.0"},"scene":0,"scenes":[{"nodes":[0]}],
             "nodes":[{"name":"Base","mesh":0,"children":[1]},{"name":"Arm","translation":[0,1,0],"mesh":0}],
             "skins":[{"joints":[1]}],
             "meshes":[{"primitives":[{"attributes":{"POSITION":0}}]}],
             "accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3","min":[0,0,0],"max":[1,2,0]}],
             "bufferViews":[{"buffer":0,"byteLength":36}],"buffers":[{"byteLength":36}]}
            """);
        var dir = Path.Combine(Path.GetTempPath(), "animimp_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var glb = Path.Combine(dir, "May dao.glb");
            using (var w = new BinaryWriter(File.Create(glb)))
            {
                // GLB chunks must be 4-byte aligned, so the JSON chunk is padded with spaces up to
                // jl; the total length adds the 12-byte header and the two 8-byte chunk headers.
                int jl = (json.Length + 3) / 4 * 4;
                w.Write(0x46546C67); w.Write(2); w.Write(12 + 8 + jl + 8 + bin.Length);
                w.Write(jl); w.Write(0x4E4F534A); w.Write(json); for (int i = json.Length; i < jl; i++) w.Write((byte)' ');
                w.Write(bin.Length); w.Write(0x004E4942); w.Write(bin);
            }
            var outDir = Path.Combine(dir, "out");
            // The import is expected to copy the GLB unchanged as model.glb next to a generated
            // rig.json.
            var res = await AnimLibraryService.RunImportAsync(glb, outDir, "may_dao", "Máy đào", "auto", null, null, CancellationToken.None);
            Assert.True(res.Ok, res.ErrorSummary + "\n" + res.ErrorDetail);
            Assert.Equal(File.ReadAllBytes(glb), File.ReadAllBytes(Path.Combine(outDir, "model.glb")));
            var rig = RigDocument.Load(Path.Combine(outDir, "rig.json"))!;
            Assert.Equal(("may_dao", "Máy đào", "equipment", "model.glb"), (rig.Id, rig.Name, rig.Kind, rig.Model));
            // The root node "Base" becomes the part "_than", and "Arm" becomes a rotating child of
            // it pivoting at its translation (0, 1, 0).
            Assert.Equal(new[] { "_than", "Arm" }, rig.Parts.Select(p => p.Id));
            var arm = rig.Parts[1];
            Assert.Equal(("Base", "Arm", "_than", "rot"), (rig.Parts[0].Node, arm.Node, arm.Parent, arm.Joint));
            Assert.Equal(new[] { 0.0, 1, 0 }, arm.Pivot);
            // The triangle reaches y=2, and Arm is raised by 1, so the box tops out at 3; the mesh
            // is used by two nodes, hence 2 triangles.
            Assert.Equal(new[] { 1.0, 3, 0 }, rig.Bbox!.Max);
            Assert.Equal((2, 2), (rig.Stats!.Triangles, rig.Stats.Parts));
            Assert.Contains(rig.Issues, i => i.Part == "Arm" && i.Code == "GLB_NO_AXIS");

            var ifc = Path.Combine(dir, "a.ifc");
            File.WriteAllText(ifc, "ISO-10303-21;");
            // A file that is not a GLB is refused, and the summary names the expected extension.
            var no = await AnimLibraryService.RunImportAsync(ifc, Path.Combine(dir, "out2"), "a", "a", "", null, null, CancellationToken.None);
            Assert.False(no.Ok);
            Assert.Contains(".glb", no.ErrorSummary);
        }
        finally { Directory.Delete(dir, true); }
    }
}
