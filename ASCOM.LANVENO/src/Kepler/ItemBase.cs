/*
 * Abstract base for items that carry capture settings: a timestamp, temperature, binning, frame
 * size, and mode and gain indices. Subclasses implement Clone and can build the copy through the
 * protected copy constructor.
 */
using System;

namespace ASCOM.LANVENO.Kepler
{
    public abstract class ItemBase : ICloneable
    {
        public abstract object Clone();
        public DateTime DateTime { get; set; }
        public double Temperature { get; set; }
        public int Binning { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int ModeIndex { get; set; }
        public int LowGainIndex { get; set; }
        public int HighGainIndex { get; set; }

        /// <summary>
        /// Defaults are a 25.0 temperature, the current local time, binning 1 and a 0×0 size; the
        /// three index properties keep their default of 0.
        /// </summary>
        protected ItemBase()
        {
            Temperature = 25.0;
            DateTime = DateTime.Now;
            Binning = 1;
            Width = 0;
            Height = 0;
        }

        /// <summary>
        /// Copies all eight settings one by one; a null item throws when its first property is
        /// read.
        /// </summary>
        protected ItemBase(ItemBase item)
        {
            DateTime = item.DateTime;
            ModeIndex = item.ModeIndex;
            LowGainIndex = item.LowGainIndex;
            HighGainIndex = item.HighGainIndex;
            Temperature = item.Temperature;
            Binning = item.Binning;
            Width = item.Width;
            Height = item.Height;
        }
    }
}
