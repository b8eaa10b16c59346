// Stand-in for the 3D View's bundled material library (mat/mat-schema.js): a small catalogue by group,
// registered into globalThis.__beltarixMatTP.v (see mat-core.js).
(function (root) {
  'use strict';
  var V = root.__beltarixMatTP.v;
  V.addLib('concrete', 'Bê tông, vữa', [['be-tong', 'Bê tông', '#b9b5ad'], ['be-tong-lot', 'Bê tông lót', '#a8a49c'], ['vua-xi-mang', 'Vữa xi măng', '#c9c0ae']]);
  V.addLib('masonry', 'Khối xây', [['gach-dac', 'Gạch đặc', '#b5651d'], ['gach-ong', 'Gạch ống', '#c1703a'], ['gach-block', 'Gạch block', '#9e9e9e']]);
  V.addLib('metal', 'Kim loại', [['thep', 'Thép', '#8a96a3'], ['nhom', 'Nhôm', '#c0c6cc'], ['ton', 'Tôn lợp', '#7f8c8d']]);
  V.addLib('finish', 'Hoàn thiện', [['son-trang', 'Sơn trắng', '#f3f1ec'], ['gach-op-lat', 'Gạch ốp lát', '#e2dccf'], ['thach-cao', 'Tấm thạch cao', '#eeeeee']]);
  V.addLib('other', 'Khác', [['go', 'Gỗ', '#a0785a'], ['kinh', 'Kính', '#a9cfe0'], ['chong-tham', 'Màng chống thấm', '#3f6f8f'], ['cach-nhiet', 'Bông cách nhiệt', '#efdf8c']]);
})(globalThis);
