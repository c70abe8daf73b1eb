using System;
using System.IO;
using Brimerel.Sysadex.Device.Sdk.Util;

namespace Brimerel.Sysadex.Device.Sdk.Tests
{
    /// <summary>
    /// CertificateFilePathHelper.Initalize runs once per process, so every test shares this folder.
    /// </summary>
    public static class TestFolder
    {
        private static readonly Lazy<string> _root = new Lazy<string>(() =>
        {
            var root = Path.Combine(Path.GetTempPath(), "sysadex-tests-" + Guid.NewGuid().ToString("N"));
            CertificateFilePathHelper.Initalize(root);
            return root;
        });

        public static string Root => _root.Value;
    }
}
