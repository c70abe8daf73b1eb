namespace Brimerel.Sysadex.Device.Sdk.Initialize
{
    /// <summary>
    /// Process-wide holder for where the cloud's MQTT broker is; Initialize must run before a
    /// DeviceMqttClient is created.
    /// </summary>
    public class SysadexUrls
    {
        public static void Initialize(string awsMqttUrl, int awsIotPort)
        {
            Instance = new SysadexUrls
            {
                AwsMqttUrl = awsMqttUrl,
                AwsIotPort = awsIotPort
            };
        }

        public static SysadexUrls Instance { get; private set; }

        public string AwsMqttUrl { get; private set; }

        public int AwsIotPort { get; private set; }
    }
}
