// Stand-in for the IFC -> fragments converter of the 3D viewer (not in the tree).
// Usage: node ifc2frag.mjs <model.ifc|.ifczip> <out.frag>
// Reads the IFC (STEP text) and writes <out>.psets.json (property and quantity sets per element, the
// layout PsetsDataService reads) and <out>.frag, which here is JSON listing the elements
// ({format, schema, source, elements:[{id, guid, type, name, storey}]}) since the stand-in viewer draws
// nothing; storey is the name of the IfcBuildingStorey the element sits in ("" for none).
// Progress on stdout: "[n/4] step", "done/total (...)", "Progress: N%". Errors on stderr, exit code 1.
import fs from 'node:fs';
import path from 'node:path';
import zlib from 'node:zlib';

const [, , input, output] = process.argv;
const fail = msg => { process.stderr.write(`Error: ${msg}\n`); process.exit(1); };
if (!input || !output) fail('usage: node ifc2frag.mjs <model.ifc> <out.frag>');

function readIfcText(file) {
  const buf = fs.readFileSync(file);
  if (buf.length < 4 || buf.readUInt32LE(0) !== 0x04034b50) return buf.toString('latin1');
  // .ifczip: the first .ifc entry of the zip's central directory
  let eocd = buf.length - 22;
  while (eocd >= 0 && buf.readUInt32LE(eocd) !== 0x06054b50) eocd--;
  if (eocd < 0) fail('the .ifczip file is damaged (no zip directory)');
  let p = buf.readUInt32LE(eocd + 16);
  for (let n = buf.readUInt16LE(eocd + 10); n > 0; n--) {
    const method = buf.readUInt16LE(p + 10), size = buf.readUInt32LE(p + 20);
    const nameLen = buf.readUInt16LE(p + 28), extra = buf.readUInt16LE(p + 30), comment = buf.readUInt16LE(p + 32);
    const name = buf.toString('utf8', p + 46, p + 46 + nameLen), local = buf.readUInt32LE(p + 42);
    if (/\.ifc$/i.test(name)) {
      const start = local + 30 + buf.readUInt16LE(local + 26) + buf.readUInt16LE(local + 28);
      const data = buf.subarray(start, start + size);
      return (method === 8 ? zlib.inflateRawSync(data) : data).toString('latin1');
    }
    p += 46 + nameLen + extra + comment;
  }
  fail('the .ifczip file holds no .ifc');
}

// IFC string escapes: \X2\hhhh...\X0\ (UTF-16), \X\hh (ISO 8859-1), '' for '
const decode = s => s.replace(/''/g, "'")
  .replace(/\\X2\\((?:[0-9A-F]{4})+)\\X0\\/gi, (_, h) => String.fromCharCode(...h.match(/.{4}/g).map(x => parseInt(x, 16))))
  .replace(/\\X\\([0-9A-F]{2})/gi, (_, h) => String.fromCharCode(parseInt(h, 16)))
  .replace(/\\S\\(.)/g, (_, c) => String.fromCharCode(c.charCodeAt(0) + 128));

