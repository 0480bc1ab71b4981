/*
 * String constants: a signing version tag and the two header names sent on license requests.
 */
namespace MidaRa.Security;

public static class HmacAuthenticator
{
    public const string SigningVersion = "v2|";
    public const string LicenseKeyHeader = "X-License-Key";
    public const string ServerIdHeader = "X-Server-Id";
}
