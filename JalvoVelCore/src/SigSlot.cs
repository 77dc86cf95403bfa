namespace JalvoVel.Core;

/// <summary>Vị trí chữ ký trong trang PDF.</summary>
public sealed record SigSlot(int Page, double X, double Y, double W, double H);
