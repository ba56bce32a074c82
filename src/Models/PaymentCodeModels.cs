/*
 * Bodies for the payment-code calls; salerId and customerId are numbers here, while UserInfo keeps
 * them as strings.
 */
namespace RenleRo.Models;

public class PaymentCodeRequestModel
{
    public string? code { get; set; }
    public string? email { get; set; }
}

public class PaymentCodeResponseModel
{
    public long? salerId { get; set; }
    public string? salerName { get; set; }
    public long? customerId { get; set; }
    public string? customerFirstName { get; set; }
    public string? customerLastName { get; set; }
    public string? customerEmail { get; set; }
    public string? paymentDate { get; set; }
    public int? planId { get; set; }
}