// one STEP argument list: strings, $, *, #refs, numbers, .ENUMS., typed values IFCLABEL('x'), nested lists
function parseArgs(s) {
  let i = 0;
  function value() {
    while (s[i] === ' ' || s[i] === '\n' || s[i] === '\r') i++;
    const c = s[i];
    if (c === "'") {
      let j = i + 1, out = '';
      for (;;) {
        const k = s.indexOf("'", j);
        if (k < 0) { out += s.slice(j); i = s.length; break; }
        if (s[k + 1] === "'") { out += s.slice(j, k + 2); j = k + 2; continue; }
        out += s.slice(j, k); i = k + 1; break;
      }
      return { str: decode(out) };
    }
    if (c === '(') { i++; const list = []; while (s[i] !== ')' && i < s.length) { list.push(value()); while (s[i] === ' ' || s[i] === ',' || s[i] === '\n' || s[i] === '\r') i++; } i++; return list; }
    const m = /^(#\d+|\$|\*|\.[A-Z0-9_]+\.|[-+0-9.Ee]+|[A-Z0-9_]+)/i.exec(s.slice(i, i + 64));
    if (!m) { i++; return null; }
    i += m[0].length;
    const t = m[0];
    if (t[0] === '#') return { ref: +t.slice(1) };
    if (t === '$' || t === '*') return null;
    if (t[0] === '.') return { enum: t.slice(1, -1) };
    if (/^[A-Z]/i.test(t) && s[i] === '(') { i++; const v = value(); while (s[i] !== ')' && i < s.length) i++; i++; return { typed: t.toUpperCase(), v }; }
    return { num: Number(t) };
  }
  const args = [];
  while (i < s.length) { args.push(value()); while (s[i] === ' ' || s[i] === ',' || s[i] === '\n' || s[i] === '\r') i++; }
  return args;
}

const plain = v => v == null ? '' : v.str !== undefined ? v.str : v.num !== undefined ? v.num
  : v.enum !== undefined ? v.enum : v.typed ? plain(v.v) : '';

console.log('[1/4] Đọc file IFC');
if (!fs.existsSync(input)) fail(`file not found: ${input}`);
const text = readIfcText(input);
if (!/^\s*ISO-10303-21;/.test(text)) fail(`${path.basename(input)} is not an IFC (STEP) file`);
const schema = (/FILE_SCHEMA\s*\(\s*\(\s*'([^']*)'/i.exec(text) || [])[1] || '';
const data = text.slice(text.search(/\bDATA;/) + 5);
const ents = new Map();
const rx = /#(\d+)\s*=\s*([A-Z0-9_]+)\s*\(((?:[^';]|'(?:[^']|'')*')*)\)\s*;/gi;
for (let m; (m = rx.exec(data));) ents.set(+m[1], { type: m[2].toUpperCase(), raw: m[3] });
if (ents.size === 0) fail(`${path.basename(input)} holds no IFC entities`);
const args = id => { const e = ents.get(id); if (e && !e.args) e.args = parseArgs(e.raw); return e ? e.args : []; };

console.log('[2/4] Đọc thuộc tính cấu kiện (Psets)');
const psets = {};
const rels = [...ents.entries()].filter(([, e]) => e.type === 'IFCRELDEFINESBYPROPERTIES');
rels.forEach(([id], n) => {
  const a = args(id);
  const def = a[5] && a[5].ref, related = (a[4] || []).map(r => r && r.ref).filter(Boolean);
  const set = ents.get(def);
  if (!set || (set.type !== 'IFCPROPERTYSET' && set.type !== 'IFCELEMENTQUANTITY')) return;
  const sa = args(def), props = {};
  for (const pr of (set.type === 'IFCPROPERTYSET' ? sa[4] : sa[5]) || []) {
    const pe = ents.get(pr && pr.ref); if (!pe) continue;
    const pa = args(pr.ref);
    const val = pe.type === 'IFCPROPERTYSINGLEVALUE' ? plain(pa[2]) : pe.type.startsWith('IFCQUANTITY') ? plain(pa[3]) : '';
    if (val !== '') props[plain(pa[0])] = val;
  }
  if (Object.keys(props).length === 0) return;
  for (const el of related) ((psets[el] ||= {})[plain(sa[2]) || 'Pset'] = Object.assign((psets[el] || {})[plain(sa[2])] || {}, props));
  if ((n + 1) % 200 === 0 || n + 1 === rels.length) console.log(`${n + 1}/${rels.length} (quan hệ thuộc tính)`);
});

console.log('[3/4] Dựng hình học 3D (.frag)');
// element -> the spatial structure it is contained in, or the whole it is a part of (IfcRelAggregates)
const within = new Map();
for (const [id, e] of ents) {
  const [from, to] = e.type === 'IFCRELCONTAINEDINSPATIALSTRUCTURE' ? [5, 4] : e.type === 'IFCRELAGGREGATES' ? [4, 5] : [];
  if (from === undefined) continue;
  const a = args(id);
  for (const r of a[to] || []) if (r && r.ref && a[from] && a[from].ref) within.set(r.ref, a[from].ref);
}
const storeyOf = id => {
  for (let up = within.get(id), n = 0; up && n < 32; up = within.get(up), n++)
    if (ents.get(up)?.type === 'IFCBUILDINGSTOREY') return plain(args(up)[2]);
  return '';
};
const elements = [];
const all = [...ents.keys()];
all.forEach((id, n) => {
  const e = ents.get(id);
  if (!/^IFC/.test(e.type) || e.type.startsWith('IFCREL') || !/^\s*'[0-9A-Za-z_$]{22}'/.test(e.raw)) return;
  const a = args(id);
  if (a.length < 7 || !(a[5] && a[5].ref)) return;   // products: they have an object placement
  elements.push({ id, guid: plain(a[0]), type: e.type, name: plain(a[2]), storey: String(storeyOf(id)) });
  if (n % 5000 === 0) console.log(`Progress: ${Math.round(100 * n / all.length)}%`);
});
console.log('Progress: 100%');

console.log('[4/4] Ghi file .frag + .psets.json');
fs.mkdirSync(path.dirname(path.resolve(output)), { recursive: true });
fs.writeFileSync(output.replace(/\.frag$/i, '') + '.psets.json', JSON.stringify(psets));
fs.writeFileSync(output, JSON.stringify({ format: 'galvofen-frag-standin/1', schema, source: path.basename(input), elements }));
console.log(`${elements.length} cấu kiện, ${Object.keys(psets).length} có thuộc tính`);
