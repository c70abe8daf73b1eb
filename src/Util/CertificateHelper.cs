/*
 * Reads and writes PEM certificate files inside the Certificates folder supplied by
 * CertificateFilePathHelper, so CertificateFilePathHelper.Initalize must run first or Instance is
 * null and calls throw. Files take a caller-chosen prefix plus the fixed suffixes .pem.cer,
 * .pem.prikey and .pem.pubkey. DeleteUserCert and the path helper's UserPemCert and
 * UserPemCertPrivateKey rely on these suffixes. The class also returns an embedded root
 * certificate as PEM text.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Brimerel.Sysadex.Device.Sdk.Model;

namespace Brimerel.Sysadex.Device.Sdk.Util
{
    public sealed class CertificateHelper
    {
        #region Public Methods

        /// <summary>
        /// Pass user_ plus the principal id as the prefix so the files match the user lookups. Each
        /// literal two-character backslash-n becomes a real line break. Existing files are
        /// overwritten, and a null field throws after the files before it have already been
        /// written.
        /// </summary>
        public void SaveAsPem(IIotCertificate certificate, string fileName)
        {
            var fullFileName = Path.Combine(CertificateFilePathHelper.Instance.CertificatesPath, fileName);

            File.WriteAllText(fullFileName + ".pem.cer", certificate.certificate.Replace("\\n", "\n"));
            File.WriteAllText(fullFileName + ".pem.prikey", certificate.privateKey.Replace("\\n", "\n"));
            File.WriteAllText(fullFileName + ".pem.pubkey", certificate.publicKey.Replace("\\n", "\n"));
        }

        public void DeleteCertsOnDeviceReset()
        {
            // Removes every file directly inside the Certificates folder, not only one device's
            // files, but leaves subfolders and the folder itself.
            DeleteDirectoryFiles(CertificateFilePathHelper.Instance.CertificatesPath);
        }

        private void DeleteDirectoryFiles(string folderPath)
        {
            var pathInfo = new DirectoryInfo(folderPath);
            // A missing folder is a no-op.
            if (pathInfo.Exists)
            {
                foreach (var file in pathInfo.EnumerateFiles())
                {
                    // Skips an entry that vanished after enumeration began.
                    if (File.Exists(file.FullName))
                    {
                        File.Delete(file.FullName);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the three files SaveAsPem writes for the prefix user_ plus principalId; any
        /// absent file is skipped without error.
        /// </summary>
        public void DeleteUserCert(string principalId)
        {
            var fileName = Path.Combine(CertificateFilePathHelper.Instance.CertificatesPath, "user_" + principalId);
            var fullFileName = fileName + ".pem.cer";
            if (File.Exists(fullFileName))
            {
                File.Delete(fullFileName);
            }

            fullFileName = fileName + ".pem.prikey";
            if (File.Exists(fullFileName))
            {
                File.Delete(fullFileName);
            }

            fullFileName = fileName + ".pem.pubkey";
            if (File.Exists(fullFileName))
            {
                File.Delete(fullFileName);
            }
        }

        /// <summary>
        /// Returns a fixed PEM block held as a verbatim string; nothing here writes it to the
        /// CertificateAuthority() path.
        /// </summary>
        public string RootCertificateAuthorityPem() => @"-----BEGIN CERTIFICATE-----
MIIE0zCCA7ugAwIBAgIQGNrRniZ96LtKIVjNzGs7SjANBgkqhkiG9w0BAQUFADCB
yjELMAkGA1UEBhMCVVMxFzAVBgNVBAoTDlZlcmlTaWduLCBJbmMuMR8wHQYDVQQL
ExZWZXJpU2lnbiBUcnVzdCBOZXR3b3JrMTowOAYDVQQLEzEoYykgMjAwNiBWZXJp
U2lnbiwgSW5jLiAtIEZvciBhdXRob3JpemVkIHVzZSBvbmx5MUUwQwYDVQQDEzxW
ZXJpU2lnbiBDbGFzcyAzIFB1YmxpYyBQcmltYXJ5IENlcnRpZmljYXRpb24gQXV0
aG9yaXR5IC0gRzUwHhcNMDYxMTA4MDAwMDAwWhcNMzYwNzE2MjM1OTU5WjCByjEL
MAkGA1UEBhMCVVMxFzAVBgNVBAoTDlZlcmlTaWduLCBJbmMuMR8wHQYDVQQLExZW
ZXJpU2lnbiBUcnVzdCBOZXR3b3JrMTowOAYDVQQLEzEoYykgMjAwNiBWZXJpU2ln
biwgSW5jLiAtIEZvciBhdXRob3JpemVkIHVzZSBvbmx5MUUwQwYDVQQDEzxWZXJp
U2lnbiBDbGFzcyAzIFB1YmxpYyBQcmltYXJ5IENlcnRpZmljYXRpb24gQXV0aG9y
aXR5IC0gRzUwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCvJAgIKXo1
nmAMqudLO07cfLw8RRy7K+D+KQL5VwijZIUVJ/XxrcgxiV0i6CqqpkKzj/i5Vbex
t0uz/o9+B1fs70PbZmIVYc9gDaTY3vjgw2IIPVQT60nKWVSFJuUrjxuf6/WhkcIz
SdhDY2pSS9KP6HBRTdGJaXvHcPaz3BJ023tdS1bTlr8Vd6Gw9KIl8q8ckmcY5fQG
BO+QueQA5N06tRn/Arr0PO7gi+s3i+z016zy9vA9r911kTMZHRxAy3QkGSGT2RT+
rCpSx4/VBEnkjWNHiDxpg8v+R70rfk/Fla4OndTRQ8Bnc+MUCH7lP59zuDMKz10/
NIeWiu5T6CUVAgMBAAGjgbIwga8wDwYDVR0TAQH/BAUwAwEB/zAOBgNVHQ8BAf8E
BAMCAQYwbQYIKwYBBQUHAQwEYTBfoV2gWzBZMFcwVRYJaW1hZ2UvZ2lmMCEwHzAH
BgUrDgMCGgQUj+XTGoasjY5rw8+AatRIGCx7GS4wJRYjaHR0cDovL2xvZ28udmVy
aXNpZ24uY29tL3ZzbG9nby5naWYwHQYDVR0OBBYEFH/TZafC3ey78DAJ80M5+gKv
MzEzMA0GCSqGSIb3DQEBBQUAA4IBAQCTJEowX2LP2BqYLz3q3JktvXf2pXkiOOzE
p6B4Eq1iDkVwZMXnl2YtmAl+X6/WzChl8gGqCBpH3vn5fJJaCGkgDdk+bW48DW7Y
5gaRQBi5+MHt39tBquCWIMnNZBU4gcmU7qKEKQsTb47bDN0lAtukixlE0kF6BWlK
WE9gyn6CagsCqiUXObXbf+eEZSqVir2G3l6BFoMtEMze/aiCKm0oHw0LxOXnGiYZ
4fQRbxC1lfznQgUy286dUV4otp6F01vvpX1FQHKOtw5rDgb7MzVIcbidJ4vEZV8N
hnacRHr2lVz2XTIIM6RUthg/aFzyQkqFOFSDX9HoLPKsEdao7WNq
-----END CERTIFICATE-----";
        #endregion
    }
}
