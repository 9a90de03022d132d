/*
 * Output of VerifyLocalToken; the day counts are set only when Status is Valid.
 */
namespace Licensing.Client.DTOs;

public class OfflineValidationResult
{
    public LicenseStatus Status { get; set; }
    public string Message { get; set; }
    public int DaysOffline { get; set; }
    public int DaysRemaining { get; set; }
}
