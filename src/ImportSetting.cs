/*
 * Carries several device-related values and a byte-keyed collection of AlarmSetting objects, each
 * exposed as a mutable property that reads and writes its field directly without validation.
 */
namespace NortaVio
{
    using System;
    using System.Collections.Generic;

    public class ImportSetting
    {
        int recorderStorageInterval;
        string deviceSerialNumber;
        string deviceType;
        TimeZoneInfo deviceTimeZone;
        int locationId;
        /// <summary>
        /// Starts null because nothing here creates it, so a caller must assign a dictionary before
        /// adding entries; byte keys allow at most 256 alarm settings.
        /// </summary>
        Dictionary<byte, AlarmSetting> alarmSettings;

        public int RecorderStorageInterval
        {
            get => recorderStorageInterval;
            set => recorderStorageInterval = value;
        }

        public string DeviceSerialNumber
        {
            get => deviceSerialNumber;
            set => deviceSerialNumber = value;
        }

        public string DeviceType
        {
            get => deviceType;
            set => deviceType = value;
        }

        public TimeZoneInfo DeviceTimeZone
        {
            get => deviceTimeZone;
            set => deviceTimeZone = value;
        }

        public int LocationId
        {
            get => locationId;
            set => locationId = value;
        }

        public Dictionary<byte, AlarmSetting> AlarmSettings
        {
            get => alarmSettings;
            set => alarmSettings = value;
        }
    }
}
