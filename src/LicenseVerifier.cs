/*
 * Checks license tokens locally and requests new ones from the licensing service. Both
 * VerifyLocalToken and VerifyOnlineTokenAsync pass tokens through ValidateToken, which checks the
 * RSA signature against the key in LicenseKeys. Both also build a hash of the machine, server and
 * instance names through BuildServerFingerprint: the offline check compares it with the token's
 * srvfp claim, and the online request sends it to the service. The offline check returns at its
 * first failed step, so its status reports the earliest problem found.
 */
using Licensing.Client.DTOs;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace Licensing.Client;

public static class LicenseVerifier
{
    /// <summary>
    /// Runs its checks in a fixed order: signature, issuer, audience and lifetime first, then app,
    /// server fingerprint, clock, offline grace period and expiry. Each failure sets its own status
    /// and message and returns.
    /// </summary>
    public static OfflineValidationResult VerifyLocalToken(OfflineValidationRequest request)
    {
        var result = new OfflineValidationResult();
        try
        {
            var jwtToken = ValidateToken(request.Token);
            if (jwtToken == null)
            {
                result.Status = LicenseStatus.InvalidToken;
                result.Message = "El token no es válido o no se pudo validar.";
                return result;
            }

            var appIdClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "app");
            // A missing app claim gives null, which fails unless ExpectedAppId is also null.
            if (appIdClaim?.Value != request.ExpectedAppId)
            {
                result.Status = LicenseStatus.InvalidAPP;
                result.Message = "El token no es válido para esta aplicación.";
                return result;
            }

            var expectedServerFingerprint = BuildServerFingerprint(request.ServerProperties);

            // First throws when the claim is absent, and the catch below turns that into
            // InvalidToken, as it does for the other required claims and for numbers that fail to
            // parse.
            var serverFingerprintClaim = jwtToken.Claims.First(c => c.Type == "srvfp").Value;
            if (!string.Equals(expectedServerFingerprint, serverFingerprintClaim, StringComparison.OrdinalIgnoreCase))
            {
                result.Status = LicenseStatus.InvalidServer;
                result.Message = "El token no es válido para este servidor.";
                return result;
            }

            var serverTimeClaim = jwtToken.Claims.First(c => c.Type == "srv").Value;
            var serverTime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(serverTimeClaim)).UtcDateTime;

            // This allows five minutes of drift: with srv at 12:00, a local clock reading 11:56
            // passes, while 11:54 is earlier than 11:55 and counts as a clock set back.
            if (DateTime.UtcNow < serverTime.AddMinutes(-5))
            {
                result.Status = LicenseStatus.ClockManipulation;
                result.Message = "El reloj del servidor ha sido manipulado.";
                return result;
            }

            var offlineDaysClaim = jwtToken.Claims.First(c => c.Type == "off").Value;
            var offlineDays = int.Parse(offlineDaysClaim);
            // The grace period counts from srv, not from now: with srv on day 0 and off = 7,
            // validation passes until the same time on day 7 and fails after that.
            var offlineExpirationDate = serverTime.AddDays(offlineDays);

            if (DateTime.UtcNow > offlineExpirationDate)
            {
                result.Status = LicenseStatus.OfflineExpired;
                result.Message = "El período de validación offline ha expirado.";
                return result;
            }

            var expClaim = jwtToken.Claims.First(c => c.Type == "exp").Value;
            var expDate = DateTimeOffset.FromUnixTimeSeconds(long.Parse(expClaim)).UtcDateTime;

            if (DateTime.UtcNow > expDate)
            {
                result.Status = LicenseStatus.Expired;
                result.Message = "La licencia ha vencido";
                return result;
            }

            result.Status = LicenseStatus.Valid;
            result.Message = "La licencia es válida.";
            // TimeSpan.Days truncates, so 2 days 23 hours left reports 2, and less than a day
            // reports 0.
            result.DaysRemaining = (expDate - DateTime.UtcNow).Days;
            result.DaysOffline = (DateTime.UtcNow - serverTime).Days;

