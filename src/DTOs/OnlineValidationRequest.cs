/*
 * Input to VerifyOnlineTokenAsync; the validate path is appended to ApiUrl to form the request
 * address.
 */
namespace Licensing.Client.DTOs;

public class OnlineValidationRequest
{
    public string? ApiUrl { get; set; }
    public string? SaintSerial { get; set; }
    public string? SaintKey { get; set; }
    public int ProgramId { get; set; }
    public ServerProperties? ServerProperties { get; set; }
}
