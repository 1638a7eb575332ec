/*
 * Contract shared by the supplied-certificate and embedded-certificate verifiers.
 */
namespace Torritix.GalveVex.DataManager;

internal interface IConfigVerifier
{
    string EncodedCertData { set; }

    string? VerifyConfig(string configFile);
}
