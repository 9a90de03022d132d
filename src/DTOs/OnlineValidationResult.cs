/*
 * Output of VerifyOnlineTokenAsync; when the request fails, Token is empty and DaysRemaining is
 * zero.
 */
namespace Licensing.Client.DTOs;

public class OnlineValidationResult
{
    public string Token { get; set; }
    public int DaysRemaining { get; set; }
    public bool ValidationSuccessful { get; set; }
    public string Message { get; set; }
}
