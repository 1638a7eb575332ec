/*
 * Checks a signed JSON config file against a certificate embedded in the class, and returns the
 * contents only when the check passes. It takes the same steps as the other IConfigVerifier
 * implementation: decode the certificate, give the signing verifier a list holding only that
 * certificate, read the file through a lock, and turn any nonzero result or exception into null.
 * The certificate cannot be replaced at run time.
 */
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.GalveVex.DataManager;

internal class TestConfigVerifier : IConfigVerifier
{
    private readonly IDtpLog? _log;

    public string EncodedCertData
    {
        // Every attempt to set a certificate throws, so this implementation must not be given to
        // callers that assign EncodedCertData.
        set => throw new ArgumentException("Using predefined test certificate");
    }

    /// <summary>
    /// Base64 certificate text, decoded on every VerifyConfig call; it is the only certificate the
    /// verifier receives.
    /// </summary>
    private readonly string _encodedCertData =
        "MIIFxjCCA66gAwIBAgITQgAAAm11LVtFWhnLCAAAAAACbTANBgkqhkiG9w0BAQsFADCBgDELMAkGA1UEBhMCVVMxCzAJBgNVBAgTAlRYMQ8wDQYDVQQHEwZBdXN0aW4xDTALBgNVBAoTBERlbGwxGTAXBgNVBAsTEERlbGwgRW5naW5lZXJpbmcxKTAnBgNVBAMTIERlbGwgV2ViIFNlcnZpY2VzIFRlc3QgSW50ZXJtIENBMB4XDTIxMTEwMTE0NTc0N1oXDTIyMTEwMTE0NTc0N1owezELMAkGA1UEBhMCVVMxCzAJBgNVBAgTAlRYMQ8wDQYDVQQHEwZBdXN0aW4xDTALBgNVBAoTBERlbGwxGTAXBgNVBAsTEERlbGwgRW5naW5lZXJpbmcxJDAiBgNVBAMTG0RUUCBCbG9ja2xpc3QgU2lnbmVyIChUZXN0KTCCAaIwDQYJKoZIhvcNAQEBBQADggGPADCCAYoCggGBAMD+/5X8r6qDNtgRM6AxEUG/WwN6rlGggQ1S3Pn0uClVLcBjomfEiMhBKJywBDREFLzCt1wQrd/emEWa9S/gsA4gKxlFg8w4fCOZs0jOEG1oJ/Au89S3iAONC2HVhsxFG9Kx4qJar4i/yEeXkr5JDgSSqO+KIpByx2vkxxdyRN/aMYaGoFvuHP63+Mz7rQrWQwQy75bSR9OW8XuNsbRNGOqcYDIdJnTBqqjVez+aIZuISBt2dDzlUacWpZQdUAd7xkd97VXvLkA/iQB2Cv9O3UIxl+WBM4t3Ornd2d5mF3qbwhEWigt2voj4Ufz3jhJzRILtURvKno6OWikxRcCTEL6JgpHMpsesy0Jl178Ub2ToxZeBasA1FO4IPsb8C33jDyPqBDo9k3PRIxIoKTCR12oH5p6n9y8Ix7I72tvcGN4viDmjFp3tIb72KKIN12mZIyNMTc9h344rTdB4eD7jmixBrDWGdq5wIuNxk3Zdl1Cift7T5Ov5KyXXMXckMqIx5QIDAQABo4G8MIG5MA4GA1UdDwEB/wQEAwIHgDAPBgNVHSUECDAGBgRVHSUAMB0GA1UdDgQWBBTdeSGYr2QdygNf6SxcCW+XKAcZDjAfBgNVHSMEGDAWgBT+iQiyD5XHD7S1s5iUdJbp+LPrnDA9BgkrBgEEAYI3FQcEMDAuBiYrBgEEAYI3FQiDjTeDqIQVh/GZBYXlvgWF4o1FgTqHhKNYhf/GEAIBZAIBCzAXBgkrBgEEAYI3FQoECjAIMAYGBFUdJQAwDQYJKoZIhvcNAQELBQADggIBACd9X25wFRs22yNJqWDzi+oPzQxGTz3/f9aEr4RkN4BZlOBPNIigvChN94puPzE4ek+Xk8lGPoTr8Dotx4tAsayzNeaWrQIwduUs0y4Laaoc1q1+jz5/x6+WjV3vb1C6n+vAqL3/Z1joSKYtLwUMbXqDh+4FaYEIvwY7TrYwcRmeMAcSAZ5+CQUWh0cezrYTXu2S0EeLXfvlulJXXwdFcvZBv4vIak6niXWxXqf+XfpVcAeiEYP/DjHIgg8oNNjuepMYcQEvTbIMtpE/FC8J7h3CHEjpeNOjpP13DXbqt0z6PVIbRe5atcXq7WSm6ypMLJvOGE7bnfMDu99vXNU9Xo3R1jJh5yVlgITrO7R30eR4ZpEsfh/7AZFhi5BPbKvTBf8tIkiBKRNu9fZaOytKQ9rgXNaMgFHhFxH9szWKgJxPmOPsK7tcrn7bP18yg+cIBnTEJ0q3R/+wZy4hrnvFL5oMVtM7ovpBja3ydWZFEqqrySYA/v+xw0FO0lXtuRWRD/W0BhrYlLhZuQzMKtVFmKoJxYnlqpm8TpCOdQuBSsNHwOMAiTV6RHDSj3YdJYjATvSaob+YP3iWBIkG90sClFYeqR/QHh2Yc1gvFaoYjEiEvASx2Rqrq7zO5F5bKCm7lBjbZv3u2eODl9YPRIb3Rd+9WS4mTSsjhGr7+KbtLfuy";

    public TestConfigVerifier(IDtpLog logger)
    {
        _log = logger;
    }

    public string? VerifyConfig(string configFile)
    {
        _log?.Debug("Verifying config with a test certificate");

        try
        {
            // Build certificate
            using var cert = new X509Certificate2(Convert.FromBase64String(_encodedCertData));
            var certificates = new List<X509Certificate2>
            {
                cert
            };

            // Verifier
            var verifier = new JsonSigningVerifier(VerifierOption.CheckCertRevocationOnline | VerifierOption.IgnoreEmbeddedSignature, certificates);

            // The lock wraps the config path and is disposed when the try block ends, after the
            // contents have been read.
            using var fileLock = new FileLock(configFile) as IFileLock;

            // Verify returns an integer code and passes back the file text through configContents;
            // only a zero code lets that text reach the caller.
            var result = verifier.Verify(fileLock, out var configContents);

            if (result == 0)
            {
                return configContents;
            }
            else
            {
                _log?.Error($"Json signing validation failed: Error code: {result}");
            }
        }
        catch (Exception e)
        {
            // Any exception from decoding, certificate loading or verification is logged, with its
            // details at debug level, and then swallowed, so the caller gets null just as for a
            // failed check.
            _log?.Error("Failure during verification of config file").Debug(e);
        }

        return null;
    }
}
