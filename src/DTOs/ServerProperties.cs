/*
 * The three names that BuildServerFingerprint normalizes and hashes into the server fingerprint.
 */
namespace Licensing.Client.DTOs;

public class ServerProperties
{
    public string MachineName { get; set; }

    public string ServerName { get; set; }

    public string InstanceName { get; set; }
}
