// Stand-in for nom.tam.fits (files and image HDUs): only the members this project calls.
using nom.tam.util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace nom.tam.fits
{
	public class Fits
	{
		private const int Block = 2880;
		private readonly List<BasicHDU> hdus = new List<BasicHDU>();
		private byte[] file;
		private int pos;

		public Fits() { }

		public Fits(string path) { file = File.ReadAllBytes(path); }

		// An image HDU over a rectangular array of numbers; its last index runs along NAXIS1.
		public static BasicHDU MakeHDU(object data)
		{
			// Needs a rectangular array of primitive numbers. A jagged array such as short[][],
			// which nom.tam.fits accepts, fails here because its element type is itself an array.
			var array = (Array)data;
			var header = new Header();
			header.AddValue("SIMPLE", true, null);
			header.AddValue("BITPIX", BasicHDU.BitPixOf(array.GetType().GetElementType()), null);
			header.Naxes = array.Rank;
			for (int axis = 1; axis <= array.Rank; axis++)
				header.SetNaxis(axis, array.GetLength(array.Rank - axis));
			return new ImageHDU(header, data);
		}

		public void AddHDU(BasicHDU hdu) => hdus.Add(hdu);

		// The first HDU is the primary one, the others are IMAGE extensions.
		public void Write(BufferedFile bf)
		{
			for (int i = 0; i < hdus.Count; i++)
				hdus[i].Write(bf, i == 0, hdus.Count > 1);
			bf.Flush();
		}

		// The next HDU of the file, or null after the last one.
		public BasicHDU ReadHDU()
		{
			if (file == null || pos >= file.Length) return null;
			var header = new Header();
			for (string image; (image = Encoding.ASCII.GetString(file, pos, 80)).TrimEnd() != "END"; pos += 80)
				header.Cards.Add(HeaderCard.Parse(image));
			pos = Padded(pos + 80);

			int bitPix = (int)header.Number("BITPIX", 0);
			// Every HDU is read as an image, unlike nom.tam.fits, which also reads table
			// extensions; any BITPIX not listed here falls back to long.
			Type type = bitPix == -32 ? typeof(float) : bitPix == -64 ? typeof(double)
				: bitPix == 8 ? typeof(byte) : bitPix == 16 ? typeof(short) : bitPix == 32 ? typeof(int) : typeof(long);
			int size = Math.Abs(bitPix) / 8;
			int[] axes = BasicHDU.AxesOf(header);
			int width = axes.Length == 0 ? 0 : axes[0];
			// Axes past NAXIS1 are folded into rows, so a cube comes back as a two-level array;
			// nom.tam.fits nests one array level per axis.
			int rows = width == 0 ? 0 : axes.Skip(1).Aggregate(1, (n, a) => n * a);

			var bytes = new byte[(long)width * rows * size];
			Array.Copy(file, pos, bytes, 0, bytes.Length);
			BasicHDU.Swap(bytes, size);
			pos = Padded(pos + bytes.Length);

			// One array per row: kernel[row][column].
			var kernel = Array.CreateInstance(type.MakeArrayType(), rows);
			for (int r = 0; r < rows; r++)
			{
				var row = Array.CreateInstance(type, width);
				Buffer.BlockCopy(bytes, r * width * size, row, 0, width * size);
				kernel.SetValue(row, r);
			}
			return new ImageHDU(header, kernel);
		}

		public BasicHDU[] Read()
		{
			var read = new List<BasicHDU>();
			for (BasicHDU hdu; (hdu = ReadHDU()) != null; ) read.Add(hdu);
			return read.ToArray();
		}

		public void Close()
		{
			file = null;
			hdus.Clear();
		}

		internal static int Padded(int length) => (length + Block - 1) / Block * Block;
	}

	public class BasicHDU
	{
		public Header Header { get; }
		public object Kernel { get; }

		internal BasicHDU(Header header, object kernel)
		{
			Header = header;
			Kernel = kernel;
		}

		public int BitPix => (int)Header.Number("BITPIX", 0);
		public int[] Axes => AxesOf(Header);
		public double BZero => Header.Number("BZERO", 0);
		public double BScale => Header.Number("BSCALE", 1);

		public void AddValue(string key, bool value, string comment) => Header.AddValue(key, value, comment);
		public void AddValue(string key, long value, string comment) => Header.AddValue(key, value, comment);
		public void AddValue(string key, double value, string comment) => Header.AddValue(key, value, comment);
		public void AddValue(string key, string value, string comment) => Header.AddValue(key, value, comment);

		// NAXIS1 first.
		internal static int[] AxesOf(Header header) =>
			Enumerable.Range(1, (int)header.Number("NAXIS", 0)).Select(n => (int)header.Number("NAXIS" + n, 0)).ToArray();

		internal static int BitPixOf(Type type) =>
			type == typeof(float) ? -32 : type == typeof(double) ? -64 : Marshal.SizeOf(type) * 8;

		// Big-endian on disk: the bytes of each element are reversed on a little-endian machine.
		internal static void Swap(byte[] bytes, int size)
		{
			if (!BitConverter.IsLittleEndian) return;
			for (int i = 0; i < bytes.Length; i += size)
				for (int j = 0; j < size / 2; j++)
				{
					byte b = bytes[i + j];
					bytes[i + j] = bytes[i + size - 1 - j];
					bytes[i + size - 1 - j] = b;
				}
		}

		// The structural cards come from the data and the header's NAXISn; the header's
		// other cards follow in their order. Unsigned numbers are stored with their bits as they are.
		internal void Write(Stream stream, bool primary, bool extend)
		{
			var data = (Array)Kernel;
			Type type = data.GetType().GetElementType();
			int[] axes = AxesOf(Header);
			HeaderCard Card(string key, object value) => new HeaderCard(key, value, Header.Find(key)?.Comment);

			var cards = new List<HeaderCard> { primary ? Card("SIMPLE", true) : Card("XTENSION", "IMAGE"), Card("BITPIX", BitPixOf(type)), Card("NAXIS", axes.Length) };
			for (int n = 1; n <= axes.Length; n++) cards.Add(Card("NAXIS" + n, axes[n - 1]));
			if (!primary) cards.AddRange(new[] { Card("PCOUNT", 0), Card("GCOUNT", 1) });
			else if (extend) cards.Add(Card("EXTEND", true));
			cards.AddRange(Header.Cards.Where(c => !Regex.IsMatch(c.Key, @"^(SIMPLE|XTENSION|BITPIX|NAXIS\d*|PCOUNT|GCOUNT|EXTEND|END)$")));

			var text = new StringBuilder();
			foreach (var card in cards) text.Append(card.Image());
			text.Append("END".PadRight(80));
			var head = Encoding.ASCII.GetBytes(text.ToString().PadRight(Fits.Padded(text.Length)));
			stream.Write(head, 0, head.Length);

			int size = Marshal.SizeOf(type);
			var bytes = new byte[Buffer.ByteLength(data)];
			if (bytes.Length != size * axes.Aggregate(1L, (n, a) => n * a))
				throw new InvalidDataException("The data size does not match NAXISn");
			Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
			Swap(bytes, size);
			Array.Resize(ref bytes, Fits.Padded(bytes.Length));
			stream.Write(bytes, 0, bytes.Length);
		}
	}

	public class ImageHDU : BasicHDU
	{
		internal ImageHDU(Header header, object kernel) : base(header, kernel) { }
	}
}
