// Stand-in for the animation-library model converter (Node) that AnimLibraryService.RunImportAsync runs.
// Usage: node anim_import.mjs <file...> <outDir> --id <id> --name <name> --kind auto|equipment|cluster
// Reads a binary glTF (.glb): copies it to <outDir>/model.glb and turns its node hierarchy into
// <outDir>/rig.json (innorig/1, the form RigDocument reads): one part per node, the root node (or a
// body holding several roots) as "_than", skin joints as rotating parts without an axis yet. Other
// formats (.ifc, .fbx) are refused. Progress on stdout as "[n/4] step"; the last line is
// "RESULT {json}"; errors go to stderr as "ERROR: message" with exit code 1.
import fs from 'node:fs';
import path from 'node:path';

const args = process.argv.slice(2);
const opt = {};
const files = [];
for (let i = 0; i < args.length; i++) {
  if (args[i].startsWith('--') && i + 1 < args.length) opt[args[i].slice(2)] = args[++i];
  else files.push(args[i]);
}
const outDir = files.pop();

function fail(msg) {
  process.stderr.write(`ERROR: ${msg}\n`);
  process.stdout.write(`RESULT ${JSON.stringify({ ok: false, error: msg })}\n`);
  process.exit(1);
}

if (!outDir || files.length === 0) fail('usage: node anim_import.mjs <file.glb> <outDir> --id <id> --name <name> --kind <kind>');
for (const f of files) if (!fs.existsSync(f)) fail(`File not found: ${f}`);
if (files.length > 1 || path.extname(files[0]).toLowerCase() !== '.glb')
  fail('Công cụ nhập đi kèm chỉ đọc 1 file .glb (glTF nhị phân); file .ifc, .fbx cần bộ chuyển đổi đầy đủ. Xuất mô hình ra .glb rồi nhập lại.');

// ---- [1/4] the .glb container: 12-byte header, then a JSON chunk (and a BIN chunk)
console.log('[1/4] Read file');
const src = files[0];
const buf = fs.readFileSync(src);
if (buf.length < 20 || buf.readUInt32LE(0) !== 0x46546c67) fail('File không phải glTF nhị phân (.glb).');
if (buf.readUInt32LE(4) !== 2) fail(`glTF version ${buf.readUInt32LE(4)} is not supported (only 2).`);
const jsonLen = buf.readUInt32LE(12);
if (buf.readUInt32LE(16) !== 0x4e4f534a || 20 + jsonLen > buf.length) fail('File .glb hỏng: không có khối JSON.');
let gltf;
try { gltf = JSON.parse(buf.toString('utf8', 20, 20 + jsonLen)); } catch (e) { fail('File .glb hỏng: khối JSON đọc không được.'); }
const unsupported = (gltf.extensionsRequired || []).filter(x => x !== 'KHR_materials_unlit' && x !== 'KHR_texture_transform');
if (unsupported.length) fail(`Unsupported glTF extension: ${unsupported.join(', ')}`);

// ---- [2/4] parts from the node hierarchy
console.log('[2/4] Parts, joints, axes');
const nodes = gltf.nodes || [];
const meshes = gltf.meshes || [];
const accessors = gltf.accessors || [];
const parentOf = new Array(nodes.length).fill(-1);
nodes.forEach((n, i) => (n.children || []).forEach(c => { if (c >= 0 && c < nodes.length) parentOf[c] = i; }));
const sceneRoots = (gltf.scenes && gltf.scenes[gltf.scene ?? 0]?.nodes) || nodes.map((_, i) => i).filter(i => parentOf[i] < 0);
const skinJoints = new Set((gltf.skins || []).flatMap(s => s.joints || []));

const mul = (a, b) => {              // column-major 4x4 product a*b
  const r = new Array(16).fill(0);
  for (let c = 0; c < 4; c++) for (let rr = 0; rr < 4; rr++) for (let k = 0; k < 4; k++) r[c * 4 + rr] += a[k * 4 + rr] * b[c * 4 + k];
  return r;
};
function local(n) {
  if (Array.isArray(n.matrix) && n.matrix.length === 16) return n.matrix;
  const [x, y, z, w] = n.rotation || [0, 0, 0, 1], [sx, sy, sz] = n.scale || [1, 1, 1], t = n.translation || [0, 0, 0];
  return [
    (1 - 2 * (y * y + z * z)) * sx, 2 * (x * y + z * w) * sx, 2 * (x * z - y * w) * sx, 0,
    2 * (x * y - z * w) * sy, (1 - 2 * (x * x + z * z)) * sy, 2 * (y * z + x * w) * sy, 0,
    2 * (x * z + y * w) * sz, 2 * (y * z - x * w) * sz, (1 - 2 * (x * x + y * y)) * sz, 0,
    t[0], t[1], t[2], 1];
}
const world = [];
const worldOf = i => world[i] ??= parentOf[i] < 0 ? local(nodes[i]) : mul(worldOf(parentOf[i]), local(nodes[i]));
const apply = (m, p) => [0, 1, 2].map(r => m[r] * p[0] + m[4 + r] * p[1] + m[8 + r] * p[2] + m[12 + r]);
const r4 = v => Math.round(v * 1e4) / 1e4;

