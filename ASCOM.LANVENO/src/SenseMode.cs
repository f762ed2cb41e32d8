using ElvoLor;

namespace ASCOM.LANVENO
{
    /// <summary>
    /// A camera mode as the sensor reports it.
    /// </summary>
    public class SenseMode
    {
        public static readonly SenseMode Empty = new SenseMode(new SENSEMODE(0, string.Empty));

        public SenseMode(SENSEMODE mode)
        {
            Index = mode.Index;
            Name = mode.Name ?? string.Empty;
        }

        public uint Index { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
