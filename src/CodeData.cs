/*
 * Loads a CSV table of Code records and translates between IML notation (a Unicode string) and
 * MathML markup, and checks which category a symbol belongs to. Instance builds one shared
 * CodeData on first call, and every lookup method then reads its codeData list. Each lookup takes
 * the first record that matches on Mathml, on UnicodeStr, or on the "#xHHHH" code-point form of
 * the first character. When nothing matches, lookups return an empty string or false. PatchClass
 * rewrites notation in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CsvHelper;
using System.Reflection;

namespace ImlxCioConverter
{
    public class CodeData
    {
        /// <summary>
        /// Set by Instance on its first call and returned by every later call.
        /// </summary>
        private static CodeData instance;
        public IEnumerable<Code> codeData;

        public CodeData(string path)
        {
            using TextReader reader = File.OpenText(path);
            CsvReader csv = new CsvReader(reader);
            csv.Configuration.RegisterClassMap<CodeMap>();
            // GetRecords reads lazily, so ToList pulls in every row before the using declaration
            // disposes the reader at the end of the constructor.
            codeData = csv.GetRecords<Code>().ToList();
        }

        public static CodeData Instance()
        {
            if (instance == null)
            {
               // Paths are tried in order: the working directory, then a relative project path,
               // then the folder of the executing assembly.
               string path = "CodeData.csv";
               if (!File.Exists(path))
               {
                    path = "../../../ImlxCioConverter/CodeData.csv";
               }
               if (!File.Exists(path))
               {
                    string assemblyPath = Assembly.GetExecutingAssembly().Location;
                    path = Path.Combine(Path.GetDirectoryName(assemblyPath), "CodeData.csv");
               }
               // If none of the paths exists, the assembly-folder path is still used, and
               // File.OpenText throws.
               instance = new CodeData(path);
            }
            return instance;
        }

        public string unicodeCharToHex(char unicode)
        {
           // X4 gives at least four uppercase hex digits, so 'α' (U+03B1) becomes "#x03B1" and '+'
           // becomes "#x002B".
           return "#x" + Convert.ToInt32(unicode).ToString("X4");
        }  

        public string imlNodataionWithMathml(string query, string categoryId = null)
        {
            // The two space checks must come before the spaces are removed below, which would
            // otherwise leave an empty query. A half-width space maps to the word "HalfSpace", and
            // a full-width space comes back unchanged.
            if (query == " ")
            {
                return "HalfSpace";
            }

            if (query == "　")
            {
                return "　";
            }

            query = query.Replace(" ", string.Empty);
            query = query.Replace("　", string.Empty);

            // Candidates are tried in the order they are added and the first hit wins, so a record
            // with "<mo>q</mo>" is preferred over one with "<mi>q</mi>".
            List<string> candidates = new List<string>();
            candidates.Add("<mo>" + query + "</mo>");
            candidates.Add("<mi>" + query + "</mi>");
            
            // Entity references such as "&alpha;" are stored in the table in bracketed form
            // "[alpha;]", so the query is rewritten to match that form.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"\&(\w+);");
            // For example, "&alpha;" becomes "[alpha;]"; text with no entity passes through
            // unchanged.
            string entityRef = regex.Replace(query, "[$1;]");
            candidates.Add(entityRef);
            candidates.Add("<mo>" + entityRef + "</mo>");
            candidates.Add("<mi>" + entityRef + "</mi>");

            string patched = PatchClass.mathmlNotationPatch(query);
            if (query != patched)
            {
                candidates.Add(patched);
                candidates.Add("<mo>" + patched + "</mo>");
                candidates.Add("<mi>" + patched + "</mi>");
            }

            if (categoryId == null)
            {
                foreach (string candidate in candidates)
                {
                   Code code = codeData.FirstOrDefault(c => c.Mathml == candidate);
                   if(code != null)
                   {
                       return code.UnicodeStr;
                   }
                }

                // Only a one-character patched query falls back to matching by code point. For
                // example, "+" is looked up as "#x002B".
                Code codePointMatch = patched.Length == 1 ? codeData.FirstOrDefault(c => c.UnicodeCode == unicodeCharToHex(patched[0])) : null;
                if (codePointMatch != null && patched.Length == 1)
                {
                    return codePointMatch.UnicodeStr;
                }
            }
            else
            {
                foreach (string candidate in candidates)
                {
                    // Same search as the branch above, but a record must also belong to the given
                    // category.
                    Code code = codeData.FirstOrDefault(c => c.Mathml == candidate && c.CategoryID == categoryId);
                    if (code != null)
                    {
                        return code.UnicodeStr;
                    }
                }

                Code codePointMatch = patched.Length == 1 ? codeData.FirstOrDefault(c => c.UnicodeCode == unicodeCharToHex(patched[0]) && c.CategoryID == categoryId) : null;
                if (codePointMatch != null && patched.Length == 1)
                {
                    return codePointMatch.UnicodeStr;
                }
            }

            // Reached when neither a candidate nor the code-point fallback found a record.
            return string.Empty;
        }

        public string mathmlWithImlNotation(string query)
        {
            // Tries an exact UnicodeStr match first, then the code point of the first character
            // only. An empty query throws at query[0].
            Code code = codeData.FirstOrDefault(c => c.UnicodeStr == query);
            
            if (code == null)
            {
                code = codeData.FirstOrDefault(c => c.UnicodeCode == unicodeCharToHex(query[0]));
            }

            if(code == null)
            {
                return string.Empty;
            }

            // Reverses the bracketed entity form, e.g. "[alpha;]" becomes "&alpha;"; the ";]"
            // replacement runs before "]" so the semicolon is not doubled.
            if (code.Mathml.Contains("[") && code.Mathml.Contains("]"))
            {
                return code.Mathml.Replace("[", "&").Replace(";]", ";").Replace("]", ";");
            }
	
            // Markup with no bracketed entity is handed to PatchClass to restore its notation.
            return PatchClass.mathmlOriginalNotation(code.Mathml);
        }

        public string cyrilMathmlWithImlNotation(string query)
        {
            // Only records whose category is "19" are searched, and the match must be exact with
            // no code-point fallback. The result is the Mathml with the <mi> tags stripped, so
            // "<mi>x</mi>" would give "x".
            Code code = codeData.FirstOrDefault(c => c.CategoryID == "19" && c.UnicodeStr == query);
            if (code == null)
            {
                return string.Empty;
            }

            return code.Mathml.Replace("<mi>", string.Empty).Replace("</mi>", string.Empty);
        }

        public bool IsFunctionOfImlNotation(string query)
        {
            Code code = codeData.FirstOrDefault(c => c.UnicodeStr == query);

            if (code == null)
            {
                code = codeData.FirstOrDefault(c => c.UnicodeCode == unicodeCharToHex(query[0]));
            }

            if (code == null)
            {
                return false;
            }

            // Uses the same two-step lookup as mathmlWithImlNotation, and returns true only when
            // the matched record's category is "51".
            if (code.CategoryID == "51")
            {
                return true;
            }

            return false;
        }

        public bool IsEqualCategoryOfImlNotation(string query, string categoryId)
        {
            Code code = codeData.FirstOrDefault(c => c.UnicodeStr == query);

            if (code == null)
            {
                code = codeData.FirstOrDefault(c => c.UnicodeCode == unicodeCharToHex(query[0]));
            }

            if (code == null)
            {
                return false;
            }

            // Same lookup as IsFunctionOfImlNotation, but compares the record's category against
            // the one the caller passes.
            if (code.CategoryID == categoryId)
            {
                return true;
            }

            return false;
        }

        public bool IsEqualCategoryOfMathml(string query, string categoryId)
        {
            // Needs an exact Mathml match. Unlike imlNodataionWithMathml, it does not add tags,
            // rewrite entities or patch the query.
            Code code = codeData.FirstOrDefault(c => c.Mathml == query && c.CategoryID == categoryId);

            if (code == null)
            {
                return false;
            }

            return true;
        }
    }
}
