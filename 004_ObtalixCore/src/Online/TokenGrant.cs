namespace Obtalix.Core.Online;

/// <summary>
/// คำตอบของ exchange-token — token กับข้อมูลบัญชี.
/// </summary>
public sealed record TokenGrant(string Token, OnlineAccount Account);
