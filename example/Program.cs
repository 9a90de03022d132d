/*
 * Asks the licensing service for a token, then checks a token offline: the one given as the last
 * argument, or else the one the service returned.
 */
using Licensing.Client;
using Licensing.Client.DTOs;

if (args.Length < 8)
{
    Console.WriteLine("Uso: <apiUrl> <serial> <clave> <programId> <máquina> <servidor> <instancia> <appId> [token]");
    return 1;
}

var serverProperties = new ServerProperties { MachineName = args[4], ServerName = args[5], InstanceName = args[6] };

var online = await LicenseVerifier.VerifyOnlineTokenAsync(new OnlineValidationRequest
{
    ApiUrl = args[0],
    SaintSerial = args[1],
    SaintKey = args[2],
    ProgramId = int.Parse(args[3]),
    ServerProperties = serverProperties
});
Console.WriteLine($"ValidationSuccessful: {online.ValidationSuccessful}");
Console.WriteLine($"DaysRemaining: {online.DaysRemaining}");
Console.WriteLine($"Message: {online.Message}");

var offline = LicenseVerifier.VerifyLocalToken(new OfflineValidationRequest
{
    Token = args.Length > 8 ? args[8] : online.Token,
    ExpectedAppId = args[7],
    ServerProperties = serverProperties
});
Console.WriteLine($"Status: {offline.Status}");
Console.WriteLine($"Message: {offline.Message}");
Console.WriteLine($"DaysRemaining: {offline.DaysRemaining}");
Console.WriteLine($"DaysOffline: {offline.DaysOffline}");
return 0;
