// Stand-in for the agent host's SDK: the signed-JSON verifier and the file lock.
// A signed file is a JSON object: "Content", the signed text, and "Signature", the base64 RSA (PKCS#1, SHA-256)
// signature of that text's UTF-8 bytes. Online revocation cannot be checked offline, so that option is not acted on.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.Security.Interfaces
{
    public interface IFileLock : IDisposable
    {
        Stream Stream { get; }
    }
}

namespace Torritix.Client.Framework.Security
{
    [Flags]
    public enum VerifierOption
    {
        None = 0,
        CheckCertRevocationOnline = 1,
        IgnoreEmbeddedSignature = 2
    }

    /// <summary>Holds the file open for reading; others may read it but not change it.</summary>
    public sealed class FileLock(string path) : IFileLock
    {
        public Stream Stream { get; } = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

        public void Dispose() => Stream.Dispose();
    }

    public sealed class JsonSigningVerifier(VerifierOption options, IEnumerable<X509Certificate2> certificates)
    {
        public const int Verified = 0;
        public const int UnreadableFile = 1;
        public const int NoValidCertificate = 2;
        public const int SignatureMismatch = 3;

        /// <summary>Zero, with the content, when a given certificate in its validity period verifies the signature.</summary>
        public int Verify(IFileLock fileLock, out string? contents)
        {
            contents = null;
            string content;
            byte[] signature;
            try
            {
                using var document = JsonDocument.Parse(fileLock.Stream);
                content = document.RootElement.GetProperty("Content").GetString()!;
                signature = Convert.FromBase64String(document.RootElement.GetProperty("Signature").GetString()!);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                return UnreadableFile;
            }

            var now = DateTime.Now;
            var valid = certificates.Where(c => c.NotBefore <= now && now <= c.NotAfter).ToList();
            if (valid.Count == 0)
            {
                return NoValidCertificate;
            }

            var data = Encoding.UTF8.GetBytes(content);
            if (!valid.Any(c => c.GetRSAPublicKey()?.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) == true))
            {
                return SignatureMismatch;
            }

            contents = content;
            return Verified;
        }
    }
}
