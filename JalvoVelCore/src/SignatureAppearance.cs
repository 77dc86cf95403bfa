using System;

namespace JalvoVel.Core;

/// <summary>Thông tin hiển thị trên appearance chữ ký.</summary>
public sealed record SignatureAppearance(string SubjectCn, string MstOrCccd, DateTimeOffset SignedAtVn);
