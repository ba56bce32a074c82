/*
 * Request and response bodies for the license/active call; dates come back as strings.
 */
namespace RenleRo.Models;

public class ActiveLicenseRequestModel
{
    public string? code { get; set; }
    public string? license { get; set; }
    public string? email { get; set; }
}

public class ActiveLicenseResponseModel
{
    public string? startDate { get; set; }
    public string? endDate { get; set; }
}
