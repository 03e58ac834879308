// Stand-in for nopCommerce's Nop.Services.Security encryption, written from the plug-in's calls.
using System.Security.Cryptography;
using System.Text;
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Security
{
    public partial class SecuritySettings : ISettings
    {
        public string EncryptionKey { get; set; }
    }
}

namespace Nop.Services.Security
{
    public partial interface IEncryptionService
    {
        string CreateSaltKey(int size);
        string CreatePasswordHash(string password, string saltkey, string passwordFormat);
        string EncryptText(string plainText, string encryptionPrivateKey = "");
    }

    /// <summary>Salts, hashes and encrypts passwords.</summary>
    public partial class EncryptionService : IEncryptionService
    {
        protected readonly Nop.Core.Domain.Security.SecuritySettings _securitySettings;

        public EncryptionService(Nop.Core.Domain.Security.SecuritySettings securitySettings)
        {
            _securitySettings = securitySettings;
        }

        public virtual string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));

        public virtual string CreatePasswordHash(string password, string saltkey, string passwordFormat)
        {
            var data = Encoding.UTF8.GetBytes(string.Concat(password, saltkey));
            // A null or unrecognised format falls back to SHA512 in this stub, while nopCommerce
            // rejects an empty or unknown hash algorithm name with an exception.
            var hash = (passwordFormat ?? "SHA512").ToUpperInvariant() switch
            {
                "SHA1" => SHA1.HashData(data),
                "SHA256" => SHA256.HashData(data),
                "SHA384" => SHA384.HashData(data),
                _ => SHA512.HashData(data)
            };
            return Convert.ToHexString(hash);
        }

        public virtual string EncryptText(string plainText, string encryptionPrivateKey = "")
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(encryptionPrivateKey) ? _securitySettings.EncryptionKey ?? string.Empty : encryptionPrivateKey));
            return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV)).ToArray());
        }
    }
}
