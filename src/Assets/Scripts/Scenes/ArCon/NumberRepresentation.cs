using System;
using System.Collections.Generic;
using System.Text;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>
	/// Number representations of the cell values: the standard radixes 2, 8, 10 and 16 with a minus
	/// sign, and their radix-complement forms ("2C", "8C", "10C", "16C") of a fixed digit count,
	/// which write negative values without a sign.
	/// </summary>
	public static class NumberRepresentation
	{
		public const string DecimalCode = "10";

		public sealed class Spec
		{
			public string Code { get; }
			public int Radix { get; }
			public bool IsComplement { get; }
			/// <summary>Digit count of a complement form; 0 for the standard forms.</summary>
			public int Width { get; }

			internal Spec(string code, int radix, bool isComplement, int width)
			{
				Code = code;
				Radix = radix;
				IsComplement = isComplement;
				Width = width;
			}

			private int Modulus => (int)Math.Pow(Radix, Width);
			public int MinValue => IsComplement ? -Modulus / 2 : int.MinValue + 1;
			public int MaxValue => IsComplement ? Modulus / 2 - 1 : int.MaxValue;

			public bool UsesMinus => !IsComplement;
			public bool UsesChoiceFieldBase16 => Radix == 16;

			public bool CanRepresent(int value) => value >= MinValue && value <= MaxValue;

			public bool IsDigitAllowed(char c) => DigitValue(c) >= 0;

			private int DigitValue(char c)
			{
				c = char.ToLowerInvariant(c);
				int d = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'z' ? c - 'a' + 10 : -1;
				return d < Radix ? d : -1;
			}

			public string Format(int value)
			{
				if (IsComplement)
				{
					long unsigned = value < 0 ? (long)Modulus + value : value;
					return ToDigits(unsigned).PadLeft(Width, '0');
				}
				return value < 0 ? "-" + ToDigits(-(long)value) : ToDigits(value);
			}

			private string ToDigits(long value)
			{
				if (value == 0) return "0";
				var sb = new StringBuilder();
				while (value > 0)
				{
					sb.Insert(0, "0123456789ABCDEF"[(int)(value % Radix)]);
					value /= Radix;
				}
				return sb.ToString();
			}

			public bool TryParse(string text, out int value)
			{
				value = 0;
				if (string.IsNullOrWhiteSpace(text)) return false;
				string t = text.Trim();
				bool negative = !IsComplement && t.StartsWith("-", StringComparison.Ordinal);
				if (negative) t = t.Substring(1);
				if (t.Length == 0 || (IsComplement && t.Length > Width)) return false;
				long acc = 0;
				foreach (char c in t)
				{
					int d = DigitValue(c);
					if (d < 0) return false;
					acc = acc * Radix + d;
					if (acc > int.MaxValue) return false;
				}
				if (IsComplement && acc > MaxValue) acc -= Modulus;
				value = (int)(negative ? -acc : acc);
				return true;
			}

			/// <summary>Text as typed: allowed digits only, one leading minus when allowed, and no
			/// more digits than a value can hold.</summary>
			public string SanitizeTyping(string text, bool allowMinus)
			{
				var sb = new StringBuilder();
				foreach (char c in text ?? "")
				{
					if (c == '-' && allowMinus && sb.Length == 0)
						sb.Append(c);
					else if (IsDigitAllowed(c))
					{
						sb.Append(char.ToUpperInvariant(c));
						string digits = sb.ToString().TrimStart('-');
						if (!TryParse(digits, out _)) sb.Length--;
					}
				}
				return sb.ToString();
			}

			/// <summary>The typed text in its canonical form, or "" when it holds no value.</summary>
			public string CommitTyping(string text, bool allowMinus)
			{
				string sanitized = SanitizeTyping(text, allowMinus);
				return TryParse(sanitized, out int v) ? Format(v) : "";
			}
		}

		private static readonly Spec[] All =
		{
			new Spec("2", 2, false, 0),
			new Spec("8", 8, false, 0),
			new Spec(DecimalCode, 10, false, 0),
			new Spec("16", 16, false, 0),
			new Spec("2C", 2, true, 8),
			new Spec("8C", 8, true, 3),
			new Spec("10C", 10, true, 3),
			new Spec("16C", 16, true, 2),
		};

		public static Spec Active { get; private set; } = Get(DecimalCode);

		public static void SetActive(Spec spec) { Active = spec ?? Get(DecimalCode); }

		public static void SetActive(string code) { SetActive(TryGet(code, out Spec spec) ? spec : null); }

		/// <summary>Null or blank gives "10"; other codes are trimmed and upper-cased.</summary>
		public static string NormalizeCode(string code)
			=> string.IsNullOrWhiteSpace(code) ? DecimalCode : code.Trim().ToUpperInvariant();

		public static bool IsDecimalCode(string code) => NormalizeCode(code) == DecimalCode;

		public static bool TryGet(string code, out Spec spec)
		{
			string normalized = NormalizeCode(code);
			spec = Array.Find(All, s => s.Code == normalized);
			return spec != null;
		}

		/// <summary>The spec of a known code; an unknown code gives decimal.</summary>
		public static Spec Get(string code) => TryGet(code, out Spec spec) ? spec : Array.Find(All, s => s.Code == DecimalCode);

		/// <summary>The standard form of the same radix ("16C" gives "16").</summary>
		public static string ToStandardRadixCode(string code) => Get(code).Radix.ToString();

		/// <summary>
		/// Codes that can show every value, in the order of <see cref="All"/>: the standard forms
		/// always, a complement form when every value fits it and complements are not excluded.
		/// <paramref name="alwaysIncludeCode"/> is kept in the list when it is known.
		/// </summary>
		public static IReadOnlyList<string> GetCodesCompatibleWith(IEnumerable<int> values, string alwaysIncludeCode = null,
			bool excludeComplement = false)
		{
			var list = values == null ? new List<int>() : new List<int>(values);
			TryGet(alwaysIncludeCode, out Spec forced);
			var result = new List<string>();
			foreach (Spec spec in All)
			{
				bool fits = !spec.IsComplement || (!excludeComplement && list.TrueForAll(spec.CanRepresent));
				if (fits || spec == forced)
					result.Add(spec.Code);
			}
			return result;
		}
	}
}
