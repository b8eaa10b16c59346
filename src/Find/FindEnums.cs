namespace GalvoFen.Find
{
    /// <summary>Phép so sánh của một điều kiện tìm kiếm. Tên được lưu trong bộ tìm kiếm (JSON).</summary>
    public enum FindOperator
    {
        Contains, NotContains, Equals, NotEquals, StartsWith, EndsWith, Wildcard,
        GreaterThan, GreaterOrEqual, LessThan, LessOrEqual, HasValue, NoValue
    }

    /// <summary>Cách ghép điều kiện / nhóm điều kiện.</summary>
    public enum FindLogic { And, Or }

    /// <summary>Phạm vi tìm: mọi mô hình, một mô hình, hay trong lựa chọn hiện tại. All và AllModels là
    /// một giá trị dưới hai tên (bộ tìm kiếm đã lưu có thể ghi tên nào cũng được).</summary>
    public enum FindScopeKind { AllModels, Model, Ids, All = AllModels }
}
