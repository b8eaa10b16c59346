// Stand-in for the 3D View's material module core (mat/mat-core.js), run in Jint by MatJs and in the page.
// Defines globalThis.__beltarixMatTP.v: material normalising, ids, classes and the project-document
// form (v2: {v:2, mats, map, elem, site}). The bundled library itself is added by mat-schema.js.
(function (root) {
  'use strict';
  var CLS = { concrete: /bê tông|be tong|concrete|vữa|vua/i, masonry: /gạch|gach|brick|block|xây/i, metal: /thép|thep|steel|nhôm|nhom|kim loại|metal/i,
    wood: /gỗ|go\b|wood|ván/i, glass: /kính|kinh|glass/i, stone: /đá|da\b|stone|granite|marble/i, paint: /sơn|son\b|bả|paint/i,
    fabric: /vải|lưới|fabric|mesh/i, grass: /cỏ|grass/i, water: /nước|water/i, roof: /mái|tôn|ngói|roof/i };
  var seq = 0;
  var V = {
    LIB: [], LIB_BY: new Map(), LIB_GROUP_NAME: {},
    clone: function (o) { return JSON.parse(JSON.stringify(o)); },
    newId: function () { seq++; return 'm' + Date.now().toString(36) + seq.toString(36); },
    clsOf: function (name) { for (var k in CLS) if (CLS[k].test(String(name || ''))) return k; return 'generic'; },
    normMat: function (m) {
      m = m && typeof m === 'object' ? m : {};
      var shade = /^#[0-9a-f]{6}$/i.test(String(m.g && m.g.shade || '')) ? m.g.shade.toLowerCase() : '#b9b5ad';
      return { id: String(m.id || V.newId()), name: String(m.name || 'Vật liệu').trim(), lib: String(m.lib || ''), cls: String(m.cls || V.clsOf(m.name)),
        g: { shade: shade, cfg: (m.g && m.g.cfg) || { pat: 'auto', c: '#000000' } },
        a: { color: (m.a && m.a.color) || shade, proc: (m.a && m.a.proc) || '', rough: typeof (m.a && m.a.rough) === 'number' ? m.a.rough : 0.92 } };
    },
    // A stored document of either form (v1 {mats}, v2 {v:2, mats, map, elem, site}) to the working form.
    libFromStore: function (d) { return d && typeof d === 'object' ? d : null; },
    libToV2: function (d) { return { v: 2, mats: d.mats || [], map: d.map || {}, elem: d.elem || {}, site: d.site || {} }; },
    addLib: function (grp, grpName, list) {
      V.LIB_GROUP_NAME[grp] = grpName;
      list.forEach(function (e) { var x = { key: e[0], grp: grp, m: V.normMat({ id: e[0], name: e[1], g: { shade: e[2] } }) }; V.LIB.push(x); V.LIB_BY.set(x.key, x); });
    }
  };
  root.__beltarixMatTP = { v: V };
})(globalThis);
