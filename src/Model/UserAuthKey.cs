/*
 * Holds one principal id, set by the constructor and read-only afterwards.
 */
namespace Brimerel.Sysadex.Device.Sdk.Model
{
    public class UserAuthKey
    {
        public UserAuthKey(string principalId)
        {
            PrincipalId = principalId;
        }

        public string PrincipalId { get; }
    }
}
