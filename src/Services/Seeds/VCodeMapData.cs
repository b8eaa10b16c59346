/*
 * Holds a built-in catalogue as one verbatim text block in `_data`, with one row per line and six
 * pipe-separated fields. Row codes start with V, M or N. Alongside it sit five static string-keyed
 * collections: single rows by alias, by a name-and-unit key and by code, every row for each
 * name-and-unit key, and a set of name-and-unit keys. C# allows these `static readonly` fields,
 * which have no initializers, to be assigned only while the type is initialized. After that the
 * references are fixed, but the dictionaries and set they point to remain mutable. The class is
 * internal and partial, so it is reachable only inside its assembly and may be declared in several
 * files.
 */
using System.Collections.Generic;

namespace GalvoFen.Services.Seeds;

internal static partial class VCodeMapData
{
    /// <summary>
    /// Maps one alias string to one row. In `_data`, aliases sit in a row's second field, separated
    /// by ';', and that field is empty in most rows (for example `V01010||Xi măng`). The same alias
    /// text can occur in more than one row: "Cần cẩu 50 t" is listed under both M11150 and M11350,
    /// and M11225 lists "Cần cẩu 25 t" twice. A Dictionary keeps one value per key, so a lookup
    /// here yields at most one row for such text. An alias can also equal another row's name. Alias
    /// "Nước" of V04010 (unit lít) matches the name "Nước" of V04030 (unit m³), so alias and name
    /// lookups can land on different rows.
    /// </summary>
    private static readonly Dictionary<string, Row> _byAlias;
    /// <summary>
    /// Maps one name-and-unit key to one row, so a key shared by several rows resolves to just one
    /// of them. For example, the name "Cát" with unit m³ belongs to six rows: V02022, V02023,
    /// V02031, V02032, V02033 and V02050. V02023 counts because its name field is "Cát" even though
    /// it carries aliases. Pairing the name with the unit matters because names alone repeat across
    /// units: "Tà vẹt gỗ" is m³ in V13270 but kg in V13430, and "Gioăng cao su" is kg in V13420 but
    /// m in V25390. With the unit, each of those forms two distinct keys.
    /// </summary>
    private static readonly Dictionary<string, Row> _byNameUnit;
    /// <summary>
    /// Maps one name-and-unit key to a list, so every row sharing a key can be kept instead of one
    /// winner. With the data in `_data`, lists for these keys would hold more than one row:
    /// "Cát"/m³ (six rows), "Que hàn"/kg (V13390 and V14410), "Nhựa đường"/kg (V24110 and V29110),
    /// "Bấc thấm"/m (V25150 and V25152), "Dây điện"/m (V44580 and V45070) and "Thiết bị đo độ
    /// dày"/ca (M66221 and M66252). A key such as "Xi măng PCB30"/kg matches only V01020, so its
    /// list would have one element.
    /// </summary>
    private static readonly Dictionary<string, List<Row>> _byNameUnitAll;
    /// <summary>
    /// A set of name-and-unit key strings. A HashSet stores each key once, and `Add` returns false
    /// for a key already present, so membership is a yes/no test with no row attached. Against the
    /// rows in `_data`, the keys that map to more than one row include "Cát"/m³, "Que hàn"/kg and
    /// "Dây điện"/m, while "Cát vàng"/m³ maps to V02010 and V02021. Keys such as "Tà vẹt gỗ" split
    /// by unit into m³ and kg, and each half then matches a single row.
    /// </summary>
    private static readonly HashSet<string> _ambiguousNameUnit;
    /// <summary>
    /// Maps a row code, the first field of each line in `_data`, to its row. Codes are a capital
    /// letter followed by five digits, such as V01010, M11105 or N02010. The group code in the
    /// fifth field cannot be derived by cutting the row code short. V01010 belongs to V01, V04010
    /// to V040, V06000 to V060, and V10210 to V101 rather than V102, while M rows use
    /// three-character groups such as M11. Different group codes can also share one group name:
    /// V161 and V162 are both "Cáp và phụ kiện", and V071 through V074 are all "Ngói".
    /// </summary>
    private static readonly Dictionary<string, Row> _byCode;

