/*
 * Links a hex code for a device model to a component name, with a note and creation time.
 */
using System;
namespace ElteDor.Core.Domain {
    public class SmcSensorCode {
        public long Id { get; set; }
        public string DeviceModel { get; set; }
        public string HexCode { get; set; }
        public string ComponentName { get; set; }
        public string Note { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
