/*
 * Describes one master calibration frame for a temperature, mode and gain setting. It records
 * whether the frame is bias, dark or flat, along with the exposure and the low and high black
 * levels. It also holds the master file names and the low and high averages with their standard
 * deviations. Clone copies every property declared here through the copy constructor, and
 * base(other) copies what ItemBase holds.
 */
namespace ASCOM.LANVENO.Kepler
{
    public class MasterFrameItem : ItemBase
    {
        public global::LANVENO.Server.Contracts.BiasDarkFlatType BiasDarkFlat { get; set; }
        public double Exposure { get; set; }
        public int BlackLevelLow { get; set; }
        public int BlackLevelHigh { get; set; }
        public string MasterLow { get; set; }
        public string MasterHigh { get; set; }
        public string MasterFile { get; set; }

        public double AvgLow { get; set; }
        public double AvgHigh { get; set; }

        public double StdevAvgLow { get; set; }
        public double StdevAvgHigh { get; set; }

        public MasterFrameItem()
        {
            // File names start as empty strings rather than null, and the type starts as Bias, so
            // ToString and callers see empty names on a new item.
            MasterLow = MasterHigh = MasterFile = string.Empty;
            BiasDarkFlat = global::LANVENO.Server.Contracts.BiasDarkFlatType.Bias;
        }

        public MasterFrameItem(MasterFrameItem other) : base(other)
        {
            Exposure = other.Exposure;
            MasterFile = other.MasterFile;
            MasterLow = other.MasterLow;
            MasterHigh = other.MasterHigh;
            BiasDarkFlat = other.BiasDarkFlat;
            BlackLevelLow = other.BlackLevelLow;
            BlackLevelHigh = other.BlackLevelHigh;

            AvgLow = other.AvgLow;
            AvgHigh = other.AvgHigh;

            StdevAvgLow = other.StdevAvgLow;
            StdevAvgHigh = other.StdevAvgHigh;
        }

        public override object Clone()
        {
            return new MasterFrameItem(this);
        }

        public override string ToString()
        {
            return string.Format("T={0:0.0}, Bias(L)={1}, Bias(H)={2}, Mode={3}, LowGain={4}, HighGain={5}", Temperature, MasterLow, MasterHigh, ModeIndex, LowGainIndex, HighGainIndex);
        }
    }
}
