/*
 * Tests the SMI policy lookup and the handling of signed configuration files. The lookup gives a
 * model and BIOS version an action from the CollectionSmiPolicies table. At start, a config file
 * that fails verification is archived, and a new store brings back an archive. ConfigVerifier
 * accepts only content signed by a certificate that is currently valid. The config tests use the
 * machine-wide folder under CommonApplicationData, so they clear its DTPConfig*.dat files before
 * and after.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Torritix.GalveVex.DataManager;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace InstrumentationDataManager.Tests;

public class SmiTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly string ConfigFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "DTP", "Config");

    [Fact]
    public async Task GetSmiAction_TakesTheMostRestrictiveMatchingPolicyOfTheModel()
    {
        await using var host = await TestHost.StartAsync();
        // Each row pairs a model with an action and a BIOS rule: a wildcard, a less-than bound, or
        // an exact version. The spaces around <2.0 check that padding is tolerated.
        foreach (var (model, action, bios) in new[]
                 {
                     ("M1", "Ignore", "*"), ("M1", "BanIt", "<1.5"),
                     ("M2", "BanIt", "2.1.0"), ("M2", "Ignore", " <2.0 "),
                     ("M3", "Ignore", "3.0.1")
                 })
        {
            // The first two columns get a fixed value; only the model, action and BIOS rule matter
            // here.
            await host.QueryAsync("INSERT INTO CollectionSmiPolicies VALUES ('1', '1', @m, @a, @b)", ("@m", model), ("@a", action), ("@b", bios));
        }

        async Task<SmiAction> Action(string model, string bios) => await host.DataManager.GetSmiActionAsync(model, bios, None);

        // 1.4.9 matches both M1 rules, and BanIt wins over Ignore; at 1.5 the less-than bound
        // fails and only the wildcard applies.
        Assert.Equal(SmiAction.BanIt, await Action("M1", "1.4.9"));
        Assert.Equal(SmiAction.Ignore, await Action("M1", "1.5"));
        Assert.Equal(SmiAction.BanIt, await Action("M2", "2.1.0"));
        Assert.Equal(SmiAction.Ignore, await Action("M2", "1.9"));
        // 2.0 is neither below 2.0 nor equal to 2.1.0, so no rule matches.
        Assert.Equal(SmiAction.None, await Action("M2", "2.0"));
        Assert.Equal(SmiAction.Ignore, await Action("M3", "3.0.1"));
        Assert.Equal(SmiAction.None, await Action("M3", "3.0.2"));
        Assert.Equal(SmiAction.None, await Action("M4", "1.0"));
        // A BIOS string that does not parse as a version gives None, even though M1 has a wildcard
        // rule.
        Assert.Equal(SmiAction.None, await Action("M1", "not a version"));
    }

    private static string[] ConfigFiles() => Directory.GetFiles(ConfigFolder, "DTPConfig*.dat").Select(Path.GetFileName).Order().ToArray()!;

    private static void ClearConfigFolder()
    {
        Directory.CreateDirectory(ConfigFolder);
        foreach (var file in Directory.GetFiles(ConfigFolder, "DTPConfig*.dat")) File.Delete(file);
    }

    [Fact]
    public async Task Start_RefusesAndArchivesAConfigFileThatDoesNotVerify_AndANewStoreRestoresTheLastArchive()
    {
        ClearConfigFolder();
        try
        {
            // A config file whose signature does not verify.
            await File.WriteAllTextAsync(Path.Combine(ConfigFolder, "DTPConfig.dat"), "{\"Content\":\"{}\",\"Signature\":\"AAAA\"}");
            string folder;
            await using (var host = await TestHost.StartAsync())
            {
                folder = host.Folder;
                var archived = Assert.Single(ConfigFiles());
                // The unverified file is renamed to an archive name with a twelve-digit stamp, no
                // DTPConfig.dat is left, and no policy from it takes effect.
                Assert.Matches(@"^DTPConfig\.\d{12}\.dat$", archived);
                Assert.Equal(SmiAction.None, await host.DataManager.GetSmiActionAsync("M1", "1.0", None));
            }

            ClearConfigFolder();
            File.WriteAllText(Path.Combine(ConfigFolder, "DTPConfig.250101000000.dat"), "{}");
            File.WriteAllText(Path.Combine(ConfigFolder, "DTPConfig.250102000000.dat"), "{}");
            // Restarting on the existing store leaves both archives as they are.
            await using (await TestHost.StartAsync(folder))
            {
                Assert.Equal(["DTPConfig.250101000000.dat", "DTPConfig.250102000000.dat"], ConfigFiles());
            }

            // A fresh store takes the later archive out of its archive name and keeps the earlier
            // one, leaving two files in the folder.
            await using (await TestHost.StartAsync())
            {
                var files = ConfigFiles();
                Assert.Equal(2, files.Length);
                Assert.Equal("DTPConfig.250101000000.dat", files[0]);
                Assert.DoesNotContain("DTPConfig.250102000000.dat", files);
            }
        }
        finally
        {
            ClearConfigFolder();
        }
    }

    [Fact]
    public void ConfigVerifier_GivesTheContentOnlyWhenTheGivenCertificateSignedIt_AndIsInItsValidityPeriod()
    {
        using var key = RSA.Create(2048);
        using var otherKey = RSA.Create(2048);
        var request = new CertificateRequest("CN=Config Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // This certificate uses the same key as certificate, so only its expired validity period
        // can make the check fail.
        using var expired = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-10), DateTimeOffset.UtcNow.AddDays(-1));
        const string content = "{\"TimeStamp\":\"2026\"}";
        var file = Path.GetTempFileName();

        // Signs the content with signer and writes it as a Content and Signature object. It then
        // checks the file against the given certificate alone, passed as base64 of its DER bytes.
        string? Verify(RSA signer, X509Certificate2 given)
        {
            var signature = signer.SignData(Encoding.UTF8.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            File.WriteAllText(file, JsonSerializer.Serialize(new { Content = content, Signature = Convert.ToBase64String(signature) }));
            return new ConfigVerifier(new DtpLog("test")) { EncodedCertData = Convert.ToBase64String(given.RawData) }.VerifyConfig(file);
        }

        // A matching key with a current certificate gives the content back; a different signing
        // key, or a certificate past its NotAfter, gives null.
        Assert.Equal(content, Verify(key, certificate));
        Assert.Null(Verify(otherKey, certificate));
        Assert.Null(Verify(key, expired));
        File.Delete(file);
    }
}
