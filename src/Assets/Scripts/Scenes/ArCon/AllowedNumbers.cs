using System;
using System.Collections.Generic;
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>
	/// Codes of the sets of allowed numbers.
	/// </summary>
	public static class AllowedNumbers
	{
		public const string CodeAllIntegers = "Z";
		public const string CodePositive = "N";
		public const string CodeNonNegative = "N+0";

		/// <summary>
		/// This order defines the order of every list from GetCodesCompatibleWith.
		/// </summary>
		public static readonly string[] AllCodes = { CodeAllIntegers, CodePositive, CodeNonNegative };

		/// <summary>
		/// Maps a code to itself. It is used to validate codes and return the canonical instance.
		/// Lookup is ordinal and case-sensitive.
		/// </summary>
		private static readonly Dictionary<string, string> ByCode =
			new Dictionary<string, string>(StringComparer.Ordinal)
			{
				{ CodeAllIntegers, CodeAllIntegers },
				{ CodePositive, CodePositive },
				{ CodeNonNegative, CodeNonNegative },
			};

		/// <summary>The active set of numbers in the current attempt at the puzzle.</summary>
		public static string ActiveCode { get; private set; }

		/// <summary>True when <see cref="ActiveCode"/> was set and has not been reset.</summary>
		public static bool HasSession { get; private set; }

		/// <summary>
		/// Unknown or blank codes fall back to Z, but a session is still started.
		/// </summary>
		public static void SetActive(string code)
		{
			string normalized;
			ActiveCode = TryGet(code, out normalized) ? normalized : CodeAllIntegers;
			HasSession = true;
		}

		public static void ClearSession()
		{
			ActiveCode = CodeAllIntegers;
			HasSession = false;
		}

		/// <summary>
		/// Blank input gives Z. Unknown codes are returned trimmed and upper-cased, not rejected,
		/// e.g. "n+0" becomes "N+0" and "q" becomes "Q".
		/// </summary>
		public static string NormalizeCode(string code)
		{
			if (string.IsNullOrWhiteSpace(code))
			{
				return CodeAllIntegers;
			}
			string trimmed = code.Trim();
			string canonical;
			return ByCode.TryGetValue(trimmed, out canonical) ? canonical : trimmed.ToUpperInvariant();
		}

		public static bool IsAllIntegersCode(string code)
		{
			return string.IsNullOrWhiteSpace(code)
				|| string.Equals(NormalizeCode(code), CodeAllIntegers, StringComparison.Ordinal);
		}

		/// <summary>
		/// True when the active set does not exclude opposite signs.
		/// Without an active session the default (all of Z) is kept.
		/// </summary>
		public static bool AllowsComplementRepresentations
		{
			// With no session, all integers are assumed.
			get { return !HasSession || IsAllIntegersCode(ActiveCode); }
		}

		/// <summary>The UI key for the set names (the UI does not know the codes N/N+0).</summary>
		public static string DisplayNameKey(string code)
		{
			string normalized = NormalizeCode(code);
			if (normalized == CodePositive)
			{
				return "settings.number_sign.positive_only";
			}
			if (normalized == CodeNonNegative)
			{
				return "settings.number_sign.non_negative";
			}
			return "settings.number_sign.all_integers";
		}

		/// <summary>
		/// The codes that fit a set of values (for example a solution path or answers).
		/// Wider sets (<see cref="CodeAllIntegers"/>) always fit.
		/// When <paramref name="alwaysIncludeCode"/> does not fit, it is added in the order of <see cref="AllCodes"/>.
		/// </summary>
		public static IReadOnlyList<string> GetCodesCompatibleWith(
			System.Collections.Generic.IEnumerable<int> values,
			string alwaysIncludeCode = null)
		{
			// N needs every value above 0 and N+0 needs every value at least 0, so 0 excludes only
			// N. Null or empty input fits every code.
			bool hasAny = false;
			bool fitsPositive = true;
			bool fitsNonNegative = true;
			if (values != null)
			{
				foreach (int v in values)
				{
					hasAny = true;
					if (v <= 0)
					{
						fitsPositive = false;
					}
					if (v < 0)
					{
						fitsNonNegative = false;
					}
				}
			}

			var result = new System.Collections.Generic.List<string>(AllCodes.Length);
			foreach (string code in AllCodes)
			{
				bool fits;
				switch (code)
				{
					case CodePositive:
						fits = !hasAny || fitsPositive;
						break;
					case CodeNonNegative:
						fits = !hasAny || fitsNonNegative;
						break;
					default:
						fits = true;
						break;
				}
				if (fits)
				{
					result.Add(code);
				}
			}

			// An unknown force code is ignored. Only exact canonical codes pass TryGet here, so
			// lower-case input does not match.
			string forceCode = null;
			if (!string.IsNullOrWhiteSpace(alwaysIncludeCode))
			{
				string normalized;
				if (TryGet(alwaysIncludeCode, out normalized))
				{
					forceCode = normalized;
				}
			}
			if (forceCode != null && !result.Contains(forceCode))
			{
				// The forced code goes before the first entry that comes later in AllCodes. For
				// example, values {0,3} give [Z, N+0]. Forcing N (index 1) inserts it before N+0
				// (index 2), giving [Z, N, N+0].
				int forceIndex = Array.IndexOf(AllCodes, forceCode);
				int insertAt = result.Count;
				for (int i = 0; i < result.Count; i++)
				{
					if (Array.IndexOf(AllCodes, result[i]) > forceIndex)
					{
						insertAt = i;
						break;
					}
				}
				result.Insert(insertAt, forceCode);
			}

			return result;
		}

		/// <summary>
		/// Unlike NormalizeCode, this rejects unknown codes and does not change case.
		/// </summary>
		public static bool TryGet(string code, out string normalized)
		{
			normalized = null;
			if (string.IsNullOrWhiteSpace(code))
			{
				return false;
			}
			string trimmed = code.Trim();
			string canonical;
			if (!ByCode.TryGetValue(trimmed, out canonical))
			{
				return false;
			}
			normalized = canonical;
			return true;
		}

		public static NumberSignMode ToNumberSignMode(string code)
		{
			string normalized = NormalizeCode(code);
			if (normalized == CodePositive)
			{
				return NumberSignMode.PositiveOnly;
			}
			if (normalized == CodeNonNegative)
			{
				return NumberSignMode.NonNegative;
			}
			return NumberSignMode.AllIntegers;
		}

		public static string FromNumberSignMode(NumberSignMode mode)
		{
			switch (mode)
			{
				case NumberSignMode.PositiveOnly:
					return CodePositive;
				case NumberSignMode.NonNegative:
					return CodeNonNegative;
				default:
					return CodeAllIntegers;
			}
		}

		/// <summary>
		/// Null means all integers. Other values are stringified and normalized first, so "z" is
		/// accepted. Anything else throws.
		/// </summary>
		public static string ParseCodeOrThrow(object nObj)
		{
			if (nObj == null)
			{
				return CodeAllIntegers;
			}

			string normalized;
			if (!TryGet(NormalizeCode(nObj.ToString()), out normalized))
			{
				throw new InvalidOperationException("Unknown allowed numbers n=" + (nObj != null ? nObj.ToString() : null));
			}

			return normalized;
		}
	}
}
