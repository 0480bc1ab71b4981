using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MidaRa.Security;

/// <summary>
/// Provides HTTP client certificate pinning using SPKI (Subject Public Key Info) hash verification.
///
/// Certificate pinning prevents MITM attacks from corporate proxies, SSL interceptors, and DNS hijacking.
/// Symptoms of MITM: all catalog sources fail simultaneously with no internet connectivity issues,
/// DNS resolves to 10.x/private IP, certificate errors on public hosts.
/// </summary>
public static class CertificatePinner
{
    /// <summary>
    /// SPKI hashes for the root CA certificates we pin to.
    /// These are Base64-encoded SHA256 hashes of the DER-encoded Subject Public Key Info.
    /// </summary>
    private static readonly HashSet<string> PinnedSpkiHashes = new(StringComparer.Ordinal)
    {
        "AADxLVSKCP5+z1TwBg7d0Go/7FMxk0Ptfe0CyrvC4Gs=",
        "AADp1V57bYcCa2jVxmc6wsaCDKzb2lCLBe/vI9fdsco=",
        "+sPE/FCudF5MO4EkQYNfHD2NgK9iUQuxvYxL29mJa0o="
    };

    /// <summary>
    /// Creates an HttpClientHandler with certificate pinning enabled.
    /// Server certificates are accepted only when they are otherwise valid and their chain contains
    /// at least one configured subject public key fingerprint.
    /// </summary>
    public static HttpClientHandler CreatePinnedHandler()
    {
        return new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
            {
                // Any platform validation error rejects the certificate before pins are checked. A
                // pin can narrow what is accepted but never accepts an otherwise invalid
                // certificate.
                if (errors != SslPolicyErrors.None || cert == null)
                {
                    return false;
                }

                var matchedPin = false;
                var observedSpkiHashes = new List<string>();

                if (chain != null && chain.ChainElements.Count > 0)
                {
                    // One matching element anywhere in the chain (leaf, intermediate or root) is
                    // enough. The loop does not stop at a match so that every hash is collected
                    // for the warning.
                    foreach (var element in chain.ChainElements)
                    {
                        var spkiHash = ComputeSpkiHash(element.Certificate);
                        observedSpkiHashes.Add(spkiHash);
                        if (PinnedSpkiHashes.Contains(spkiHash))
                        {
                            matchedPin = true;
                        }
                    }
                }
                else
                {
                    // With no chain elements, only the leaf is checked, so a pin for an
                    // intermediate or root cannot match on this path.
                    var leafHash = ComputeSpkiHash(cert);
                    observedSpkiHashes.Add(leafHash);
                    matchedPin = PinnedSpkiHashes.Contains(leafHash);
                }

                if (!matchedPin)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"MidaRa: Certificate pinning mismatch for '{message?.RequestUri?.Host}'. " +
                        $"Server SPKI hash(es): {string.Join(", ", observedSpkiHashes)}");
                }

                return matchedPin;
            }
        };
    }

    /// <summary>
    /// Computes the SPKI (Subject Public Key Info) hash of a certificate as a
    /// Base64-encoded SHA256 hash of its DER-encoded public key info.
    /// </summary>
    private static string ComputeSpkiHash(X509Certificate2 cert)
    {
        // Only the public key info is hashed, not the whole certificate, so a reissued certificate
        // that keeps the same key still matches its pin.
        var hash = SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo());
        return Convert.ToBase64String(hash);
    }
}