// world box and triangle count of a node's own mesh (POSITION accessors carry min/max by the glTF rules)
function meshOf(i) {
  const mesh = meshes[nodes[i].mesh];
  if (!mesh) return null;
  let tris = 0, min = [Infinity, Infinity, Infinity], max = [-Infinity, -Infinity, -Infinity];
  for (const p of mesh.primitives || []) {
    const pos = accessors[p.attributes?.POSITION];
    if (!pos) continue;
    const count = p.indices != null && accessors[p.indices] ? accessors[p.indices].count : pos.count;
    if ((p.mode ?? 4) === 4) tris += Math.floor(count / 3);
    if (!pos.min || !pos.max) continue;
    for (let c = 0; c < 8; c++) {
      const w = apply(worldOf(i), [c & 1 ? pos.max[0] : pos.min[0], c & 2 ? pos.max[1] : pos.min[1], c & 4 ? pos.max[2] : pos.min[2]]);
      for (let k = 0; k < 3; k++) { min[k] = Math.min(min[k], w[k]); max[k] = Math.max(max[k], w[k]); }
    }
  }
  return { tris, bbox: min[0] <= max[0] ? { min: min.map(r4), max: max.map(r4) } : null };
}

const ids = new Set(), idOf = [];
const parts = [], issues = [];
const body = sceneRoots.length === 1 ? sceneRoots[0] : -1;
if (body < 0) { parts.push({ id: '_than', name: opt.name || 'Thân chính', joint: 'fixed', init: 0, invert: false, triangles: 0 }); ids.add('_than'); }
function visit(i, parentId) {
  const n = nodes[i];
  let id = i === body ? '_than' : (n.name || `node${i}`).trim() || `node${i}`;
  for (let k = 2; ids.has(id); k++) id = `${n.name || `node${i}`}_${k}`;
  ids.add(id);
  idOf[i] = id;
  const m = meshOf(i);
  const part = {
    id, name: n.name || id, node: n.name || `node${i}`,
    joint: skinJoints.has(i) && i !== body ? 'rot' : 'fixed',
    pivot: apply(worldOf(i), [0, 0, 0]).map(r4), init: 0, invert: false, triangles: m?.tris || 0,
  };
  if (parentId) part.parent = parentId;
  if (m?.bbox) part.bbox = m.bbox;
  parts.push(part);
  if (part.joint === 'rot')
    issues.push({ part: id, level: 'warn', code: 'GLB_NO_AXIS', msg: `Khớp "${id}" (xương của skin trong glb) chưa có trục xoay: chọn trục trong bảng.` });
  for (const c of n.children || []) if (c >= 0 && c < nodes.length) visit(c, id);
}
for (const r of sceneRoots) if (r >= 0 && r < nodes.length) visit(r, body < 0 ? '_than' : null);
if (!parts.some(p => p.triangles > 0)) fail('No geometry in glb file');
console.log(`${parts.length} parts, ${skinJoints.size} skin joints`);

// ---- [3/4] model, [4/4] rig.json
console.log('[3/4] Write model');
fs.mkdirSync(outDir, { recursive: true });
fs.copyFileSync(src, path.join(outDir, 'model.glb'));

console.log('[4/4] Write rig');
const boxes = parts.filter(p => p.bbox).map(p => p.bbox);
const now = new Date().toISOString();
const kind = opt.kind === 'cluster' ? 'cluster' : 'equipment';
const rig = {
  schema: 'innorig/1', id: opt.id || '', name: opt.name || path.basename(src, path.extname(src)), kind,
  model: 'model.glb', units: 'm', up: '+Y', forward: '-Z', created: now, updated: now,
  source: { file: path.basename(src), type: 'glb', generator: gltf.asset?.generator },
  bbox: { min: [0, 1, 2].map(k => Math.min(...boxes.map(b => b.min[k]))), max: [0, 1, 2].map(k => Math.max(...boxes.map(b => b.max[k]))) },
  stats: { elements: parts.filter(p => p.triangles > 0).length, triangles: parts.reduce((s, p) => s + p.triangles, 0), parts: parts.length, points: 0 },
  parts, points: [], issues,
};
fs.writeFileSync(path.join(outDir, 'rig.json'), JSON.stringify(rig, null, 2));
console.log(`RESULT ${JSON.stringify({ ok: true, id: rig.id, name: rig.name, kind, parts: parts.length, triangles: rig.stats.triangles, out: outDir })}`);
