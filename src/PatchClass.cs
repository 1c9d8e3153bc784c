namespace ImlxCioConverter
{
	using System;
	using System.Linq;

	public class PatchClass
	{
		/// <summary>
		/// Each pair is {mathml form, patched form}, and lookups run both ways. The first matching
		/// row wins, so row order matters: several rows share the same patched value, and the
		/// reverse lookup returns the earliest of them.
		/// </summary>
		public static string[][] PATCH_DATA = {
			new string[]{"&sdot;", "[CenterDdot;]"},					// Octd to caml patch
			new string[]{"&Prime;", "&Prime"},							// Back to original
			new string[]{"&prime;", "&#180;"},							// Back to original - Different U+2032 and U+00b4
			new string[]{"&tprime;", "&tprime"},						// Holding on
			new string[]{"&leq;", "<munder accent=\"true\"><mo>&lt;</mo><mo>=</mo></munder>"},	// For exeption error
			new string[]{"&geq;", "<munder accent=\"true\"><mo>&gt;</mo><mo>=</mo></munder>"},	// For exeption error
			new string[]{"&lE;", "<munder accent=\"true\"><mo>&lt;</mo><mo>=</mo></munder>"},	// For exeption error
			new string[]{"&gE;", "<munder accent=\"true\"><mo>&gt;</mo><mo>=</mo></munder>"},	// For exeption error
			new string[]{"<", "&lt;"},									// For exeption error
			new string[]{">", "&gt;"},									// For exeption error
			new string[]{"&times;", "&#215;"},							// To delete into catalog by Def change.
			new string[]{"&ne;", "[NotEqual;]"},						// To delete into catalog by Def change.
			new string[]{"∕", "/"},										// Issue #3537
			new string[]{"⋅", "[CenterDdot;]"},							// Issue #3537
			new string[]{"⋯", "[TripleDot;]"}							// Issue #3537
		};

		/// <summary>
		/// Each row is {left character, imlx type, right character}. The empty row maps an empty
		/// border to "empty".
		/// </summary>
		public static string[][] ARRAY_BORDER_TYPE = {
			new string[] {"|", "vert", "|"},
			new string[] {"&vert;", "vert", "&vert;"},
			new string[] {"(", "parenthesis", ")"},
			new string[] {"&leftpar;", "parenthesis", "&rightpar;"},
			new string[] {"{", "curly", "}"},
			new string[] {"[", "bracket", "]"},
			new string[] {string.Empty, "empty", string.Empty}
		};
		
		public static string[][] UNDERLINE_TYPE = {
			new string[] {"underline", "&amp;UnderBar;"},
			new string[] {"underlinedot", "2"},
			new string[] {"underlinedash", "3"},
			new string[] {"underlinedashdot", "4"},
			new string[] {"underlinedashdotdot", "5"},
			new string[] {"underlinetidle", "6"}
		};
		
		public static string[][] BOX_STYLES = {
			new string[] {"normal", "box-border-normal"},
			new string[] {"double", "box-border-double"},
			new string[] {"round", "box-border-radius"},
			new string[] {"bround", "box-border-bround"},
			new string[] {"shadow", "box-border-shadow"},
			new string[] {"circle", "box-border-circle"}
		};
		
		/// <summary>
		/// An imlx type shared by two rows ("vert", "parenthesis") resolves to its first row, e.g.
		/// "|" rather than "&amp;vert;".
		/// </summary>
		public static string[] BOTTOM_FUNCTION = {
			"argmax", "ArgMax", "argmin", "ArgMin", "inf", "lim", "LIM", "liminf", "limsup", "Pr", "pr", "sup", "varinjlim", "varliminf", "varlimsup", "varprojlim"
		};

		public static string[][] BONDS_STYLES = {
			new string[] {"SingleBond", "&chembond1;"},
			new string[] {"DoubleBond", "&chembond2;"},
			new string[] {"TripleBond", "&chembond3;"},
			new string[] {"QuadrupleBond", "&chembond4;"},
			new string[] {"QuintupleBond", "&chembond5;"},
			new string[] {"SextupleBond", "&chembond6;"}
		};
		
		// Mathml that haven't charactor entity have to be change.
		public static string mathmlNotationPatch(string mathml)
		{
			var matchingExp = from k in PATCH_DATA
				where k[0].Equals(mathml) select k;
			var matching = matchingExp.FirstOrDefault ();
			if (matching == null)
				return mathml;
			else
				return matching [1];
		}
		
		// Original mathml notation
		public static string mathmlOriginalNotation(string mathml)
		{
			// Several rows share a patched form (the munder rows, "[CenterDdot;]"), so this
			// returns the first row's original, e.g. "&leq;", never "&lE;".
			var matchingExp = from k in PATCH_DATA
				where k[1].Equals(mathml) select k;
			var matching = matchingExp.FirstOrDefault ();
			if (matching == null)
				return mathml;
			else
				return "<mo>" + matching [0] + "</mo>";
		}

		public static string imlxArrayBorderTypeWithMathml(string character)
		{
			// Null or empty input means no border, which gives "empty" without scanning the table.
			if (character == null || character == string.Empty) {
				return "empty";
			}
			foreach (string[] kv in ARRAY_BORDER_TYPE) {
				// Either side matches, so "(" and ")" both give "parenthesis".
				if (kv[0] == character || kv[2] == character) {
					return kv[1];
				}
			}
			// An unknown character returns an empty string, not "empty".
			return string.Empty;

		}
		
		public static string leftMathmlArrayBorderWithImlxType(string type)
		{
			if (type == null || type == string.Empty) {
				return string.Empty;
			}
			foreach (string[] kv in ARRAY_BORDER_TYPE) {
				if (kv[1] == type) {
					return kv[0];
				}
			}
			return string.Empty;
		}
		
		public static string rightMathmlArrayBorderWithImlxType(string type)
		{
			if (type == null || type == string.Empty) {
				return string.Empty;
			}
			foreach (string[] kv in ARRAY_BORDER_TYPE) {
				if (kv[1] == type) {
					return kv[2];
				}
			}
			return string.Empty;
		}
	}
}
