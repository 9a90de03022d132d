/*
 * Stand-in for the licensing service, which can't be had here. It always refuses: it holds no key
 * and never returns a token. It answers POST /api/ClientPlans/validate with 400 when the serial,
 * the key or the fingerprint is missing, and with 403 otherwise. The address is given with --urls.
 */
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/ClientPlans/validate", (ValidateRequest request) =>
{
    var missing = new[]
    {
        (Name: "SaintSerial", Value: request.SaintSerial),
        (Name: "SaintKey", Value: request.SaintKey),
        (Name: "ServerFingerprint", Value: request.ServerFingerprint)
    }.Where(f => string.IsNullOrEmpty(f.Value)).Select(f => f.Name).ToList();

    if (missing.Count > 0)
    {
        return Results.Text($"Faltan datos en la solicitud: {string.Join(", ", missing)}.", statusCode: 400);
    }

    return Results.Text(
        $"Licencia rechazada para el serial {request.SaintSerial}, programa {request.ProgramId} y servidor {request.ServerFingerprint}.",
        statusCode: 403);
});

app.Run();

record ValidateRequest(string? SaintSerial, string? SaintKey, int ProgramId, string? ServerFingerprint);
