/*
 * A process-wide resolver for certificate file locations under one parent folder. Initalize must
 * run exactly once before Instance is used. It checks the folder argument, creates the
 * Certificates subfolder if needed, and only then publishes the instance. User paths are returned
 * only when the file exists, while device and authority paths are built whether or not the file is
 * there.
 */
using System;
using System.IO;

namespace Brimerel.Sysadex.Device.Sdk.Util
{
    public class CertificateFilePathHelper
    {
        public const string _awsRootCertName = "aws-root.pem";
        private string _localCertificatesParentFolder;

        public static void Initalize(string localCertificatesParentFolder)
        {
            // A second call throws even with the same folder, because Instance is already set.
            if (Instance != null)
                throw new Exception("Only call Initialize once");

            // Null and empty strings both raise ArgumentNullException.
            if (String.IsNullOrEmpty(localCertificatesParentFolder))
                throw new ArgumentNullException(nameof(localCertificatesParentFolder));

            var instance = new CertificateFilePathHelper()
            {
                _localCertificatesParentFolder = localCertificatesParentFolder
            };

            // Instance is assigned after the directory is created, so if CreateDirectory throws,
            // Instance stays unset and a retry can succeed.
            if (!Directory.Exists(instance.CertificatesPath))
            {
                Directory.CreateDirectory(instance.CertificatesPath);
            }

            Instance = instance;
        }

        public static CertificateFilePathHelper Instance { get; private set; }

        public string CertificatesPath => Path.Combine(_localCertificatesParentFolder, "Certificates");

        /// <summary>
        /// Returns the full path when the file exists, otherwise an empty string; for parent /data
        /// and principal p1 it checks /data/Certificates/user_p1.pem.cer, with the separator set by
        /// the platform.
        /// </summary>
        public string UserPemCert(string principalId) =>
            File.Exists(Path.Combine(CertificatesPath, "user_" + principalId + ".pem.cer")) ? Path.Combine(CertificatesPath, "user_" + principalId + ".pem.cer") : "";

        public string UserPemCertPrivateKey(string principalId) =>
            File.Exists(Path.Combine(CertificatesPath, "user_" + principalId + ".pem.prikey")) ? Path.Combine(CertificatesPath, "user_" + principalId + ".pem.prikey") : "";

        /// <summary>
        /// There is no existence check, so the path is returned even before any file has been
        /// written.
        /// </summary>
        public string DevicePemCert(string deviceId) => Path.Combine(CertificatesPath, "device_" + deviceId + ".pem.cer");

        public string DeviceInitializeCertJson(string deviceId) =>
            Path.Combine(CertificatesPath, "device_" + deviceId + "_initialize_cert.json");

        public string DevicePemCertPrivateKey(string deviceId) =>
            Path.Combine(CertificatesPath, "device_" + deviceId + ".pem.prikey");

        public string CertificateAuthority() => Path.Combine(CertificatesPath, _awsRootCertName);
    }
}