            return result;
        }
        catch
        {
            result.Status = LicenseStatus.InvalidToken;
            result.Message = "El token no es válido o no se pudo validar.";
            return result;
        }
    }

    /// <summary>
    /// Returns the validated token, or null on any failure: a bad signature, the wrong issuer or
    /// audience, a token outside its lifetime with no clock tolerance, or malformed text.
    /// </summary>
    private static JwtSecurityToken? ValidateToken(string token)
    {
        try
        {
            var handler = new JwtSecurityTokenHandler();
            // Not disposed: the library caches the signature provider that holds this key.
            var rsa = RSA.Create();
            rsa.FromXmlString(LicenseKeys.PublicKeyXml);

            var validationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidIssuer = "LicensingServer",
                ValidAudience = "LicensingServer",
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new Microsoft.IdentityModel.Tokens.RsaSecurityKey(rsa),
                ClockSkew = TimeSpan.Zero
            };

            handler.ValidateToken(token, validationParameters, out var validatedToken);
            return (JwtSecurityToken)validatedToken;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static async Task<OnlineValidationResult> VerifyOnlineTokenAsync(OnlineValidationRequest request)
    {
        using var client = new HttpClient();
        var serverFingerprint = BuildServerFingerprint(request.ServerProperties);

        var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(new
            {
                request.SaintSerial,
                request.SaintKey,
                request.ProgramId,
                ServerFingerprint = serverFingerprint,
            }),
            Encoding.UTF8,
            "application/json");

        var response = await client.PostAsync($"{request.ApiUrl}/api/ClientPlans/validate", content);

        // A failed status comes back as a result, not an exception, with the status code and
        // response body in Message and Token left empty.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            return new OnlineValidationResult
            {
                Token = string.Empty,
                ValidationSuccessful = false,
                Message = $"Error en la validación online: {response.StatusCode} - {error}"
            };
        }

        var responseJson = await response.Content.ReadAsStringAsync();
        using var document = System.Text.Json.JsonDocument.Parse(responseJson);
        var token = document.RootElement.GetProperty("token").GetString()!;

        // The returned token is checked with the same public key, and DaysRemaining comes from its
        // exp claim as in the offline path. A token that fails the check comes back as a failed
        // result with Token left empty.
        var jwtToken = ValidateToken(token);
        if (jwtToken == null)
        {
            return new OnlineValidationResult
            {
                Token = string.Empty,
                ValidationSuccessful = false,
                Message = "El token recibido no es válido o no se pudo validar."
            };
        }

        var expClaim = jwtToken.Claims.First(c => c.Type == "exp").Value;
        var expDate = DateTimeOffset.FromUnixTimeSeconds(long.Parse(expClaim)).UtcDateTime;

        return new OnlineValidationResult
        {
            Token = token,
            ValidationSuccessful = true,
            Message = string.Empty,
            DaysRemaining = (expDate - DateTime.UtcNow).Days
        };
    }

    /// <summary>
    /// Each name is trimmed and uppercased, joined with '|' and hashed with SHA-256, so ' db01 '
    /// and 'DB01' give the same 64-character hex fingerprint. A null name throws from Normalize.
    /// </summary>
    private static string BuildServerFingerprint(ServerProperties properties)
    {
        var raw = string.Join("|", [
            Normalize(properties.MachineName),
            Normalize(properties.ServerName),
            Normalize(properties.InstanceName)
        ]);

        using var sha256 = SHA256.Create();
        return ToHex(sha256.ComputeHash(Encoding.UTF8.GetBytes(raw)));
    }

    private static string Normalize(string value) => value.Trim().ToUpperInvariant();

    private static string ToHex(byte[] bytes)
    {
        var chars = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
        {
            chars.Append(b.ToString("X2"));
        }
        return chars.ToString();
    }
}
