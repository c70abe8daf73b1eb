/*
 * Unit tests for the SDK's utility layer: broker argument checks in MqttClientFactory, certificate
 * file naming and PEM writing, PEM-to-X509 conversion, JSON settings and the SdkResponse success
 * range. Tests that touch certificate files reach the shared TestFolder.Root, whose first use
 * performs the process-wide CertificateFilePathHelper.Initalize, so they all write under one temp
 * folder and use fresh GUID-based principal ids to avoid clashing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Brimerel.Sysadex.Device.Sdk.Client;
using Brimerel.Sysadex.Device.Sdk.Model;
using Brimerel.Sysadex.Device.Sdk.Util;
using Xunit;

namespace Brimerel.Sysadex.Device.Sdk.Tests
{
    public class UtilTests
    {
        [Fact]
        public void GetClientRejectsAMissingBrokerBeforeReadingAnyFile()
        {
            // Assert.Throws matches the exact type, so an ArgumentNullException or other subclass
            // would fail here; an empty broker and a zero port must each be rejected even though
            // the "absent" paths name no real files.
            Assert.Throws<ArgumentException>(() => MqttClientFactory.GetClient("", 8883, "absent", "absent", "absent"));
            Assert.Throws<ArgumentException>(() => MqttClientFactory.GetClient("localhost", 0, "absent", "absent", "absent"));
        }

        [Fact]
        public void CertificateFilePathsFollowTheFiles()
        {
            var root = TestFolder.Root;
            // Reading Root already ran Initalize, so a second call must throw exactly Exception.
            Assert.Throws<Exception>(() => CertificateFilePathHelper.Initalize(root));

            var paths = CertificateFilePathHelper.Instance;
            var principalId = "paths-" + Guid.NewGuid().ToString("N");
            // With no files on disk yet, the user paths resolve to the empty string rather than a
            // path.
            Assert.Equal("", paths.UserPemCert(principalId));
            Assert.Equal("", paths.UserPemCertPrivateKey(principalId));

            new CertificateHelper().SaveAsPem(new LinkUserResponseCertificates
            {
                certificate = "CERT", privateKey = "KEY", publicKey = "PUB"
            }, "user_" + principalId);
            // SaveAsPem's stem "user_" + id is placed under Root/Certificates, which is where the
            // user lookups then point.
            Assert.Equal(Path.Combine(root, "Certificates", "user_" + principalId + ".pem.cer"), paths.UserPemCert(principalId));
            Assert.Equal(Path.Combine(root, "Certificates", "user_" + principalId + ".pem.prikey"), paths.UserPemCertPrivateKey(principalId));
            Assert.Equal(Path.Combine(root, "Certificates", "device_d1.pem.cer"), paths.DevicePemCert("d1"));
        }

        [Fact]
        public void SaveAsPemWritesLineBreaksAndDeleteUserCertRemovesTheFiles()
        {
            var principalId = "pem-" + Guid.NewGuid().ToString("N");
            var stem = Path.Combine(TestFolder.Root, "Certificates", "user_" + principalId);
            var helper = new CertificateHelper();
            // The C# "\\n" is a backslash followed by n, not a newline, so "K1\\nK2" is six
            // characters.
            helper.SaveAsPem(new LinkUserResponseCertificates
            {
                certificate = "-----BEGIN CERTIFICATE-----\\nAAA\\n-----END CERTIFICATE-----",
                privateKey = "K1\\nK2",
                publicKey = "P1\\nP2"
            }, "user_" + principalId);

            // SaveAsPem turns each backslash-n pair into a real newline, so the six characters
            // become "K1\nK2", five characters.
            Assert.Equal("-----BEGIN CERTIFICATE-----\nAAA\n-----END CERTIFICATE-----", File.ReadAllText(stem + ".pem.cer"));
            Assert.Equal("K1\nK2", File.ReadAllText(stem + ".pem.prikey"));
            Assert.Equal("P1\nP2", File.ReadAllText(stem + ".pem.pubkey"));

            // DeleteUserCert takes the bare principal id and adds the "user_" prefix itself,
            // removing all three files.
            helper.DeleteUserCert(principalId);
            Assert.False(File.Exists(stem + ".pem.cer"));
            Assert.False(File.Exists(stem + ".pem.prikey"));
            Assert.False(File.Exists(stem + ".pem.pubkey"));
        }

        [Fact]
        public void ConvertPemtoX509CertCarriesThePrivateKey()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=converter", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Starting the validity a minute in the past makes the certificate valid already when
            // it is created.
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1));
            var certPath = Path.GetTempFileName();
            var keyPath = Path.GetTempFileName();
            File.WriteAllText(certPath, made.ExportCertificatePem());
            File.WriteAllText(keyPath, rsa.ExportRSAPrivateKeyPem());

            // The key file holds PKCS#1 RSA PEM; a matching thumbprint shows the same certificate
            // came back, now with its key.
            using var cert = CertificateConverter.ConvertPemtoX509Cert(certPath, keyPath, "pwd");

            Assert.True(cert.HasPrivateKey);
            Assert.Equal(made.Thumbprint, cert.Thumbprint);
        }

        [Fact]
        public void JsonUsesCamelCaseAndEnumNames()
        {
            var json = JsonSerializeUtil.Serialize(new IotMessageResponse { Body = "b", Status = IotMsgStatus.Success });
            Assert.Contains("\"body\":\"b\"", json);
            Assert.Contains("\"status\":\"Success\"", json);
            Assert.Equal(IotMsgStatus.Success, JsonSerializeUtil.Deserialize<IotMessageResponse>(json).Status);
            // A null object encodes to null, not the string "null".
            Assert.Null(EncodeHelper.EncodeJsonObject(null));
        }

        /// <summary>
        /// These edge values show success means 200 through 299 inclusive.
        /// </summary>
        [Theory]
        [InlineData(199, false)]
        [InlineData(200, true)]
        [InlineData(299, true)]
        [InlineData(300, false)]
        public void SdkResponseSucceedsOnlyIn2xx(int status, bool success)
        {
            Assert.Equal(success, new SdkResponse { Status = status }.IsSuccess);
        }
    }
}
