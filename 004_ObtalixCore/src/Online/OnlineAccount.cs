namespace Obtalix.Core.Online;

/// <summary>รูปบัญชี — ไว้โชว์ในหัวแอป ไม่ใช่ของลิขสิทธิ์.</summary>
public sealed record OnlineAccount(
    string Name,
    string Email,
    int Courses,
    int Products,
    DateTimeOffset CheckedAt);
