/*
 * Checks a signed JSON config file against a certificate supplied as base64 text, and returns the
 * file's contents only when the check passes. EncodedCertData must be set before VerifyConfig is
 * called. Each call decodes the certificate again, gives the signing verifier a list holding only
 * that one certificate, and reads the file through a lock. A nonzero result or any exception ends
 * in null.
 */
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.GalveVex.DataManager;

internal class ConfigVerifier : IConfigVerifier
{
    private readonly IDtpLog? _log;

    /// <summary>
    /// Write-only: each VerifyConfig call uses whatever value was set last.
    /// </summary>
    public string EncodedCertData { set => _encodedCertData = value; }

    private string _encodedCertData = string.Empty;

    public ConfigVerifier(IDtpLog logger)
    {
        _log = logger;
    }

    public string? VerifyConfig(string configFile)
    {
        _log?.Debug("Verifying config with a valid certificate");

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

            using var fileLock = new FileLock(configFile) as IFileLock;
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
            _log?.Error("Failure during verification of config file").Debug(e);
        }

        return null;
    }
}
