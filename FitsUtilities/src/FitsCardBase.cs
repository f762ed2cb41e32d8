using nom.tam.fits;
using System;

namespace FitsUtilities
{
    public abstract class FitsCardBase
    {
        /// <summary>
        /// Key and Comment are fixed at construction and never change afterwards.
        /// </summary>
        public string Key { get; }
        public string Comment { get; }
        /// <summary>
        /// Only derived classes can set ValueStr, so a subclass must fill it before Add or Insert
        /// writes the card.
        /// </summary>
        public string ValueStr { get; protected set; }

        protected FitsCardBase(String key, String comment)
        {
            Key = key;
            Comment = comment;  
        }

        /// <summary>
        /// Adds the card to the supplied FITS header.
        /// </summary>
        public abstract void Add(Header header);

        /// <summary>
        /// Inserts the card to the supplied FITS header after the header keyword specified by keyPos.
        /// </summary>
        public abstract void Insert(Header header, string keyPos);
    }
}
