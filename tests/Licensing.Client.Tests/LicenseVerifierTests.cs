/*
 * Runs both jobs of LicenseVerifier as a caller does. No token signed with the service's key can be
 * made here, so tokens are signed with a key made in the test and must be refused, and the online
 * calls go to a listener on a free loopback port.
 */
using Licensing.Client.DTOs;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Licensing.Client.Tests;

public class LicenseVerifierTests
{
    /// <summary>
    /// Lower-case on purpose: the online test expects letter case and surrounding spaces not to
    /// change the fingerprint, and ForeignToken hashes the upper-case form of these same three
    /// names.
    /// </summary>
    private static readonly ServerProperties Server = new() { MachineName = "db01", ServerName = "sql01", InstanceName = "main" };

    [Fact]
    public void VerifyLocalToken_RefusesForeignSignatureEmptyAndMalformedText()
    {
        // A well-formed token with an unknown signature, an empty string, and text that only looks
        // like a JWT by its dots must all end in the same status.
        foreach (var token in new[] { ForeignToken(), "", "not.a.jwt" })
        {
            var result = LicenseVerifier.VerifyLocalToken(new OfflineValidationRequest
            {
                Token = token,
                ExpectedAppId = "7",
                ServerProperties = Server
            });

            // The message is compared as well, so every cause of refusal must share this one text.
            Assert.Equal(LicenseStatus.InvalidToken, result.Status);
            Assert.Equal("El token no es válido o no se pudo validar.", result.Message);
        }
    }

    [Fact]
    public async Task VerifyOnlineTokenAsync_ReportsRefusalAndSendsNormalizedFingerprint()
    {
        var bodies = new List<JsonElement>();
        // The first two triples differ only by spaces and case, and the third changes only the
        // machine name, so fingerprints 0 and 1 must match and fingerprint 2 must differ.
        foreach (var (machine, server, instance) in new[] { (" db01 ", " sql01 ", " main "), ("DB01", "SQL01", "MAIN"), ("DB02", "SQL01", "MAIN") })
        {
            var (result, body) = await PostAsync(HttpStatusCode.Forbidden, "rechazado",
                new ServerProperties { MachineName = machine, ServerName = server, InstanceName = instance });

            Assert.False(result.ValidationSuccessful);
            Assert.Equal(string.Empty, result.Token);
            // The message joins the status name and the reply body: HttpStatusCode.Forbidden and
            // "rechazado" give "Forbidden - rechazado".
            Assert.Equal("Error en la validación online: Forbidden - rechazado", result.Message);
            bodies.Add(body);
        }

        Assert.Equal("SER-1", bodies[0].GetProperty("SaintSerial").GetString());
        Assert.Equal("KEY-1", bodies[0].GetProperty("SaintKey").GetString());
        Assert.Equal(7, bodies[0].GetProperty("ProgramId").GetInt32());
        var fingerprints = bodies.Select(b => b.GetProperty("ServerFingerprint").GetString()).ToList();
        // Sixty-four upper-case hex digits is what Convert.ToHexString gives for a 32-byte SHA-256
        // digest, the same form ForeignToken builds.
        Assert.Matches("^[0-9A-F]{64}$", fingerprints[0]);
        Assert.Equal(fingerprints[0], fingerprints[1]);
        Assert.NotEqual(fingerprints[0], fingerprints[2]);
    }

    [Fact]
    public async Task VerifyOnlineTokenAsync_DoesNotAcceptReturnedTokenWithForeignSignature()
    {
        // A 200 reply carrying {"token": ...} still must not succeed when the token's signature
        // does not check out, and the token must not be handed back.
        var (result, _) = await PostAsync(HttpStatusCode.OK, JsonSerializer.Serialize(new { token = ForeignToken() }), Server);

        Assert.False(result.ValidationSuccessful);
        Assert.Equal(string.Empty, result.Token);
        Assert.Equal("El token recibido no es válido o no se pudo validar.", result.Message);
    }

    // Carries every claim the offline check reads, valid for Server, but signed with a new key.
    private static string ForeignToken()
    {
        // A fresh key pair whose public half no verifier holds, so the signature check is the step
        // that fails.
        using var rsa = RSA.Create(2048);
        var now = DateTime.UtcNow;
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("DB01|SQL01|MAIN")));
        // The lifetime starts a minute in the past and ends in 30 days, so time checks alone give
        // no reason to refuse it.
        var token = new JwtSecurityToken("LicensingServer", "LicensingServer",
            [
                new Claim("app", "7"),
                new Claim("srvfp", fingerprint),
                new Claim("srv", new DateTimeOffset(now).ToUnixTimeSeconds().ToString()),
                new Claim("off", "7")
            ],
            now.AddMinutes(-1), now.AddDays(30),
            new SigningCredentials(new RsaSecurityKey(rsa), SecurityAlgorithms.RsaSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    private static async Task<(OnlineValidationResult Result, JsonElement Body)> PostAsync(
        HttpStatusCode status, string reply, ServerProperties serverProperties)
    {
        // Port 0 lets the system pick a free port, and the probe is stopped at once so that
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        // The call is started but not awaited yet: the listener must first accept its request, or
        // the test would wait forever.
        var call = LicenseVerifier.VerifyOnlineTokenAsync(new OnlineValidationRequest
        {
            ApiUrl = $"http://127.0.0.1:{port}",
            SaintSerial = "SER-1",
            SaintKey = "KEY-1",
            ProgramId = 7,
            ServerProperties = serverProperties
        });

        var context = await listener.GetContextAsync();
        Assert.Equal("POST", context.Request.HttpMethod);
        Assert.Equal("/api/ClientPlans/validate", context.Request.Url!.AbsolutePath);
        using var reader = new StreamReader(context.Request.InputStream);
        var body = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement;

        // Status and body are set before Close, which sends the response and lets the pending call
        // finish.
        context.Response.StatusCode = (int)status;
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
        context.Response.Close();

        return (await call, body);
    }
}
