/*
 * Turns a PEM certificate file and a password-protected PEM private key file into an
 * X509Certificate2 that carries its private key. BouncyCastle parses both files and packs them
 * into an in-memory PKCS#12 store under one password. The .NET certificate class then loads the
 * resulting bytes with that same password.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Brimerel.Sysadex.Device.Sdk.Util
{
    public static class CertificateConverter
    {
        /// <summary>
        /// Hands the PEM reader the key password when it meets an encrypted key; the password must
        /// not be null by the time it is asked for.
        /// </summary>
        private class PasswordFinder : IPasswordFinder
        {
            private string _password;

            public PasswordFinder(string password)
            {
                _password = password;
            }

            public char[] GetPassword()
            {
                return _password.ToCharArray();
            }
        }

        public static X509Certificate2 ConvertPemtoX509Cert(string pemCertPath, string pemPrivateKeyPath, string password)
        {
            X509Certificate certificate = null;
            using (TextReader certReader = new StreamReader(pemCertPath))
            {
                certificate = (X509Certificate) new PemReader(certReader).ReadObject();
            }

            AsymmetricCipherKeyPair keyPair = null;
            using (TextReader keyReader = new StreamReader(pemPrivateKeyPath))
            {
                // The cast throws InvalidCastException if the file yields anything other than a
                // key pair.
                keyPair = (AsymmetricCipherKeyPair) new PemReader(keyReader, new PasswordFinder(password)).ReadObject();
            }

        Pkcs12Store store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("certificate", new AsymmetricKeyEntry(keyPair.Private), new X509CertificateEntry[] { new X509CertificateEntry(certificate) });

        using (MemoryStream stream = new MemoryStream())
        {
            // The same password protects the PKCS#12 bytes and unlocks them on the next line, so a
            // null password throws here.
            store.Save(stream, password.ToCharArray(), new SecureRandom());
            return new X509Certificate2(stream.ToArray(), password);
        }
        }
    }

}
