// Stand-in for the 3D View's family runner (fam/fam-core.js), run in Jint by EvnovikJs and in the page.
// It solves a family file (innofamily/3) for one set of type values: parameter values and formulas,
// rules, reference-plane positions from the origin/driven planes and the dimensions, then extrudes
// each solid between its two planes. Plain geometry only: arc vertices are taken as corners.
// Every entry point returns a JSON string. Lengths in results are metres.
(function (root) {
  'use strict';
  var fams = {};
  var UNITS = { mm: 0.001, cm: 0.01, m: 1 };

  function err(code, message) { return { ok: false, error: { code: code, message: message, level: 'error' } }; }
  function out(o) { return JSON.stringify(o); }
  function arr(x) { return Object.prototype.toString.call(x) === '[object Array]' ? x : []; }
  function str(x) { return typeof x === 'string' ? x : (x === undefined || x === null ? '' : String(x)); }
  function pairOf(a) { return a === 'x' ? ['y', 'z'] : a === 'y' ? ['x', 'z'] : ['x', 'y']; }

  // Expression text to JS: units become factors in file units, '=' and '<>' compare, and/or/not are logic words.
  function toJs(src, lenK) {
    var s = str(src).replace(/(^|[^A-Za-z_0-9.])(\d+(?:[.,]\d+)?)\s*(mm|cm|m)\b/g, function (_, pre, n, u) {
      return pre + '(' + parseFloat(n.replace(',', '.')) * UNITS[u] / lenK + ')';
    });
    s = s.replace(/<>/g, '!=').replace(/([^<>!=])=(?!=)/g, '$1==');
    s = s.replace(/\bif\s*\(/g, '__if(');
    s = s.replace(/\band\b/g, '&&').replace(/\bor\b/g, '||').replace(/\bnot\b/g, '!');
    return s;
  }

  var LIB = {
    __if: function (c, a, b) { return c ? a : b; }, min: Math.min, max: Math.max, abs: Math.abs, sqrt: Math.sqrt,
    round: Math.round, floor: Math.floor, ceil: Math.ceil, pi: Math.PI,
    sin: function (d) { return Math.sin(d * Math.PI / 180); }, cos: function (d) { return Math.cos(d * Math.PI / 180); },
    tan: function (d) { return Math.tan(d * Math.PI / 180); }
  };

  function compile(src, lenK) {
    var js = toJs(src, lenK);
    return function (env) {
      var names = [], vals = [];
      for (var k in LIB) { names.push(k); vals.push(LIB[k]); }
      for (var e in env) if (!LIB.hasOwnProperty(e)) { names.push(e); vals.push(env[e]); }
      /* jshint evil: true */
      var f = Function.apply(null, names.concat(['return (' + js + ');']));
      return f.apply(null, vals);
    };
  }

  function evalIn(f, src, env) {
    var s = str(src).trim();
    if (s.length === 0) return undefined;
    return compile(s, f.lenK)(env);
  }

  // Parameter values (file units): type input, instance input, defaults, then formulas until stable.
  function values(f, input, inst) {
    var env = {}, i, p;
    for (i = 0; i < f.params.length; i++) {
      p = f.params[i];
      var v = p.by === 'instance' && inst && inst.hasOwnProperty(p.key) ? inst[p.key]
            : input && input.hasOwnProperty(p.key) ? input[p.key] : p['default'];
      if (typeof v === 'string' && p.data !== 'text' && p.data !== 'choice' && p.data !== 'material') {
        try { v = evalIn(f, v, {}); } catch (e) { v = parseFloat(v); }
      }
      env[p.key] = v;
    }
    for (var pass = 0; pass < f.params.length + 1; pass++) {
      var changed = false;
      for (i = 0; i < f.params.length; i++) {
        p = f.params[i];
        if (!p.formula) continue;
        var nv;
        try { nv = evalIn(f, p.formula, env); } catch (e) { nv = undefined; }
        if (nv !== env[p.key]) { env[p.key] = nv; changed = true; }
      }
      if (!changed) break;
    }
    return env;
  }

  function checks(f, env) {
    var issues = [], i;
    for (i = 0; i < f.params.length; i++) {
      var p = f.params[i], v = env[p.key];
      if (typeof v !== 'number') continue;
      if (!isFinite(v)) issues.push({ level: 'error', code: 'TS01', message: 'Tham số ' + p.name + ' không tính được.' });
      else if (typeof p.min === 'number' && v < p.min) issues.push({ level: 'error', code: 'TS02', message: p.name + ' nhỏ hơn ' + p.min + '.' });
      else if (typeof p.max === 'number' && v > p.max) issues.push({ level: 'error', code: 'TS03', message: p.name + ' lớn hơn ' + p.max + '.' });
    }
    for (i = 0; i < f.rules.length; i++) {
      var r = f.rules[i], ok;
      try { ok = !!evalIn(f, r.must, env); } catch (e) { ok = false; }
      if (!ok) issues.push({ level: r.level === 'warn' ? 'warn' : 'error', code: 'QT', message: str(r.msg) || ('Không thoả: ' + r.must) });
    }
    return issues;
  }

  // Plane positions (m): origins at 0, the driven plane at L, then spans and equal runs until stable.
  function solve(f, env, L) {
    var pos = {}, planes = f.planes, i, d;
    for (i = 0; i < planes.length; i++) {
      if (planes[i].origin) pos[planes[i].id] = 0;
      else if (planes[i].driven) pos[planes[i].id] = L;
    }
    function num(src) { var v = evalIn(f, src, env); return typeof v === 'number' && isFinite(v) ? v * f.lenK : NaN; }
    for (var pass = 0; pass < 50; pass++) {
      var progress = false;
      for (i = 0; i < f.dims.length; i++) {
        d = f.dims[i];
        if (d.eq) {
          var run = arr(d.eq), known = [], j;
          for (j = 0; j < run.length; j++) if (pos.hasOwnProperty(run[j])) known.push(j);
          if (known.length === run.length || run.length < 2) continue;
          var gap = NaN;
          if (known.length >= 2) gap = (pos[run[known[1]]] - pos[run[known[0]]]) / (known[1] - known[0]);
          else if (known.length === 1) {
            for (var k = 0; k < f.dims.length; k++) {
              var s = f.dims[k];
              if (s.eq) continue;
              if (s.from === run[0] && s.to === run[run.length - 1]) gap = num(s.value) / (run.length - 1);
              else if (s.to === run[0] && s.from === run[run.length - 1]) gap = -num(s.value) / (run.length - 1);
            }
          }
          if (!isFinite(gap) || known.length === 0) continue;
          for (j = 0; j < run.length; j++) if (!pos.hasOwnProperty(run[j])) { pos[run[j]] = pos[run[known[0]]] + (j - known[0]) * gap; progress = true; }
        } else {
          var hasF = pos.hasOwnProperty(d.from), hasT = pos.hasOwnProperty(d.to);
          if (hasF === hasT) continue;
          var v = num(d.value);
          if (!isFinite(v)) continue;
          if (hasF) pos[d.to] = pos[d.from] + v; else pos[d.from] = pos[d.to] - v;
          progress = true;
        }
      }
      if (!progress) break;
    }
    return pos;
  }

  function point(f, env, pos, n, axU, axV) {
    var u, v, du = 0, dv = 0;
    if (Object.prototype.toString.call(n) === '[object Array]') { u = n[0]; v = n[1]; }
    else if (n && n.arc) return point(f, env, pos, n.arc.c, axU, axV);
    else if (n && n.at) {
      u = n.at[0]; v = n.at[1];
      var d = arr(n.d);
      if (d.length > 0) du = (evalIn(f, d[0], env) || 0) * f.lenK;
      if (d.length > 1) dv = (evalIn(f, d[1], env) || 0) * f.lenK;
    }
    if (!pos.hasOwnProperty(u) || !pos.hasOwnProperty(v)) throw new Error('Đỉnh bám mặt chưa định vị được: ' + u + ', ' + v + '.');
    return [pos[u] + du, pos[v] + dv];
  }

  function loopOf(f, env, pos, node) {
    if (node === 'sketch') return [[0, 0], [2, 0], [2, 2], [0, 2]];
    if (node && node.circle) {
      var c = point(f, env, pos, node.circle.c), r = (evalIn(f, node.circle.r, env) || 0) * f.lenK, pts = [];
      for (var i = 0; i < 24; i++) pts.push([c[0] + r * Math.cos(i * Math.PI / 12), c[1] + r * Math.sin(i * Math.PI / 12)]);
      return pts;
    }
    return arr(node).map(function (x) { return point(f, env, pos, x); });
  }

  function area(p) { var a = 0; for (var i = 0; i < p.length; i++) { var q = p[(i + 1) % p.length]; a += p[i][0] * q[1] - q[0] * p[i][1]; } return a / 2; }
  function perim(p) { var s = 0; for (var i = 0; i < p.length; i++) { var q = p[(i + 1) % p.length]; s += Math.sqrt(Math.pow(q[0] - p[i][0], 2) + Math.pow(q[1] - p[i][1], 2)); } return s; }
  function ext(p, k) { var lo = Infinity, hi = -Infinity; for (var i = 0; i < p.length; i++) { lo = Math.min(lo, p[i][k]); hi = Math.max(hi, p[i][k]); } return hi - lo; }

  function build(key, input, inst, L) {
    var f = fams[key];
    if (!f) return err('TV03', 'Thư viện chưa chuẩn bị.');
    var env = values(f, input, inst), issues = checks(f, env), pos = solve(f, env, L || 0), solids = [];
    for (var i = 0; i < f.solids.length; i++) {
      var s = f.solids[i];
      if (s.when) { var on; try { on = !!evalIn(f, s.when, env); } catch (e) { on = true; } if (!on) continue; }
      var axis = (f.axisOf[s.from] || f.axisOf[s.to] || 'z'), uv = pairOf(axis);
      if (!pos.hasOwnProperty(s.from) || !pos.hasOwnProperty(s.to)) { issues.push({ level: 'error', code: 'HH01', message: 'Khối ' + s.id + ': mặt ' + s.from + ' hoặc ' + s.to + ' chưa định vị được.' }); continue; }
      var loops = [];
      try {
        loops.push({ kind: 'solid', pts: loopOf(f, env, pos, s.profile) });
        var holes = arr(s.holes);
        for (var h = 0; h < holes.length; h++) loops.push({ kind: 'hole', pts: loopOf(f, env, pos, holes[h]) });
      } catch (e) { issues.push({ level: 'error', code: 'HH02', message: 'Khối ' + s.id + ': ' + e.message }); continue; }
      solids.push({ id: s.id, name: str(s.name), kind: s.kind === 'void' ? 'void' : 'solid', cuts: str(s.cuts), axis: axis, u: uv[0], v: uv[1],
        fromPlane: s.from, toPlane: s.to, from: pos[s.from], to: pos[s.to], loops: loops, inPlan: !(s.show && s.show.plan === false),
        circle: !!(s.profile && s.profile.circle) });
    }
    var lines = [];
    arr(f.lines).forEach(function (l) {
      if (l.when) { var on; try { on = !!evalIn(f, l.when, env); } catch (e) { on = true; } if (!on) return; }
      var front = l.view === 'front', pts = [];
      try {
        arr(l.path).forEach(function (n) {
          var q = point(f, env, pos, n);
          pts.push(front ? [q[0], 0, q[1]] : [q[0], q[1], 0]);
        });
      } catch (e) { issues.push({ level: 'warn', code: 'NK01', message: 'Nét ' + l.id + ': ' + e.message }); return; }
      lines.push({ id: l.id, name: str(l.name), view: front ? 'front' : 'plan', sub: str(l.sub), closed: !!l.closed, pts: pts });
    });
    if (solids.length === 0 && !issues.some(function (x) { return x.level === 'error'; }))
      issues.push({ level: 'error', code: 'HH03', message: 'Không dựng được khối nào.' });
    return { f: f, env: env, pos: pos, solids: solids, lines: lines, issues: issues, ok: !issues.some(function (x) { return x.level === 'error'; }) };
  }

  root.__famPrepare = function (key, json, tplJson) {
    var doc, tpl;
    try { doc = JSON.parse(json); } catch (e) { return out(err('TV01', 'Tệp thư viện không đọc được: ' + e.message)); }
    try { tpl = JSON.parse(tplJson || '{}'); } catch (e) { tpl = {}; }
    var units = doc.units || {}, lenK = UNITS[units.length] || 0.001;
    var planes = arr(tpl.planes).concat(arr(doc.planes)), axisOf = {}, warns = [], i;
    for (i = 0; i < planes.length; i++) axisOf[planes[i].id] = planes[i].axis;
    var f = { lenK: lenK, params: arr(doc.params).filter(function (p) { return p && p.key; }), planes: planes, axisOf: axisOf,
      dims: arr(doc.dims), solids: arr(doc.solids), rules: arr(doc.rules), lines: arr(doc.lines) };
    var seen = {};
    for (i = 0; i < f.params.length; i++) {
      if (seen[f.params[i].key]) return out(err('TS04', 'Tham số "' + f.params[i].key + '" trùng khoá.'));
      seen[f.params[i].key] = true;
      if (f.params[i].formula) { try { toJs(f.params[i].formula, lenK); } catch (e) { return out(err('TS05', 'Công thức của ' + f.params[i].key + ' lỗi.')); } }
    }
    for (i = 0; i < f.dims.length; i++) {
      var d = f.dims[i], refs = d.eq ? arr(d.eq) : [d.from, d.to];
      for (var j = 0; j < refs.length; j++) if (!axisOf[refs[j]]) return out(err('MA02', 'Kích thước ' + d.id + ' nối tới mặt "' + refs[j] + '" không có.'));
    }
    for (i = 0; i < f.solids.length; i++)
      if (!axisOf[f.solids[i].from] || !axisOf[f.solids[i].to]) warns.push({ level: 'warn', code: 'HH04', message: 'Khối ' + f.solids[i].id + ' nối tới mặt không có.' });
    fams[key] = f;
    return out({ ok: true, warns: warns, lenK: lenK, angK: Math.PI / 180, instRules: [] });
  };

  root.__famDrop = function (key) { delete fams[key]; return 'true'; };

  root.__famValues = function (key, input, inst, L) {
    var f = fams[key];
    if (!f) return out(err('TV03', 'Thư viện chưa chuẩn bị.'));
    var env = values(f, JSON.parse(input || '{}'), inst ? JSON.parse(inst) : null), active = {};
    for (var i = 0; i < f.params.length; i++) {
      var p = f.params[i];
      if (!p.when) continue;
      try { active[p.key] = !!evalIn(f, p.when, env); } catch (e) { active[p.key] = true; }
    }
    return out({ ok: true, env: env, active: active, issues: checks(f, env) });
  };

  root.__famShape = function (key, input, inst, L) {
    var r = build(key, JSON.parse(input || '{}'), inst ? JSON.parse(inst) : null, L);
    if (r.error) return out(r);
    return out({ ok: r.ok, pos: r.pos, solids: r.solids, lines: r.lines, issues: r.issues });
  };

  // Section of the main solid across its extrusion axis, and the plan outline of every solid.
  root.__famGeometry = function (key, input, inst, L) {
    var r = build(key, JSON.parse(input || '{}'), inst ? JSON.parse(inst) : null, L);
    if (r.error) return out(r);
    var loops = [], main = null;
    r.solids.forEach(function (s) {
      if (s.kind === 'solid' && !main) main = s;
      if (s.axis === 'z') s.loops.forEach(function (l) { loops.push({ kind: s.kind === 'void' ? 'void' : l.kind, pts: l.pts }); });
      else {
        var o = s.loops[0].pts, across = s.axis === 'x' ? 0 : 1, lo = Infinity, hi = -Infinity;
        o.forEach(function (p) { lo = Math.min(lo, p[0]); hi = Math.max(hi, p[0]); });
        var a = Math.min(s.from, s.to), b = Math.max(s.from, s.to);
        loops.push({ kind: s.kind, pts: across === 0 ? [[a, lo], [b, lo], [b, hi], [a, hi]] : [[lo, a], [hi, a], [hi, b], [lo, b]] });
      }
    });
    var res = { ok: r.ok, solids: r.solids.length, loops: loops, issues: r.issues };
    if (main) {
      var outer = main.loops[0].pts, a2 = Math.abs(area(outer));
      main.loops.slice(1).forEach(function (l) { a2 -= Math.abs(area(l.pts)); });
      res.sectionArea = a2; res.sectionPerimeter = perim(outer); res.sectionX = ext(outer, 0); res.sectionY = ext(outer, 1);
      res.sectionD = main.circle ? res.sectionX : null;
    }
    return out(res);
  };
})(this);
