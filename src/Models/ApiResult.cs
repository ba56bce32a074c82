/*
 * Deserialized by AWSTransfer.Post; data is null when the reply carries none.
 */
namespace RenleRo.Models;

// ライセンス API の応答の共通形式
public class ApiResult<T>
{
    public bool isSuccess { get; set; }
    public string? errorCode { get; set; }
    public string? message { get; set; }
    public T? data { get; set; }
}
