/*
 * Outcomes of the offline check. Apart from Valid, each status comes from one check, tried in this
 * order: InvalidToken, InvalidAPP, InvalidServer, ClockManipulation, OfflineExpired, Expired.
 * InvalidToken also covers any exception thrown along the way.
 */
namespace Licensing.Client;

public enum LicenseStatus
{
    Valid,
    Expired,
    InvalidToken,
    InvalidAPP,
    InvalidServer,
    ClockManipulation,
    OfflineExpired
}

/// <summary>
/// Only ValidateToken reads this key.
/// </summary>
internal static class LicenseKeys
{
    // Clave pública XML correspondiente a la clave privada del servidor.
    public const string PublicKeyXml = "<RSAKeyValue><Modulus>v8kF868ONdsQbSDQ8QSmlBwu3Hxmx1Fnm9cwfgTw0jNAcIBT7b4oF/BrBYZLfO02Klz9Wwpo7WOX5U0xQW9iyni1e0qEF0+tdZOgaM4L5ZbaewnLRM+afjuXiOKi0v7lhx8Nz+OQ5E3rEf6TmExpBV2wLiMZU5+fErxYx6eZyaGFNjemeoXYIKQDVGbRT2/Z4ETklZuHrJq6wfygYu2tBq6wZJn4gXq8kItGo01miEDf3sYh5dtJKAjr7aDnLcVJt2CErTRI3EmxWPrr+r/3oSjNsJrKYOeiIpEez2XWYRMr+zcxwxXv6wlL5umfSC2fmOysT25+d1SwuYV4gxF4kw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
