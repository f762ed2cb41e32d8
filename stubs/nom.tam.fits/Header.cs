// Stand-in for nom.tam.fits (header cards): only the members this project calls.
using nom.tam.util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace nom.tam.fits
{
	public class HeaderCard
	{
		public string Key { get; private set; }
		// The value as it stands in the card; a string value without its quotes.
		public string Value { get; private set; }
		public string Comment { get; private set; }
		public bool IsStringValue { get; private set; }

		private HeaderCard() { }

		// A null value is written as an undefined value.
		internal HeaderCard(string key, object value, string comment)
		{
			Key = key;
			Comment = comment;
			IsStringValue = value is string;
			if (value is bool b) Value = b ? "T" : "F";
			else if (value is double d)
			{
				Value = d.ToString("R", CultureInfo.InvariantCulture);
				if (Value.All(c => char.IsDigit(c) || c == '-')) Value += ".0";
			}
			else Value = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : (string)value;
		}

		// The 80-character card image.
		internal string Image()
		{
			string value = IsStringValue ? "'" + Value.Replace("'", "''").PadRight(8) + "'" : (Value ?? "").PadLeft(20);
			string card = Key.PadRight(8) + "= " + value + (Comment == null ? "" : " / " + Comment);
			return card.Length > 80 ? card.Substring(0, 80) : card.PadRight(80);
		}

		internal static HeaderCard Parse(string image)
		{
			var card = new HeaderCard { Key = image.Substring(0, 8).TrimEnd() };
			if (image.Substring(8, 2) != "= ")
			{
				card.Comment = image.Substring(8).Trim();
				return card;
			}
			string rest = image.Substring(10).TrimStart();
			if (rest.StartsWith("'"))
			{
				var text = new StringBuilder();
				int i = 1;
				for (; i < rest.Length; i++)
				{
					if (rest[i] == '\'')
					{
						if (i + 1 < rest.Length && rest[i + 1] == '\'') i++;
						else break;
					}
					text.Append(rest[i]);
				}
				card.IsStringValue = true;
				card.Value = text.ToString().TrimEnd();
				rest = rest.Substring(Math.Min(i + 1, rest.Length));
			}
			int slash = rest.IndexOf('/');
			if (!card.IsStringValue) card.Value = (slash < 0 ? rest : rest.Substring(0, slash)).Trim();
			if (slash >= 0) card.Comment = rest.Substring(slash + 1).Trim();
			return card;
		}
	}

	public class Header
	{
		internal readonly List<HeaderCard> Cards = new List<HeaderCard>();

		public int Naxes { set => AddValue("NAXIS", value, null); }
		public void SetNaxis(int axis, int size) => AddValue("NAXIS" + axis, size, null);

		public void AddValue(string key, bool value, string comment) => Put(key, value, comment, null);
		public void AddValue(string key, long value, string comment) => Put(key, value, comment, null);
		public void AddValue(string key, double value, string comment) => Put(key, value, comment, null);
		public void AddValue(string key, string value, string comment) => Put(key, value, comment, null);

		// Puts the card right after the card keyed keyPos, or at the end when there is none.
		public void InsertValue(string key, bool value, string comment, string keyPos) => Put(key, value, comment, keyPos);
		public void InsertValue(string key, long value, string comment, string keyPos) => Put(key, value, comment, keyPos);
		public void InsertValue(string key, double value, string comment, string keyPos) => Put(key, value, comment, keyPos);
		public void InsertValue(string key, string value, string comment, string keyPos) => Put(key, value, comment, keyPos);

		public string GetStringValue(string key) => Find(key)?.Value;
		public Cursor GetCursor() => new Cursor(Cards);

		internal HeaderCard Find(string key) => Cards.FirstOrDefault(c => c.Key == key);

		internal double Number(string key, double missing)
		{
			var card = Find(key);
			return card == null ? missing : double.Parse(card.Value, CultureInfo.InvariantCulture);
		}

		// A key already present is replaced: in its place by AddValue, moved by InsertValue.
		private void Put(string key, object value, string comment, string keyPos)
		{
			var card = new HeaderCard(key, value, comment);
			int old = Cards.FindIndex(c => c.Key == key);
			if (old >= 0 && keyPos == null)
			{
				Cards[old] = card;
				return;
			}
			if (old >= 0) Cards.RemoveAt(old);
			int after = keyPos == null ? -1 : Cards.FindIndex(c => c.Key == keyPos);
			Cards.Insert(after < 0 ? Cards.Count : after + 1, card);
		}
	}
}
