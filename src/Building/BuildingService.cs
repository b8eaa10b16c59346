namespace GalvoFen.Building;
public sealed class BuildingService { public static BuildingService Instance { get; } = new(); }
public sealed class IfcGridInfo { }
public sealed class BuildingLibRow { }
public sealed class BuildingLevelRow { }
public sealed class BuildingGridRow { }
