namespace GalvoFen.Evnovik;
public sealed class ElemEstOptions { }
public sealed class ElemEstData { }
public sealed class ElemEstEl { }
public sealed class ElemEstLine { }
public sealed class ElemEstChoice { }
public sealed class ElemEstLevel { }
