// Stand-in for nom.tam.fits (nom.tam.util part): only the members this project calls.
using nom.tam.fits;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace nom.tam.util
{
	public class BufferedFile : FileStream
	{
		// Opened for writing, the file is created or emptied first.
		public BufferedFile(string path, FileAccess access, FileShare share)
			: base(path, access == FileAccess.Read ? FileMode.Open : FileMode.Create, access, share) { }
	}

	public class Cursor
	{
		private readonly List<HeaderCard> cards;
		private int index = -1;

		internal Cursor(List<HeaderCard> cards) { this.cards = cards; }

		public bool MoveNext() => ++index < cards.Count;
		public object Key => cards[index].Key;
		public object Current => new DictionaryEntry(cards[index].Key, cards[index]);
	}
}