    /// <summary>
    /// Each line is code|aliases|name|unit|groupCode|groupName, for example `V02023|Cát nghiền;Cát
    /// xây;...|Cát|m³|V02|Cát`. The aliases field is often empty, leaving `||` after the code.
    /// Because this is a verbatim literal, the text starts with a line break after the opening
    /// quote, every row keeps its leading indentation spaces, and the last row ends with no line
    /// break. Doubled quotes stand for one quote character, as in the V14722 name `12"" × 250mm`.
    /// Units use superscript characters (m³, m²), so they differ from "m3" as text. Names use ','
    /// as the decimal separator ("0,65 m³") and may contain '-', '÷' and ';'-free text, but never
    /// '|', which would shift the fields. M rows use unit "ca" and N rows use "công".
    /// </summary>
    private const string _data = @"
            V01010||Xi măng|kg|V01|Xi măng
            V01011||Xi măng|kg|V01|Xi măng
            V01020||Xi măng PCB30|kg|V01|Xi măng
            V01030||Xi măng PCB40|kg|V01|Xi măng
            V01040||Xi măng PC30|kg|V01|Xi măng
            V01050||Xi măng PC40|kg|V01|Xi măng
            V01060||Xi măng trắng|kg|V01|Xi măng
            V02010||Cát vàng|m³|V02|Cát
            V02020||Cát vàng - cát có mô đun độ lớn Mₗ > 2|m³|V02|Cát
            V02021||Cát vàng|m³|V02|Cát
            V02022||Cát|m³|V02|Cát
            V02023|Cát nghiền;Cát xây;Cát vàng xây tô;Manufactured sand;Cát nhân tạo|Cát|m³|V02|Cát
            V02030||Cát mịn - cát có mô đun độ lớn Mₗ = 1,5 ÷ 2,0|m³|V02|Cát
            V02031||Cát|m³|V02|Cát
            V02032||Cát|m³|V02|Cát
            V02033||Cát|m³|V02|Cát
            V02040||Cát mịn - cát có mô đun độ lớn Mₗ = 0,7 ÷ 1,4|m³|V02|Cát
            V02041||Cát xây|m³|V02|Cát
            V02042||Cát mịn|m³|V02|Cát
            V02050||Cát|m³|V02|Cát
            V02060||Cát sạn|m³|V02|Cát
            V03110||Đá dăm 0.5x1 cm|m³|V031|Đá dăm cấp phối bê tông
            V03120||Đá dăm 1x2 cm|m³|V031|Đá dăm cấp phối bê tông
            V03121||Đá dăm|m³|V031|Đá dăm cấp phối bê tông
            V03130||Đá dăm 2x4 cm|m³|V031|Đá dăm cấp phối bê tông
            V03140||Đá dăm 4x6 cm|m³|V031|Đá dăm cấp phối bê tông
            V03210||Đá 2,36÷4,75 (mm)|m³|V032|Đá cấp phối nhựa đường
            V03220||Đá 4,75÷9,5 (mm)|m³|V032|Đá cấp phối nhựa đường
            V03221||Đá < 9,5mm|m³|V032|Đá cấp phối nhựa đường
            V03230||Đá 9,5÷12,5 (mm)|m³|V032|Đá cấp phối nhựa đường
            V03240||Đá 12,5÷19 (mm)|m³|V032|Đá cấp phối nhựa đường
            V03250||Đá 0,15÷0,5|m³|V032|Đá cấp phối nhựa đường
            V03260||Đá 0,5÷1,0|m³|V032|Đá cấp phối nhựa đường
            V03270||Đá 0,5÷1,6|m³|V032|Đá cấp phối nhựa đường
            V03280||Đá 0,5÷2|m³|V032|Đá cấp phối nhựa đường
            V03310||Đá 0,5x1|m³|V033|Đá cấp phối mặt đường
            V03320||Đá 1x2|m³|V033|Đá cấp phối mặt đường
            V03330||Đá 2x4|m³|V033|Đá cấp phối mặt đường
            V03340||Đá 4x6|m³|V033|Đá cấp phối mặt đường
            V03410||Đá dăm Dmax≤4|m³|V034|Đá cấp phối nền móng
            V03420||Đá dăm Dmax≤6|m³|V034|Đá cấp phối nền móng
            V03421||Cấp phối đá dăm Dmax≤6|m³|V034|Đá cấp phối nền móng
            V03430||Đá dăm Dmax>6|m³|V034|Đá cấp phối nền móng
            V03440||Cấp phối đá dăm|m³|V034|Đá cấp phối nền móng
            V03450||Cấp phối đá dăm lớp trên|m³|V034|Đá cấp phối nền móng
            V03460||Cấp phối đá dăm lớp dưới|m³|V034|Đá cấp phối nền móng
            V03510||Đá dăm|m³|V035|Đá dăm chèn
            V03511||Đá dăm chèn|m³|V035|Đá dăm chèn
            V03520||Đá 5-15mm|m³|V035|Đá dăm chèn
            V03530||Đá 60-80mm|m³|V035|Đá dăm chèn
            V03610||Đá hộc|m³|V036|Đá hộc – đá lớn – sỏi
            V03611||Đá hộc xếp rọ|m³|V036|Đá hộc – đá lớn – sỏi
            V03710||Đá miếng 10x20x30cm|m³|V037|Đá xây (đá miếng, đá chẻ)
            V03720||Đá chẻ 10x10x20cm|viên|V037|Đá xây (đá miếng, đá chẻ)
            V03730||Đá chẻ 20x20x25cm|viên|V037|Đá xây (đá miếng, đá chẻ)
            V03740||Đá chẻ 15x20x25cm|viên|V037|Đá xây (đá miếng, đá chẻ)
            V04010|Nước;Nước thi công;Nước tưới ẩm bề mặt|Nước|lít|V040|Nước
            V04020||Nước thi công|m³|V040|Nước
            V04030||Nước|m³|V040|Nước
            V04031||Nước ngọt|m³|V040|Nước
            V05110||Phụ gia|kg|V051|Phụ gia bê tông/vữa
            V05120||Phụ gia dẻo|lít|V051|Phụ gia bê tông/vữa
            V05121||Phụ gia dẻo hóa|kg|V051|Phụ gia bê tông/vữa
            V05130||Phụ gia siêu dẻo|kg|V051|Phụ gia bê tông/vữa
            V05140||Phụ gia Poly (Polycarboxylate)|kg|V051|Phụ gia bê tông/vữa
            V05150||Phụ gia trương nở|kg|V051|Phụ gia bê tông/vữa
            V05160||Phụ gia kháng trương nở|lít|V051|Phụ gia bê tông/vữa
            V05210||Vôi cục|kg|V052|Vôi - Phèn chua
            V05220||Vôi|kg|V052|Vôi - Phèn chua
            V05230||Phèn chua|kg|V052|Vôi - Phèn chua
            V05310|Xỉ lò cao S95;Xỉ hạt lò cao nghiền mịn;GGBS S95;Ground granulated blast furnace slag|Xỉ lò cao S95|kg|V053|Khoáng phụ trộn (xỉ, tro, bột)
            V05320|Tro bay;Fly ash;Phụ gia khoáng tro bay|Tro bay|kg|V053|Khoáng phụ trộn (xỉ, tro, bột)
            V05410||Bột thạch anh|kg|V054|Vữa chịu axit
            V05420||Cát thạch anh|kg|V054|Vữa chịu axit
            V05430||Thuỷ tinh nước|kg|V054|Vữa chịu axit
            V05440||Thuốc trừ sâu|kg|V054|Vữa chịu axit
            V05510||Lưới thủy tinh|m²|V055|Lưới gia cố tường
            V06000||Gạch vỡ|m³|V060|Gạch vỡ
            V06110||Gạch đất sét nung 6,5x10,5x22cm|viên|V061|Gạch đất sét nung
            V06120||Gạch đất sét nung 5x10x20cm|viên|V061|Gạch đất sét nung
            V06130||Gạch đất sét nung 4,5x9x19cm|viên|V061|Gạch đất sét nung
            V06140||Gạch đất sét nung 4x8x19cm|viên|V061|Gạch đất sét nung
            V06210||Gạch ống 10x10x20cm|viên|V062|Gạch ống
            V06220||Gạch thẻ 5x10x20cm|viên|V062|Gạch ống
            V06230||Gạch ống 8x8x19cm|viên|V062|Gạch ống
            V06240||Gạch thẻ 4x8x19cm|viên|V062|Gạch ống
            V06250||Gạch ống 9x9x19cm|viên|V062|Gạch ống
            V06310||Gạch rỗng 6 lỗ 10x15x22cm|viên|V063|Gạch rỗng
            V06320||Gạch rỗng 6 lỗ 10x13,5x22cm|viên|V063|Gạch rỗng
            V06330||Gạch rỗng 6 lỗ 8,5x13x20cm|viên|V063|Gạch rỗng
            V06411||Gạch bê tông 9,5x6x20cm|viên|V064|Gạch bê tông
            V06412||Gạch bê tông 10x6x21cm|viên|V064|Gạch bê tông
            V06413||Gạch bê tông 10,5x6x22cm|viên|V064|Gạch bê tông
            V06414||Gạch bê tông 10,5x13x22cm|viên|V064|Gạch bê tông
            V06415||Gạch bê tông 11,5x19x24cm|viên|V064|Gạch bê tông
            V06416||Gạch bê tông 11,5x9x24cm|viên|V064|Gạch bê tông
            V06417||Gạch bê tông 15x20x30cm|viên|V064|Gạch bê tông
            V06421||Gạch bê tông 8x13x39cm|viên|V064|Gạch bê tông
            V06422||Gạch bê tông 10x13x39cm|viên|V064|Gạch bê tông
            V06423||Gạch bê tông 12x13x39cm|viên|V064|Gạch bê tông
            V06424||Gạch bê tông 14x13x39cm|viên|V064|Gạch bê tông
            V06425||Gạch bê tông 15x13x39cm|viên|V064|Gạch bê tông
            V06426||Gạch bê tông 17x13x39cm|viên|V064|Gạch bê tông
            V06427||Gạch bê tông 20x13x39cm|viên|V064|Gạch bê tông
            V06431||Gạch bê tông 9x15x39cm|viên|V064|Gạch bê tông
            V06432||Gạch bê tông 10x15x39cm|viên|V064|Gạch bê tông
            V06433||Gạch bê tông 13x15x39cm|viên|V064|Gạch bê tông
            V06434||Gạch bê tông 15x15x39cm|viên|V064|Gạch bê tông
            V06435||Gạch bê tông 17x15x39cm|viên|V064|Gạch bê tông
            V06436||Gạch bê tông 20x15x39cm|viên|V064|Gạch bê tông
            V06441||Gạch bê tông 10x19x39cm|viên|V064|Gạch bê tông
            V06442||Gạch bê tông 12x19x39cm|viên|V064|Gạch bê tông
            V06443||Gạch bê tông 15x19x39cm|viên|V064|Gạch bê tông
            V06444||Gạch bê tông 19x19x39cm|viên|V064|Gạch bê tông
            V06451||Gạch bê tông 10x20x40cm|viên|V064|Gạch bê tông
            V06452||Gạch bê tông 15x20x40cm|viên|V064|Gạch bê tông
            V06453||Gạch bê tông 20x20x40cm|viên|V064|Gạch bê tông
            V06511||Gạch AAC 7,5x10x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06512||Gạch AAC 10x10x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06513||Gạch AAC 12,5x10x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06514||Gạch AAC 15x10x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06515||Gạch AAC 17,5x10x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06516||Gạch AAC 25x10x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06521||Gạch AAC 7,5x20x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06522||Gạch AAC 10x20x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06523||Gạch AAC 12,5x20x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06524||Gạch AAC 15x20x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06525||Gạch AAC 17,5x20x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06526||Gạch AAC 20x20x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06527||Gạch AAC 25x20x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06531||Gạch AAC 7,5x30x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06532||Gạch AAC 10x30x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06533||Gạch AAC 12,5x30x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06534||Gạch AAC 15x30x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06535||Gạch AAC 17,5x30x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06536||Gạch AAC 20x30x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06537||Gạch AAC 25x30x60cm|viên|V065|Gạch AAC (bê tông khí)
            V06611||Gạch bê tông bọt 7,5x17x39cm|viên|V066|Gạch bê tông bọt khí không chưng áp
            V06612||Gạch bê tông bọt 10x20x39cm|viên|V066|Gạch bê tông bọt khí không chưng áp
            V06621||Gạch bê tông bọt 15x10x30cm|viên|V066|Gạch bê tông bọt khí không chưng áp
            V06622||Gạch bê tông bọt 15x20x30cm|viên|V066|Gạch bê tông bọt khí không chưng áp
            V06631||Gạch bê tông bọt 20x10,5x40cm|viên|V066|Gạch bê tông bọt khí không chưng áp
            V06632||Gạch bê tông bọt 20x22x40cm|viên|V066|Gạch bê tông bọt khí không chưng áp
            V06710||Gạch thông gió 20x20cm|viên|V067|Gạch thông gió, Gạch silicát
            V06720||Gạch thông gió 30x30cm|viên|V067|Gạch thông gió, Gạch silicát
            V06730||Gạch silicát 6,5x12x25cm|viên|V067|Gạch thông gió, Gạch silicát
            V06820||Gạch chịu lửa|kg|V068|Gạch & Vữa chịu lửa
            V06830||Vữa Samốt|kg|V068|Gạch & Vữa chịu lửa
            V07110||Ngói 13 viên/m²|viên|V071|Ngói
            V07120||Ngói 22 viên/m²|viên|V071|Ngói
            V07130||Ngói 75 viên/m²|viên|V071|Ngói
            V07210||Ngói âm dương 80 viên/m²|viên|V072|Ngói
            V07310||Ngói bò|viên|V073|Ngói
            V07410||Ngói mũi hài 75 viên/m²|viên|V074|Ngói
            V07510||Fibrôximăng|m²|V075|Tôn – fibrô – tấm lợp
            V07520||Tôn múi|m²|V075|Tôn – fibrô – tấm lợp
            V07530||Tấm nhựa|m²|V075|Tôn – fibrô – tấm lợp
            V08110||Gạch ốp tường - tiết diện ≤ 0,05m²|m²|V081|Gạch ốp tường
            V08120||Gạch ốp tường - tiết diện ≤ 0,06m²|m²|V081|Gạch ốp tường
            V08130||Gạch ốp tường - tiết diện ≤ 0,09m²|m²|V081|Gạch ốp tường
            V08140||Gạch ốp tường - tiết diện ≤ 0,16m²|m²|V081|Gạch ốp tường
            V08150||Gạch ốp tường - tiết diện ≤ 0,25m²|m²|V081|Gạch ốp tường
            V08160||Gạch ốp tường - tiết diện ≤ 0,36m²|m²|V081|Gạch ốp tường
            V08170||Gạch ốp tường - tiết diện ≤ 0,40m²|m²|V081|Gạch ốp tường
            V08180||Gạch ốp tường - tiết diện ≤ 0,54m²|m²|V081|Gạch ốp tường
            V08210||Gạch ốp chân tường - tiết diện ≤ 0,023m²|m²|V082|Gạch ốp chân tường
            V08220||Gạch ốp chân tường - tiết diện ≤ 0,036m²|m²|V082|Gạch ốp chân tường
            V08230||Gạch ốp chân tường - tiết diện ≤ 0,045m²|m²|V082|Gạch ốp chân tường
            V08240||Gạch ốp chân tường - tiết diện ≤ 0,048m²|m²|V082|Gạch ốp chân tường
            V08250||Gạch ốp chân tường - tiết diện ≤ 0,06m²|m²|V082|Gạch ốp chân tường
            V08260||Gạch ốp chân tường - tiết diện ≤ 0,075m²|m²|V082|Gạch ốp chân tường
            V08270||Gạch ốp chân tường - tiết diện ≤ 0,08m²|m²|V082|Gạch ốp chân tường
            V08310||Gạch lát nền, sàn - tiết diện ≤ 0,023m²|m²|V083|Gạch lát nền, sàn
            V08320||Gạch lát nền, sàn - tiết diện ≤ 0,04m²|m²|V083|Gạch lát nền, sàn
            V08330||Gạch lát nền, sàn - tiết diện ≤ 0,06m²|m²|V083|Gạch lát nền, sàn
            V08340||Gạch lát nền, sàn - tiết diện ≤ 0,09m²|m²|V083|Gạch lát nền, sàn
            V08350||Gạch lát nền, sàn - tiết diện ≤ 0,16m²|m²|V083|Gạch lát nền, sàn
            V08360||Gạch lát nền, sàn - tiết diện ≤ 0,25m²|m²|V083|Gạch lát nền, sàn
            V08370||Gạch lát nền, sàn - tiết diện ≤ 0,27m²|m²|V083|Gạch lát nền, sàn
            V08380||Gạch lát nền, sàn - tiết diện ≤ 0,36m²|m²|V083|Gạch lát nền, sàn
            V08390||Gạch lát nền, sàn - tiết diện ≤ 0,54m²|m²|V083|Gạch lát nền, sàn
            V08410||Gạch chỉ|viên|V084|Gạch chỉ, gạch thẻ - Gạch vỉ
            V08420||Gạch thẻ|viên|V084|Gạch chỉ, gạch thẻ - Gạch vỉ
            V08430||Gạch vỉ|m²|V084|Gạch chỉ, gạch thẻ - Gạch vỉ
            V08510||Gạch lát bậc tam cấp|m²|V085|Gạch tam cấp, cầu thang
            V08520||Gạch lát bậc cầu thang|m²|V085|Gạch tam cấp, cầu thang
            V08610||Gạch chống nóng 22x10,5x15 4 lỗ|viên|V086|Gạch chống nóng
            V08620||Gạch chống nóng 22x15x10,5 6 lỗ|viên|V086|Gạch chống nóng
            V08630||Gạch chống nóng 22x22x10,5 10 lỗ|viên|V086|Gạch chống nóng
            V08710||Gạch xi măng|m²|V087|Gạch sân, nền đường, vỉa hè
            V08720||Gạch xi măng tự chèn dày 3,5cm|m²|V087|Gạch sân, nền đường, vỉa hè
            V08730||Gạch xi măng tự chèn dày 5,5cm|m²|V087|Gạch sân, nền đường, vỉa hè
            V08740||Gạch lá dừa|m²|V087|Gạch sân, nền đường, vỉa hè
            V08750||Gạch đất nung - tiết diện ≤ 0,09m²|m²|V087|Gạch sân, nền đường, vỉa hè
            V08760||Gạch đất nung - tiết diện ≤ 0,122m²|m²|V087|Gạch sân, nền đường, vỉa hè
            V08770||Gạch đất nung - tiết diện ≤ 0,16m²|m²|V087|Gạch sân, nền đường, vỉa hè
            V09110||Đá granite tự nhiên|m²|V091|Ốp, lát đá cẩm thạch, đá hoa cương
            V09120||Đá hoa cương - tiết diện ≤ 0,16m²|m²|V091|Ốp, lát đá cẩm thạch, đá hoa cương
            V09130||Đá hoa cương - tiết diện ≤ 0,25m²|m²|V091|Ốp, lát đá cẩm thạch, đá hoa cương
            V09140||Đá hoa cương - tiết diện > 0,25m²|m²|V091|Ốp, lát đá cẩm thạch, đá hoa cương
            V09210||Đá cẩm thạch - tiết diện ≤ 0,16m²|m²|V092|Ốp, lát đá cẩm thạch, đá hoa cương
            V09220||Đá cẩm thạch - tiết diện ≤ 0,25m²|m²|V092|Ốp, lát đá cẩm thạch, đá hoa cương
            V09230||Đá cẩm thạch - tiết diện > 0,25m²|m²|V092|Ốp, lát đá cẩm thạch, đá hoa cương
            V09310||Đá trắng (Láng granitô nền, sàn, cầu thang)|kg|V093|Đá tự nhiên – trang trí
            V09320||Sỏi hạt lớn (Láng, gắn sỏi nền, sàn, hè đường)|kg|V093|Đá tự nhiên – trang trí
            V09330||Đá trắng nhỏ (Trát granitô: gờ chỉ, tay vịn, ô văng, tường, trụ cột)|kg|V093|Đá tự nhiên – trang trí
            V09331||Đá trắng nhỏ (Trát đá rửa: tường, trụ, cột, ô văng, sênô, lan can)|kg|V093|Đá tự nhiên – trang trí
            V09340||Bột đá (phụ gia trộn granitô, đá rửa, láng sỏi)|kg|V093|Đá tự nhiên – trang trí
            V09341||Bột đá (rắc chống dính quét nhựa bitum)|kg|V093|Đá tự nhiên – trang trí
            V09350||Bột màu (trộn vữa granitô, đá rửa)|kg|V093|Đá tự nhiên – trang trí
            V09351||Bột màu (quét vôi, quét nước xi măng)|kg|V093|Đá tự nhiên – trang trí
            V10110||Hỗn hợp tro xỉ nhiệt điện|m³|V101|Thương phẩm
            V10120||Hỗn hợp bê tông CFG|m³|V101|Thương phẩm
            V10130||Đá dăm đen|tấn|V101|Thương phẩm
            V10140||Hỗn hợp vữa chèn khe không co ngót (vữa thương phẩm)|m³|V101|Thương phẩm
            V10150||Hỗn hợp bê tông phun khô gia cố mái taluy (bê tông thương phẩm)|m³|V101|Thương phẩm
            V10160||Hỗn hợp bê tông phun khô gia cố hầm (bê tông thương phẩm)|m³|V101|Thương phẩm
            V10170||Hỗn hợp bê tông phun ướt gia cố hầm (bê tông thương phẩm)|m³|V101|Thương phẩm
            V10180||Vữa không co ngót|kg|V101|Thương phẩm
            V10210||Hỗn hợp nhựa bán rỗng (HHBR25)|tấn|V101|Thương phẩm
            V11100||Thép tròn|kg|V111|Thép tròn (cốt thép)
            V11110||Thép tròn D6mm|kg|V111|Thép tròn (cốt thép)
            V11130||Thép tròn D≤10mm|kg|V111|Thép tròn (cốt thép)
            V11150||Thép tròn D>10mm|kg|V111|Thép tròn (cốt thép)
            V11160||Thép tròn D≤18mm|kg|V111|Thép tròn (cốt thép)
            V11170||Thép tròn D>18mm|kg|V111|Thép tròn (cốt thép)
            V11200||Dây thép|kg|V112|Thép buộc
            V11210||Thép buộc|kg|V112|Thép buộc
            V11220||Kẽm buộc 1mm|kg|V112|Thép buộc
            V11230||Dây thép Ø3mm|kg|V112|Thép buộc
            V11310||Lưới thép Ø1mm (2 lớp)|m²|V113|Lưới thép
            V11320||Lưới thép Ø1mm a20|m²|V113|Lưới thép
            V11330||Lưới thép Ø4mm|m²|V113|Lưới thép
            V11340||Lưới thép Ø6mm|kg|V113|Lưới thép
            V11350||Lưới thép B40|m²|V113|Lưới thép
            V11360||Lưới thép làm đầu đốc|m²|V113|Lưới thép
            V11410||Rọ đá 1x1x1m|rọ|V114|Rọ thép, Rồng đá
            V11420||Rọ đá 2x1x0,5m|rọ|V114|Rọ thép, Rồng đá
            V11430||Rọ đá 2x1x1m|rọ|V114|Rọ thép, Rồng đá
            V11440||Rồng đá Ø60cm dài 10m|rồng|V114|Rọ thép, Rồng đá
            V11450||Rồng đá Ø80cm dài 10m|rồng|V114|Rọ thép, Rồng đá
            V11500||Thép các loại|kg|V115|Thép hộp
            V11510||Thép hộp|m|V115|Thép hộp
            V11520||Thép hộp 40x60x3mm|m|V115|Thép hộp
            V11530||Thép hộp 50x50x3mm|m|V115|Thép hộp
            V11531||Xà gồ thép 3x50x50mm|m|V115|Thép hộp
            V11540||Thép hộp 50x100|m|V115|Thép hộp
            V11550||Thép hộp 60x120x3mm|m|V115|Thép hộp
            V11560||Thép hộp 80x100x3mm|m|V115|Thép hộp
            V11600||Thép ống|kg|V116|Thép ống
            V11610||Thép ống Ø42-49|m|V116|Thép ống
            V11620||Ống thép Ø80mm|m|V116|Thép ống
            V11630||Ống vách Ø76mm|m|V116|Thép ống
            V11640||Ống vách Ø168mm|m|V116|Thép ống
            V11650||Ống thép Ø650mm|m|V116|Thép ống
            V11660||Ống xói Ø50mm|m|V116|Thép ống
            V11670||Ống xói Ø150mm|m|V116|Thép ống
            V11680||Ống xói Ø250mm|m|V116|Thép ống
            V11690||Ống thép dàn khoan Ø60|m|V116|Thép ống
            V11710||Ống thép luồn cáp Ø≤80mm|m|V117|Ống thép luồn cáp & Ống nối
            V11720||Ống thép luồn cáp Ø≤100mm|m|V117|Ống thép luồn cáp & Ống nối
            V11730||Ống thép luồn cáp Ø≤150mm|m|V117|Ống thép luồn cáp & Ống nối
            V11740||Ống nối Ø≤80mm|m|V117|Ống thép luồn cáp & Ống nối
            V11750||Ống nối Ø≤100mm|m|V117|Ống thép luồn cáp & Ống nối
            V11760||Ống nối Ø≤150mm|m|V117|Ống thép luồn cáp & Ống nối
            V11811||Thép mạ kẽm C14|m|V118|Thép mạ kẽm
            V11812||Thép mạ kẽm C (đứng)|m|V118|Thép mạ kẽm
            V11813||Thép mạ kẽm C51 dày 0,52mm|m|V118|Thép mạ kẽm
            V11814||Thép mạ kẽm C75 dày 0,52mm|m|V118|Thép mạ kẽm
            V11815||Thép mạ kẽm U (ngang)|m|V118|Thép mạ kẽm
            V11816||Thép mạ kẽm U25|m|V118|Thép mạ kẽm
            V11817||Thép mạ kẽm U52 dày 0,52mm|m|V118|Thép mạ kẽm
            V11818||Thép mạ kẽm U76 dày 0,52mm|m|V118|Thép mạ kẽm
            V11819||Thép mạ kẽm V20x22|m|V118|Thép mạ kẽm
            V11820||Thép mạ kẽm V20x22 dày 0,52mm|m|V118|Thép mạ kẽm
            V11821||Thép nẹp mạ kẽm 0,6x70mm|m|V118|Thép mạ kẽm
            V12100||Thép hình, thép tấm|kg|V121|Thép hình
            V12110||Thép hình (kết cấu dầm cầu thép)|kg|V121|Thép hình
            V12112||Thép hình (khung dàn, sàn đạo, giá long môn)|kg|V121|Thép hình
            V12113||Thép hình (khung chống hầm)|kg|V121|Thép hình
            V12114||Thép hình (giàn giáo thi công)|kg|V121|Thép hình
            V12115||Thép hình (ván khuôn thép các loại)|kg|V121|Thép hình
            V12116||Thép hình (gia công kết cấu thép công trình)|kg|V121|Thép hình
            V12117||Thép hình (khung panel đúc sẵn)|kg|V121|Thép hình
            V12118||Thép hình (nối cọc, khoan cọc)|kg|V121|Thép hình
            V12119||Thép hình (cột biển báo giao thông)|kg|V121|Thép hình
            V12120||Thép hình (gia công kết cấu thép khác)|kg|V121|Thép hình
            V12121||Thép hình (khe co giãn mặt cầu)|kg|V121|Thép hình
            V12122||Thép hình (đường trượt hầm đứng, hầm nghiêng)|kg|V121|Thép hình
            V12123||Thép hình (khung kết cấu chính nhà thép - vì kèo, cột, giằng mái, xà gồ)|kg|V121|Thép hình
            V12131||Thép tròn (gia công kết cấu thép công trình)|kg|V121|Thép hình
            V12132||Thép tròn (cấu kiện thép đặt sẵn trong bê tông)|kg|V121|Thép hình
            V12133||Thép tròn (kéo căng cáp neo gia cố mái taluy đường)|kg|V121|Thép hình
            V12134||Thép tròn (ván khuôn, giá lắp cốt thép công trình thuỷ công/hầm)|kg|V121|Thép hình
            V12135||Thép tròn (định vị băng cản nước/khớp nối)|kg|V121|Thép hình
            V12140||Cọc thép hình (U, I) L≤10m|m|V121|Thép hình
            V12150||Cọc thép hình (U, I) L>10m|m|V121|Thép hình
            V12160||Thép chữ U|kg|V121|Thép hình
            V12170||Thép hình định vị cọc|kg|V121|Thép hình
            V12210||Thép tấm (ván khuôn thép các loại)|kg|V122|Thép tấm
            V12211||Thép tấm (khung kết cấu chính nhà thép - vì kèo, cột)|kg|V122|Thép tấm
            V12212||Thép tấm (gia công kết cấu thép công trình)|kg|V122|Thép tấm
            V12213||Thép tấm (ống vách thép cọc khoan nhồi)|kg|V122|Thép tấm
            V12214||Thép tấm (cấu kiện thép đặt sẵn trong bê tông)|kg|V122|Thép tấm
            V12215||Thép tấm (dầm cầu thép)|kg|V122|Thép tấm
            V12216||Thép tấm (khung chống hầm)|kg|V122|Thép tấm
            V12217||Thép tấm (bình, bể, tháp, kết cấu thép khác)|kg|V122|Thép tấm
            V12218||Thép tấm (khe co giãn mặt cầu)|kg|V122|Thép tấm
            V12219||Thép tấm (nối cọc)|kg|V122|Thép tấm
            V12220||Thép tấm các loại|kg|V122|Thép tấm
            V12221||Thép tấm dày 5mm|kg|V122|Thép tấm
            V12310||Sắt đệm|kg|V123|Sắt
            V12320||Sắt tròn|kg|V123|Sắt
            V12330||Sắt hình|kg|V123|Sắt
            V12410||Thép không rỉ|kg|V124|Tôn - Kim loại màu
            V12420||Thép bản d=2mm|kg|V124|Tôn - Kim loại màu
            V12430||Tôn d=1,5mm|kg|V124|Tôn - Kim loại màu
            V12440||Tôn d=2mm|kg|V124|Tôn - Kim loại màu
            V12450||Tôn tráng kẽm|kg|V124|Tôn - Kim loại màu
            V12460||Đồng tấm =2mm|kg|V124|Tôn - Kim loại màu
            V13110||Ray P43|kg|V131|Ray P43 và phụ kiện
            V13120||Tà vẹt gỗ 14x22x180|thanh|V131|Ray P43 và phụ kiện
            V13130||Đinh crămpông|cái|V131|Ray P43 và phụ kiện
            V13210||Ray P24|kg|V132|Ray P24 và phụ kiện
            V13220||Tấm lót|kg|V132|Ray P24 và phụ kiện
            V13230||Tấm ốp|kg|V132|Ray P24 và phụ kiện
            V13240||Vòng đệm|kg|V132|Ray P24 và phụ kiện
            V13250||Đinh vấu|kg|V132|Ray P24 và phụ kiện
            V13260||Bu lông và đai ốc|kg|V132|Ray P24 và phụ kiện
            V13270||Tà vẹt gỗ|m³|V132|Ray P24 và phụ kiện
            V13310||Thép ray hoặc I|kg|V133|Phao neo và phụ kiện
            V13320||Thép tấm (phao, bến neo đậu tàu)|kg|V133|Phao neo và phụ kiện
            V13330||Thép hình (phao, bến neo đậu tàu)|kg|V133|Phao neo và phụ kiện
            V13340||Thép tròn (phao, bến neo đậu tàu)|kg|V133|Phao neo và phụ kiện
            V13350||Xích rùa|kg|V133|Phao neo và phụ kiện
            V13360||Maní|kg|V133|Phao neo và phụ kiện
            V13361||Ma ní|cái|V133|Phao neo và phụ kiện
            V13370||Mắt xoay|kg|V133|Phao neo và phụ kiện
            V13380||Xích treo đệm d=20|kg|V133|Phao neo và phụ kiện
            V13390||Que hàn|kg|V133|Phao neo và phụ kiện
            V13410||Đệm cao su đúc|cái|V134|Phao neo và phụ kiện
            V13420||Gioăng cao su|kg|V134|Phao neo và phụ kiện
            V13430||Tà vẹt gỗ|kg|V134|Phao neo và phụ kiện
            V13440||Bu lông cường độ cao M16-M50|kg|V134|Phao neo và phụ kiện
            V13450||Bu lông đầu T d=30|kg|V134|Phao neo và phụ kiện
            V13510||Xà nẹp|bộ|V135|Lắp dựng dầm cầu
            V13520||Gỗ kê|m³|V135|Lắp dựng dầm cầu
            V13530||Rọ thép|cái|V135|Lắp dựng dầm cầu
            V13540||Cáp d20mm|m|V135|Lắp dựng dầm cầu
            V13610||Khung xương (nhôm)|kg|V136|Cột chống giàn giáo
            V13620||Cột chống thép ống|kg|V136|Cột chống giàn giáo
            V13630||Cột chống thép hình|kg|V136|Cột chống giàn giáo
            V13640||Giáo công cụ|bộ|V136|Cột chống giàn giáo
            V13650||Giáo thép|kg|V136|Cột chống giàn giáo
            V13660||Côn cao su|cái|V136|Cột chống giàn giáo
            V14100||Bu lông các loại|cái|V141|Bu lông
            V14101||Bu lông|cái|V141|Bu lông
            V14110||Bu lông M8, L=60mm|bộ|V141|Bu lông
            V14120||Bu lông M10|cái|V141|Bu lông
            V14131||Bu lông M12x200|cái|V141|Bu lông
            V14132||Bu lông M12x250|cái|V141|Bu lông
            V14140||Bu lông M16|cái|V141|Bu lông
            V14141||Bu lông M16x150|cái|V141|Bu lông
            V14142||Bu lông M16x250|cái|V141|Bu lông
            V14143||Bu lông M16x320|cái|V141|Bu lông
            V14144||Bu lông M16x330|cái|V141|Bu lông
            V14151||Bu lông M18x20|cái|V141|Bu lông
            V14152||Bu lông M18, L=125mm|bộ|V141|Bu lông
            V14153||Bu lông M18, L=200mm|bộ|V141|Bu lông
            V14161||Bu lông M20x48|cái|V141|Bu lông
            V14162||Bu lông M20x200|cái|V141|Bu lông
            V14163||Bu lông M20x500|cái|V141|Bu lông
            V14164||Bu lông M20x1200|cái|V141|Bu lông
            V14171||Bu lông M22-27mm|cái|V141|Bu lông
            V14181||Bu lông M24x85|bộ|V141|Bu lông
            V14182||Bu lông M24x100|cái|V141|Bu lông
            V14191||Bu lông thép cường độ cao M36mm, L=5-7m|kg|V141|Bu lông
            V14210||Tăng đơ Ø14|cái|V142|Tăng đơ - Tiren
            V14220||Tăng đơ Ø38mm, L=5-7m|cái|V142|Tăng đơ - Tiren
            V14230||Tiren + Ecu 6|bộ|V142|Tăng đơ - Tiren
            V14240||Ty xuyên D25|cái|V142|Tăng đơ - Tiren
            V14310||Đinh|kg|V143|Đinh
            V14311||Đinh các loại|kg|V143|Đinh
            V14320||Đinh 6cm|kg|V143|Đinh
            V14330||Đinh 10cm|kg|V143|Đinh
            V14340||Đinh đỉa|cái|V143|Đinh
            V14341||Đinh đỉa Ø6x120|cái|V143|Đinh
            V14350||Đinh mũ|kg|V143|Đinh
            V14351||Đinh mũ Ø4x100|kg|V143|Đinh
            V14360||Đinh tán Ø20|cái|V143|Đinh
            V14370||Đinh tán Ø22|cái|V143|Đinh
            V14380||Đinh, đinh vít|cái|V143|Đinh
            V14410||Que hàn|kg|V144|Que hàn
            V14411||Que hàn thép|kg|V144|Que hàn
            V14420||Que hàn đồng|kg|V144|Que hàn
            V14430||Que hàn các bon|kg|V144|Que hàn
            V14510||Bật sắt Ø6|cái|V145|Neo – móc – khóa – bật
            V14520||Bật sắt d=10mm|cái|V145|Neo – móc – khóa – bật
            V14530||Bật sắt 3x30x250|cái|V145|Neo – móc – khóa – bật
            V14540||Bật sắt 20x4x250|cái|V145|Neo – móc – khóa – bật
            V14550||Bản lề|cái|V145|Neo – móc – khóa – bật
            V14560||Móc inox|cái|V145|Neo – móc – khóa – bật
            V14570||Móc sắt|cái|V145|Neo – móc – khóa – bật
            V14580||Móc sắt đệm|cái|V145|Neo – móc – khóa – bật
            V14590||Thanh neo thép|kg|V145|Neo – móc – khóa – bật
            V14610||Thép đệm|kg|V146|Đệm, gioăng các loại
            V14620||Gioăng đồng|m|V146|Đệm, gioăng các loại
            V14630||Gioăng kính|m|V146|Đệm, gioăng các loại
            V14710||Lưỡi cắt|cái|V147|Lưỡi cắt sắt, bê tông, đá mài
            V14720||Lưỡi cắt D350|cái|V147|Lưỡi cắt sắt, bê tông, đá mài
            V14721||Bộ lưỡi cắt chuyên dụng D300mm|bộ|V147|Lưỡi cắt sắt, bê tông, đá mài
            V14722||Lưỡi cắt chuyên dụng 12"" × 250mm × 1""|cái|V147|Lưỡi cắt sắt, bê tông, đá mài
            V14730||Lưỡi cắt bê tông D356mm|cái|V147|Lưỡi cắt sắt, bê tông, đá mài
            V14740||Đá cắt|viên|V147|Lưỡi cắt sắt, bê tông, đá mài
            V14750||Đá mài|viên|V147|Lưỡi cắt sắt, bê tông, đá mài
            V15110||Mũi dẫn hướng Ø40mm|cái|V151|Mũi khoan
            V15111||Mũi khoan Ø42mm|cái|V151|Mũi khoan
            V15112||Mũi khoan Ø45mm|cái|V151|Mũi khoan
            V15120||Mũi khoan Ø51mm|cái|V151|Mũi khoan
            V15130||Mũi khoan Ø59-76mm|cái|V151|Mũi khoan
            V15131||Mũi khoan Ø76mm|cái|V151|Mũi khoan
            V15140||Mũi khoan Ø≤80mm|cái|V151|Mũi khoan
            V15141||Mũi khoan Ø80mm|cái|V151|Mũi khoan
            V15150||Mũi khoan Ø>80mm|cái|V151|Mũi khoan
            V15160||Mũi khoan Ø102mm|cái|V151|Mũi khoan
            V15161||Mũi khoan Ø105mm|cái|V151|Mũi khoan
            V15170||Mũi khoan Ø168mm|cái|V151|Mũi khoan
            V15180||Mũi khoan hợp kim|cái|V151|Mũi khoan
            V15190||Mũi khoan ROBBIN|cái|V151|Mũi khoan
            V15210||Cần khoan|m|V152|Cần khoan
            V15211||Cần khoan L=1m|cái|V152|Cần khoan
            V15212||Cần khoan L=1,5m|cái|V152|Cần khoan
            V15220||Cần khoan L=1,2m|cái|V152|Cần khoan
            V15221||Cần khoan L=1,22m|cái|V152|Cần khoan
            V15222||Cần khoan L=1,83m|cái|V152|Cần khoan
            V15223||Cần khoan L=2,5m|cái|V152|Cần khoan
            V15230||Cần khoan ROBBIN|cái|V152|Cần khoan
            V15241||Cần khoan Ø32, L=0,70m|cái|V152|Cần khoan
            V15242||Cần khoan Ø32, L=1,5m|cái|V152|Cần khoan
            V15243||Cần khoan Ø32, L=2,8m|cái|V152|Cần khoan
            V15244||Cần khoan Ø32, L=4m|cái|V152|Cần khoan
            V15251||Cần khoan Ø38, L=3,73m|cái|V152|Cần khoan
            V15252||Cần khoan Ø38, L=4,32m|cái|V152|Cần khoan
            V15260||Cần khoan Ø63,5mm|m|V152|Cần khoan
            V15271||Cần khoan Ø76, L=1,2m|cái|V152|Cần khoan
            V15281||Cần khoan Ø89, L=0,96m|cái|V152|Cần khoan
            V15290||Cần khoan Ø114mm|m|V152|Cần khoan
            V15310||Đầu nối cần khoan|cái|V153|Đầu nối Khớp nối cần khoan
            V15320||Đầu nối cần khoan XY-1A|bộ|V153|Đầu nối Khớp nối cần khoan
            V15330||Đầu nối cần Ø63,5mm|bộ|V153|Đầu nối Khớp nối cần khoan
            V15340||Đầu nối cần Ø114mm|bộ|V153|Đầu nối Khớp nối cần khoan
            V15350||Khớp nối nhanh|cái|V153|Đầu nối Khớp nối cần khoan
            V15360||Đầu nối nhanh|cái|V153|Đầu nối Khớp nối cần khoan
            V15370||Ống nối nhanh|cái|V153|Đầu nối Khớp nối cần khoan
            V15380||Zoăng tam pôn|cái|V153|Đầu nối Khớp nối cần khoan
            V15410||Lưỡi doa ROBBIN|bộ|V154|Răng cắt khoan cọc/hầm & Răng cào bóc mặt đường
            V15420||Răng khoan đất|cái|V154|Răng cắt khoan cọc/hầm & Răng cào bóc mặt đường
            V15430||Răng khoan đá|cái|V154|Răng cắt khoan cọc/hầm & Răng cào bóc mặt đường
            V15440||Răng cào hợp kim|bộ|V154|Răng cắt khoan cọc/hầm & Răng cào bóc mặt đường
            V15450||Răng cào|bộ|V154|Răng cắt khoan cọc/hầm & Răng cào bóc mặt đường
            V15510||Đuôi choòng|cái|V155|Đuôi choòng, Choòng nón xoay
            V15520||Đuôi choòng Ø38mm|cái|V155|Đuôi choòng, Choòng nón xoay
            V15530||Bộ choòng nón xoay - loại M Ø300mm|cái|V155|Đuôi choòng, Choòng nón xoay
            V15540||Bộ choòng nón xoay - loại M Ø400mm|cái|V155|Đuôi choòng, Choòng nón xoay
            V15550||Bộ choòng nón xoay - loại M Ø500mm|cái|V155|Đuôi choòng, Choòng nón xoay
            V15560||Bộ choòng nón xoay - loại M Ø600mm|cái|V155|Đuôi choòng, Choòng nón xoay
            V15610||Quả đập khí nén Ø76mm|cái|V156|Quả đập khí nén
            V15620||Quả đập khí nén Ø80mm|cái|V156|Quả đập khí nén
            V15630||Quả đập khí nén Ø105mm|cái|V156|Quả đập khí nén
            V15640||Quả đập khí nén Ø168mm|cái|V156|Quả đập khí nén
            V15710||Tam pôn Ø42mm|cái|V157|Tam pôn
            V15720||Tam pôn Ø76mm|cái|V157|Tam pôn
            V15730||Tam pôn Ø105mm|cái|V157|Tam pôn
            V16110||Cáp thép|kg|V161|Cáp và phụ kiện
            V16120||Đầu neo kéo|cái|V161|Cáp và phụ kiện
            V16130||Nêm neo cáp|bộ|V161|Cáp và phụ kiện
            V16140||Nêm kích|bộ|V161|Cáp và phụ kiện
            V16150||Côn nhựa|cái|V161|Cáp và phụ kiện
            V16160||Cốc nhựa|cái|V161|Cáp và phụ kiện
            V16210||Neo OVM 15-4|bộ|V162|Cáp và phụ kiện
            V16220||Neo OVM 15-6|bộ|V162|Cáp và phụ kiện
            V16230||Neo OVM 15-8|bộ|V162|Cáp và phụ kiện
            V16240||Neo OVM 158|bộ|V162|Cáp và phụ kiện
            V16250||Vòng đỡ|cái|V162|Cáp và phụ kiện
            V16260||Bản chịu tải|cái|V162|Cáp và phụ kiện
            V16270||Bản đệm neo|cái|V162|Cáp và phụ kiện
            V16280||Đầu dẫn hướng|cái|V162|Cáp và phụ kiện
            V16290||Ống nhựa|m|V162|Cáp và phụ kiện
            V17100||Gỗ|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17110||Gỗ ván|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17120||Gỗ đà nẹp|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17121||Gỗ chống|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17122||Gỗ nẹp, chống|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17123||Gỗ nẹp, giằng chống|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17130||Gỗ nhóm 4|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17131||Gỗ nhóm IV|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17140||Gỗ sàn thao tác, kê đệm|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17151||Gỗ kê chèn|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17152||Gỗ chèn|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17153||Gỗ làm khe co dãn|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17160||Gỗ hộp|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17170||Gỗ ván cầu công tác|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17171||Gỗ ván (cả nẹp)|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17180||Gỗ xẻ|m³|V171|Gỗ tự nhiên – xẻ – ván
            V17210||Nẹp gỗ 10x20|m|V172|Xà gồ gỗ – tà vẹt – nẹp
            V17220||Xà gồ gỗ 80x100mm|m|V172|Xà gồ gỗ – tà vẹt – nẹp
            V17230||Litô|m³|V172|Xà gồ gỗ – tà vẹt – nẹp
            V17240||Litô 3x3|m³|V172|Xà gồ gỗ – tà vẹt – nẹp
            V17310||Ván công nghiệp|m²|V173|Gỗ dán – ván CN – ván khuôn
            V17320||Ván ép|m²|V173|Gỗ dán – ván CN – ván khuôn
            V17321||Gỗ dán, ván ép|m²|V173|Gỗ dán – ván CN – ván khuôn
            V17322||Gỗ dán (ván ép)|m²|V173|Gỗ dán – ván CN – ván khuôn
            V17330||Ván khuôn 3mm|m³|V173|Gỗ dán – ván CN – ván khuôn
            V17340||Ván ép phủ phim|m²|V173|Gỗ dán – ván CN – ván khuôn
            V17350||Ván khuôn nhựa|m²|V173|Gỗ dán – ván CN – ván khuôn
            V17360||Cây chống|cây|V173|Gỗ dán – ván CN – ván khuôn
            V18110||Cọc tre L≤2,5m|m|V181|Cọc tre, cọc tràm, gỗ
            V18120||Cọc tre L>2,5m|m|V181|Cọc tre, cọc tràm, gỗ
            V18130||Cọc gỗ (cọc tràm) L≤2,5m|m|V181|Cọc tre, cọc tràm, gỗ
            V18140||Cọc gỗ (cọc tràm) L>2,5m|m|V181|Cọc tre, cọc tràm, gỗ
            V18210||Cọc ván thép L≤12m|m|V182|Cọc, cừ larsen thép
            V18220||Cọc ván thép L>12m|m|V182|Cọc, cừ larsen thép
            V18221||Cừ ván thép kiểu mũ|m|V182|Cọc, cừ larsen thép
            V18230||Cọc ống thép Ø≤300mm|m|V182|Cọc, cừ larsen thép
            V18240||Cọc ống thép Ø≤500mm|m|V182|Cọc, cừ larsen thép
            V18250||Cọc ống thép Ø≤600mm|m|V182|Cọc, cừ larsen thép
            V18260||Cọc ống thép Ø≤800mm|m|V182|Cọc, cừ larsen thép
            V18270||Cọc ống thép Ø≤1000mm|m|V182|Cọc, cừ larsen thép
            V18310||Cọc bê tông 15x15cm|m|V183|Cọc bê tông vuông
            V18320||Cọc bê tông 20x20cm|m|V183|Cọc bê tông vuông
            V18330||Cọc bê tông 25x25cm|m|V183|Cọc bê tông vuông
            V18340||Cọc bê tông 30x30cm|m|V183|Cọc bê tông vuông
            V18350||Cọc bê tông 35x35cm|m|V183|Cọc bê tông vuông
            V18360||Cọc bê tông 40x40cm|m|V183|Cọc bê tông vuông
            V18370||Cọc bê tông 45x45cm|m|V183|Cọc bê tông vuông
            V18380||Cọc bê tông 50x50cm|m|V183|Cọc bê tông vuông
            V18410||Cọc ống bê tông PC Ø≤550mm|m|V184|Cọc bê tông tròn
            V18420||Cọc ống bê tông PC Ø≤600mm|m|V184|Cọc bê tông tròn
            V18421||Cọc ống bê tông PHC Ø≤600mm|m|V184|Cọc bê tông tròn
            V18430||Cọc ống bê tông PC Ø≤800mm|m|V184|Cọc bê tông tròn
            V18431||Cọc ống bê tông PHC Ø≤800mm|m|V184|Cọc bê tông tròn
            V18441||Cọc ống bê tông PHC Ø≤1000mm|m|V184|Cọc bê tông tròn
            V18510||Cọc cừ máng bê tông dự ứng lực H30-50cm|m|V185|Cọc, cừ bê tông dự ứng lực
            V18520||Cọc cừ máng bê tông dự ứng lực H60-84cm|m|V185|Cọc, cừ bê tông dự ứng lực
            V18530||Cọc cừ máng bê tông dự ứng lực H94-120cm|m|V185|Cọc, cừ bê tông dự ứng lực
            V18540||Cọc ống bê tông dự ứng lực PHC Ø400mm|m|V185|Cọc, cừ bê tông dự ứng lực
            V18550||Cọc ống bê tông dự ứng lực PHC Ø600mm|m|V185|Cọc, cừ bê tông dự ứng lực
            V18560||Cọc bê tông dự ứng lực 35x35cm|m|V185|Cọc, cừ bê tông dự ứng lực
            V18570||Cọc bê tông dự ứng lực 40x40cm|m|V185|Cọc, cừ bê tông dự ứng lực
            V19110||Tấm tường D5|m²|V191|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19120||Tấm tường D10|m²|V191|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19130||Tấm tường D15|m²|V191|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19210||Tấm sàn D5|m²|V192|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19220||Tấm sàn D10|m²|V192|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19230||Tấm sàn D15|m²|V192|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19310||Tấm mái D5|m²|V193|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19320||Tấm mái D10|m²|V193|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19330||Tấm mái D15|m²|V193|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19410||Tấm sàn C-Deck|m²|V194|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19420||Tấm V-3D|m²|V194|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19510||Tấm lưới nối D5|m|V195|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19520||Tấm lưới nối D10|m|V195|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19530||Tấm lưới nối D15|m|V195|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19540||Lưới thép V-3D tăng cường|m|V195|Tấm 3D – sàn – tường – mái – C-Deck – phụ kiện
            V19610||Tấm cách âm acostic|m²|V196|Tấm cách âm – cách nhiệt – vách nhựa
            V19620||Tấm cách nhiệt sirofort|m²|V196|Tấm cách âm – cách nhiệt – vách nhựa
            V19630||Tấm nhựa+khung xương|m²|V196|Tấm cách âm – cách nhiệt – vách nhựa
            V19710||Tấm thạch cao 9mm|m²|V197|Thạch cao – bông thuỷ tinh – foocmica
            V19720||Tấm thạch cao 12mm|m²|V197|Thạch cao – bông thuỷ tinh – foocmica
            V19730||Tấm thạch cao 15mm|m²|V197|Thạch cao – bông thuỷ tinh – foocmica
            V19740||Bông thuỷ tinh dày 50mm|m²|V197|Thạch cao – bông thuỷ tinh – foocmica
            V19750||Foocmica|m²|V197|Thạch cao – bông thuỷ tinh – foocmica
            V20110||Ống cao su cao áp Ø34|m|V201|Ống & phụ kiện ống áp lực
            V20120||Ống cao su cao áp Ø60|m|V201|Ống & phụ kiện ống áp lực
            V20130||Cút thép đầu cọc D34/15|cái|V201|Ống & phụ kiện ống áp lực
            V20220||Ống lọc nhựa D50mm|m|V202|Ống nhựa
            V20230||Ống thoát nước nhựa D63mm|m|V202|Ống nhựa
            V20240||Ống PVC Ø200mm|m|V202|Ống nhựa
            V20310||Đầu nối nhựa chữ T63/63mm|cái|V203|Ống nhựa & phụ kiện
            V20320||Đầu nối nhựa chữ thập 63/50mm|cái|V203|Ống nhựa & phụ kiện
            V20330||Van nhựa một chiều D63mm|cái|V203|Ống nhựa & phụ kiện
            V20410||Van 3 chiều|cái|V204|Phụ kiện ống
            V20420||Đồng hồ áp lực|cái|V204|Phụ kiện ống
            V20430||Đồng hồ áp lực Ø60|cái|V204|Phụ kiện ống
            V21110||Bột bả|kg|V211|Sơn giấy trang trí
            V21120||Sơn lót|kg|V211|Sơn giấy trang trí
            V21121||Sơn lót ngoại thất|lít|V211|Sơn giấy trang trí
            V21122||Sơn lót nội thất|lít|V211|Sơn giấy trang trí
            V21130||Sơn phủ|kg|V211|Sơn giấy trang trí
            V21131||Sơn phủ ngoại thất|lít|V211|Sơn giấy trang trí
            V21132||Sơn phủ nội thất|lít|V211|Sơn giấy trang trí
            V21140||Sơn cách nhiệt|kg|V211|Sơn giấy trang trí
            V21150||Dung dịch sơn cách nhiệt|lít|V211|Sơn giấy trang trí
            V21160||Dung dịch bảo vệ bề mặt bê tông|lít|V211|Sơn giấy trang trí
            V21170||Dung dịch bảo vệ bề mặt đá tự nhiên|lít|V211|Sơn giấy trang trí
            V21180||Giấy trang trí|m²|V211|Sơn giấy trang trí
            V21190||Giấy ráp|m²|V211|Sơn giấy trang trí
            V21210||Keo|kg|V212|Keo - Silicon
            V21220||Keo dán|kg|V212|Keo - Silicon
            V21240||Keo dán đá granit|kg|V212|Keo - Silicon
            V21250||Keo dán gạch vỉ|kg|V212|Keo - Silicon
            V21251||Keo dán gạch vỉ nội thất (Cấp C1)|kg|V212|Keo - Silicon
            V21252||Keo dán gạch vỉ cao cấp (Cấp C2)|kg|V212|Keo - Silicon
            V21260||Keo dán Foocmica|kg|V212|Keo - Silicon
            V21270||Keo dán giấy trang trí|kg|V212|Keo - Silicon
            V21280||Silicon chít mạch|kg|V212|Keo - Silicon
            V22110||Xăng|lít|V221|Nhiên liệu – dầu mỡ – khí
            V22111||Xăng RON95|lít|V221|Nhiên liệu – dầu mỡ – khí
            V22120||Dầu diesel|lít|V221|Nhiên liệu – dầu mỡ – khí
            V22130||Dầu mazút|lít|V221|Nhiên liệu – dầu mỡ – khí
            V22140||Dầu bảo ôn|lít|V221|Nhiên liệu – dầu mỡ – khí
            V22150||Dầu CS46|kg|V221|Nhiên liệu – dầu mỡ – khí
            V22160||Gas|kg|V221|Nhiên liệu – dầu mỡ – khí
            V22161||Khí gas|kg|V221|Nhiên liệu – dầu mỡ – khí
            V22162||Gas đun sơn dẻo nhiệt|kg|V221|Nhiên liệu – dầu mỡ – khí
            V22163||Khí Axetylen hàn cắt|kg|V221|Nhiên liệu – dầu mỡ – khí
            V22170||Ôxy|chai|V221|Nhiên liệu – dầu mỡ – khí
            V22180||Củi|kg|V221|Nhiên liệu – dầu mỡ – khí
            V22181||Củi đun|kg|V221|Nhiên liệu – dầu mỡ – khí
            V22182||Củi đốt|kg|V221|Nhiên liệu – dầu mỡ – khí
            V23110||Bentonite|kg|V231|Hóa chất phụ gia cọc khoan nhồi
            V23120||Polymer|kg|V231|Hóa chất phụ gia cọc khoan nhồi
            V23130||Phụ gia CMC|kg|V231|Hóa chất phụ gia cọc khoan nhồi
            V23140||Phụ gia Soda|kg|V231|Hóa chất phụ gia cọc khoan nhồi
            V23210||Đất cấp phối tự nhiên|m³|V232|Đất
            V23220||Đất sét|m³|V232|Đất
            V23230||Đất dính|m³|V232|Đất
            V23240||Cấp phối đất lẫn cuội sỏi Dmax ≤ 90mm|m³|V232|Đất
            V23241||Cấp phối cát lẫn đá dăm Dmax ≤ 90mm|m³|V232|Đất
            V23242||Cấp phối vật liệu thô thoát nước Dmax ≤ 25mm|m³|V232|Đất
            V24110||Nhựa đường|kg|V241|Nhựa đường – bitum – hắc ín
            V24111||Nhựa bitum|kg|V241|Nhựa đường – bitum – hắc ín
            V24120||Nhựa bitum bọt|kg|V241|Nhựa đường – bitum – hắc ín
            V24130||Hắc ín|kg|V241|Nhựa đường – bitum – hắc ín
            V24140||Dầu hỏa|kg|V241|Nhựa đường – bitum – hắc ín
            V24150||Nhũ tương Polime|lít|V241|Nhựa đường – bitum – hắc ín
            V24160||Hỗn hợp chất kết dính Polime PT2A2|kg|V241|Nhựa đường – bitum – hắc ín
            V24170|Nhũ tương nhựa đường;Nhũ tương CSS-1h;Nhũ tương nhựa đường gốc axit;Nhũ tương tái sinh nguội;Asphalt emulsion CSS-1h;Nhũ tương đá dăm đen;Nhũ tương nhựa đường thi công đường|Nhũ tương|kg|V241|Nhựa đường – bitum – hắc ín
            V24171||Nhũ tương nhựa đường|kg|V241|Nhựa đường – bitum – hắc ín
            V24172||Nhũ tương gốc axít|kg|V241|Nhựa đường – bitum – hắc ín
            V24173||Nhũ tương gốc axít 60%|kg|V241|Nhựa đường – bitum – hắc ín
            V24180||Nhũ tương Novabond|lít|V241|Nhựa đường – bitum – hắc ín
            V24210||Carboncor Asphalt (loại CA 9,5)|tấn|V242|Bê tông nhựa – Keo bitum
            V24230||Bê tông nhựa R≥25|tấn|V242|Bê tông nhựa – Keo bitum
            V24240||Bê tông nhựa C19, R19|tấn|V242|Bê tông nhựa – Keo bitum
            V24250||Bê tông nhựa C≤12,5|tấn|V242|Bê tông nhựa – Keo bitum
            V24260||Bê tông nhựa độ nhám cao|tấn|V242|Bê tông nhựa – Keo bitum
            V24270||Bê tông nhựa rỗng thoát nước BTNRTN 12,5|tấn|V242|Bê tông nhựa – Keo bitum
            V24310||Tấm bê tông 18x22x100cm|m|V243|Bó vỉa hè đường bằng tấm bê tông đúc sẵn
            V24320||Tấm bê tông 18x33x100cm|m|V243|Bó vỉa hè đường bằng tấm bê tông đúc sẵn
            V24330||Tấm bê tông 20x20cm|m|V243|Bó vỉa hè đường bằng tấm bê tông đúc sẵn
            V24410||Trụ bê tông|cái|V244|Trụ lan can phân cách
            V24420||Trụ đỡ tôn lượn sóng|cái|V244|Trụ lan can phân cách
            V24421||Trụ thép|cái|V244|Trụ lan can phân cách
            V24430||Tôn lượn sóng|m|V244|Trụ lan can phân cách
            V24440||Trụ đỡ thép D60mm|cái|V244|Trụ lan can phân cách
            V24450||Tấm lưới chống chói|m|V244|Trụ lan can phân cách
            V24510||Thép ống mạ kẽm D141|tấn|V245|An toàn giao thông
            V24520||Thép tấm mạ kẽm các loại|tấn|V245|An toàn giao thông
            V24530||Bánh xoay nhựa D345x480mm|cái|V245|An toàn giao thông
            V24540||Hạt thuỷ tinh|kg|V245|An toàn giao thông
            V24550||Viên phản quang|viên|V245|An toàn giao thông
            V24551||Keo Bituminuos|kg|V245|An toàn giao thông
            V24552||Keo Megapoxy|kg|V245|An toàn giao thông
            V24560||Sơn|kg|V245|An toàn giao thông
            V24570||Sơn dẻo nhiệt|kg|V245|An toàn giao thông
            V24571||Sơn lót (kẻ đường)|kg|V245|An toàn giao thông
            V24580||Sơn kẻ đường|kg|V245|An toàn giao thông
            V25110||Bao tải|m²|V251|Sợi – vải – bao
            V25120||Bao tải đay 1m x 0,6m|cái|V251|Sợi – vải – bao
            V25130||Vải bạt|m²|V251|Sợi – vải – bao
            V25140||Cáp nilon d=20mm|m|V251|Sợi – vải – bao
            V25150||Bấc thấm|m|V251|Sợi – vải – bao
            V25151||Bấc thấm RID75|m|V251|Sợi – vải – bao
            V25152||Bấc thấm|m|V251|Sợi – vải – bao
            V25160||Vải địa kỹ thuật|m²|V251|Sợi – vải – bao
            V25161||Vải địa kỹ thuật lớp dưới|m²|V251|Sợi – vải – bao
            V25162||Vải địa kỹ thuật lớp trên|m²|V251|Sợi – vải – bao
            V25163||Vải địa kỹ thuật cường lực cao (ART15-ART20)|m²|V251|Sợi – vải – bao
            V25164||Vải địa kỹ thuật nhập khẩu TS (TenCate Polyfelt)|m²|V251|Sợi – vải – bao
            V25170||Dây thừng|m|V251|Sợi – vải – bao
            V25210||Tấm Neoweb|m²|V252|Neoweb và phụ kiện
            V25220||Đầu neo nhựa|cái|V252|Neoweb và phụ kiện
            V25230||Cọc neo thép D10mm|kg|V252|Neoweb và phụ kiện
            V25310||Dung dịch chống thấm|kg|V253|Chống thấm
            V25320||Chất tạo màng|lít|V253|Chống thấm
            V25330||Chất trám khe|lít|V253|Chống thấm
            V25340||Màng HDPE|m²|V253|Chống thấm
            V25350||Giấy dầu|m²|V253|Chống thấm
            V25360||Đay|kg|V253|Chống thấm
            V25370||Màng kín khí lớp dưới|m²|V253|Chống thấm
            V25380||Màng kín khí lớp trên|m²|V253|Chống thấm
            V25390||Gioăng cao su|m|V253|Chống thấm
            V25391||Tấm nhựa PVC loại KN92|m|V253|Chống thấm
            V26110||Thuốc nổ P113|kg|V261|Vật liệu nổ công nghiệp
            V26120||Thuốc nổ P113-F32|kg|V261|Vật liệu nổ công nghiệp
            V26130||Thuốc nổ Amônít|kg|V261|Vật liệu nổ công nghiệp
            V26140||Kíp điện vi sai|cái|V261|Vật liệu nổ công nghiệp
            V26150||Kíp vi sai phi điện|cái|V261|Vật liệu nổ công nghiệp
            V26160||Dây nổ|m|V261|Vật liệu nổ công nghiệp
            V26161||Dây nổ chịu nước|m|V261|Vật liệu nổ công nghiệp
            V26162||Dây điện nổ mìn|m|V261|Vật liệu nổ công nghiệp
            V26163||Dây tín hiệu cuộn 300m|cuộn|V261|Vật liệu nổ công nghiệp
            V26164||Dây tín hiệu cuộn 150m|cuộn|V261|Vật liệu nổ công nghiệp
            V27110||Mỡ các loại|kg|V271|Dầu mỡ bôi trơn
            V27120||Mỡ trung tính|kg|V271|Dầu mỡ bôi trơn
            V27130||Mỡ bò|kg|V271|Dầu mỡ bôi trơn
            V27131||Mỡ bôi trơn|kg|V271|Dầu mỡ bôi trơn
            V27140||Dầu bôi|kg|V271|Dầu mỡ bôi trơn
            V27150||Dầu chống dính|lít|V271|Dầu mỡ bôi trơn
            V27151||Dầu chống dính Vinkems Reform|lít|V271|Dầu mỡ bôi trơn
            V27152||Dầu chống dính Sika Separol|lít|V271|Dầu mỡ bôi trơn
            V28110||Phễu nhựa D500mm|cái|V281|Móng đất yếu - TOP-BASE
            V28120||Thép tròn D10mm|kg|V281|Móng đất yếu - TOP-BASE
            V28210||Bầu cỏ Vetiver|bầu|V282|Nông sinh học
            V28220||Phân sinh hoá hữu cơ bón lót|kg|V282|Nông sinh học
            V28230||Phân bón lá|lít|V282|Nông sinh học
            V29110||Nhựa đường|kg|V291|Khe co giãn đường sân bay
            V29120||Thép tròn D8mm|kg|V291|Khe co giãn đường sân bay
            V29130||Thép tròn D25mm|kg|V291|Khe co giãn đường sân bay
            V29140||Backer rod 13mm|m|V291|Khe co giãn đường sân bay
            V29150||Backer rod 25mm|m|V291|Khe co giãn đường sân bay
            V29160||Tấm chèn khe|m³|V291|Khe co giãn đường sân bay
            V29210||Ma tít chèn khe|kg|V292|Khe co giãn sân bãi đường bê tông
            V29220||Mùn cưa|kg|V292|Khe co giãn sân bãi đường bê tông
            V29230||Ống nhựa Ø42mm|m|V292|Khe co giãn sân bãi đường bê tông
            V29240||Cao su đệm|m|V292|Khe co giãn sân bãi đường bê tông
            V29310||Gối cầu thép|bộ|V293|Gối cầu, khe co giãn
            V29320||Gối cầu cao su|bộ|V293|Gối cầu, khe co giãn
            V29330||Khe co giãn dầm liên tục|m|V293|Gối cầu, khe co giãn
            V29340||Khe co giãn dầm đúc sẵn|m|V293|Gối cầu, khe co giãn
            V29350||Thép bản răng lược khe co dãn|m|V293|Gối cầu, khe co giãn
            V30110||Phao nhựa|cái|V301|Thiết bị lặn, phá đá dưới nước
            V30120||Phao đánh dấu|cái|V301|Thiết bị lặn, phá đá dưới nước
            V31110||Lưới thép không gỉ Termimesh (TMA725)|m²|V311|Phòng chống mối
            V31120||Keo chống mối Termiparge|kg|V311|Phòng chống mối
            V31130||Bộ phòng mối đường ống kỹ thuật|bộ|V311|Phòng chống mối
            V41110||Ray|m|V411|Ray đường sắt
            V41111||Ray P24|m|V411|Ray đường sắt
            V41112||Ray P25|m|V411|Ray đường sắt
            V41113||Ray P26|m|V411|Ray đường sắt
            V41114||Ray P30|m|V411|Ray đường sắt
            V41115||Ray P33|m|V411|Ray đường sắt
            V41116||Ray P38|m|V411|Ray đường sắt
            V41117||Ray P43|m|V411|Ray đường sắt
            V41210||Tà vẹt gỗ khổ 1,000m|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41211||Tà vẹt gỗ khổ 1,000m ray P24|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41212||Tà vẹt gỗ khổ 1,000m ray P25|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41213||Tà vẹt gỗ khổ 1,000m ray P26|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41214||Tà vẹt gỗ khổ 1,000m ray P30|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41215||Tà vẹt gỗ khổ 1,000m ray P33|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41217||Tà vẹt gỗ khổ 1,000m ray P43|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41218||Tà vẹt gỗ khổ 1,435m ray P43|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41220||Tà vẹt sắt khổ 1,000m|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41221||Tà vẹt sắt khổ 1,000m ray P24|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41222||Tà vẹt sắt khổ 1,000m ray P25|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41223||Tà vẹt sắt khổ 1,000m ray P26|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41227||Tà vẹt sắt khổ 1,000m ray P43|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41230||Tà vẹt bê tông khổ 1,000m|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41231||Tà vẹt bê tông khổ 1,000m ray P38|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41232||Tà vẹt bê tông khổ 1,000m ray P43|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41238||Tà vẹt bê tông khổ 1,435m ray P43|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41240||Tà vẹt gỗ đệm sắt khổ 1,000m|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41241||Tà vẹt gỗ đệm sắt khổ 1,000m ray P33|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41242||Tà vẹt gỗ đệm sắt khổ 1,000m ray P38|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41243||Tà vẹt gỗ đệm sắt khổ 1,000m ray P43|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41250||Tà vẹt gỗ đệm sắt khổ 1,435m|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41251||Tà vẹt gỗ đệm sắt khổ 1,435m ray P33|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41252||Tà vẹt gỗ đệm sắt khổ 1,435m ray P38|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41253||Tà vẹt gỗ đệm sắt khổ 1,435m ray P43|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41267||Tà vẹt sợi tổng hợp khổ 1,000m ray P43|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41268||Tà vẹt sợi tổng hợp khổ 1,435m ray P43|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41277||Tà vẹt bê tông DƯL khổ 1,000m ray P43|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41278||Tà vẹt bê tông DƯL khổ 1,435m ray P43|cái|V412|Tà vẹt gỗ, sắt, bê tông, gỗ đệm sắt
            V41310||Lập lách|đôi|V413|Lập lách
            V41311||Lập lách P24|đôi|V413|Lập lách
            V41312||Lập lách P25|đôi|V413|Lập lách
            V41313||Lập lách P26|đôi|V413|Lập lách
            V41314||Lập lách P30|đôi|V413|Lập lách
            V41315||Lập lách P33|đôi|V413|Lập lách
            V41316||Lập lách P38|đôi|V413|Lập lách
            V41317||Lập lách P43|đôi|V413|Lập lách
            V41410||Bản đệm|cái|V414|Bản đệm sắt, Đệm cao su
            V41411||Bản đệm ray P24|cái|V414|Bản đệm sắt, Đệm cao su
            V41412||Bản đệm ray P25|cái|V414|Bản đệm sắt, Đệm cao su
            V41413||Bản đệm ray P26|cái|V414|Bản đệm sắt, Đệm cao su
            V41414||Bản đệm ray P30|cái|V414|Bản đệm sắt, Đệm cao su
            V41415||Bản đệm ray P33|cái|V414|Bản đệm sắt, Đệm cao su
            V41416||Bản đệm ray P38|cái|V414|Bản đệm sắt, Đệm cao su
            V41417||Bản đệm ray P43|cái|V414|Bản đệm sắt, Đệm cao su
            V41420||Đệm cao su|cái|V414|Bản đệm sắt, Đệm cao su
            V41421||Đệm cao su ray P38|cái|V414|Bản đệm sắt, Đệm cao su
            V41422||Đệm cao su ray P43|cái|V414|Bản đệm sắt, Đệm cao su
            V41510||Bu lông + rông đen|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41511||Bu lông + rông đen ray P24|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41512||Bu lông + rông đen ray P25|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41513||Bu lông + rông đen ray P26|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41514||Bu lông + rông đen ray P30|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41515||Bu lông + rông đen ray P33|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41516||Bu lông + rông đen ray P38|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41517||Bu lông + rông đen ray P43|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41520||Cóc + bu lông cóc|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41521||Cóc + bu lông cóc ray P24|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41522||Cóc + bu lông cóc ray P25|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41523||Cóc + bu lông cóc ray P26|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41524||Cóc + bu lông cóc ray P30|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41525||Cóc + bu lông cóc ray P33|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41526||Cóc + bu lông cóc ray P38|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41527||Cóc + bu lông cóc ray P43|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41530||Đinh crămpông|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41531||Đinh crămpông ray P24|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41532||Đinh crămpông ray P25|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41533||Đinh crămpông ray P26|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41534||Đinh crămpông ray P30|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41535||Đinh crămpông ray P33|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41536||Đinh crămpông ray P38|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41537||Đinh crămpông ray P43|cái|V415|Bu lông, Cóc, Đinh Crămpông
            V41610||Sắt đệm gót cóc|cái|V416|Sắt đệm gót cóc
            V41611||Sắt đệm gót cóc ray P38|cái|V416|Sắt đệm gót cóc
            V41612||Sắt đệm gót cóc ray P43|cái|V416|Sắt đệm gót cóc
            V41710||Sắt chữ U|cái|V417|Phụ kiện ray
            V41711||Sắt chữ U ray P38|cái|V417|Phụ kiện ray
            V41712||Sắt chữ U ray P43|cái|V417|Phụ kiện ray
            V42110||Đá ba lát|m³|V421|Đá lát nền đường sắt
            V43110||Thanh giằng sắt và phụ kiện cho đường 1,000m ray P24-P25-P26|bộ|V431|Thanh giằng ray đường sắt
            V43120||Thanh giằng sắt và phụ kiện cho đường 1,435m ray P24-P25-P26|bộ|V431|Thanh giằng ray đường sắt
            V43130||Thanh giằng sắt và phụ kiện cho đường 1,000m ray P30-P33|bộ|V431|Thanh giằng ray đường sắt
            V43140||Thanh giằng sắt và phụ kiện cho đường 1,435m ray P30-P33|bộ|V431|Thanh giằng ray đường sắt
            V43150||Thanh giằng sắt và phụ kiện cho đường 1,000m ray P38-P43|bộ|V431|Thanh giằng ray đường sắt
            V43160||Thanh giằng sắt và phụ kiện cho đường 1,435m ray P38-P43|bộ|V431|Thanh giằng ray đường sắt
            V43210||Ngàm phòng xô|cái|V432|Ngàm, gỗ phòng xô ray
            V43211||Ngàm phòng xô ray P24|cái|V432|Ngàm, gỗ phòng xô ray
            V43212||Ngàm phòng xô ray P25|cái|V432|Ngàm, gỗ phòng xô ray
            V43213||Ngàm phòng xô ray P26|cái|V432|Ngàm, gỗ phòng xô ray
            V43214||Ngàm phòng xô ray P30|cái|V432|Ngàm, gỗ phòng xô ray
            V43215||Ngàm phòng xô ray P33|cái|V432|Ngàm, gỗ phòng xô ray
            V43216||Ngàm phòng xô ray P38|cái|V432|Ngàm, gỗ phòng xô ray
            V43217||Ngàm phòng xô ray P43|cái|V432|Ngàm, gỗ phòng xô ray
            V43220||Gỗ phòng xô 100x100x700mm|thanh|V432|Ngàm, gỗ phòng xô ray
            V43310||Ray dự phòng|thanh|V433|Ray, trụ bê tông dự phòng
            V43311||Ray dự phòng P24|thanh|V433|Ray, trụ bê tông dự phòng
            V43312||Ray dự phòng P25|thanh|V433|Ray, trụ bê tông dự phòng
            V43313||Ray dự phòng P26|thanh|V433|Ray, trụ bê tông dự phòng
            V43314||Ray dự phòng P30|thanh|V433|Ray, trụ bê tông dự phòng
            V43315||Ray dự phòng P33|thanh|V433|Ray, trụ bê tông dự phòng
            V43316||Ray dự phòng P38|thanh|V433|Ray, trụ bê tông dự phòng
            V43317||Ray dự phòng P43|thanh|V433|Ray, trụ bê tông dự phòng
            V43320||Trụ (Bê tông đúc sẵn) 150x320x720mm|cái|V433|Ray, trụ bê tông dự phòng
            V43410||Ghi và phụ kiện đường sắt khổ 1,000m ray P43 Tg1/9 dài 22,312m|bộ|V434|Ghi và phụ kiện ray P43 khổ 1,000m
            V43420||Ghi và phụ kiện đường sắt khổ 1,000m ray P43 Tg1/9 dài 25,012m|bộ|V434|Ghi và phụ kiện ray P43 khổ 1,000m
            V43430||Ghi và phụ kiện đường sắt khổ 1,000m ray P43 Tg1/10 dài 19,979m|bộ|V434|Ghi và phụ kiện ray P43 khổ 1,000m
            V43440||Ghi và phụ kiện đường sắt khổ 1,000m ray P43 Tg1/10 dài 24,414m|bộ|V434|Ghi và phụ kiện ray P43 khổ 1,000m
            V43441||Ghi và phụ kiện đường sắt khổ 1,000m ray P43 Tg1/10 dài 24,552m|bộ|V434|Ghi và phụ kiện ray P43 khổ 1,000m
            V43450||Ghi và phụ kiện đường sắt khổ 1,000m ray P43 Tg1/10 dài 24,984m|bộ|V434|Ghi và phụ kiện ray P43 khổ 1,000m
            V43460||Ghi và phụ kiện đường sắt khổ 1,000m ray P43 Tg1/10 dài 31,416m|bộ|V434|Ghi và phụ kiện ray P43 khổ 1,000m
            V43470||Ghi và phụ kiện đường sắt khổ 1,000m ray P43 Tg1/12 dài 28,334m|bộ|V434|Ghi và phụ kiện ray P43 khổ 1,000m
            V43510||Ghi và phụ kiện đường sắt khổ 1,435m ray P43 Tg1/9 dài 22,312m|bộ|V435|Ghi và phụ kiện ray P43 khổ 1,435m
            V43520||Ghi và phụ kiện đường sắt khổ 1,435m ray P43 Tg1/9 dài 25,012m|bộ|V435|Ghi và phụ kiện ray P43 khổ 1,435m
            V43530||Ghi và phụ kiện đường sắt khổ 1,435m ray P43 Tg1/10 dài 19,979m|bộ|V435|Ghi và phụ kiện ray P43 khổ 1,435m
            V43540||Ghi và phụ kiện đường sắt khổ 1,435m ray P43 Tg1/10 dài 24,414m|bộ|V435|Ghi và phụ kiện ray P43 khổ 1,435m
            V43541||Ghi và phụ kiện đường sắt khổ 1,435m ray P43 Tg1/10 dài 24,552m|bộ|V435|Ghi và phụ kiện ray P43 khổ 1,435m
            V43550||Ghi và phụ kiện đường sắt khổ 1,435m ray P43 Tg1/10 dài 24,984m|bộ|V435|Ghi và phụ kiện ray P43 khổ 1,435m
            V43560||Ghi và phụ kiện đường sắt khổ 1,435m ray P43 Tg1/10 dài 31,416m|bộ|V435|Ghi và phụ kiện ray P43 khổ 1,435m
            V43570||Ghi và phụ kiện đường sắt khổ 1,435m ray P43 Tg1/12 dài 28,334m|bộ|V435|Ghi và phụ kiện ray P43 khổ 1,435m
            V43610||Ghi và phụ kiện đường sắt khổ 1,000m ray P50 Tg1/9 dài 22,312m|bộ|V436|Ghi và phụ kiện ray P50 khổ 1,000m
            V43620||Ghi và phụ kiện đường sắt khổ 1,000m ray P50 Tg1/9 dài 25,012m|bộ|V436|Ghi và phụ kiện ray P50 khổ 1,000m
            V43630||Ghi và phụ kiện đường sắt khổ 1,000m ray P50 Tg1/10 dài 19,979m|bộ|V436|Ghi và phụ kiện ray P50 khổ 1,000m
            V43640||Ghi và phụ kiện đường sắt khổ 1,000m ray P50 Tg1/10 dài 24,414m|bộ|V436|Ghi và phụ kiện ray P50 khổ 1,000m
            V43641||Ghi và phụ kiện đường sắt khổ 1,000m ray P50 Tg1/10 dài 24,552m|bộ|V436|Ghi và phụ kiện ray P50 khổ 1,000m
            V43650||Ghi và phụ kiện đường sắt khổ 1,000m ray P50 Tg1/10 dài 24,984m|bộ|V436|Ghi và phụ kiện ray P50 khổ 1,000m
            V43660||Ghi và phụ kiện đường sắt khổ 1,000m ray P50 Tg1/10 dài 31,416m|bộ|V436|Ghi và phụ kiện ray P50 khổ 1,000m
            V43670||Ghi và phụ kiện đường sắt khổ 1,000m ray P50 Tg1/12 dài 28,334m|bộ|V436|Ghi và phụ kiện ray P50 khổ 1,000m
            V43710||Ghi và phụ kiện đường sắt khổ 1,435m ray P50 Tg1/9 dài 22,312m|bộ|V437|Ghi và phụ kiện ray P50 khổ 1,435m
            V43720||Ghi và phụ kiện đường sắt khổ 1,435m ray P50 Tg1/9 dài 25,012m|bộ|V437|Ghi và phụ kiện ray P50 khổ 1,435m
            V43730||Ghi và phụ kiện đường sắt khổ 1,435m ray P50 Tg1/10 dài 19,979m|bộ|V437|Ghi và phụ kiện ray P50 khổ 1,435m
            V43740||Ghi và phụ kiện đường sắt khổ 1,435m ray P50 Tg1/10 dài 24,414m|bộ|V437|Ghi và phụ kiện ray P50 khổ 1,435m
            V43741||Ghi và phụ kiện đường sắt khổ 1,435m ray P50 Tg1/10 dài 24,552m|bộ|V437|Ghi và phụ kiện ray P50 khổ 1,435m
            V43750||Ghi và phụ kiện đường sắt khổ 1,435m ray P50 Tg1/10 dài 24,984m|bộ|V437|Ghi và phụ kiện ray P50 khổ 1,435m
            V43760||Ghi và phụ kiện đường sắt khổ 1,435m ray P50 Tg1/10 dài 31,416m|bộ|V437|Ghi và phụ kiện ray P50 khổ 1,435m
            V43770||Ghi và phụ kiện đường sắt khổ 1,435m ray P50 Tg1/12 dài 28,334m|bộ|V437|Ghi và phụ kiện ray P50 khổ 1,435m
            V43810||Tà vẹt ghi gỗ khổ 1,000m ray P43 Tg1/9 dài 22,312m|thanh|V438|Tà vẹt ghi gỗ ray P43 khổ 1,000m
            V43820||Tà vẹt ghi gỗ khổ 1,000m ray P43 Tg1/9 dài 25,012m|thanh|V438|Tà vẹt ghi gỗ ray P43 khổ 1,000m
            V43830||Tà vẹt ghi gỗ khổ 1,000m ray P43 Tg1/10 dài 19,979m|thanh|V438|Tà vẹt ghi gỗ ray P43 khổ 1,000m
            V43840||Tà vẹt ghi gỗ khổ 1,000m ray P43 Tg1/10 dài 24,414m|thanh|V438|Tà vẹt ghi gỗ ray P43 khổ 1,000m
            V43841||Tà vẹt ghi gỗ khổ 1,000m ray P43 Tg1/10 dài 24,552m|thanh|V438|Tà vẹt ghi gỗ ray P43 khổ 1,000m
            V43850||Tà vẹt ghi gỗ khổ 1,000m ray P43 Tg1/10 dài 24,984m|thanh|V438|Tà vẹt ghi gỗ ray P43 khổ 1,000m
            V43860||Tà vẹt ghi gỗ khổ 1,000m ray P43 Tg1/10 dài 31,416m|thanh|V438|Tà vẹt ghi gỗ ray P43 khổ 1,000m
            V43870||Tà vẹt ghi gỗ khổ 1,000m ray P43 Tg1/12 dài 28,334m|thanh|V438|Tà vẹt ghi gỗ ray P43 khổ 1,000m
            V43910||Tà vẹt ghi gỗ khổ 1,435m ray P43 Tg1/9 dài 22,312m|thanh|V439|Tà vẹt ghi gỗ ray P43 khổ 1,435m
            V43920||Tà vẹt ghi gỗ khổ 1,435m ray P43 Tg1/9 dài 25,012m|thanh|V439|Tà vẹt ghi gỗ ray P43 khổ 1,435m
            V43930||Tà vẹt ghi gỗ khổ 1,435m ray P43 Tg1/10 dài 19,979m|thanh|V439|Tà vẹt ghi gỗ ray P43 khổ 1,435m
            V43940||Tà vẹt ghi gỗ khổ 1,435m ray P43 Tg1/10 dài 24,414m|thanh|V439|Tà vẹt ghi gỗ ray P43 khổ 1,435m
            V43941||Tà vẹt ghi gỗ khổ 1,435m ray P43 Tg1/10 dài 24,552m|thanh|V439|Tà vẹt ghi gỗ ray P43 khổ 1,435m
            V43950||Tà vẹt ghi gỗ khổ 1,435m ray P43 Tg1/10 dài 24,984m|thanh|V439|Tà vẹt ghi gỗ ray P43 khổ 1,435m
            V43960||Tà vẹt ghi gỗ khổ 1,435m ray P43 Tg1/10 dài 31,416m|thanh|V439|Tà vẹt ghi gỗ ray P43 khổ 1,435m
            V43970||Tà vẹt ghi gỗ khổ 1,435m ray P43 Tg1/12 dài 28,334m|thanh|V439|Tà vẹt ghi gỗ ray P43 khổ 1,435m
            V44010||Tà vẹt ghi gỗ khổ 1,000m ray P50 Tg1/9 dài 22,312m|thanh|V440|Tà vẹt ghi gỗ ray P50 khổ 1,000m
            V44020||Tà vẹt ghi gỗ khổ 1,000m ray P50 Tg1/9 dài 25,012m|thanh|V440|Tà vẹt ghi gỗ ray P50 khổ 1,000m
            V44030||Tà vẹt ghi gỗ khổ 1,000m ray P50 Tg1/10 dài 19,979m|thanh|V440|Tà vẹt ghi gỗ ray P50 khổ 1,000m
            V44040||Tà vẹt ghi gỗ khổ 1,000m ray P50 Tg1/10 dài 24,414m|thanh|V440|Tà vẹt ghi gỗ ray P50 khổ 1,000m
            V44041||Tà vẹt ghi gỗ khổ 1,000m ray P50 Tg1/10 dài 24,552m|thanh|V440|Tà vẹt ghi gỗ ray P50 khổ 1,000m
            V44050||Tà vẹt ghi gỗ khổ 1,000m ray P50 Tg1/10 dài 24,984m|thanh|V440|Tà vẹt ghi gỗ ray P50 khổ 1,000m
            V44060||Tà vẹt ghi gỗ khổ 1,000m ray P50 Tg1/10 dài 31,416m|thanh|V440|Tà vẹt ghi gỗ ray P50 khổ 1,000m
            V44070||Tà vẹt ghi gỗ khổ 1,000m ray P50 Tg1/12 dài 28,334m|thanh|V440|Tà vẹt ghi gỗ ray P50 khổ 1,000m
            V44110||Tà vẹt ghi gỗ khổ 1,435m ray P50 Tg1/9 dài 22,312m|thanh|V441|Tà vẹt ghi gỗ ray P50 khổ 1,435m
            V44120||Tà vẹt ghi gỗ khổ 1,435m ray P50 Tg1/9 dài 25,012m|thanh|V441|Tà vẹt ghi gỗ ray P50 khổ 1,435m
            V44130||Tà vẹt ghi gỗ khổ 1,435m ray P50 Tg1/10 dài 19,979m|thanh|V441|Tà vẹt ghi gỗ ray P50 khổ 1,435m
            V44140||Tà vẹt ghi gỗ khổ 1,435m ray P50 Tg1/10 dài 24,414m|thanh|V441|Tà vẹt ghi gỗ ray P50 khổ 1,435m
            V44141||Tà vẹt ghi gỗ khổ 1,435m ray P50 Tg1/10 dài 24,552m|thanh|V441|Tà vẹt ghi gỗ ray P50 khổ 1,435m
            V44150||Tà vẹt ghi gỗ khổ 1,435m ray P50 Tg1/10 dài 24,984m|thanh|V441|Tà vẹt ghi gỗ ray P50 khổ 1,435m
            V44160||Tà vẹt ghi gỗ khổ 1,435m ray P50 Tg1/10 dài 31,416m|thanh|V441|Tà vẹt ghi gỗ ray P50 khổ 1,435m
            V44170||Tà vẹt ghi gỗ khổ 1,435m ray P50 Tg1/12 dài 28,334m|thanh|V441|Tà vẹt ghi gỗ ray P50 khổ 1,435m
            V44210||Cột km|cái|V442|Cột mốc, biển báo
            V44220||Đế chân cột bê tông đúc sẵn|cái|V442|Cột mốc, biển báo
            V44230||Cột đường cong bê tông đúc sẵn|cái|V442|Cột mốc, biển báo
            V44240||Biển đường cong bê tông đúc sẵn|cái|V442|Cột mốc, biển báo
            V44250||Biển đổi dốc bê tông đúc sẵn|cái|V442|Cột mốc, biển báo
            V44260||Biển kéo còi bê tông đúc sẵn|cái|V442|Cột mốc, biển báo
            V44310||Cột bê tông chữ H 1,2m|cột|V443|Cột thông tin, tín hiệu
            V44320||Cột bê tông chữ H 6m|cột|V443|Cột thông tin, tín hiệu
            V44330||Cột bê tông chữ H 7m|cột|V443|Cột thông tin, tín hiệu
            V44340||Cột bê tông chữ H 8m|cột|V443|Cột thông tin, tín hiệu
            V44350||Cột bê tông chữ H 9m|cột|V443|Cột thông tin, tín hiệu
            V44360||Cột bê tông ly tâm 7,5m|cột|V443|Cột thông tin, tín hiệu
            V44370||Cột bê tông ly tâm 8,5m|cột|V443|Cột thông tin, tín hiệu
            V44380||Cột bê tông ly tâm 9,5m|cột|V443|Cột thông tin, tín hiệu
            V44391||Thép làm dây co D6|kg|V443|Cột thông tin, tín hiệu
            V44392||Thép tròn D18|kg|V443|Cột thông tin, tín hiệu
            V44393||Tăng đơ M12|cái|V443|Cột thông tin, tín hiệu
            V44394||Bu lông M12|cái|V443|Cột thông tin, tín hiệu
            V44410||Cơ cấu tín hiệu loại 2 đèn|cái|V444|Cột tín hiệu, đánh dấu
            V44420||Giá trên bắt cơ cấu vào cột|bộ|V444|Cột tín hiệu, đánh dấu
            V44430||Giá dưới bắt cơ cấu vào cột|bộ|V444|Cột tín hiệu, đánh dấu
            V44440||Đui đèn tín hiệu|cái|V444|Cột tín hiệu, đánh dấu
            V44450||Bóng đèn 25W|cái|V444|Cột tín hiệu, đánh dấu
            V44460||Thấu kính tín hiệu|cái|V444|Cột tín hiệu, đánh dấu
            V44470||Tán che đèn|cái|V444|Cột tín hiệu, đánh dấu
            V44480||Ống luồn dây tín hiệu Φ32|m|V444|Cột tín hiệu, đánh dấu
            V44481||Ống luồn dây Φ52|m|V444|Cột tín hiệu, đánh dấu
            V44482||Dây điện 19x0,52|m|V444|Cột tín hiệu, đánh dấu
            V44483||Bu lông chữ U, M12|cái|V444|Cột tín hiệu, đánh dấu
            V44510||Ghi tín hiệu cơ khí|bộ|V445|Ghi tín hiệu
            V44511||Ghi tín hiệu điện đơn|bộ|V445|Ghi tín hiệu
            V44512||Ghi tín hiệu liên động|bộ|V445|Ghi tín hiệu
            V44513||Ghi tín hiệu lồng 3 đầu dây|bộ|V445|Ghi tín hiệu
            V44520||Hộp khoá điện|cái|V445|Ghi tín hiệu
            V44530||Công tắc đạp chân|cái|V445|Ghi tín hiệu
            V44540||Bánh xe đỡ ống|bộ|V445|Ghi tín hiệu
            V44550||Ổ khoá|cái|V445|Ghi tín hiệu
            V44560||Thép hình|kg|V445|Ghi tín hiệu
            V44570||Ống thép D36|m|V445|Ghi tín hiệu
            V44580||Dây điện|m|V445|Ghi tín hiệu
            V44590||Bulông M12x150|cái|V445|Ghi tín hiệu
            V44591||Bulông M14x50|cái|V445|Ghi tín hiệu
            V44592||Bulông M14x70|cái|V445|Ghi tín hiệu
            V44593||Bulông M18x200|cái|V445|Ghi tín hiệu
            V44594||Bulông M20x65|cái|V445|Ghi tín hiệu
            V44595||Bulông đầu vuông M20x70|cái|V445|Ghi tín hiệu
            V44596||Bulông M22x350|cái|V445|Ghi tín hiệu
            V44610||Dây dẫn sắt Ø3mm|kg|V446|Dây dẫn thông tin
            V44611||Dây dẫn sắt Ø4mm|kg|V446|Dây dẫn thông tin
            V44620||Dây dẫn lưỡng kim Ø2,5mm|kg|V446|Dây dẫn thông tin
            V44621||Dây dẫn lưỡng kim Ø3mm|kg|V446|Dây dẫn thông tin
            V44630||Dây hãm|kg|V446|Dây dẫn thông tin
            V44640||Thiếc hàn|kg|V446|Dây dẫn thông tin
            V44650||Axít hàn|lít|V446|Dây dẫn thông tin
            V44660||Nhựa thông|kg|V446|Dây dẫn thông tin
            V44710||Xà thông tin 1,1m|cái|V447|Xà thông tin
            V44720||Xà thông tin 2,5m|cái|V447|Xà thông tin
            V44730||Sứ|cái|V447|Xà thông tin
            V44740||Cuống sứ|cái|V447|Xà thông tin
            V44750||Thanh chống|cái|V447|Xà thông tin
            V44760||Puli D14|cái|V447|Xà thông tin
            V44810||Thép hình 100x100|m|V448|Bộ giá đỡ ghi
            V44820||Thép hình 50x50|m|V448|Bộ giá đỡ ghi
            V44830||Sắt L bắt ray|cái|V448|Bộ giá đỡ ghi
            V44840||Đệm chống xoáy|cái|V448|Bộ giá đỡ ghi
            V44850||Long đen vênh|cái|V448|Bộ giá đỡ ghi
            V44860||Bulông M20x50|cái|V448|Bộ giá đỡ ghi
            V44870||Bulông M20x70|cái|V448|Bộ giá đỡ ghi
            V44880||Bulông M20x75|cái|V448|Bộ giá đỡ ghi
            V44910||Tấm cách điện PVC|cái|V449|Mạch điện đường ray
            V44920||Miếng cách điện chữ I|cái|V449|Mạch điện đường ray
            V44930||Ống và đệm cách điện|cái|V449|Mạch điện đường ray
            V44940||Dây dẫn thép nhiều sợi|m|V449|Mạch điện đường ray
            V44950||Chốt dây|cái|V449|Mạch điện đường ray
            V44960||Bulông M16x200|cái|V449|Mạch điện đường ray
            V44970||Bulông M24|cái|V449|Mạch điện đường ray
            V45010||Hộp cáp cuối bằng gang|cái|V450|Hộp cáp, hòm biến thế tín hiệu
            V45020||Hộp cáp phân hướng bằng gang|cái|V450|Hộp cáp, hòm biến thế tín hiệu
            V45030||Hòm biến thế tín hiệu|cái|V450|Hộp cáp, hòm biến thế tín hiệu
            V45040||Bảng đấu dây|cái|V450|Hộp cáp, hòm biến thế tín hiệu
            V45050||Cọc đấu dây đồng mạ|bộ|V450|Hộp cáp, hòm biến thế tín hiệu
            V45060||Ống bảo vệ Ø32|cái|V450|Hộp cáp, hòm biến thế tín hiệu
            V45070||Dây điện|m|V450|Hộp cáp, hòm biến thế tín hiệu
            V45080||Bulông M12x200|cái|V450|Hộp cáp, hòm biến thế tín hiệu
            V45090||Bulông M16x200|cái|V450|Hộp cáp, hòm biến thế tín hiệu
            V45110||Rơ le|cái|V451|Rơ le tín hiệu chạy tàu
            V45120||Đế cắm rơ le|cái|V451|Rơ le tín hiệu chạy tàu
            V45130||Quang treo rơ le|cái|V451|Rơ le tín hiệu chạy tàu
            V45140||Chốt phân loại|cái|V451|Rơ le tín hiệu chạy tàu
            V45210||Cáp ngầm tín hiệu|m|V452|Mạng cáp ngầm
            V45220||Ống bảo vệ cáp Ø50|m|V452|Mạng cáp ngầm
            V45230||Cọc mốc cáp 120x120x1200|cái|V452|Mạng cáp ngầm
            V45310||Tấm tường Acotec|m²|V453|Tường Acotec và phụ kiện
            V45320||Vữa Acotec chuyên dụng|m³|V453|Tường Acotec và phụ kiện
            V45330||Vữa dẻo đàn hồi|kg|V453|Tường Acotec và phụ kiện
            V45340||Vữa bả dẻo|kg|V453|Tường Acotec và phụ kiện
            V45350||Ke thép mạ kẽm|cái|V453|Tường Acotec và phụ kiện
            V45360||Thanh chèn Backer rod Ø15|m|V453|Tường Acotec và phụ kiện
            V45410||Khe co giãn thép kiểu ray C50|m|V454|Khe co giãn ray C50
            V45420||Chổi cáp|cái|V454|Khe co giãn ray C50
            M01110|Máy đào 0,4m³|Máy đào một gầu, bánh xích - dung tích gầu: 0,40 m³|ca|M01|Máy đào
            M01120|Máy đào 0,5 m³;Máy đào 0,5m³|Máy đào một gầu, bánh xích - dung tích gầu: 0,50 m³|ca|M01|Máy đào
            M01130|Máy đào 0,65 m³|Máy đào một gầu, bánh xích - dung tích gầu: 0,65 m³|ca|M01|Máy đào
            M01140|Máy đào 0,8m³|Máy đào một gầu, bánh xích - dung tích gầu: 0,80 m³|ca|M01|Máy đào
            M01150|Máy đào 1,25m³|Máy đào một gầu, bánh xích - dung tích gầu: 1,25 m³|ca|M01|Máy đào
            M01151|Máy đào 1,25 m³ gắn đầu búa thủy lực;Máy đào 1,25m³ gắn hàm kẹp;Máy đào 1,25m³ gắn đầu búa thủy lực|Máy đào 1,25 m³ gắn đầu búa thủy lực/hàm kẹp|ca|M01|Máy đào
            M01160|Máy đào 1,6m³|Máy đào một gầu, bánh xích - dung tích gầu: 1,60 m³|ca|M01|Máy đào
            M01161|Máy đào 1,6m³ gắn đầu búa thủy lực|Máy đào 1,60 m³ gắn đầu búa thủy lực|ca|M01|Máy đào
            M01170|Máy đào 2,3m³|Máy đào một gầu, bánh xích - dung tích gầu: 2,30 m³|ca|M01|Máy đào
            M01180|Máy đào 3,6m³|Máy đào một gầu, bánh xích - dung tích gầu: 3,60 m³|ca|M01|Máy đào
            M01210||Máy đào một gầu, bánh hơi - dung tích gầu: 0,80 m³|ca|M01|Máy đào
            M01220||Máy đào một gầu, bánh hơi - dung tích gầu: 1,25 m³|ca|M01|Máy đào
            M01310||Máy đào gầu dây - dung tích gầu: 0,40 m³|ca|M01|Máy đào
            M01320||Máy đào gầu dây - dung tích gầu: 0,65 m³|ca|M01|Máy đào
            M01330||Máy đào gầu dây - dung tích gầu: 1,20 m³|ca|M01|Máy đào
            M01340||Máy đào gầu dây - dung tích gầu: 1,60 m³|ca|M01|Máy đào
            M01350||Máy đào gầu dây - dung tích gầu: 2,30 m³|ca|M01|Máy đào
            M01360||Máy đào gầu dây - dung tích gầu: 2,50 m³|ca|M01|Máy đào
            M01370||Máy đào gầu dây - dung tích gầu: 3,50 m³|ca|M01|Máy đào
            M02110|Máy xúc lật 0,65 m³|Máy xúc lật - dung tích gầu: 0,65 m³|ca|M02|Máy xúc, ủi, cạp, san
            M02120||Máy xúc lật - dung tích gầu: 0,90 m³|ca|M02|Máy xúc, ủi, cạp, san
            M02130|Máy xúc lật 1,25 m³;Máy xúc lật 1,25m³|Máy xúc lật - dung tích gầu: 1,25 m³|ca|M02|Máy xúc, ủi, cạp, san
            M02140|Máy xúc lật 1,6 m³|Máy xúc lật - dung tích gầu: 1,60 m³ ÷ 1,65 m³|ca|M02|Máy xúc, ủi, cạp, san
            M02150|Máy xúc lật 2,3 m³|Máy xúc lật - dung tích gầu: 2,30 m³|ca|M02|Máy xúc, ủi, cạp, san
            M02160|Máy xúc lật 3,2 m³|Máy xúc lật - dung tích gầu: 3,20 m³|ca|M02|Máy xúc, ủi, cạp, san
            M02210||Máy ủi - công suất: 75 cv|ca|M02|Máy xúc, ủi, cạp, san
            M02220||Máy ủi - công suất: 100 cv|ca|M02|Máy xúc, ủi, cạp, san
            M02230|Máy ủi 110 cv|Máy ủi - công suất: 110 cv|ca|M02|Máy xúc, ủi, cạp, san
            M02240|Máy ủi 140 cv|Máy ủi - công suất: 140 cv|ca|M02|Máy xúc, ủi, cạp, san
            M02250|Máy ủi 180 cv|Máy ủi - công suất: 180 cv|ca|M02|Máy xúc, ủi, cạp, san
            M02260|Máy ủi 240 cv|Máy ủi - công suất: 240 cv|ca|M02|Máy xúc, ủi, cạp, san
            M02270|Máy ủi 320 cv|Máy ủi - công suất: 320 cv|ca|M02|Máy xúc, ủi, cạp, san
            M02310|Máy cạp 9m3|Máy cạp tự hành - dung tích thùng: 9 m³|ca|M02|Máy xúc, ủi, cạp, san
            M02320|Máy cạp 16m3|Máy cạp tự hành - dung tích thùng: 16 m³|ca|M02|Máy xúc, ủi, cạp, san
            M02330||Máy cạp tự hành - dung tích thùng: 25 m³|ca|M02|Máy xúc, ủi, cạp, san
            M02410|Máy san 110 cv|Máy san tự hành - công suất: 110 cv|ca|M02|Máy xúc, ủi, cạp, san
            M02420||Máy san tự hành - công suất: 140 cv|ca|M02|Máy xúc, ủi, cạp, san
            M02430||Máy san tự hành - công suất: 180 cv|ca|M02|Máy xúc, ủi, cạp, san
            M03110||Máy đầm đất cầm tay - trọng lượng: 50 kg|ca|M03|Máy đầm, lu
            M03120||Máy đầm đất cầm tay - trọng lượng: 60 kg|ca|M03|Máy đầm, lu
            M03130|Máy đầm đất cầm tay 70 kg|Máy đầm đất cầm tay - trọng lượng: 70 kg|ca|M03|Máy đầm, lu
            M03140||Máy đầm đất cầm tay - trọng lượng: 80 kg|ca|M03|Máy đầm, lu
            M03210||Máy lu bánh hơi tự hành - trọng lượng tĩnh: 9 t|ca|M03|Máy đầm, lu
            M03220|Máy lu bánh hơi 16 t;Máy lu bánh hơi 16t;Máy lu bánh hơi tự hành 16 t|Máy lu bánh hơi tự hành - trọng lượng tĩnh: 16 t|ca|M03|Máy đầm, lu
            M03230|Máy lu bánh hơi tự hành 18 t|Máy lu bánh hơi tự hành - trọng lượng tĩnh: 18 t|ca|M03|Máy đầm, lu
            M03240|Máy lu bánh hơi 25 t|Máy lu bánh hơi tự hành - trọng lượng tĩnh: 25 t|ca|M03|Máy đầm, lu
            M03310||Máy lu rung tự hành - trọng lượng tĩnh: 8 t|ca|M03|Máy đầm, lu
            M03320|Máy lu rung 12 t|Máy lu rung tự hành - trọng lượng tĩnh: 12 t|ca|M03|Máy đầm, lu
            M03330|Máy lu rung 15 t|Máy lu rung tự hành - trọng lượng tĩnh: 15 t|ca|M03|Máy đầm, lu
            M03340|Máy lu rung 18 t|Máy lu rung tự hành - trọng lượng tĩnh: 18 t|ca|M03|Máy đầm, lu
            M03350||Máy lu rung tự hành - trọng lượng tĩnh: 20 t|ca|M03|Máy đầm, lu
            M03360|Máy lu rung 25 t|Máy lu rung tự hành - trọng lượng tĩnh: 25 t|ca|M03|Máy đầm, lu
            M03410|Máy lu bánh thép 6 t|Máy lu bánh thép tự hành - trọng lượng tĩnh: 6,0 t|ca|M03|Máy đầm, lu
            M03420|Máy lu bánh thép 8,5 t;Máy lu bánh thép 8,5T;Máy lu bánh thép 9 t|Máy lu bánh thép tự hành - trọng lượng tĩnh: 8,5 t ÷ 9 t|ca|M03|Máy đầm, lu
            M03430|Máy lu 10T;Máy lu bánh thép 10 t;Máy lu bánh thép 10t|Máy lu bánh thép tự hành - trọng lượng tĩnh: 10 t|ca|M03|Máy đầm, lu
            M03440|Máy lu bánh thép tự hành 12 t|Máy lu bánh thép tự hành - trọng lượng tĩnh: 12 t|ca|M03|Máy đầm, lu
            M03450|Máy lu bánh thép 16 t|Máy lu bánh thép tự hành - trọng lượng tĩnh: 16 t|ca|M03|Máy đầm, lu
            M03460|Máy lu bánh thép 25 t|Máy lu bánh thép tự hành - trọng lượng tĩnh: 25 t|ca|M03|Máy đầm, lu
            M03510|Máy lu rung chân cừu 12 t|Máy lu chân cừu tự hành - trọng lượng tĩnh: 12 t|ca|M03|Máy đầm, lu
            M03520|Máy lu rung chân cừu 20 t (lực rung 20-35T);Máy lu rung tự hành 20 t (lực rung 20-35T)|Máy lu chân cừu tự hành - trọng lượng tĩnh: 20 t|ca|M03|Máy đầm, lu
            M03530||Máy lu chân cừu tự hành - trọng lượng tĩnh: 25 t|ca|M03|Máy đầm, lu
            M11103||Cần trục ô tô - sức nâng: 3 t|ca|M11|Cần cẩu, cần trục
            M11104||Cần trục ô tô - sức nâng: 4 t|ca|M11|Cần cẩu, cần trục
            M11105|Cần trục ôtô 5t|Cần trục ô tô - sức nâng: 5 t|ca|M11|Cần cẩu, cần trục
            M11106||Cần trục ô tô - sức nâng: 6 t|ca|M11|Cần cẩu, cần trục
            M11110||Cần trục ô tô - sức nâng: 10 t|ca|M11|Cần cẩu, cần trục
            M11116||Cần trục ô tô - sức nâng: 16 t|ca|M11|Cần cẩu, cần trục
            M11120||Cần trục ô tô - sức nâng: 20 t|ca|M11|Cần cẩu, cần trục
            M11125||Cần trục ô tô - sức nâng: 25 t|ca|M11|Cần cẩu, cần trục
            M11130||Cần trục ô tô - sức nâng: 30 t|ca|M11|Cần cẩu, cần trục
            M11140||Cần trục ô tô - sức nâng: 40 t|ca|M11|Cần cẩu, cần trục
            M11150|Cần cẩu 50 t|Cần trục ô tô - sức nâng: 50 t|ca|M11|Cần cẩu, cần trục
            M11206|Cần cẩu 6 t;Cần cẩu 6t|Cần cẩu bánh hơi - sức nâng: 6t|ca|M11|Cần cẩu, cần trục
            M11216|Cần cẩu 16 t|Cần cẩu bánh hơi - sức nâng: 16 t|ca|M11|Cần cẩu, cần trục
            M11225|Cần cẩu 25 t;Cần cẩu 25 t;Cần cẩu 25t|Cần cẩu bánh hơi - sức nâng: 25 t|ca|M11|Cần cẩu, cần trục
            M11240|Cần cẩu 40 t|Cần cẩu bánh hơi - sức nâng: 40 t|ca|M11|Cần cẩu, cần trục
            M11265|Cần cẩu 63 t|Cần cẩu bánh hơi - sức nâng: 63 t ÷ 65 t|ca|M11|Cần cẩu, cần trục
            M11280||Cần cẩu bánh hơi - sức nâng: 80 t|ca|M11|Cần cẩu, cần trục
            M11290||Cần cẩu bánh hơi - sức nâng: 90 t|ca|M11|Cần cẩu, cần trục
            M11291||Cần cẩu bánh hơi - sức nâng: 100 t|ca|M11|Cần cẩu, cần trục
            M11292||Cần cẩu bánh hơi - sức nâng: 110 t|ca|M11|Cần cẩu, cần trục
            M11293||Cần cẩu bánh hơi - sức nâng: 125 t ÷ 130 t|ca|M11|Cần cẩu, cần trục
            M11305|Cần cẩu 5 t|Cần cẩu bánh xích - sức nâng: 5 t|ca|M11|Cần cẩu, cần trục
            M11310|Cần cẩu 10 t;Cần cẩu 10 t phục vụ đầm chùm;Cần cẩu 10T phục vụ đầm chùm;Cần cẩu 10t|Cần cẩu bánh xích - sức nâng: 10 t|ca|M11|Cần cẩu, cần trục
            M11316|Cần trục bánh xích 16 t|Cần cẩu bánh xích - sức nâng: 16 t|ca|M11|Cần cẩu, cần trục
            M11325||Cần cẩu bánh xích - sức nâng: 25 t|ca|M11|Cần cẩu, cần trục
            M11328||Cần cẩu bánh xích - sức nâng: 28 t|ca|M11|Cần cẩu, cần trục
            M11340||Cần cẩu bánh xích - sức nâng: 40 t|ca|M11|Cần cẩu, cần trục
            M11350|Cần cẩu 50 t;Cần cẩu 50t;Cẩu tháp 50 t|Cần cẩu bánh xích - sức nâng: 50 t|ca|M11|Cần cẩu, cần trục
            M11360|Cần cẩu 60 t|Cần cẩu bánh xích - sức nâng: 60 t|ca|M11|Cần cẩu, cần trục
            M11365||Cần cẩu bánh xích - sức nâng: 63 t ÷ 65 t|ca|M11|Cần cẩu, cần trục
            M11380|Cần cẩu 80 t|Cần cẩu bánh xích - sức nâng: 80 t|ca|M11|Cần cẩu, cần trục
            M11390||Cần cẩu bánh xích - sức nâng: 100 t|ca|M11|Cần cẩu, cần trục
            M11391||Cần cẩu bánh xích - sức nâng: 110 t|ca|M11|Cần cẩu, cần trục
            M11392||Cần cẩu bánh xích - sức nâng: 125 t ÷ 130 t|ca|M11|Cần cẩu, cần trục
            M11393||Cần cẩu bánh xích - sức nâng: 150 t|ca|M11|Cần cẩu, cần trục
            M11394||Cần cẩu bánh xích - sức nâng: 250 t|ca|M11|Cần cẩu, cần trục
            M11395||Cần cẩu bánh xích - sức nâng: 300 t|ca|M11|Cần cẩu, cần trục
            M12105||Cần trục tháp - sức nâng: 5 t|ca|M12|Cần trục tháp
            M12110||Cần trục tháp - sức nâng: 10 t|ca|M12|Cần trục tháp
            M12112||Cần trục tháp - sức nâng: 12 t|ca|M12|Cần trục tháp
            M12115|Cần trục tháp 15 t|Cần trục tháp - sức nâng: 15 t|ca|M12|Cần trục tháp
            M12120||Cần trục tháp - sức nâng: 20 t|ca|M12|Cần trục tháp
            M12125|Cần trục tháp 25 t|Cần trục tháp - sức nâng: 25 t|ca|M12|Cần trục tháp
            M12130||Cần trục tháp - sức nâng: 30 t|ca|M12|Cần trục tháp
            M12140|Cần trục tháp 40 t|Cần trục tháp - sức nâng: 40 t|ca|M12|Cần trục tháp
            M12150|Cần trục tháp 50 t|Cần trục tháp - sức nâng: 50 t|ca|M12|Cần trục tháp
            M12160||Cần trục tháp - sức nâng: 60 t|ca|M12|Cần trục tháp
            M13130|Cần cẩu 30 t;Cần cẩu nổi 30 t;Cẩu nổi 30t|Cần cẩu nổi kéo theo - sức nâng: 30 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13191||Cần cẩu nổi tự hành - sức nâng: 100 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13210||Cổng trục - sức nâng: 10 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13220||Cổng trục - sức nâng: 20 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13230|Cổng trục 30 t|Cổng trục - sức nâng: 30 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13250||Cổng trục - sức nâng: 50 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13260|Cổng trục 60 t|Cổng trục - sức nâng: 60 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13290||Cổng trục - sức nâng: 90 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13335|Hệ thống xe goòng|Hệ thống xe goong di chuyển dầm (gồm mô tơ điện 3,5 kW và con lăn)|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13360|Cẩu lao dầm|Cẩu lao dầm K33-60|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13390||Thiết bị nâng hạ dầm 90 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13430||Cầu trục - sức nâng: 30 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13440||Cầu trục - sức nâng: 40 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13450||Cầu trục - sức nâng: 50 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13460||Cầu trục - sức nâng: 60 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13490||Cầu trục - sức nâng: 90 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13491||Cầu trục - sức nâng: 110 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13492||Cầu trục - sức nâng: 125 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13493||Cầu trục - sức nâng: 180 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M13494||Cầu trục - sức nâng: 250 t|ca|M13|Cần cẩu nổi, cổng trục, cầu trục
            M14110|Vận thăng 0,8 t|Máy vận thăng - sức nâng: 0,8 t|ca|M14|Máy vận thăng
            M14120|Vận thăng 2 t|Máy vận thăng - sức nâng: 2 t|ca|M14|Máy vận thăng
            M14130|Vận thăng 3 t|Máy vận thăng - sức nâng: 3 t|ca|M14|Máy vận thăng
            M14230|Vận thăng lồng 3 t;Vận thăng lồng ≤3 tấn|Máy vận thăng lồng - sức nâng: 3 t|ca|M14|Máy vận thăng
            M15105||Tời điện - sức kéo: 0,5 t|ca|M15|Tời, kích, pa lăng
            M15110||Tời điện - sức kéo: 1,0 t|ca|M15|Tời, kích, pa lăng
            M15115|Tời điện 1,5 t|Tời điện - sức kéo: 1,5 t|ca|M15|Tời, kích, pa lăng
            M15120|Tời điện 2 t|Tời điện - sức kéo: 2,0 t|ca|M15|Tời, kích, pa lăng
            M15130|Tời điện 3 t|Tời điện - sức kéo: 3,0 t|ca|M15|Tời, kích, pa lăng
            M15135|Tời điện 3,5 t|Tời điện - sức kéo: 3,5 t|ca|M15|Tời, kích, pa lăng
            M15150|Tời điện 5 t;Tời điện 5t|Tời điện - sức kéo: 5,0 t|ca|M15|Tời, kích, pa lăng
            M15175||Tời điện - sức kéo: 7,5 t|ca|M15|Tời, kích, pa lăng
            M15180||Tời điện - sức kéo: 10 t|ca|M15|Tời, kích, pa lăng
            M15190||Tời điện - sức kéo: 15 t|ca|M15|Tời, kích, pa lăng
            M15210||Pa lăng xích - sức nâng: 1 t|ca|M15|Tời, kích, pa lăng
            M15230|Pa lăng xích 3 t|Pa lăng xích - sức nâng: 3 t|ca|M15|Tời, kích, pa lăng
            M15250|Palăng xích 5 t|Pa lăng xích - sức nâng: 5 t|ca|M15|Tời, kích, pa lăng
            M15260||Pa lăng xích - sức nâng: 20 t|ca|M15|Tời, kích, pa lăng
            M16105||Kích nâng - sức nâng: 5 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16110|Bộ kích 10 t|Kích nâng - sức nâng: 10 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16125|Hệ kích thủy lực 25 t|Hệ kích nâng 25 t (máy bơm dầu thủy lực 3 kW)|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16130|Kích 30 t|Kích nâng - sức nâng: 30 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16150|Bộ kích 50 t|Kích nâng - sức nâng: 50 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16190||Kích nâng - sức nâng: 100 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16191|Kích 200 t|Kích nâng - sức nâng: 200 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16192|Kích 250 t|Kích nâng - sức nâng: 250 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16193|Kích 500 t|Kích nâng - sức nâng: 500 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16210||Kích thông tâm RRH - 100 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16215||Kích thông tâm YCW - 150 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16225||Kích thông tâm YCW - 250 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16250||Kích thông tâm YCW - 500 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16360||Kích đẩy liên tục tự động ZLD-60 (60t, 6c)|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16450||Kích sợi đơn YDC - 500 t|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16540||Trạm bơm dầu áp lực - công suất: 40 MPa (HCP-400)|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M16550||Trạm bơm dầu áp lực - công suất: 50 MPa (ZB4 - 500)|ca|M16|Kích nâng, kích đẩy, trạm bơm dầu
            M17109||Xe nâng - chiều cao nâng: 9 m|ca|M17|Xe nâng, xe thang
            M17112||Xe nâng - chiều cao nâng: 12 m|ca|M17|Xe nâng, xe thang
            M17118||Xe nâng - chiều cao nâng: 18 m|ca|M17|Xe nâng, xe thang
            M17124||Xe nâng - chiều cao nâng: 24 m|ca|M17|Xe nâng, xe thang
            M17120||Xe nâng hàng - sức nâng 2 t|ca|M17|Xe nâng, xe thang
            M17209||Xe thang - chiều dài thang: 9 m|ca|M17|Xe nâng, xe thang
            M17212||Xe thang - chiều dài thang: 12 m|ca|M17|Xe nâng, xe thang
            M17218||Xe thang - chiều dài thang: 18 m|ca|M17|Xe nâng, xe thang
            M21112|Máy đóng cọc 1,2t|Máy đóng cọc tự hành, bánh xích - trọng lượng đầu búa: 1,2 t|ca|M21|Máy đóng cọc
            M21118|Máy đóng cọc 1,8t|Máy đóng cọc tự hành, bánh xích - trọng lượng đầu búa: 1,8 t|ca|M21|Máy đóng cọc
            M21135|Máy đóng cọc 3,5t|Máy đóng cọc tự hành, bánh xích - trọng lượng đầu búa: 3,5 t|ca|M21|Máy đóng cọc
            M21145|Máy đóng cọc 4,5t|Máy đóng cọc tự hành, bánh xích - trọng lượng đầu búa: 4,5 t|ca|M21|Máy đóng cọc
            M21180|Máy đóng cọc 8t|Máy đóng cọc tự hành, bánh xích - trọng lượng đầu búa: 8,0 t|ca|M21|Máy đóng cọc
            M21212||Máy đóng cọc chạy trên ray - trọng lượng đầu búa: 1,2 t|ca|M21|Máy đóng cọc
            M21218||Máy đóng cọc chạy trên ray - trọng lượng đầu búa: 1,8 t|ca|M21|Máy đóng cọc
            M21225|Máy đóng cọc 2,5t|Máy đóng cọc chạy trên ray - trọng lượng đầu búa: 2,5 t|ca|M21|Máy đóng cọc
            M21235||Máy đóng cọc chạy trên ray - trọng lượng đầu búa: 3,5 t|ca|M21|Máy đóng cọc
            M21245||Máy đóng cọc chạy trên ray - trọng lượng đầu búa: 4,5 t|ca|M21|Máy đóng cọc
            M21255||Máy đóng cọc chạy trên ray - trọng lượng đầu búa: 5,5 t|ca|M21|Máy đóng cọc
            M21360|Máy búa rung tự hành 60kW|Máy búa rung tự hành, bánh xích - công suất: 60 kW|ca|M21|Máy đóng cọc
            M21390|Máy búa rung 90 kW;Máy búa rung tự hành 90kW|Máy búa rung tự hành, bánh xích - công suất: 90 kW|ca|M21|Máy đóng cọc
            M21440||Búa rung - công suất: 40 kW|ca|M21|Máy đóng cọc
            M21450|Búa rung 50kW|Búa rung - công suất: 50 kW|ca|M21|Máy đóng cọc
            M21460||Đầu búa rung - công suất: 60 kW|ca|M21|Máy đóng cọc
            M21491|Búa rung 170kW|Búa rung - công suất: 170 kW|ca|M21|Máy đóng cọc
            M22112|Tàu đóng cọc búa 1,2t|Tàu đóng cọc - trọng lượng đầu búa: 1,2 t|ca|M22|Tàu đóng cọc
            M22118|Tàu đóng cọc búa 1,8t|Tàu đóng cọc - trọng lượng đầu búa: 1,8 t|ca|M22|Tàu đóng cọc
            M22125|Tàu đóng cọc búa 2,5t|Tàu đóng cọc - trọng lượng đầu búa: 2,5 t|ca|M22|Tàu đóng cọc
            M22135|Tàu đóng cọc búa 3,5t|Tàu đóng cọc - trọng lượng đầu búa: 3,5 t|ca|M22|Tàu đóng cọc
            M22145|Tàu đóng cọc búa 4,5t|Tàu đóng cọc - trọng lượng đầu búa: 4,5 t|ca|M22|Tàu đóng cọc
            M22275|Tàu đóng cọc búa thuỷ lực 7,5t|Tàu đóng cọc C 96 - búa thuỷ lực, trọng lượng đầu búa: 7,5 t|ca|M22|Tàu đóng cọc
            M23106||Máy ép cọc trước - lực ép: 60 t|ca|M23|Máy ép cọc
            M23110||Máy ép cọc trước - lực ép: 100 t|ca|M23|Máy ép cọc
            M23115|Máy ép cọc 150t|Máy ép cọc trước - lực ép: 150 t|ca|M23|Máy ép cọc
            M23120|Máy ép cọc 200t|Máy ép cọc trước - lực ép: 200 t|ca|M23|Máy ép cọc
            M23286|Máy ép cọc Robot thủy lực tự hành 860t|Máy ép cọc Robot thủy lực tự hành 860t|ca|M23|Máy ép cọc
            M23313|Máy ép thuỷ lực 130t|Máy ép thuỷ lực (KGK-130C4), lực ép 130 t|ca|M23|Máy ép cọc
            M23345||Máy ép cọc thủy lực 45 Hp|ca|M23|Máy ép cọc
            M24100||Máy cấy bấc thấm|ca|M24|Máy cấy bấc thấm
            M25105|Máy khoan 80KNm-125KNm;Máy khoan xoay 125 kNm|Máy khoan xoay 80kNm÷125kNm|ca|M25|Máy khoan
            M25120|Máy khoan 150KNm-200KNm|Máy khoan xoay 150kNm÷200kNm|ca|M25|Máy khoan
            M25130|Máy khoan >200KNm-300KNm|Máy khoan xoay > 200kNm÷300kNm|ca|M25|Máy khoan
            M25140|Máy khoan >300KNm-400KNm|Máy khoan xoay > 300kNm÷400kNm|ca|M25|Máy khoan
            M25150|Gầu đào|Gầu đào (thi công móng cọc, tường Barrette)|ca|M25|Máy khoan
            M25200|Máy khoan tường sét (khoan trộn đất)|Máy khoan tường sét|ca|M25|Máy khoan
            M25310||Máy khoan cọc đất (1 cần)|ca|M25|Máy khoan
            M25320|Máy khoan cọc xi măng đất (2 cần)|Máy khoan cọc đất (2 cần)|ca|M25|Máy khoan
            M25330||Máy khoan cọc xi măng đất 120 tấn, đầu khoan RAS 180 kW|ca|M25|Máy khoan
            M25340||Hệ thống kiểm soát khoan RAS|ca|M25|Máy khoan
            M26100||Máy cấp xi măng|ca|M26|Máy cấp, trộn, lọc, bơm dung dịch
            M26207|Máy trộn dung dịch 750l|Máy trộn dung dịch - dung tích: 750 lít|ca|M26|Máy cấp, trộn, lọc, bơm dung dịch
            M26210|Máy trộn dung dịch 1000 lít|Máy trộn dung dịch - dung tích: 1000 lít|ca|M26|Máy cấp, trộn, lọc, bơm dung dịch
            M26310|Máy sàng lọc 100m³/h|Máy sàng lọc - năng suất: 100 m³/h|ca|M26|Máy cấp, trộn, lọc, bơm dung dịch
            M26415|Máy bơm dung dịch 15m³/h|Máy bơm dung dịch - năng suất: 15 m³/h|ca|M26|Máy cấp, trộn, lọc, bơm dung dịch
            M26420|Máy bơm dung dịch 200m³/h|Máy bơm dung dịch - năng suất: 200 m³/h|ca|M26|Máy cấp, trộn, lọc, bơm dung dịch
            M31110||Máy trộn bê tông - dung tích: 100 lít|ca|M31|Máy trộn, trạm trộn bê tông
            M31125|Máy trộn 250 L|Máy trộn bê tông - dung tích: 250 lít|ca|M31|Máy trộn, trạm trộn bê tông
            M31208|Máy trộn vữa 80 L|Máy trộn vữa - dung tích: 80 lít|ca|M31|Máy trộn, trạm trộn bê tông
            M31215|Máy trộn 150 L;Máy trộn 150l;Máy trộn vữa 150 L;Máy trộn vữa 150l|Máy trộn vữa - dung tích: 150 lít|ca|M31|Máy trộn, trạm trộn bê tông
            M31225||Máy trộn vữa - dung tích: 250 lít|ca|M31|Máy trộn, trạm trộn bê tông
            M31312|Máy trộn vữa xi măng 1200l|Máy trộn vữa xi măng - dung tích: 1200 lít|ca|M31|Máy trộn, trạm trộn bê tông
            M31316|Máy trộn vữa xi măng 1600l|Máy trộn vữa xi măng - dung tích: 1600 lít|ca|M31|Máy trộn, trạm trộn bê tông
            M31324||Trạm trộn vữa - năng suất: 24 m³/h|ca|M31|Máy trộn, trạm trộn bê tông
            M31416|Trạm trộn ≤ 16 m³/h|Trạm trộn bê tông - năng suất: 16 m³/h|ca|M31|Máy trộn, trạm trộn bê tông
            M31425|Trạm trộn 20-25 m³/h;Trạm trộn ≤ 25 m³/h|Trạm trộn bê tông - năng suất: 25 m³/h|ca|M31|Máy trộn, trạm trộn bê tông
            M31430|Trạm trộn 30 m³/h;Trạm trộn ≤ 30 m³/h|Trạm trộn bê tông - năng suất: 30 m³/h|ca|M31|Máy trộn, trạm trộn bê tông
            M31450|Trạm trộn 50 m³/h;Trạm trộn ≤ 50 m³/h|Trạm trộn bê tông - năng suất: 50 m³/h|ca|M31|Máy trộn, trạm trộn bê tông
            M31460|Trạm trộn ≤ 60 m³/h;Trạm trộn (RCC) ≤ 60 m³/h|Trạm trộn bê tông - năng suất: 60 m³/h|ca|M31|Máy trộn, trạm trộn bê tông
            M31475||Trạm trộn bê tông - năng suất: 75 m³/h|ca|M31|Máy trộn, trạm trộn bê tông
            M31490|Trạm trộn ≤ 90 m³/h|Trạm trộn bê tông - năng suất: 90 m³/h|ca|M31|Máy trộn, trạm trộn bê tông
            M31491|Trạm trộn ≤ 120 m³/h;Trạm trộn (RCC) ≤ 120 m³/h|Trạm trộn bê tông - năng suất: 125 m³/h|ca|M31|Máy trộn, trạm trộn bê tông
            M31492|Trạm trộn ≤ 160 m³/h|Trạm trộn bê tông - năng suất: 160 m³/h|ca|M31|Máy trộn, trạm trộn bê tông
            M32135||Máy sàng rửa đá, sỏi - năng suất: 35 m³/h|ca|M32|Máy sàng rửa, nghiền đá
            M32145||Máy sàng rửa đá, sỏi - năng suất: 45 m³/h|ca|M32|Máy sàng rửa, nghiền đá
            M32220||Máy nghiền sàng đá di động - năng suất: 20 m³/h|ca|M32|Máy sàng rửa, nghiền đá
            M32225||Máy nghiền sàng đá di động - năng suất: 25 m³/h|ca|M32|Máy sàng rửa, nghiền đá
            M32291||Máy nghiền sàng đá di động - năng suất: 125 m³/h|ca|M32|Máy sàng rửa, nghiền đá
            M32314||Máy nghiền đá thô - năng suất: 14 m³/h|ca|M32|Máy sàng rửa, nghiền đá
            M32320||Máy nghiền đá thô - năng suất: 200 m³/h|ca|M32|Máy sàng rửa, nghiền đá
            M32325||Trạm nghiền đá - năng suất: 250 t/h|ca|M32|Máy sàng rửa, nghiền đá
            M33125|Trạm trộn BTN 25 T/h|Trạm trộn bê tông asphan - năng suất: 25 t/h|ca|M33|Trạm trộn bê tông asphan
            M33150||Trạm trộn bê tông asphan - năng suất: 50 t/h|ca|M33|Trạm trộn bê tông asphan
            M33160|Trạm trộn BTN 50-60 T/h|Trạm trộn bê tông asphan - năng suất: 60 t/h|ca|M33|Trạm trộn bê tông asphan
            M33180|Trạm trộn BTN 80 T/h|Trạm trộn bê tông asphan - năng suất: 80 t/h|ca|M33|Trạm trộn bê tông asphan
            M33191|Trạm trộn BTN 120 T/h|Trạm trộn bê tông asphan - năng suất: 120 t/h|ca|M33|Trạm trộn bê tông asphan
            M34119|Máy phun nhựa đường 190cv|Máy phun nhựa đường - công suất 190 cv|ca|M34|Máy phun, rải, cào bóc nhựa đường
            M34206||Máy rải hỗn hợp bê tông nhựa - năng suất: 65t t/h|ca|M34|Máy phun, rải, cào bóc nhựa đường
            M34210||Máy rải hỗn hợp bê tông nhựa - năng suất: 100 t/h|ca|M34|Máy phun, rải, cào bóc nhựa đường
            M34214|Máy rải 130-140 cv;Máy rải 130-140cv|Máy rải hỗn hợp bê tông nhựa - năng suất: 130 cv - 140 cv|ca|M34|Máy phun, rải, cào bóc nhựa đường
            M34220||Máy rải hỗn hợp bê tông nhựa - Micro-Asphalt tự hành|ca|M34|Máy phun, rải, cào bóc nhựa đường
            M34317||Máy rải Novachip 170 cv|ca|M34|Máy phun, rải, cào bóc nhựa đường
            M34460|Máy rải 50-60 m³/h;Máy rải 50-60m³/h|Máy rải cấp phối đá dăm, năng suất 50 m³/h - 60 m³/h|ca|M34|Máy phun, rải, cào bóc nhựa đường
            M34416||Máy rải xi măng SW16TC (16m³)|ca|M34|Máy phun, rải, cào bóc nhựa đường
            M34510|Máy cào bóc Wirtgen C1000|Máy cào bóc đường Wirtgen - 1000C|ca|M34|Máy phun, rải, cào bóc nhựa đường
            M34524|Máy cào bóc tái sinh Wirtgen 2400|Máy cào bóc tái sinh, Wigent 2400|ca|M34|Máy phun, rải, cào bóc nhựa đường
            M34545|Máy cào bóc tái sinh PM550s, công suất > 450HP|Máy cào bóc tái sinh, công suất > 450 HP|ca|M34|Máy phun, rải, cào bóc nhựa đường
            M35110|Thiết bị phun sơn YHK10A;Thiết bị sơn kẻ vạch YHK10A|Thiết bị sơn kẻ vạch YHK 10A|ca|M35|Thiết bị sơn kẻ đường, nấu, rót nhựa
            M35200|Lò nung keo;Lò nấu sơn YHK3A|Lò nấu sơn YHK 3A, lò nung keo|ca|M35|Thiết bị sơn kẻ đường, nấu, rót nhựa
            M35300||Máy rót mastic|ca|M35|Thiết bị sơn kẻ đường, nấu, rót nhựa
            M35450|Thiết bị nấu nhựa|Thiết bị nấu nhựa 500 lít|ca|M35|Thiết bị sơn kẻ đường, nấu, rót nhựa
            M36150|Máy rải SP500|Máy rải bê tông SP500|ca|M36|Máy rãi bê tông SP500
            M41101||Ô tô vận tải thùng - trọng tải: 0,5 t|ca|M41|Ô tô, xe vận chuyển
            M41102||Ô tô vận tải thùng - trọng tải: 1,5 t|ca|M41|Ô tô, xe vận chuyển
            M41103||Ô tô vận tải thùng - trọng tải: 2 t|ca|M41|Ô tô, xe vận chuyển
            M41104|Ô tô thùng 2,5 t;Ôtô chứa nhiên liệu 2,5 t;Ôtô thùng 2,5 t|Ô tô vận tải thùng - trọng tải: 2,5 t|ca|M41|Ô tô, xe vận chuyển
            M41105||Ô tô vận tải thùng - trọng tải: 5 t|ca|M41|Ô tô, xe vận chuyển
            M41107|Ôtô thùng 7t|Ô tô vận tải thùng - trọng tải: 7 t|ca|M41|Ô tô, xe vận chuyển
            M41110|Ôtô thùng 10 t|Ô tô vận tải thùng - trọng tải: 10 t|ca|M41|Ô tô, xe vận chuyển
            M41112|Ôtô thùng 12t|Ô tô vận tải thùng - trọng tải: 12 t|ca|M41|Ô tô, xe vận chuyển
            M41115||Ô tô vận tải thùng - trọng tải: 15 t|ca|M41|Ô tô, xe vận chuyển
            M41120|Ôtô thùng 20 t;Ôtô thùng 20t|Ô tô vận tải thùng - trọng tải: 20 t|ca|M41|Ô tô, xe vận chuyển
            M41132|Ôtô thùng 32 t|Ô tô vận tải thùng - trọng tải: 32 t|ca|M41|Ô tô, xe vận chuyển
            M41202||Ô tô tự đổ - trọng tải: 2,5 t|ca|M41|Ô tô, xe vận chuyển
            M41205|Ô tô tự đổ 5 t;Ô tô tự đổ 5 tấn;Ôtô tự đổ 5 t|Ô tô tự đổ - trọng tải: 5 t|ca|M41|Ô tô, xe vận chuyển
            M41207|Ô tô tự đổ 7 tấn;Ôtô tự đổ 7 t;Ôtô tự đổ 7t|Ô tô tự đổ - trọng tải: 7 t|ca|M41|Ô tô, xe vận chuyển
            M41210|Ôtô tự đổ 10 t;Ôtô tự đổ 10t|Ô tô tự đổ - trọng tải: 10 t|ca|M41|Ô tô, xe vận chuyển
            M41212|Ô tô tự đổ 12 tấn;Ôtô tự đổ 12 t;Ôtô tự đổ 12t|Ô tô tự đổ - trọng tải: 12 t|ca|M41|Ô tô, xe vận chuyển
            M41215||Ô tô tự đổ - trọng tải: 15 t|ca|M41|Ô tô, xe vận chuyển
            M41220|Ôtô tự đổ 20 t|Ô tô tự đổ - trọng tải: 20 t|ca|M41|Ô tô, xe vận chuyển
            M41222|Ôtô tự đổ 22 t;Ôtô tự đổ 22t|Ô tô tự đổ - trọng tải: 22 t|ca|M41|Ô tô, xe vận chuyển
            M41225||Ô tô tự đổ - trọng tải: 25 t|ca|M41|Ô tô, xe vận chuyển
            M41227|Ôtô tự đổ 27 t|Ô tô tự đổ - trọng tải: 27 t|ca|M41|Ô tô, xe vận chuyển
            M41315||Ô tô bán tải - trọng tải: 1,5 t|ca|M41|Ô tô, xe vận chuyển
            M42115|Ôtô đầu kéo 150 cv|Ô tô đầu kéo - công suất: 150 cv|ca|M42|Ô tô đầu kéo
            M42120|Ôtô đầu kéo 200 cv|Ô tô đầu kéo - công suất: 200 cv|ca|M42|Ô tô đầu kéo
            M42125||Ô tô đầu kéo - công suất: 255 cv|ca|M42|Ô tô đầu kéo
            M42127|Ôtô đầu kéo 272 cv|Ô tô đầu kéo - công suất: 272 cv|ca|M42|Ô tô đầu kéo
            M42136||Ô tô đầu kéo - công suất: 360 cv|ca|M42|Ô tô đầu kéo
            M43106|Ô tô chuyển trộn 6 m³|Ô tô chuyển trộn bê tông - dung tích thùng trộn: 6 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M43110|Ô tô chuyển trộn 10,7 m³|Ô tô chuyển trộn bê tông - dung tích thùng trộn: 10,7 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M43114|Ô tô chuyển trộn 14,5 m³|Ô tô chuyển trộn bê tông - dung tích thùng trộn: 14,5 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M43204||Ô tô tưới nước - dung tích: 4 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M43205|Ô tô tưới nước 5 m³;Ô tô tưới nước 5m³;Ôtô chở nước 5 m³;Ôtô tưới nước 5 m³|Ô tô tưới nước - dung tích: 5 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M43206||Ô tô tưới nước - dung tích: 6 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M43207||Ô tô tưới nước - dung tích: 7 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M43209||Ô tô tưới nước - dung tích: 9 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M43210|Ô tô tưới nước 10 m³|Ô tô tưới nước - dung tích: 10 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M43216|Ô tô tưới nước 16 m³;Ô tô tưới nước 16m³|Ô tô tưới nước - dung tích: 16 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M43302||Ô tô hút bùn, hút mùn khoan, dung tích: 2 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M43303||Ô tô hút bùn, hút mùn khoan, dung tích: 3 m³|ca|M43|Ô tô chở bê tông, tưới nước, hút bùn
            M44115||Rơ mooc - trọng tải: 15 t|ca|M44|Rơ mooc, xe chuyên dụng
            M44121||Rơ mooc - trọng tải: 21 t|ca|M44|Rơ mooc, xe chuyên dụng
            M44130|Rơ moóc 30 t|Rơ mooc - trọng tải: 30 t|ca|M44|Rơ mooc, xe chuyên dụng
            M44140||Rơ mooc - trọng tải: 40 t|ca|M44|Rơ mooc, xe chuyên dụng
            M44160|Rơ moóc 60 t|Rơ mooc - trọng tải: 60 t|ca|M44|Rơ mooc, xe chuyên dụng
            M44191|Rơ moóc 100 t|Rơ mooc - trọng tải: 100 t|ca|M44|Rơ mooc, xe chuyên dụng
            M44192||Rơ mooc - trọng tải: 125 t|ca|M44|Rơ mooc, xe chuyên dụng
            M44205|Ô tô cấp nhũ tương 5m³|Ô tô cấp nhũ tương 5 m³|ca|M44|Rơ mooc, xe chuyên dụng
            M44214|Xe bồn (13-14m³) chở Polime PT2A2 có lắp hệ thống phun;Xe bồn (13-14m³) chở bitum|Xe bồn 13-14m³ (chở bitum, polymer)|ca|M44|Rơ mooc, xe chuyên dụng
            M44219|Ô tô phun sơn 19,7cv|Ô tô phun sơn 19,7 cv|ca|M44|Rơ mooc, xe chuyên dụng
            M44230||Xe bồn chuyên dụng 30 t|ca|M44|Rơ mooc, xe chuyên dụng
            M45110|Máy khoan cầm tay 42mm|Máy khoan đất đá, cầm tay - đường kính khoan: D ≤ 42 mm (động cơ điện-1,2 kW)|ca|M45|Máy khoan đất đá
            M45120||Máy khoan đất đá, cầm tay - đường kính khoan: D ≤ 42 mm (truyền động khí nén - chưa tính khí nén)|ca|M45|Máy khoan đất đá
            M45130||Máy khoan đất đá, cầm tay - đường kính khoan: D ≤ 42 mm (khoan SIG - chưa tính khí nén)|ca|M45|Máy khoan đất đá
            M45140||Máy khoan đất đá, cầm tay - Búa chèn (truyền động khí nén - chưa tính khí nén)|ca|M45|Máy khoan đất đá
            M45210|Máy khoan xoay đập tự hành 76mm|Máy khoan xoay đập tự hành, khí nén (chưa tính khí nén) - đường kính khoan: D75-95 mm|ca|M45|Máy khoan đất đá
            M45220|Máy khoan xoay đập tự hành 105;Máy khoan xoay đập tự hành 105mm|Máy khoan xoay đập tự hành, khí nén (chưa tính khí nén) - đường kính khoan D105-110 mm|ca|M45|Máy khoan đất đá
            M45310||Máy khoan hầm tự hành, động cơ diezel - đường kính khoan: D 45 mm (2 cần - 147 cv)|ca|M45|Máy khoan đất đá
            M45320||Máy khoan hầm tự hành, động cơ diezel - đường kính khoan: D 45 mm (3 cần - 255 cv)|ca|M45|Máy khoan đất đá
            M45410||Máy khoan neo - độ sâu khoan: H 3,5 m (80 cv)|ca|M45|Máy khoan đất đá
            M45510||Máy khoan ROBBIN, đường kính khoan: D 2,4 m (250 kW)|ca|M45|Máy khoan đất đá
            M45610||Tổ hợp dàn khoan neo, công suất: 9 kW|ca|M45|Máy khoan đất đá
            M45710||Máy khoan tạo lỗ neo gia cố mái ta luy: YG 60|ca|M45|Máy khoan đất đá
            M45810||Máy khoan dẫn chuyên dụng HCR1200-EDII|ca|M45|Máy khoan đất đá
            M45820||Máy khoan XY-1A (phục vụ công tác xây dựng)|ca|M45|Máy khoan đất đá
            M46110||Máy phát điện lưu động - công suất: 3,75 kVA|ca|M46|Máy phát điện
            M46120||Máy phát điện lưu động - công suất: 6,25 kVA|ca|M46|Máy phát điện
            M46130|Máy phát điện 37,5 kVA|Máy phát điện lưu động - công suất: 37,5 kVA|ca|M46|Máy phát điện
            M46140||Máy phát điện lưu động - công suất: 62,5 kVA|ca|M46|Máy phát điện
            M46150||Máy phát điện lưu động - công suất: 93,75 kVA|ca|M46|Máy phát điện
            M46160||Máy phát điện lưu động - công suất: 150 kVA|ca|M46|Máy phát điện
            M46170||Máy phát điện lưu động - công suất: 250 kVA|ca|M46|Máy phát điện
            M47110||Máy nén khí, động cơ xăng - năng suất: 120 m³/h|ca|M47|Máy nén khí
            M47120|Máy nén khí 600 m³/h;Máy nén khí 600m³/h|Máy nén khí, động cơ xăng - năng suất: 600 m³/h|ca|M47|Máy nén khí
            M47210||Máy nén khí, động cơ diezel - năng suất: 120 m³/h|ca|M47|Máy nén khí
            M47220|Máy nén khí 240 m³/h|Máy nén khí, động cơ diezel - năng suất: 240 m³/h|ca|M47|Máy nén khí
            M47230|Máy nén khí 360 m³/h|Máy nén khí, động cơ diezel - năng suất: 360 m³/h|ca|M47|Máy nén khí
            M47240|Máy nén khí 420 m³/h|Máy nén khí, động cơ diezel - năng suất: 420 m³/h|ca|M47|Máy nén khí
            M47250|Máy nén khí 540m3/h|Máy nén khí, động cơ diezel - năng suất: 540 m³/h|ca|M47|Máy nén khí
            M47260||Máy nén khí, động cơ diezel - năng suất: 600 m³/h|ca|M47|Máy nén khí
            M47270|Máy nén khí 660 m³/h;Máy nén khí 660m3/h;Máy nén khí 660m³/h|Máy nén khí, động cơ diezel - năng suất: 660 m³/h|ca|M47|Máy nén khí
            M47280|Máy nén khí 1200 m³/h;Máy nén khí 1200m3/h;Máy nén khí 1200m³/h|Máy nén khí, động cơ diezel - năng suất: 1200 m³/h|ca|M47|Máy nén khí
            M47310|Máy nén khí điện 5 m3/h|Máy nén khí, động cơ điện - năng suất: 5 m³/h|ca|M47|Máy nén khí
            M47320||Máy nén khí, động cơ điện - năng suất: 300 m³/h|ca|M47|Máy nén khí
            M47330||Máy nén khí, động cơ điện - năng suất: 600 m³/h|ca|M47|Máy nén khí
            M51110||Sà lan - trọng tải: 100 t|ca|M51|Phương tiện thủy
            M51120|Sà lan (chứa vật liệu) 200t;Sà lan (đặt máy) 200t;Sà lan 200 t;Sà lan 200t;Sà lan chở vật liệu 200t|Sà lan - trọng tải: 200 t|ca|M51|Phương tiện thủy
            M51130|Sà lan 250t|Sà lan - trọng tải: 250 t|ca|M51|Phương tiện thủy
            M51140|Sà lan 400 t;Sà lan 400t|Sà lan - trọng tải: 400 t|ca|M51|Phương tiện thủy
            M51150|Sà lan 600 t|Sà lan - trọng tải: 600 t|ca|M51|Phương tiện thủy
            M51160|Sà lan 800 t|Sà lan - trọng tải: 800 t|ca|M51|Phương tiện thủy
            M51170|Sà lan 1000 t|Sà lan - trọng tải: 1000 t|ca|M51|Phương tiện thủy
            M51182||Sà lan tự hành (không mở đáy) - trọng tải: 200 t|ca|M51|Phương tiện thủy
            M51184||Sà lan tự hành (không mở đáy) - trọng tải: 400 t|ca|M51|Phương tiện thủy
            M51188||Sà lan tự hành (không mở đáy) - trọng tải: 800 t|ca|M51|Phương tiện thủy
            M51189||Sà lan tự hành (không mở đáy) - trọng tải: 1200 t|ca|M51|Phương tiện thủy
            M51210|Phao thép 60t|Phao thép - trọng tải: 60 t|ca|M51|Phương tiện thủy
            M51220|Phao thép 200 t|Phao thép - trọng tải: 200 t|ca|M51|Phương tiện thủy
            M51230||Phao thép - trọng tải: 250 t|ca|M51|Phương tiện thủy
            M51310|Pông tông|Pông tông|ca|M51|Phương tiện thủy
            M51410||Thuyền (ghe) đặt máy bơm - trọng tải: 5 t|ca|M51|Phương tiện thủy
            M51420||Thuyền (ghe) đặt máy bơm - trọng tải: 40 t|ca|M51|Phương tiện thủy
            M51510|Ca nô 12 cv|Ca nô - công suất: 12 cv|ca|M51|Phương tiện thủy
            M51520|Ca nô 23 cv;Cano 23 cv|Ca nô - công suất: 23 cv|ca|M51|Phương tiện thủy
            M51530|Canô 30cv|Ca nô - công suất: 30 cv|ca|M51|Phương tiện thủy
            M51540|Ca nô 54 cv|Ca nô - công suất: 54 cv|ca|M51|Phương tiện thủy
            M51550||Ca nô - công suất: 75 cv|ca|M51|Phương tiện thủy
            M51560||Ca nô - công suất: 90 cv|ca|M51|Phương tiện thủy
            M51570|Ca nô 150 cv;Canô 150 cv|Ca nô - công suất: 150 cv|ca|M51|Phương tiện thủy
            M51610|Tàu kéo 75cv|Tầu kéo và phục vụ thi công thuỷ (làm neo, cấp dầu,...) - công suất: 75 cv|ca|M51|Phương tiện thủy
            M51620|Tàu kéo 150 cv;Tàu kéo 150cv|Tầu kéo và phục vụ thi công thuỷ (làm neo, cấp dầu,...) - công suất: 150 cv|ca|M51|Phương tiện thủy
            M51630|Tàu kéo 250 cv|Tầu kéo và phục vụ thi công thuỷ (làm neo, cấp dầu,...) - công suất: 250 cv|ca|M51|Phương tiện thủy
            M51640|Tàu kéo 360 cv|Tầu kéo và phục vụ thi công thuỷ (làm neo, cấp dầu,...) - công suất: 360 cv|ca|M51|Phương tiện thủy
            M51650||Tầu kéo và phục vụ thi công thuỷ (làm neo, cấp dầu,...) - công suất: 600 cv|ca|M51|Phương tiện thủy
            M51660||Tầu kéo và phục vụ thi công thuỷ (làm neo, cấp dầu,...) - công suất: 1200 cv (tầu kéo biển)|ca|M51|Phương tiện thủy
            M52110||Tàu cuốc sông- công suất: 495 cv|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M52210||Tàu cuốc biển - công suất: 2085 cv|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M52310||Tàu hút - công suất: 585 cv|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M52320||Tàu hút - công suất: 1200 cv|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M52330||Tàu hút - công suất: 3958 cv ÷ 4170 cv|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M52340||Tàu hút - công suất: 280 cv|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M52350||Tàu hút - công suất: 400 cv|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M52410||Tàu hút bụng tự hành - công suất: 1390 cv|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M52420||Tàu hút bụng tự hành - công suất: 5945 cv|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M52510||Tầu ngoạm (có tính năng phá đá ngầm), công suất 3170 CV - dung tích gầu: 17 m³|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M52610||Máy xáng cạp - dung tích gầu: 1,25 m³|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M52700||Trạm lặn|ca|M52|Tàu cuốc, hút, ngoạm, xáng cạp, trạm
            M53110||Máy xúc chuyên dùng trong hầm - dung tích gầu: 0,9 m³|ca|M53|Thiết bị thi công hầm
            M53120||Máy xúc chuyên dùng trong hầm - dung tích gầu: 1,65 m³|ca|M53|Thiết bị thi công hầm
            M53210||Máy cào đá, động cơ điện - năng suất: 3 m³/ph|ca|M53|Thiết bị thi công hầm
            M53310||Thiết bị phục vụ vận chuyển đá nổ mìn trong hầm: Tời ma nơ - 13 kW|ca|M53|Thiết bị thi công hầm
            M53320||Thiết bị phục vụ vận chuyển đá nổ mìn trong hầm: Xe goòng 3 t|ca|M53|Thiết bị thi công hầm
            M53330||Thiết bị phục vụ vận chuyển đá nổ mìn trong hầm: Đầu kéo 30 t|ca|M53|Thiết bị thi công hầm
            M53340||Thiết bị phục vụ vận chuyển đá nổ mìn trong hầm: Quang lật 360 t/h|ca|M53|Thiết bị thi công hầm
            M53410|Máy nâng thủy lực 135 cv|Máy nâng phục vụ thi công hầm - công suất: 135 cv|ca|M53|Thiết bị thi công hầm
            M54110||Máy và thiết bị khoan đặt đường ống: Máy nâng TO-12-24, sức nâng 15 t|ca|M54|Thiết bị thi công đường ống, cáp ngầm
            M54120||Máy và thiết bị khoan đặt đường ống: Máy khoan ngang UĐB-4|ca|M54|Thiết bị thi công đường ống, cáp ngầm
            M54210||Máy và thiết bị khoan đặt đường cáp ngầm: Máy khoan ngầm có định hướng|ca|M54|Thiết bị thi công đường ống, cáp ngầm
            M54220||Máy và thiết bị khoan đặt đường cáp ngầm: Hệ thống STS (phục vụ khoan ngầm có định hướng khi khoan qua sông nước)|ca|M54|Thiết bị thi công đường ống, cáp ngầm
            M55110|Máy bơm nước 1,1kW|Máy bơm nước, động cơ điện - công suất: 1,1 kW|ca|M55|Máy bơm nước, chân không, xói
            M55120|Máy bơm nước 2kW|Máy bơm nước, động cơ điện - công suất: 2 kW|ca|M55|Máy bơm nước, chân không, xói
            M55130||Máy bơm nước, động cơ điện - công suất: 2,8 kW|ca|M55|Máy bơm nước, chân không, xói
            M55140||Máy bơm nước, động cơ điện - công suất: 7 kW|ca|M55|Máy bơm nước, chân không, xói
            M55150||Máy bơm nước, động cơ điện - công suất: 7 kW ÷ 7,5 kW|ca|M55|Máy bơm nước, chân không, xói
            M55160|Máy bơm nước 20 kW|Máy bơm nước, động cơ điện - công suất: 20 kW|ca|M55|Máy bơm nước, chân không, xói
            M55210|Máy bơm nước 5 cv|Máy bơm nước, động cơ diezel - công suất: 5 cv|ca|M55|Máy bơm nước, chân không, xói
            M55220|Máy bơm nước 5,5 cv|Máy bơm nước, động cơ diezel - công suất: 5,5 cv|ca|M55|Máy bơm nước, chân không, xói
            M55230||Máy bơm nước, động cơ diezel - công suất: 10 cv|ca|M55|Máy bơm nước, chân không, xói
            M55240||Máy bơm nước, động cơ diezel - công suất: 20 cv|ca|M55|Máy bơm nước, chân không, xói
            M55250||Máy bơm nước, động cơ diezel - công suất: 25 cv|ca|M55|Máy bơm nước, chân không, xói
            M55260||Máy bơm nước, động cơ diezel - công suất: 30 cv|ca|M55|Máy bơm nước, chân không, xói
            M55270||Máy bơm nước, động cơ diezel - công suất: 40 cv|ca|M55|Máy bơm nước, chân không, xói
            M55280||Máy bơm nước, động cơ diezel - công suất: 75 cv|ca|M55|Máy bơm nước, chân không, xói
            M55290||Máy bơm nước, động cơ diezel - công suất: 120 cv|ca|M55|Máy bơm nước, chân không, xói
            M55291||Máy bơm nước, động cơ diezel - công suất: 200 m³/h|ca|M55|Máy bơm nước, chân không, xói
            M55310||Máy bơm nước, động cơ xăng - công suất: 3 cv|ca|M55|Máy bơm nước, chân không, xói
            M55320||Máy bơm nước, động cơ xăng - công suất: 6 cv|ca|M55|Máy bơm nước, chân không, xói
            M55330||Máy bơm nước, động cơ xăng - công suất: 8 cv|ca|M55|Máy bơm nước, chân không, xói
            M55410|Bơm chân không 7,5 kW|Máy bơm chân không 7,5 kW|ca|M55|Máy bơm nước, chân không, xói
            M55510||Máy bơm xói 4MC (75 kW)|ca|M55|Máy bơm nước, chân không, xói
            M55610|Máy bơm nước áp lực xói nước đầu cọc 300cv|Máy bơm áp lực xói nước đầu cọc (300 cv)|ca|M55|Máy bơm nước, chân không, xói
            M56110|Máy bơm vữa 6 m³/h|Máy bơm vữa - năng suất: 6 m³/h|ca|M56|Máy bơm bê tông, vữa, cát
            M56120|Máy bơm vữa 9 m³/h;Máy bơm vữa xi măng 9 m³/h|Máy bơm vữa - năng suất: 9 m³/h|ca|M56|Máy bơm bê tông, vữa, cát
            M56130|Máy bơm vữa xi măng 32-50m³/h|Máy bơm vữa - năng suất: 32 - 50 m³/h|ca|M56|Máy bơm bê tông, vữa, cát
            M56140||Máy bơm vữa - năng suất: 15 m³/h|ca|M56|Máy bơm bê tông, vữa, cát
            M56210||Máy bơm cát, động cơ diezel - công suất: 126 cv|ca|M56|Máy bơm bê tông, vữa, cát
            M56220||Máy bơm cát, động cơ diezel - công suất: 350 cv|ca|M56|Máy bơm bê tông, vữa, cát
            M56230||Máy bơm cát, động cơ diezel - công suất: 380 cv|ca|M56|Máy bơm bê tông, vữa, cát
            M56240||Máy bơm cát, động cơ diezel - công suất: 480 cv|ca|M56|Máy bơm bê tông, vữa, cát
            M56250||Máy bơm cát, động cơ diezel - công suất: 600 m³/h|ca|M56|Máy bơm bê tông, vữa, cát
            M56310|Máy bơm bê tông 50 m³/h;Máy bơm bê tông 50 m³/h;Xe bơm bê tông 50 m³/h|Xe bơm bê tông, tự hành - năng suất: 50 m³/h|ca|M56|Máy bơm bê tông, vữa, cát
            M56320||Xe bơm bê tông, tự hành - năng suất: 60 m³/h|ca|M56|Máy bơm bê tông, vữa, cát
            M56410||Máy bơm bê tông - năng suất: 40 - 60 m³/h|ca|M56|Máy bơm bê tông, vữa, cát
            M56420||Máy bơm bê tông - năng suất: 60 - 90 m³/h|ca|M56|Máy bơm bê tông, vữa, cát
            M56510||Máy phun vẩy - năng suất: 9 m³/h (AL 285)|ca|M56|Máy bơm bê tông, vữa, cát
            M56520||Máy phun vẩy - năng suất: 16 m³/h (AL 500)|ca|M56|Máy bơm bê tông, vữa, cát
            M57110|Máy đầm bàn 1 kW;Máy đầm bàn 1 kW;Máy đầm bàn 1,0 kW|Máy đầm bê tông, đầm bàn - công suất: 1,0 kW|ca|M57|Máy đầm bê tông
            M57210|Máy đầm cạnh 1 kW|Máy đầm bê tông, đầm cạnh - công suất: 1,0 kW|ca|M57|Máy đầm bê tông
            M57310|Máy đầm dùi 1,5 kW;Máy đầm dùi 1,5 kW|Máy đầm bê tông, đầm dùi - công suất: 1,5 kW|ca|M57|Máy đầm bê tông
            M57320|Máy đầm dùi 3,5 kW;Máy đầm dùi 3,5kW;Máy đầm dùi 3,5 kW|Máy đầm bê tông, đầm dùi - công suất: 3,5 kW|ca|M57|Máy đầm bê tông
            M58110||Máy phun sơn 400 m²/h|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58120|Máy phun chất tạo màng 5,5 Hp|Máy phun chất tạo màng 5,5Hp|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58130||Máy phun cát|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58140||Máy phun bi 235 kW|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58210|Máy khoan 2,5 kW|Máy khoan đứng - công suất: 2,5 kW|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58220|Máy khoan 4,5 kW;Máy khoan đứng 4,5 kW|Máy khoan đứng - công suất: 4,5 kW|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58310|Máy khoan 1,7 kW|Máy khoan sắt cầm tay, đường kính khoan: 1,7 kW|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58410||Máy khoan bê tông cầm tay - công suất: 0,62 kW|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58420|Máy khoan bê tông 0,75 kW|Máy khoan bê tông cầm tay - công suất: 0,75 kW|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58430||Máy khoan bê tông cầm tay - công suất: 0,85 kW|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58440||Máy khoan bê tông cầm tay - công suất: 1,00 kW|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58450|Máy khoan bê tông 1,5 kW|Máy khoan bê tông cầm tay - công suất: 1,50 kW|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58510|Máy luồn cáp 15 kW|Máy luồn cáp - công suất: 15 kW|ca|M58|Máy phun, khoan, luồn cắt cáp
            M58610|Máy cắt cáp 10 kW|Máy cắt cáp - công suất: 10 kW|ca|M58|Máy phun, khoan, luồn cắt cáp
            M59110||Máy cắt sắt cầm tay - công suất: 1,7 kW|ca|M59|Máy cắt, uốn
            M59210||Máy cắt gạch đá - công suất: 1,5 kW|ca|M59|Máy cắt, uốn
            M59220|Máy cắt gạch 1,7 kW;Máy cắt gạch 1,7kW;Máy cắt đá 1,7 kW|Máy cắt gạch đá - công suất: 1,7 kW|ca|M59|Máy cắt, uốn
            M59310||Máy cắt bê tông - công suất: 7,5 kW|ca|M59|Máy cắt, uốn
            M59320||Máy cắt bê tông - công suất: 12 cv (MCD 218)|ca|M59|Máy cắt, uốn
            M59330||Máy cắt bê tông - Máy cắt vát 20,5 cv|ca|M59|Máy cắt, uốn
            M59340||Máy cắt bê tông - Máy cắt khe tạo nhám 55 kW|ca|M59|Máy cắt, uốn
            M59410|Máy cắt ống 5 kW|Máy cắt ống - công suất: 5 kW|ca|M59|Máy cắt, uốn
            M59510||Máy cắt tôn - công suất: 5 kW|ca|M59|Máy cắt, uốn
            M59520|Máy cắt tôn 15 kW|Máy cắt tôn - công suất: 15 kW|ca|M59|Máy cắt, uốn
            M59610|Máy cắt đột 2,8 kW|Máy cắt đột - công suất: 2,8 kW|ca|M59|Máy cắt, uốn
            M59710|Máy cắt uốn;Máy cắt uốn 5 kW;Máy cắt uốn 5kW|Máy cắt uốn cốt thép - công suất: 5kW|ca|M59|Máy cắt, uốn
            M59810||Máy cắt cỏ cầm tay - công suất: 0,8 kW|ca|M59|Máy cắt, uốn
            M59910||Máy cắt thép Plasma|ca|M59|Máy cắt, uốn
            M61110||Búa căn khí nén (chưa tính khí nén) - tiêu hao khí nén: 1,5 m³/ph|ca|M61|Búa căn khí nén, máy uốn, lốc tôn, cưa
            M61120|Búa căn khí nén 3 m³/ph;Búa căn khí nén 3m3/ph|Búa căn khí nén (chưa tính khí nén) - tiêu hao khí nén: 3,0 m³/ph|ca|M61|Búa căn khí nén, máy uốn, lốc tôn, cưa
            M61210|Máy uốn ống 2,8 kW|Máy uốn ống - công suất: 2,0 kW÷2,8 kW|ca|M61|Búa căn khí nén, máy uốn, lốc tôn, cưa
            M61310|Máy lốc tôn 5 kW|Máy lốc tôn - công suất: 5 kW|ca|M61|Búa căn khí nén, máy uốn, lốc tôn, cưa
            M61320||Máy lốc tôn (chiều dày tôn đến 40mm)|ca|M61|Búa căn khí nén, máy uốn, lốc tôn, cưa
            M61410||Máy cưa kim loại - công suất: 1,7 kW|ca|M61|Búa căn khí nén, máy uốn, lốc tôn, cưa
            M61420||Máy cưa kim loại - công suất: 2,7 kW|ca|M61|Búa căn khí nén, máy uốn, lốc tôn, cưa
            M61510|Máy cưa gỗ cầm tay 1,3 kW|Máy cưa gỗ cầm tay - công suất: 1,3 kW|ca|M61|Búa căn khí nén, máy uốn, lốc tôn, cưa
            M62101||Máy tiện - công suất: 4,5 kW|ca|M62|Máy tiện, phay, ghép, mài
            M62110||Máy tiện - công suất: 10 kW|ca|M62|Máy tiện, phay, ghép, mài
            M62210||Máy bào thép - công suất: 7,5 kW|ca|M62|Máy tiện, phay, ghép, mài
            M62310||Máy phay - công suất: 7 kW|ca|M62|Máy tiện, phay, ghép, mài
            M62410||Máy ghép mí - công suất: 1,1 kW|ca|M62|Máy tiện, phay, ghép, mài
            M62510||Máy mài - công suất: 1,0 kW|ca|M62|Máy tiện, phay, ghép, mài
            M62520||Máy mài - công suất: 1,7 kW|ca|M62|Máy tiện, phay, ghép, mài
            M62530|Máy mài 2,7 kW|Máy mài - công suất: 2,7 kW|ca|M62|Máy tiện, phay, ghép, mài
            M63110||Máy hàn một chiều - công suất: 50 kW|ca|M63|Máy hàn, quạt, khoan
            M63210||Máy hàn xoay chiều - công suất: 7 kW|ca|M63|Máy hàn, quạt, khoan
            M63220||Máy hàn xoay chiều - công suất: 14 kW ÷ 15 kW|ca|M63|Máy hàn, quạt, khoan
            M63230|Máy hàn 23 kW;Máy hàn 23kW|Máy hàn xoay chiều - công suất: 23 kW|ca|M63|Máy hàn, quạt, khoan
            M63310||Máy hàn hơi - công suất: 1000 l/h|ca|M63|Máy hàn, quạt, khoan
            M63320||Máy hàn hơi - công suất: 2000 l/h|ca|M63|Máy hàn, quạt, khoan
            M63400||Máy hàn cắt dưới nước|ca|M63|Máy hàn, quạt, khoan
            M63401||Máy hàn TIG|ca|M63|Máy hàn, quạt, khoan
            M63510||Máy hàn nối ống nhựa: Máy hàn nhiệt cầm tay|ca|M63|Máy hàn, quạt, khoan
            M63520||Máy hàn nối ống nhựa: Máy gia nhiệt D315mm|ca|M63|Máy hàn, quạt, khoan
            M63530||Máy hàn nối ống nhựa: Máy gia nhiệt D630mm|ca|M63|Máy hàn, quạt, khoan
            M63540||Máy hàn nối ống nhựa: Máy gia nhiệt D1200mm|ca|M63|Máy hàn, quạt, khoan
            M63610||Máy quạt gió - công suất: 2,5 kW|ca|M63|Máy hàn, quạt, khoan
            M63620||Máy quạt gió - công suất: 4,5 kW|ca|M63|Máy hàn, quạt, khoan
            M63710|Máy khoan đập cáp 40kW|Máy khoan đập cáp - công suất: 40 kW|ca|M63|Máy hàn, quạt, khoan
            M63810|Máy khoan xoay 54cv|Máy khoan xoay - công suất: 54 cv|ca|M63|Máy hàn, quạt, khoan
            M63820|Máy khoan xoay 300cv|Máy khoan xoay - công suất: 300 cv|ca|M63|Máy hàn, quạt, khoan
            M64110|Bộ thiết bị trượt|Bộ thiết bị trượt (60 kích loại 6 t)|ca|M64|Kích, thiết bị chuyên dùng
            M64120||Bộ kích lắp dựng, tháo dỡ ván khuôn 50-60 t|ca|M64|Kích, thiết bị chuyên dùng
            M64210||Máy xiết bu lông|ca|M64|Kích, thiết bị chuyên dùng
            M64310||Máy xóa vạch sơn, công suất 13HP|ca|M64|Kích, thiết bị chuyên dùng
            M64410||Máy hiện sóng 2 tia (Oscilograf)|ca|M64|Kích, thiết bị chuyên dùng
            M64510||Vôn mét điện tử|ca|M64|Kích, thiết bị chuyên dùng
            M64610||Đồng hồ vạn năng|ca|M64|Kích, thiết bị chuyên dùng
            M65101||Bộ khoan tay|ca|M65|Máy và thiết bị khảo sát
            M65102||Máy khoan XY-1A|ca|M65|Máy và thiết bị khảo sát
            M65103||Máy khoan XY-3|ca|M65|Máy và thiết bị khảo sát
            M65104||Máy khoan GK-250|ca|M65|Máy và thiết bị khảo sát
            M65105||Bộ nén ngang GA|ca|M65|Máy và thiết bị khảo sát
            M65106||Búa căn MO - 10 (chưa tính khí nén)|ca|M65|Máy và thiết bị khảo sát
            M65107||Búa khoan tay P30|ca|M65|Máy và thiết bị khảo sát
            M65108||Thùng trục 0,5 m3|ca|M65|Máy và thiết bị khảo sát
            M65109||Máy khoan F-60L|ca|M65|Máy và thiết bị khảo sát
            M65110||Máy xuyên động RA-50|ca|M65|Máy và thiết bị khảo sát
            M65111||Máy xuyên tĩnh Gouda|ca|M65|Máy và thiết bị khảo sát
            M65112||Thiết bị đo ngẫu lực|ca|M65|Máy và thiết bị khảo sát
            M65113||Bộ dụng cụ thí nghiệm SPT|ca|M65|Máy và thiết bị khảo sát
            M65114||Biến thế thắp sáng|ca|M65|Máy và thiết bị khảo sát
            M65115||Máy thăm dò địa vật lý UJ-18|ca|M65|Máy và thiết bị khảo sát
            M65116||Máy thăm dò địa vật lý MF-2-100|ca|M65|Máy và thiết bị khảo sát
            M65117||Máy, thiết bị thăm dò địa chấn - loại 1 mạch (ES-125)|ca|M65|Máy và thiết bị khảo sát
            M65118||Máy, thiết bị thăm dò địa chấn - loại 12 mạch (Triosx-12)|ca|M65|Máy và thiết bị khảo sát
            M65119||Máy, thiết bị thăm dò địa chấn - loại 24 mạch (Triosx-24)|ca|M65|Máy và thiết bị khảo sát
            M65120||Máy thuỷ bình điện tử|ca|M65|Máy và thiết bị khảo sát
            M65121||Máy toàn đạc điện tử|ca|M65|Máy và thiết bị khảo sát
            M65122||Bộ thiết bị khống chế mặt bằng GPS (3 máy)|ca|M65|Máy và thiết bị khảo sát
            M65123||Ống nhòm|ca|M65|Máy và thiết bị khảo sát
            M65124||Kính hiển vi|ca|M65|Máy và thiết bị khảo sát
            M65125||Kính hiển vi điện tử quét|ca|M65|Máy và thiết bị khảo sát
            M65126||Máy ảnh|ca|M65|Máy và thiết bị khảo sát
            M65127||Máy đo sâu hồi âm đa tia|ca|M65|Máy và thiết bị khảo sát
            M65128||Máy đo sâu hồi âm đơn tia|ca|M65|Máy và thiết bị khảo sát
            M65129||Máy định vị vệ tinh DGPS|ca|M65|Máy và thiết bị khảo sát
            M65130||Máy triều ký tự ghi|ca|M65|Máy và thiết bị khảo sát
            M65131||Máy định vị vệ tinh RTK|ca|M65|Máy và thiết bị khảo sát
            M65132||Máy đo tốc độ sóng âm|ca|M65|Máy và thiết bị khảo sát
            M65133||Máy bù sóng|ca|M65|Máy và thiết bị khảo sát
            M65134||La bàn vệ tinh|ca|M65|Máy và thiết bị khảo sát
            M65135||Máy scanner (khổ A3)|ca|M65|Máy và thiết bị khảo sát
            M66101||Cần Belkenman|ca|M66|Máy và TBTN VL, CK và KCXD
            M66102||Thiết bị đếm phóng xạ|ca|M66|Máy và TBTN VL, CK và KCXD
            M66103||TRL Profile Beam|ca|M66|Máy và TBTN VL, CK và KCXD
            M66104||Máy FWD|ca|M66|Máy và TBTN VL, CK và KCXD
            M66105||Thiết bị đo phản ứng Romdas|ca|M66|Máy và TBTN VL, CK và KCXD
            M66106||Bộ thiết bị PIT (đo biến dạng nhỏ)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66107||Bộ thiết bị đo PDA (đo biến dạng lớn)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66108||Bộ thiết bị siêu âm|ca|M66|Máy và TBTN VL, CK và KCXD
            M66109||Cân điện tử|ca|M66|Máy và TBTN VL, CK và KCXD
            M66110||Cân phân tích|ca|M66|Máy và TBTN VL, CK và KCXD
            M66111||Cân bàn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66112||Cân thủy tĩnh|ca|M66|Máy và TBTN VL, CK và KCXD
            M66113||Lò nung|ca|M66|Máy và TBTN VL, CK và KCXD
            M66114||Tủ sấy|ca|M66|Máy và TBTN VL, CK và KCXD
            M66115||Tủ hút khí độc|ca|M66|Máy và TBTN VL, CK và KCXD
            M66116||Tủ lạnh|ca|M66|Máy và TBTN VL, CK và KCXD
            M66117||Máy hút chân không|ca|M66|Máy và TBTN VL, CK và KCXD
            M66118||Máy hút ẩm OASIS-America|ca|M66|Máy và TBTN VL, CK và KCXD
            M66119||Bếp điện|ca|M66|Máy và TBTN VL, CK và KCXD
            M66120||Bếp cát|ca|M66|Máy và TBTN VL, CK và KCXD
            M66121||Máy chưng cất nước|ca|M66|Máy và TBTN VL, CK và KCXD
            M66122||Máy trộn đất|ca|M66|Máy và TBTN VL, CK và KCXD
            M66123||Máy trộn xi măng, dung tích 5lít|ca|M66|Máy và TBTN VL, CK và KCXD
            M66124||Máy trộn dung dịch lỏng (máy đo độ rung vữa)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66125||Máy đầm tiêu chuẩn (đầm rung)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66126||Máy cắt đất|ca|M66|Máy và TBTN VL, CK và KCXD
            M66127||Máy cắt mẫu lớn (30x30) cm|ca|M66|Máy và TBTN VL, CK và KCXD
            M66128||Máy cắt ứng biến|ca|M66|Máy và TBTN VL, CK và KCXD
            M66129||Máy nén 3 trục|ca|M66|Máy và TBTN VL, CK và KCXD
            M66130||Máy ép litvinốp|ca|M66|Máy và TBTN VL, CK và KCXD
            M66131||Kích tháo mẫu|ca|M66|Máy và TBTN VL, CK và KCXD
            M66132||Máy ép mẫu đá, bê tông|ca|M66|Máy và TBTN VL, CK và KCXD
            M66133||Máy cắt mẫu vật liệu (bê tông, gạch, đá)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66134||Máy khoan mẫu đá|ca|M66|Máy và TBTN VL, CK và KCXD
            M66135||Máy mài thử độ mài mòn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66136||Máy nén một trục|ca|M66|Máy và TBTN VL, CK và KCXD
            M66137||Máy nén Marshall|ca|M66|Máy và TBTN VL, CK và KCXD
            M66138||Máy CBR|ca|M66|Máy và TBTN VL, CK và KCXD
            M66139||Máy thí nghiệm thuỷ lực quay tay|ca|M66|Máy và TBTN VL, CK và KCXD
            M66140||Máy nén 4 t (quay tay)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66141||Máy nén thuỷ lực 10 t|ca|M66|Máy và TBTN VL, CK và KCXD
            M66142||Máy nén thuỷ lực 50 t|ca|M66|Máy và TBTN VL, CK và KCXD
            M66143||Máy nén thuỷ lực 125 t|ca|M66|Máy và TBTN VL, CK và KCXD
            M66144||Máy nén thuỷ lực 200 t|ca|M66|Máy và TBTN VL, CK và KCXD
            M66145||Máy kéo nén thủy lực 100 t|ca|M66|Máy và TBTN VL, CK và KCXD
            M66146||Máy kéo nén uốn thuỷ lực 25 t|ca|M66|Máy và TBTN VL, CK và KCXD
            M66147||Máy kéo nén uốn thuỷ lực 100 t|ca|M66|Máy và TBTN VL, CK và KCXD
            M66148||Máy gia tải - 20 t|ca|M66|Máy và TBTN VL, CK và KCXD
            M66149||Máy caragrang (làm thí nghiệm chảy)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66150||Máy xác định hệ số thấm|ca|M66|Máy và TBTN VL, CK và KCXD
            M66151||Máy đo PH|ca|M66|Máy và TBTN VL, CK và KCXD
            M66152||Máy đo âm thanh|ca|M66|Máy và TBTN VL, CK và KCXD
            M66153||Máy đo chiều dày màng sơn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66154||Máy đo điện thế thí nghiệm ăn mòn cốt thép trong bê tông|ca|M66|Máy và TBTN VL, CK và KCXD
            M66155||Máy đo vết nứt|ca|M66|Máy và TBTN VL, CK và KCXD
            M66156||Máy đo tốc độ ăn mòn cốt thép trong bê tông|ca|M66|Máy và TBTN VL, CK và KCXD
            M66157||Máy đo độ thấm của I-on Clo|ca|M66|Máy và TBTN VL, CK và KCXD
            M66158||Dụng cụ đo độ cháy của than|ca|M66|Máy và TBTN VL, CK và KCXD
            M66159||Máy đo gia tốc|ca|M66|Máy và TBTN VL, CK và KCXD
            M66160||Máy ghi nhiệt ổn định|ca|M66|Máy và TBTN VL, CK và KCXD
            M66161||Máy đo chuyển vị|ca|M66|Máy và TBTN VL, CK và KCXD
            M66162||Máy xác định môđun|ca|M66|Máy và TBTN VL, CK và KCXD
            M66163||Máy so màu ngọn lửa|ca|M66|Máy và TBTN VL, CK và KCXD
            M66164||Máy so màu quang điện|ca|M66|Máy và TBTN VL, CK và KCXD
            M66165||Máy đo độ dãn dài Bitum|ca|M66|Máy và TBTN VL, CK và KCXD
            M66166||Máy chiết nhựa (Xốc lét)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66167||Bộ thí nghiệm độ co ngót, trương nở|ca|M66|Máy và TBTN VL, CK và KCXD
            M66168||Bộ dụng cụ đo độ xuyên động hình côn DCP|ca|M66|Máy và TBTN VL, CK và KCXD
            M66169||Thiết bị thử tỷ diện|ca|M66|Máy và TBTN VL, CK và KCXD
            M66170||Bàn dằn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66171||Bàn rung|ca|M66|Máy và TBTN VL, CK và KCXD
            M66172||Máy khuấy bằng từ|ca|M66|Máy và TBTN VL, CK và KCXD
            M66173||Máy khuấy cầm tay NAG-2|ca|M66|Máy và TBTN VL, CK và KCXD
            M66174||Máy nghiền bi sứ LE1|ca|M66|Máy và TBTN VL, CK và KCXD
            M66175||Máy phân tích hạt Lazer|ca|M66|Máy và TBTN VL, CK và KCXD
            M66176||Máy phân tích vi nhiệt|ca|M66|Máy và TBTN VL, CK và KCXD
            M66177||Tenxômét|ca|M66|Máy và TBTN VL, CK và KCXD
            M66178||Máy đo độ giãn nở bê tông|ca|M66|Máy và TBTN VL, CK và KCXD
            M66179||Máy đo hệ số dẫn nhiệt|ca|M66|Máy và TBTN VL, CK và KCXD
            M66180||Máy nhiễu xạ Rơn ghen (phân tích thành phần hoá lý của vật liệu)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66181||Cần ép mẫu thử gạch chịu lửa|ca|M66|Máy và TBTN VL, CK và KCXD
            M66182||Côn thử độ sụt|ca|M66|Máy và TBTN VL, CK và KCXD
            M66183||Dụng cụ xác định độ chịu lực va đập xung kích gạch lát xi măng (viên bi sắt)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66184||Dụng cụ xác định giới hạn bền liên kết|ca|M66|Máy và TBTN VL, CK và KCXD
            M66185||Chén bạch kim|ca|M66|Máy và TBTN VL, CK và KCXD
            M66186||Kẹp niken|ca|M66|Máy và TBTN VL, CK và KCXD
            M66187||Máy siêu âm đo chiều dầy kim loại|ca|M66|Máy và TBTN VL, CK và KCXD
            M66188||Máy dò vị trí cốt thép|ca|M66|Máy và TBTN VL, CK và KCXD
            M66189||Máy siêu âm kiểm tra chất lượng mối hàn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66190||Máy siêu âm kiểm tra cường độ bê tông của cấu kiện bê tông, bê tông cốt thép tại hiện trường|ca|M66|Máy và TBTN VL, CK và KCXD
            M66191||Súng bi|ca|M66|Máy và TBTN VL, CK và KCXD
            M66192||Thiết bị hấp mẫu xi măng|ca|M66|Máy và TBTN VL, CK và KCXD
            M66193||Bình hút ẩm|ca|M66|Máy và TBTN VL, CK và KCXD
            M66194||Bộ dụng cụ xác định thấm nước|ca|M66|Máy và TBTN VL, CK và KCXD
            M66195||Bơm thủy lực ZB4-500|ca|M66|Máy và TBTN VL, CK và KCXD
            M66196||Đồng hồ đo áp lực|ca|M66|Máy và TBTN VL, CK và KCXD
            M66197||Đồng hồ đo biến dạng|ca|M66|Máy và TBTN VL, CK và KCXD
            M66198||Đồng hồ đo nước|ca|M66|Máy và TBTN VL, CK và KCXD
            M66199||Đồng hồ đo lún|ca|M66|Máy và TBTN VL, CK và KCXD
            M66200||Đồng hồ Shore A|ca|M66|Máy và TBTN VL, CK và KCXD
            M66201||Dụng cụ đo độ bền va đập|ca|M66|Máy và TBTN VL, CK và KCXD
            M66202||Dụng cụ đo hệ số giãn nở ẩm|ca|M66|Máy và TBTN VL, CK và KCXD
            M66203||Dụng cụ phá vỡ mẫu kính|ca|M66|Máy và TBTN VL, CK và KCXD
            M66204||Dụng cụ thử thấm mực|ca|M66|Máy và TBTN VL, CK và KCXD
            M66205||Dụng cụ Vica|ca|M66|Máy và TBTN VL, CK và KCXD
            M66206||Dụng cụ xác định độ bền va đập|ca|M66|Máy và TBTN VL, CK và KCXD
            M66207||Dụng cụ xác định độ bền va uốn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66208||Khuôn Capping mẫu|ca|M66|Máy và TBTN VL, CK và KCXD
            M66209||Khuôn dập mẫu|ca|M66|Máy và TBTN VL, CK và KCXD
            M66210||Kích kéo thủy lực 60 t|ca|M66|Máy và TBTN VL, CK và KCXD
            M66211||Kích thủy lực 800 t|ca|M66|Máy và TBTN VL, CK và KCXD
            M66212||Kính phóng đại đo lường|ca|M66|Máy và TBTN VL, CK và KCXD
            M66213||Kính lúp|ca|M66|Máy và TBTN VL, CK và KCXD
            M66214||Máy bộ đàm|ca|M66|Máy và TBTN VL, CK và KCXD
            M66215||Máy cắt quay tay|ca|M66|Máy và TBTN VL, CK và KCXD
            M66216||Máy cắt, mài mẫu vật liệu|ca|M66|Máy và TBTN VL, CK và KCXD
            M66217||Máy đo dao động điện tử (kèm đầu đo dao động 3 chiều)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66218||Máy đo độ bóng|ca|M66|Máy và TBTN VL, CK và KCXD
            M66219||Máy khoan HILTI hoặc loại tương tự|ca|M66|Máy và TBTN VL, CK và KCXD
            M66220||Thiết bị đo độ dẫn nước|ca|M66|Máy và TBTN VL, CK và KCXD
            M66221||Thiết bị đo độ dày|ca|M66|Máy và TBTN VL, CK và KCXD
            M66222||Máy đo độ giãn nở nhiệt dài|ca|M66|Máy và TBTN VL, CK và KCXD
            M66223||Máy dò khuyết tật|ca|M66|Máy và TBTN VL, CK và KCXD
            M66224||Máy đo kích thước|ca|M66|Máy và TBTN VL, CK và KCXD
            M66225||Máy đo thời gian khô màng sơn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66226||Máy đo ứng suất bề mặt|ca|M66|Máy và TBTN VL, CK và KCXD
            M66227||Máy đo ứng suất điện tử|ca|M66|Máy và TBTN VL, CK và KCXD
            M66228||Máy Hveem|ca|M66|Máy và TBTN VL, CK và KCXD
            M66229||Máy kéo vải địa kỹ thuật|ca|M66|Máy và TBTN VL, CK và KCXD
            M66230||Máy kéo, nén WDW-100|ca|M66|Máy và TBTN VL, CK và KCXD
            M66231||Máy thử cơ lý thạch cao|ca|M66|Máy và TBTN VL, CK và KCXD
            M66232||Máy kiểm tra độ cứng|ca|M66|Máy và TBTN VL, CK và KCXD
            M66233||Máy làm sạch bằng siêu âm|ca|M66|Máy và TBTN VL, CK và KCXD
            M66234||Máy mài mòn bề mặt|ca|M66|Máy và TBTN VL, CK và KCXD
            M66235||Máy mài mòn sâu|ca|M66|Máy và TBTN VL, CK và KCXD
            M66236||Máy nén cố kết|ca|M66|Máy và TBTN VL, CK và KCXD
            M66237||Máy phân tích thành phần kim loại|ca|M66|Máy và TBTN VL, CK và KCXD
            M66238||Máy quang phổ đo hệ số phản xạ ánh sáng|ca|M66|Máy và TBTN VL, CK và KCXD
            M66239||Máy quang phổ đo hệ số truyền sáng|ca|M66|Máy và TBTN VL, CK và KCXD
            M66240||Máy siêu âm đo vết nứt|ca|M66|Máy và TBTN VL, CK và KCXD
            M66241||Máy soi kim tương|ca|M66|Máy và TBTN VL, CK và KCXD
            M66242||Máy thấm|ca|M66|Máy và TBTN VL, CK và KCXD
            M66243||Máy thử độ bền nén, uốn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66244||Máy thử độ bục|ca|M66|Máy và TBTN VL, CK và KCXD
            M66245||Máy thử độ rơi côn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66246||Máy uốn gạch|ca|M66|Máy và TBTN VL, CK và KCXD
            M66247||Nồi hấp áp suất cao (Autoclave)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66248||Thiết bị đo chuyển vị Indicator|ca|M66|Máy và TBTN VL, CK và KCXD
            M66249||Thiết bị đo điểm sương|ca|M66|Máy và TBTN VL, CK và KCXD
            M66250||Thiết bị đo độ bền ẩm|ca|M66|Máy và TBTN VL, CK và KCXD
            M66251||Thiết bị đo độ cứng màng sơn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66252||Thiết bị đo độ dày|ca|M66|Máy và TBTN VL, CK và KCXD
            M66253||Thiết bị đo hệ số ma sát|ca|M66|Máy và TBTN VL, CK và KCXD
            M66254||Thiết bị đo thử độ kín|ca|M66|Máy và TBTN VL, CK và KCXD
            M66255||Thiết bị thử tính năng sử dụng của sứ vệ sinh|ca|M66|Máy và TBTN VL, CK và KCXD
            M66256||Thiết bị thử va đập phản hồi|ca|M66|Máy và TBTN VL, CK và KCXD
            M66257||Tủ chiếu UV|ca|M66|Máy và TBTN VL, CK và KCXD
            M66258||Tủ khí hậu|ca|M66|Máy và TBTN VL, CK và KCXD
            M66259||Thước đo vết nứt|ca|M66|Máy và TBTN VL, CK và KCXD
            M66260||Vi kế|ca|M66|Máy và TBTN VL, CK và KCXD
            M66261||Máy scanner (khổ Ao)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66262||Máy vẽ plotter|ca|M66|Máy và TBTN VL, CK và KCXD
            M66263||Máy vi tính|ca|M66|Máy và TBTN VL, CK và KCXD
            M66264||Máy tính xách tay|ca|M66|Máy và TBTN VL, CK và KCXD
            M66265||Bể ổn nhiệt|ca|M66|Máy và TBTN VL, CK và KCXD
            M66266||Bếp gas công nghiệp|ca|M66|Máy và TBTN VL, CK và KCXD
            M66267||Bình thử bọt khí|ca|M66|Máy và TBTN VL, CK và KCXD
            M66268||Bộ dụng cụ xác định hàm lượng cát|ca|M66|Máy và TBTN VL, CK và KCXD
            M66269||Bộ thiết bị thí nghiệm điểm hóa mềm (ELE)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66270||Dụng cụ đo nhám|ca|M66|Máy và TBTN VL, CK và KCXD
            M66271||Dụng cụ thử va đập bi rơi|ca|M66|Máy và TBTN VL, CK và KCXD
            M66272||Dụng cụ thử va đập con lắc|ca|M66|Máy và TBTN VL, CK và KCXD
            M66273||Dụng cụ thử xuyên|ca|M66|Máy và TBTN VL, CK và KCXD
            M66274||Dụng cụ xác định sự thay đổi chiều dài của mẫu vữa|ca|M66|Máy và TBTN VL, CK và KCXD
            M66275||Dụng cụ xác định thời gian bắt đầu đông kết|ca|M66|Máy và TBTN VL, CK và KCXD
            M66276||Khoáng chuẩn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66277||Khung giá máy & Máy gia tải 50 tấn kỹ thuật số|ca|M66|Máy và TBTN VL, CK và KCXD
            M66278||Máy Gigarang|ca|M66|Máy và TBTN VL, CK và KCXD
            M66279||Máy SHWD|ca|M66|Máy và TBTN VL, CK và KCXD
            M66280||Máy bào gỗ|ca|M66|Máy và TBTN VL, CK và KCXD
            M66281||Máy cắt Makita|ca|M66|Máy và TBTN VL, CK và KCXD
            M66282||Máy cắt phẳng|ca|M66|Máy và TBTN VL, CK và KCXD
            M66283||Máy đầm xoay|ca|M66|Máy và TBTN VL, CK và KCXD
            M66284||Máy đo chiều dày lớp bê tông bảo vệ và đo đường kính cốt thép|ca|M66|Máy và TBTN VL, CK và KCXD
            M66285||Máy đo độ đàn hồi|ca|M66|Máy và TBTN VL, CK và KCXD
            M66286||Máy kéo, nén thủy lực 0,5 tấn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66287||Máy kéo, nén thủy lực 20 tấn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66288||Máy kéo, nén thủy lực 200 tấn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66289||Máy kéo, nén thủy lực 50 tấn|ca|M66|Máy và TBTN VL, CK và KCXD
            M66290||Máy khoan lấy mẫu chuyên dụng|ca|M66|Máy và TBTN VL, CK và KCXD
            M66291||Máy khuấy và làm mát nước|ca|M66|Máy và TBTN VL, CK và KCXD
            M66292||Máy thử cường độ bám dính|ca|M66|Máy và TBTN VL, CK và KCXD
            M66293||Máy thử độ chống thấm|ca|M66|Máy và TBTN VL, CK và KCXD
            M66294||Máy thử kéo xác định cường độ bám dính|ca|M66|Máy và TBTN VL, CK và KCXD
            M66295||Máy xác định độ thấm nước của bê tông kiểu C430 (hoặc C431)|ca|M66|Máy và TBTN VL, CK và KCXD
            M66296||Nhớt kế|ca|M66|Máy và TBTN VL, CK và KCXD
            M66297||Nhớt kế Suttard|ca|M66|Máy và TBTN VL, CK và KCXD
            M66298||Nhớt kế Vebe|ca|M66|Máy và TBTN VL, CK và KCXD
            M66299||Súng bật nẩy|ca|M66|Máy và TBTN VL, CK và KCXD
            M66300||Thiết bị đo góc nghỉ của cát|ca|M66|Máy và TBTN VL, CK và KCXD
            M66301||Thiết bị đo góc nghỉ tự nhiên của đất rời|ca|M66|Máy và TBTN VL, CK và KCXD
            M66302||Thiết bị đo nhiệt độ bê tông|ca|M66|Máy và TBTN VL, CK và KCXD
            M66303||Thiết bị đo nhiệt lượng|ca|M66|Máy và TBTN VL, CK và KCXD
            M66304||Thiết bị gia nhiệt vòng và bi|ca|M66|Máy và TBTN VL, CK và KCXD
            M66305||Thiết bị thử tải trọng|ca|M66|Máy và TBTN VL, CK và KCXD
            M66306||Thiết bị wheel tracking|ca|M66|Máy và TBTN VL, CK và KCXD
            M66307||Thiết bị xác định độ bền cọ rửa|ca|M66|Máy và TBTN VL, CK và KCXD
            M66308||Thiết bị xác định thay đổi chiều cao cột vữa|ca|M66|Máy và TBTN VL, CK và KCXD
            M66309||Xe chuyên dùng|ca|M66|Máy và TBTN VL, CK và KCXD
            M66310||Dụng cụ vòng và bi|ca|M66|Máy và TBTN VL, CK và KCXD
            M67101||Bộ tạo nguồn 3 pha|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67102||Bộ nguồn AC-DC|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67103||Công tơ mẫu xách tay|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67104||Hộp bộ đo tgd Delta|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67105||Hợp bộ đo lường|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67106||Hợp bộ phân tích hàm lượng khí|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67107||Hợp bộ thí nghiệm cao áp|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67108||Hợp bộ thí nghiệm rơle|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67109||Máy điều chỉnh điện áp 1pha|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67110||Máy đo độ A xít|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67111||Máy đo độ chớp cháy kín|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67112||Máy đo độ nhớt|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67113||Máy đo điện áp xuyên thủng|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67114||Máy đo điện trở một chiều|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67115||Máy đo điện trở tiếp địa|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67116||Máy đo điện trở tiếp xúc|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67117||Cầu đo tang dầu cách điện|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67118||Máy đo tỷ trọng|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67119||Máy đo vạn năng|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67120||Máy chụp sóng|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67121||Máy kiểm tra độ ổn định oxy hoá dầu|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67122||Máy phát tần số|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67123||Máy phân tích độ ẩm khí SF6|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67124||Máy đo vi lượng ẩm|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67125||Mê gôm mét|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67126||Thiết bị kiểm tra áp lực|ca|M67|Máy và TBTN điện, đường dây và TBA
            M67127||Thiết bị tạo dòng điện|ca|M67|Máy và TBTN điện, đường dây và TBA
            N01010|bậc 3,0|Nhân công 3,0/7|công|N01|Nhân công theo bậc
            N01020|bậc 3,5|Nhân công 3,5/7|công|N01|Nhân công theo bậc
            N01030||Nhân công bậc 4,0/7|công|N01|Nhân công theo bậc
            N01040|bậc 4,0|Nhân công 4,0/7|công|N01|Nhân công theo bậc
            N01041||Nhân công 4/7|công|N01|Nhân công theo bậc
            N01042||Nhân công 4,0 /7|công|N01|Nhân công theo bậc
            N01050|bậc 4,5|Nhân công 4,5/7|công|N01|Nhân công theo bậc
            N02010||Thợ lặn 2/4|công|N02|Thợ chuyên";
}
