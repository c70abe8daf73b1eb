/*
 * Payload shapes for telemetry batches, single events and metric items, each carrying open-ended
 * key/value maps with object values instead of fixed fields.
 */
using System.Collections.Generic;

namespace Brimerel.Sysadex.Device.Sdk.Model
{
    public class TelemetryData
    {
        public string deviceType { get; set; }
        public string deviceId { get; set; }
        /// <summary>
        /// Each record is its own string-to-object map, so records in one batch need not share
        /// keys.
        /// </summary>
        public List<Dictionary<string, object>> records { get; set; }
    }

    public class EventData
    {
        public string timestamp { get; set; }
        public string eventKey { get; set; }
        public Dictionary<string, object> eventParameters { get; set; }
        public string principalId { get; set; }
    }

    public class MetricManagerItem
    {
        public string username { get; set; }
        public string ipAddress { get; set; }
        public string appName { get; set; }
        public string appVersion { get; set; }
        public string eventId { get; set; }
        public Dictionary<string, object> parameters { get; set; }
    }
}
