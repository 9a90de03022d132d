/*
 * Input to VerifyLocalToken: the token, the expected app claim and this server's names.
 */
namespace Licensing.Client.DTOs;

public class OfflineValidationRequest
{
    public string Token { get; set; }
    public string ExpectedAppId { get; set; }
    public ServerProperties ServerProperties { get; set; }
}
