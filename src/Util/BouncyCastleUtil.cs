/*
 * Builds an empty PKCS#12 store with BouncyCastle's builder inside a method that returns nothing
 * and keeps no reference to the store.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Security.Cryptography.X509Certificates;

namespace Brimerel.Sysadex.Device.Sdk.Util
{
    public class BouncyCastleUtil
    {
        public void ChangePkscToPkfFile()
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
        }
    }
}
