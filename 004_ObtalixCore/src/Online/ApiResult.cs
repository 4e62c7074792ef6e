namespace Obtalix.Core.Online;

/// <summary>
/// ผลลัพธ์จากเซิร์ฟเวอร์ — สำเร็จมี <see cref="Value"/>, พลาดมี <see cref="Error"/>.
/// </summary>
public sealed record ApiResult<T>(T? Value, ApiError? Error, string? Message)
{
    /// <summary>
    /// Success is decided by Error alone; a successful result may still carry a null Value.
    /// </summary>
    public bool Ok => Error is null;

    public static ApiResult<T> Success(T value) => new(value, null, null);

    public static ApiResult<T> Failure(ApiError error, string? message = null) =>
        new(default, error, message);
}
