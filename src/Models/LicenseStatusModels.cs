/*
 * Bodies for the license/status and log calls; IsLicenseExpiredOnline stores the status fields in
 * the registry, and Logs sends InsertLogRequestModel.
 */
namespace RenleRo.Models;

public class LicenseStatusRequestModel
{
    public string? email { get; set; }
    public string? license { get; set; }
}

/// <summary>
/// A null int here is stored as an empty string.
/// </summary>
public class LicenseStatusResponseModel
{
    public string? endDate { get; set; }
    public int? planId { get; set; }
    public int? codeType { get; set; }
    public int? statusCancelAutoCharge { get; set; }
    public int? chargeStatus { get; set; }
}

public class InsertLogRequestModel
{
    public string? salerId { get; set; }
    public string? customerId { get; set; }
    public string? message { get; set; }
    public string? datetime { get; set; }
}
