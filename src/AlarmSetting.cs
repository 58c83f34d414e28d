/*
 * Holds one alarm entry as five mutable properties, each reading and writing its backing field
 * directly with no validation, so any string, byte or double value is accepted as given.
 */
namespace NortaVio
{
    public class AlarmSetting
    {
        string alarmIdent;
        string alarmUnit;
        byte condition;
        double limit;
        byte thermalFunction;

        public string AlarmIdent
        {
            get => alarmIdent;
            set => alarmIdent = value;
        }

        public string AlarmUnit
        {
            get => alarmUnit;
            set => alarmUnit = value;
        }

        public byte Condition
        {
            get => condition;
            set => condition = value;
        }

        /// <summary>
        /// Limit stays 0.0 when never assigned, because no constructor sets it.
        /// </summary>
        public double Limit
        {
            get => limit;
            set => limit = value;
        }

        public byte ThermalFunction
        {
            get => thermalFunction;
            set => thermalFunction = value;
        }
    }
}
