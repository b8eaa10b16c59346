namespace GalvoFen.Models
{
    /// <summary>
    /// Ánh xạ nhóm nhân công → mã nhóm đơn giá và mã hồ sơ hệ số lương.
    /// </summary>
    public class LaborGroupMappingEntity
    {
        public string Id { get; set; } = "";
        public string RegulationCode { get; set; } = "TT13/2021";  // Bộ luật áp dụng
        public string GroupKey { get; set; } = "";
        public string Label { get; set; } = "";
        public string PriceGroupCode { get; set; } = "";
        /// <summary>
        /// Refers to a LaborCoefProfileEntity.Code; PriceGroupCode names the group whose rate is
        /// scaled by that profile.
        /// </summary>
        public string CoefProfileCode { get; set; } = "";
        public bool IsDefault { get; set; }
        /// <summary>
        /// Marks groups used for machine crews, as opposed to ordinary labour groups.
        /// </summary>
        public bool IsMachineOperator { get; set; }
    }
}
