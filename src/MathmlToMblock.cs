/*
 * Rewrites an XML tree that holds MathML and source-format formula tags into a flat structure of
 * munit, mlink, marray and mblock elements. The string entry point escapes ampersands, parses the
 * text, runs the XDocument pipeline and then restores the ampersands. The pipeline runs one
 * replace pass per construct in a fixed order. Top-level formula tags are first wrapped in math
 * elements and adjacent ones are merged. Each pass then swaps its source elements for munit
 * elements whose mlink children carry scripts, limits or fraction parts under a type attribute,
 * and a last pass turns every math wrapper into an mblock. Symbol names go through CodeData
 * lookups, and bracket, underline and bond names go through PatchClass tables.
 */
namespace ImlxCioConverter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml;
    using System.Xml.XPath;
    using System.Text.RegularExpressions;
    using System.Web;

    /// <summary>
    /// Holds no state apart from the shared ns value. Each pass edits the XDocument in place and
    /// takes a ToList snapshot of its matches before replacing any nodes.
    /// </summary>
    public class MathmlToMblock
    {
        /// <summary>
        /// The constructor sets nothing up; all conversion members are static and are called on the
        /// class.
        /// </summary>
        public MathmlToMblock()
        {
        }

        /// <summary>
        /// The result is the serialized converted document. XDocument.Parse throws XmlException if
        /// the markup is not well-formed after the ampersand escaping.
        /// </summary>
        public static string convert(string mathml)
        {
            // Every "&" is escaped as "%26" so that entity names in the markup survive
            // XDocument.Parse without being resolved, and turned back into "&" on return. The
            // MathML default namespace is stripped, so most later lookups can match elements by
            // their bare names.
            var doc = XDocument.Parse(mathml.Replace("&", "%26").Replace(" xmlns=\"http://www.w3.org/1998/Math/MathML\"", string.Empty));
            convert(doc);
            return doc.ToString().Replace("%26", "&");
        }

        /// <summary>
        /// The order matters. Wrapping and merging run first, while the source tags still sit at
        /// the top level. Chemical bonds and the o-/m-/p- prefixes are matched while they are still
        /// chemc and cn text. cn becomes munit before msup and msub attach scripts to the preceding
        /// element. The integral passes finish before replace_idotsint compares their text, and
        /// replace_math runs last so each mblock receives fully converted children.
        /// </summary>
        public static void convert(XDocument document)
        {
            wrap_to_mathblock(document);
            concat_mathblocks(document);

            replace_chem_bonds(document);
            replace_chem_posattributes(document);
            replace_matrix(document);
            replace_matrix_harf(document);
            replace_cn(document);
            replace_mfrac(document);
            // msup and msub share one routine; only the mlink type that is written differs.
            replace_subscript("msup", "rsup", document);
            replace_subscript("msub", "rsub", document);
            replace_mmultiscripts(document);

            replace_munder(document);
            replace_limunder(document);
            replace_overline(document);
            replace_underline(document);
            replace_munderover(document);
            replace_msubsup(document);
            
            replace_int(document);
            replace_msqrt(document);
            replace_mroot(document);
            replace_idotsint(document);
            replace_math(document);
        }

        /// <summary>
        /// Wraps each listed tag in its own math element when that tag is the root, a child of the
        /// root, or a direct child of a paragraph or p element. A frac directly under p gets a math
        /// parent, while a frac inside another frac's g has at least three ancestors and is left to
        /// its outer block. nt="3" or a chemc tag marks the wrapper chemical, and replace_math
        /// later copies that mark into the mblock type.
        /// </summary>
        public static void wrap_to_mathblock(XDocument doc)
        {
            // These strings convert to XName values with no namespace, so only bare-named elements
            // match.
            string[] names = { "cn", "frac", "int", "tpbtm", "root", "uline", "top", "btm", "cmat", "copen", "cclose", "chemc" };
            var confirmed_cn = doc.Descendants().Where(cn =>
                names.Any(name => name == cn.Name)
                && (cn.Ancestors().Count() < 2 || (cn.Parent.Name == "paragraph" || cn.Parent.Name == "p")));
            // ToList fixes the match set before the tree is edited, because ReplaceWith would
            // change a lazily enumerated Descendants query while it is being walked.
            foreach (var expression in confirmed_cn.ToList())
            {
                // expression still has its parent here, so LINQ to XML puts a copy of it into the
                // new math element. The ReplaceWith below then swaps the original for the wrapper.
                var math = new XElement("math", expression);
                if ((string)expression.Attribute("nt") == "3" || expression.Name == "chemc")
                {
                    math.SetAttributeValue("ciotype", "chemical");
                }
                expression.ReplaceWith(math);
            }
        }

        /// <summary>
        /// Merges each run of adjacent sibling math elements into the first element of the run.
        /// Because document order is followed, the first element of a run becomes now_math before
        /// its followers arrive. For a p holding math, math, text, math, the second math is emptied
        /// into the first and removed, while the third starts a new run because a text node
        /// precedes it.
        /// </summary>
        public static void concat_mathblocks(XDocument doc)
        {
            var maths = doc.Descendants("math");
            XElement now_math = null;
            foreach (var math in maths.ToList())
            {
                // A new run starts when no earlier sibling is math, when the node right before
                // this one is not an element, or when the previous element sibling is not math.
                // The first test also ensures that NodesBeforeSelf is non-empty before Last is
                // called. Because merged elements are removed, each later follower sees the run's
                // first element as its neighbour, so three in a row collapse into one.
                if (math.ElementsBeforeSelf("math").Count() == 0 || math.NodesBeforeSelf().Last().NodeType != XmlNodeType.Element || (math.NodesBeforeSelf().Last().NodeType == XmlNodeType.Element && math.ElementsBeforeSelf().Last().Name != "math"))
                {
                    now_math = math;
                    continue;
                }
                // The moved elements still belong to math while they are added, so now_math
                // receives copies, and removing math afterwards drops the originals.
                now_math.Add(math.Elements());
                math.Remove();
            }
        }

        /// <summary>
        /// Returns the first child node's markup with the %26 escape turned back into &amp; and a
        /// doubled amp collapsed. For example, text %26amp;amp; becomes &amp;amp;. The element
        /// needs at least one child node, because First throws on an empty sequence.
        /// </summary>
        public static string getContent(XElement element)
        {
            return element.Nodes().First().ToString().Replace("%26", "&").Replace("amp;amp", "amp");
        }

        /// <summary>
        /// Copies presentation hints onto a munit by scoring italic votes. mi adds one, a single
        /// ASCII letter adds one, ut subtracts one and ital adds one; italic=1 is set when the
        /// total is positive. An mi holding x scores 2, so adding ut still leaves it italic at 1,
        /// while a cn holding x with ut drops to 0. bold is copied on its own, and an explicit font
        /// becomes the style and removes italic.
        /// </summary>
        public static void setVariant(XElement src, XElement dst)
        {
            int cnt = 0;
            bool isBold = false;
            if (src.Name.ToString() == "mi")    // 斜体になることが前提なら付加する
            {
                cnt++;
            }

            // The raw first node is tested rather than the %26-restored text, so an escaped entity
            // never counts as a single letter.
            string content = src.Nodes().First().ToString();
            Regex r = new Regex("^[a-zA-Z]$");
            Match match = r.Match(content);
            if (match.Success) { cnt++; }    // 一文字アルファベットを検出したら斜体フォントを付与

            if (src.Attribute("ut") != null) {			// textなら斜体から外す
				cnt--;
            }
            if (src.Attribute("ital") != null) {		// 強制的に傾斜フォントにする属性
				cnt++;
            }

            if (src.Attribute("bold") != null) {
                isBold = true;
            }

            if (cnt > 0)
            {
                dst.SetAttributeValue("italic", 1);
            }
            if (isBold) {
                dst.SetAttributeValue("bold", 1);
            }
            // fontが明示されている時はそれを上書きする
            if (src.Attribute("font") != null) {
                dst.SetAttributeValue("style", (string)src.Attribute("font"));
                // fontが明示されているときは斜体属性は強制的に外す
                dst.SetAttributeValue("italic", null);
            }
        }

        /// <summary>
        /// The MathML namespace is used by passes that try namespaced names first and then fall
        /// back to bare names. The string entry point strips the default xmlns, so elements that
        /// carried it are found by the fallback.
        /// </summary>
        public static XNamespace ns = "http://www.w3.org/1998/Math/MathML";

        /// <summary>
        /// Turns each cn into a munit whose text is the CodeData mapping of the cn content, or the
        /// content itself when there is no mapping. A g child with a direct cn child becomes an
        /// mlink whose type comes from the g's position, and existing mlink children are carried
        /// over. The nested cn copied into those links are still cn, so the pass repeats until a
        /// run finds none; the nesting depth sets the number of runs.
        /// </summary>
        public static void replace_cn(XDocument doc)
        {
            var cns = doc.Descendants("cn");
            int run = 0;
            foreach (var cn in cns.ToList())
            {
                var contentBase = getContent(cn);
                var s = contentBase.Replace("%26", "&");
                // No category is passed here. An empty result is what this code treats as "no
                // mapping found".
                var t = CodeData.Instance().imlNodataionWithMathml(s, null);
                // If the lookup fails with "&amp;", it is retried with a bare "&", because some
                // variable names are known only in that form.
                if (t.Length == 0) {	// HTMしか知らない変数への対策
                    s = s.Replace("&amp;", "&");
                    t = CodeData.Instance().imlNodataionWithMathml(s, null);
                }

                XElement mathml_variable = new XElement("munit");
                if (t == string.Empty) {
                    mathml_variable.Value = contentBase;
                } else {
                    mathml_variable.Value = t;
                }
                // <mi>など属性に応じて文字コードが異なる場合があるため確認
                if (CodeData.Instance().IsEqualCategoryOfMathml("<mi>" + s + "</mi>", "19")) {
                    // For this category the value is replaced by a fresh lookup of s, which may be
                    // the reduced & form from the retry, and the munit is tagged Cyrillic.
                    mathml_variable.Value = CodeData.Instance().imlNodataionWithMathml(s, null);
                    mathml_variable.SetAttributeValue("style", "Cyrillic");
                }
                // entity=1 marks a munit whose text is a name rather than the literal character. A
                // plain unmapped x stays unmarked, while a changed value or any content longer
                // than one character, such as an unmapped entity, is marked.
                if (mathml_variable.Value != contentBase || mathml_variable.Value.Length > 1)
                    mathml_variable.SetAttributeValue("entity", 1);

                // x-big is set by replace_munderover for sum- or int-like symbols and by
                // replace_int always. It sets the style to big and overrides a Cyrillic style.
                if (cn.Attribute("x-big") != null)
                    mathml_variable.SetAttributeValue("style", "big");

                // The position of the g picks the script type: first rsub, second rsup, third
                // lsub, fourth lsup. A g without a direct cn child is skipped but still uses up
                // its position.
                string[] indexTypes = { "rsub", "rsup", "lsub", "lsup" };
                var gs = cn.Elements("g");
                for (int j = 0; j < gs.Count(); j++ ) {
                    var subcn = gs.ElementAt(j);
                    if (subcn.Elements("cn").Any()) {
                        var link = new XElement("mlink", subcn.Elements().Where(gchild => gchild.Name != "br"));
                        link.SetAttributeValue("type", indexTypes[j]);
                        mathml_variable.Add(link);
                    }
                }
                // mlink children are present on cn built by replace_munderover and replace_int,
                // which have already packed their limits into links.
                mathml_variable.Add(cn.Elements("mlink"));

                setVariant(cn, mathml_variable);
                // The links hold copies because their source elements still had parents. The
                // snapshot's nested cn now sit in the detached original, and the recursion below
                // reaches the copies instead.
                cn.ReplaceWith(mathml_variable);
                run++;
            }
            // Stops once a pass finds no cn anywhere in the document.
            if (run > 0)
                replace_cn(doc);
        }

        /// <summary>
        /// Converts token elements of the given name into munit elements by CodeData lookup. When
        /// the whole content has no mapping and is longer than one character, each character
        /// becomes its own munit and is looked up separately. For example, an unmapped sin yields
        /// s, i and n, and each is marked entity only if its own character maps. Every piece takes
        /// its variant from the whole token, so it gets no single-letter italic vote.
        /// </summary>
        public static void replace_mtag(string mtag, XDocument doc)
        {
            var munits = doc.Descendants(ns + mtag);
            // The namespaced name is tried first; the bare name is used only when no namespaced
            // element exists.
            if (munits.Count() == 0)
                munits = doc.Descendants(mtag);

            foreach (var munit in munits.ToList())
            {
                var contentBase = getContent(munit);
                var s = CodeData.Instance().imlNodataionWithMathml(contentBase, null);
                if (s == string.Empty && contentBase.Length > 1)
                {
                    var cont = new XElement("cont");
                    foreach (char c1 in contentBase)
                    {
                        var c = c1.ToString();
                        var variable = new XElement("munit");
                        var s1 = CodeData.Instance().imlNodataionWithMathml(c, null);
                        if (s1 != string.Empty)
                        {
                            variable.Value = s1;
                            variable.SetAttributeValue("entity", 1);
                        }
                        else
                        {
                            variable.Value = c;
                        }
                        setVariant(munit, variable);
                        cont.Add(variable);
                    }
                    // cont only collects the pieces; ReplaceWith inserts copies of them in place
                    // of the token.
                    munit.ReplaceWith(cont.Elements());
                    continue;
                }
                else
                {
                    var variable = new XElement("munit");
                    if (s == string.Empty)
                    {
                        variable.Value = contentBase;
                    }
                    else {
                        variable.Value = s;
                    }
                    if (variable.Value != contentBase || variable.Value.Length > 1)
                        variable.SetAttributeValue("entity", 1);
                    setVariant(munit, variable);
                    munit.ReplaceWith(variable);
                }
            }
        }

        /// <summary>
        /// Rebuilds each frac as a munit named frac, with an upper link from the first g and an
        /// under link from the second, dropping br. It needs two g children, because ElementAt
        /// throws otherwise. A nested frac is copied into the links unconverted, so the pass
        /// repeats until a run finds no frac.
        /// </summary>
        public static void replace_mfrac(XDocument doc)
        {
            var fracs = doc.Descendants("frac");
            int run = 0;

            foreach (var frac in fracs.ToList())
            {
                // The first "g" is the upper part and the second is the lower part.
                var upperlowers = frac.Elements().Where(tag => tag.Name == "g");

                var upper = upperlowers.ElementAt(0).Elements().Where(e => e.Name != "br");
                var lower = upperlowers.ElementAt(1).Elements().Where(e => e.Name != "br");

                var upperlink = new XElement("mlink");   // upper
                upperlink.SetAttributeValue("type", "upper");
                upperlink.Add(upper);
                var lowerlink = new XElement("mlink");   // lower
                lowerlink.SetAttributeValue("type", "under");
                lowerlink.Add(lower);
                var fracUnit = new XElement("munit");
                fracUnit.SetAttributeValue("entity", 1);
                // Value is set before the links are added, because assigning Value replaces all
                // child nodes and would discard the links.
                fracUnit.Value = "frac";
                fracUnit.Add(upperlink);
                fracUnit.Add(lowerlink);
                frac.ReplaceWith(fracUnit);
                run++;
            }
            if (run > 0)
                replace_mfrac(doc);
        }

        /// <summary>
        /// For each munder without accentunder, moves the last child's content onto the first child
        /// as an under link and puts the first child in the munder's place.
        /// </summary>
        public static void replace_munder(XDocument doc)
        {
            var unders = doc.Descendants("munder");
            foreach (var under in unders.ToList())
            {
                if (under.Attribute("accentunder") != null)
                    continue;
                var first = under.Elements().First();
                var last = under.Elements().Last();
                var cns = last.Elements();
                // cns is a lazy query, so it still reads last's children after last is detached.
                last.Remove();
                var underlink = new XElement("mlink");  // under
                underlink.SetAttributeValue("type", "under");
                underlink.Add(cns);
                first.Add(underlink);
                // first still belongs to under here, so the replacement is a copy that carries the
                // new link.
                under.ReplaceWith(first);
            }
        }

        /// <summary>
        /// Turns each top into a munit whose text is the lookup of its bs attribute with category
        /// argument "42". The first g becomes an under link, and the second and third g become
        /// optional rsub and rsup links. A missing bs makes the cast yield null, and Replace then
        /// throws.
        /// </summary>
        public static void replace_overline(XDocument doc)
        {
            var tops = doc.Descendants("top");
            foreach (var top in tops.ToList())
            {
                var overline = new XElement("munit");
                overline.Value = CodeData.Instance().imlNodataionWithMathml(((string)top.Attribute("bs")).Replace("%26amp;", "&"), "42");
                // entity is set only when the value is longer than one character, unlike
                // replace_cn, which also marks changed one-character values.
                if (overline.Value.Count() > 1)
                    overline.SetAttributeValue("entity", 1);
                // top must have three g children, base then subscript then superscript, because
                // ElementAt throws if there are fewer.
                var main = top.Elements("g").ElementAt(0).Elements().Where(tag => tag.Name != "br");
                var sub = top.Elements("g").ElementAt(1).Elements().Where(tag => tag.Name != "br");
                var sup = top.Elements("g").ElementAt(2).Elements().Where(tag => tag.Name != "br");

                var mainlink = new XElement("mlink");
                mainlink.SetAttributeValue("type", "under");
                mainlink.Add(main);
                var sublink = new XElement("mlink");
                sublink.SetAttributeValue("type", "rsub");
                sublink.Add(sub);
                var suplink = new XElement("mlink");
                suplink.SetAttributeValue("type", "rsup");
                suplink.Add(sup);

                overline.Add(mainlink);
                // The Count checks read the original g children, which Add copied rather than
                // moved. Empty scripts get no link, while the base link is always present.
                if (sub.Count() > 0)
                    overline.Add(sublink);
                if (sup.Count() > 0)
                    overline.Add(suplink);
                top.ReplaceWith(overline);
            }
        }

        /// <summary>
        /// Works like replace_overline but for uline, and always sets entity. The text comes from
        /// the first PatchClass.UNDERLINE_TYPE row whose second entry equals the line attribute,
        /// and it falls back to underline. The base becomes an upper link instead of under.
        /// </summary>
        public static void replace_underline(XDocument doc)	// patchclass
        {
            var unders = doc.Descendants("uline");
            foreach (var uline in unders.ToList())
            {
                var underline = new XElement("munit");
                underline.SetAttributeValue("entity", 1);
                // A missing line attribute compares as null, so it matches no row whose second
                // entry is set and the default is used.
                string[] u = PatchClass.UNDERLINE_TYPE.FirstOrDefault(row => row[1] == (string)uline.Attribute("line"));
                string val = "underline";
                if (u != null) {
                    val = u[0];
                }
                underline.Value = val;

                var main = uline.Elements("g").ElementAt(0).Elements().Where(tag => tag.Name != "br");
                var sub = uline.Elements("g").ElementAt(1).Elements().Where(tag => tag.Name != "br");
                var sup = uline.Elements("g").ElementAt(2).Elements().Where(tag => tag.Name != "br");

                var mainlink = new XElement("mlink");   // main
                mainlink.SetAttributeValue("type", "upper");
                mainlink.Add(main);
                var sublink = new XElement("mlink");   // sub
                sublink.SetAttributeValue("type", "rsub");
                sublink.Add(sub);
                var suplink = new XElement("mlink");   // sup
                suplink.SetAttributeValue("type", "rsup");
                suplink.Add(sup);

                underline.Add(mainlink);
                if (sub.Count() > 0)
                    underline.Add(sublink);
                if (sup.Count() > 0)
                    underline.Add(suplink);
                uline.ReplaceWith(underline);
            }
        }

        /// <summary>
        /// Moves the script of each msup or msub onto the element just before it, as an mlink of
        /// the given type, and unwraps what remains. For an msup holding mi x and an mrow with mn
        /// 2, the mn lands in an rsup mlink inside the mi, and that mi replaces the msup.
        /// </summary>
        public static void replace_subscript(string tagName, string type, XDocument doc)
        {
            bool isNs = true;
            var subscripts = doc.Descendants(ns + tagName);
            if (subscripts.Count() == 0) {
                subscripts = doc.Descendants(tagName);
                isNs = false;
            }
            foreach (var subscript in subscripts.ToList())
            {
                XElement word;
                if (isNs) {
                    // The last mrow is taken as the script, so the base must come before it; Last
                    // throws when there is no mrow child.
                    word = subscript.Elements(ns + "mrow").Last();
                }
                else {
                    word = subscript.Elements("mrow").Last();
                }
                // If the previous node is text or a comment, or the base is an empty mrow, the
                // continue leaves the script element unchanged. An mrow base passes the script on
                // to its first child element.
                var match = word.PreviousNode as XElement;
                if (match != null && match.Name.LocalName.Equals("mrow")) {
                    match = match.Elements().FirstOrDefault();
                }
                if (match == null) {
                    continue;
                }
                var link = new XElement("mlink");
                link.SetAttributeValue("type", type);
                link.Add(word.Elements());
                match.Add(link);
                word.Remove();
                subscript.ReplaceWith(subscript.Elements());
            }
        }

        /// <summary>
        /// Turns each msqrt into a big munit named sqrt whose under link holds the first mrow's
        /// children. When there is more than one bare-named mrow, the last mrow's children also go
        /// in as an lsup link placed before the under link.
        /// </summary>
        public static void replace_msqrt(XDocument doc)
        {
            bool isNs = true;
            var msqrts = doc.Descendants(ns + "msqrt");
            if (msqrts.Count() == 0) {
                msqrts = doc.Descendants("msqrt");
                isNs = false;
            }
            foreach (var msqrt in msqrts.ToList())
            {
                XElement sqrtDataset;
                if (isNs) {
                    sqrtDataset = msqrt.Element(ns + "mrow");
                }
                else {
                    sqrtDataset = msqrt.Element("mrow");
                }
                var sqrt = new XElement("munit");
                sqrt.SetAttributeValue("entity", 1);
                sqrt.SetAttributeValue("style", "big");
                sqrt.Value = "sqrt";
                if (msqrt.Elements("mrow").Count() > 1)
                {
                    var lsup = msqrt.Elements("mrow").Last().Elements();
                    var lsuplink = new XElement("mlink");   // mroot
                    lsuplink.SetAttributeValue("type", "lsup");
                    lsuplink.Add(lsup);
                    sqrt.Add(lsuplink);
                }
                var underlink = new XElement("mlink");   // under
                underlink.SetAttributeValue("type", "under");
                underlink.Add(sqrtDataset.Elements());
                sqrt.Add(underlink);
                msqrt.ReplaceWith(sqrt);
            }
        }

        /// <summary>
        /// Converts a root element into the same big sqrt munit from three g children. The second g
        /// becomes lsup and the first becomes under. The third becomes rsup, which is added like
        /// lsup only when its g has non-br content. The resulting link order is lsup, under, rsup.
        /// </summary>
        public static void replace_mroot(XDocument doc)
        {
            var mroots = doc.Descendants("root");
            foreach (var mroot in mroots.ToList())
            {
                var sqrt = new XElement("munit");
                sqrt.SetAttributeValue("entity", 1);
                sqrt.SetAttributeValue("style", "big");
                sqrt.Value = "sqrt";
                var lsup = mroot.Elements("g").ElementAt(1).Elements().Where(e => e.Name != "br");
                if (lsup.Count() > 0) {
                    var lsuplink = new XElement("mlink");   // mroot
                    lsuplink.SetAttributeValue("type", "lsup");
                    lsuplink.Add(lsup);
                    sqrt.Add(lsuplink);
                }
                var underOfDataset = mroot.Elements("g").ElementAt(0).Elements().Where(e => e.Name != "br");
                var underlink = new XElement("mlink");   // under
                underlink.SetAttributeValue("type", "under");
                underlink.Add(underOfDataset);
                sqrt.Add(underlink);
                var rsupOfDataset = mroot.Elements("g").ElementAt(2).Elements().Where(e => e.Name != "br");
                if (rsupOfDataset.Count() > 0)
                {
                    var rsuplink = new XElement("mlink");   // rsup
                    rsuplink.SetAttributeValue("type", "rsup");
                    rsuplink.Add(rsupOfDataset);
                    sqrt.Add(rsuplink);
                }
                mroot.ReplaceWith(sqrt);
            }
        }

        /// <summary>
        /// Fills up to four slots, rsub, rsup, lsub and lsup, from the mrow and mprescripts
        /// children in order, and attaches them to the first child as mlinks. An mprescripts seen
        /// before slot 2 leaves the slots before slot 2 empty without being consumed, and at slot 2
        /// it is skipped. The pass repeats because a nested mmultiscripts reaches the output only
        /// as a copy.
        /// </summary>
        public static void replace_mmultiscripts(XDocument doc)
        {
            var mmultiscripts_e = doc.Descendants("mmultiscripts");
            int run = 0;
            foreach (var mmultiscript in mmultiscripts_e.ToList())
            {
                mmultiscript.SetAttributeValue("x-comment", "value");
                var ret = mmultiscript.Elements().First();
                var mn_computed = mmultiscript.Elements().Where( t => t.Name.ToString() == "mrow" || t.Name.ToString() == "mprescripts");
                XElement[] mn = new XElement[4];
                int index = 0;
                // With an mi base and children a, b, mprescripts, c, d, the slots get a and b,
                // then the index jumps over mprescripts, so c and d follow. With children
                // mprescripts, c, d, slots 0 and 1 stay null and slots 2 and 3 get c and d.
                for (int i = 0; i < 4; i++ )
                {
                    if (index == mn_computed.Count()) {
                        break;
                    }
                    if (mn_computed.ElementAt(index).Name == "mprescripts")
                    {
                        if (i < 2) {
                            continue;
                        }
                        else if (i == 2) {
                            index++;
                        }
                    }
                    mn[i] = mn_computed.ElementAt(index);
                    index++;
                }

                string[] types = { "rsub", "rsup", "lsub", "lsup" };
                XElement[] res = new XElement[4];

                for (var j = 0; j < 4; j++)
                {
                    var child = mn[j];
                    if (child == null) {
                        continue;
                    }
                    // Slots whose mrow is empty or holds a none element get no link.
                    if (child.Elements().Count() == 0) {
                        continue;
                    }
                    if (child.Element("none") != null) {
                        continue;
                    }
                    var link = new XElement("mlink");
                    link.SetAttributeValue("type", types[j]);
                    link.Add(child.Elements());
                    res[j] = link;
                }
                // Links are appended in lsub, lsup, rsub, rsup order, after any content the base
                // already has.
                var order = new int[] { 2, 3, 0, 1 };
                for (var k = 0; k < 4; k++)
                {
                    if (res[order[k]] == null) {
                        continue;
                    }
                    if (res[order[k]].Elements().Count() == 0) {
                        continue;
                    }
                    ret.Add(res[order[k]]);
                }

                run++;
                // ret still belongs to mmultiscript, so a copy that carries the links replaces it.
                mmultiscript.ReplaceWith(ret);
            }
            if (run > 0)
                replace_mmultiscripts(doc);
        }

        /// <summary>
        /// This is a substring test, so any name containing sum or int counts. For example, a bs of
        /// %26sum; returns true, as does any text containing int.
        /// </summary>
        public static bool isbigSymbol(string name )
        {
            string[] tags = { "sum", "int" };
            if (tags.Any(tag => name.Contains(tag))) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds each tpbtm as a cn whose leading text is the bs attribute. The first g becomes
        /// an under link and the second an upper link, each only when it holds non-br content.
        /// x-big is set for sum- or int-like symbols. The new cn then goes through replace_cn,
        /// because the main cn pass has already run; replace_cn builds the munit from that text and
        /// copies over the mlink children.
        /// </summary>
        public static void replace_munderover(XDocument doc)
        {
            var tpbtms = doc.Descendants("tpbtm");
            foreach (var tpbtm in tpbtms.ToList())
            {
                var ret = new XElement("cn", tpbtm.Elements());
                var bs = (string)tpbtm.Attribute("bs");
                // AddFirst puts the bs text before the copied children, so getContent in
                // replace_cn reads it as the symbol.
                ret.AddFirst(bs);

                if (isbigSymbol(bs)) {
                    ret.SetAttributeValue("x-big", 1);
                }

                string[] types = { "under", "upper" };
                var gs = tpbtm.Elements("g");
                for (int i = 0; i < 2; i++)
                {
                    var child = gs.ElementAt(i);
                    if (child.Elements().Any(gch => gch.Name != "br"))
                    {
                        var link = new XElement("mlink", child.Elements().Where(gch => gch.Name != "br"));
                        link.SetAttributeValue("type", types[i]);
                        ret.Add(link);
                    }
                }
                tpbtm.ReplaceWith(ret);
            }
            replace_cn(doc);
        }

        /// <summary>
        /// Attaches the first mrow to the first child as an rsub link and the second mrow as an
        /// rsup link. A slot whose mrow holds a none element is skipped. The base gets the big
        /// style when its text looks like a sum or an integral.
        /// </summary>
        public static void replace_msubsup(XDocument doc)
        {
            var msubsups = doc.Descendants("msubsup");
            foreach (var msubsup in msubsups.ToList())
            {
                var ret = msubsup.Elements().First();
                var mrows = msubsup.Elements("mrow");
                // ret.Value joins all descendant text, so a base that already carries links is
                // judged on that combined text.
                if (isbigSymbol(ret.Value)) {
                    ret.SetAttributeValue("style", "big");
                }
                string[] types = { "rsub", "rsup" };
                for (int i = 0; i < 2; i++)
                {
                    if (mrows.ElementAt(i).Elements("none").Count() != 0) {
                        continue;
                    }
                    var link = new XElement("mlink");
                    link.SetAttributeValue("type", types[i]);
                    link.Add(mrows.ElementAt(i).Elements());
                    ret.Add(link);
                }
                msubsup.ReplaceWith(ret);
            }
        }

        /// <summary>
        /// Turns each btm into a munit whose text is the lookup of its bs attribute, with no
        /// category argument. The single g's non-br content becomes an under link.
        /// </summary>
        public static void replace_limunder(XDocument doc)
        {
            var btms = doc.Descendants("btm");
            foreach (var btm in btms.ToList())
            {
                var limunder = new XElement("munit");
                limunder.Value = CodeData.Instance().imlNodataionWithMathml(((string)btm.Attribute("bs")).Replace("%26amp;", "&"), null);
                if (limunder.Value.Count() > 1)
                    limunder.SetAttributeValue("entity", 1);
                var linkbtm = new XElement("mlink");
                linkbtm.SetAttributeValue("type", "under");
                var main = btm.Element("g").Elements().Where(tag => tag.Name != "br");
                linkbtm.Add(main);
                limunder.Add(linkbtm);
                btm.ReplaceWith(limunder);
            }
        }

        /// <summary>
        /// Rebuilds each int as a cn holding the bs text, with x-big always set. Limits from the
        /// first two g become rsub and rsup links, or under and upper links when bs contains dint.
        /// For example, with dint the first g becomes an under link. replace_cn then converts the
        /// new cn.
        /// </summary>
        public static void replace_int(XDocument doc)
        {
            var ints = doc.Descendants("int");
            foreach (var i in ints.ToList())
            {
                var ret = new XElement("cn", i.Elements());
                ret.AddFirst((string)i.Attribute("bs"));
                ret.SetAttributeValue("x-big", 1);
                string[] types = { "rsub", "rsup" };
                string[] types2 = { "under", "upper" };
                if (((string)i.Attribute("bs")).IndexOf("dint") > -1) {
                    types = types2;
                }
                var gs = i.Elements("g");
                for (int j = 0; j < types.Length; j++)
                {
                    var child = gs.ElementAt(j);
                    if (child.Elements().Any(gch => gch.Name != "br"))
                    {
                        var link = new XElement("mlink", child.Elements().Where(gch => gch.Name != "br"));
                        link.SetAttributeValue("type", types[j]);
                        ret.Add(link);
                    }
                }
                i.ReplaceWith(ret);
            }
            replace_cn(doc);
        }

        /// <summary>
        /// Collapses an mrow marked ciotype locked whose three child elements read int, cdots, int
        /// into one big munit named idotsint. Value includes descendant text, so an integral munit
        /// that already carries limit links fails the comparison and the mrow is kept.
        /// </summary>
        public static void replace_idotsint(XDocument doc)
        {
            var mrows = doc.Descendants("mrow");
            foreach (var mrow in mrows.ToList())
            {
                if ((string)mrow.Attribute("ciotype") != "locked") {
                    continue;
                }
                string[] ar = { "int", "cdots", "int" };
                if (mrow.Elements().Count() != 3)
                {
                    continue;
                }
                int eq = 0;
                for (int i = 0; i < 3; i++)
                {
                    if (mrow.Elements().ElementAt(i).Value == ar[i])
                    {
                        eq++;
                    }
                }
                if (eq != 3)
                {
                    continue;
                }
                var idotsint = new XElement("munit");
                idotsint.SetAttributeValue("entity", 1);
                idotsint.SetAttributeValue("style", "big");
                idotsint.Add("idotsint");
                mrow.ReplaceWith(idotsint);
            }
        }

        /// <summary>
        /// Builds an marray from a cmat. Cells are grouped into melem rows with a Tab munit between
        /// the cells of a row. The first two g become rsub and rsup links placed after the rows. A
        /// missing rowcount makes the int cast throw, and a rowcount of zero throws on the
        /// division.
        /// </summary>
        public static void replace_matrix(XDocument doc)
        {
            var cmats = doc.Descendants("cmat");
            foreach (var cmat in cmats.ToList())
            {
                var rowcount = (int)cmat.Attribute("rowcount");
                var gs = cmat.Elements("g");
                var gscript1 = gs.ElementAt(0);
                var gscript2 = gs.ElementAt(1);
                XElement gscript1link = null;
                XElement gscript2link = null;
                if (gscript1.Elements().Where(tag => tag.Name != "br").Count() > 0)
                {
                    gscript1link = new XElement("mlink", gscript1.Elements().Where(tag => tag.Name != "br"));
                    gscript1link.SetAttributeValue("type", "rsub");
                }
                if (gscript2.Elements().Where(tag => tag.Name != "br").Count() > 0)
                {
                    gscript2link = new XElement("mlink", gscript2.Elements().Where(tag => tag.Name != "br"));
                    gscript2link.SetAttributeValue("type", "rsup");
                }
                var matcell = new XElement("marray");
                int eqnum = 0;
                var eqnums = cmat.Elements("cmatcell").Count();
                var ele = new XElement("melem");
                foreach (var cmatcell in cmat.Elements("cmatcell"))
                {
                    eqnum++;
                    // Only cells with more than one child element add content. A cell with a
                    // single child adds nothing but still takes its position and its separator.
                    if (cmatcell.Elements().Count() > 1) {
                        ele.Add(cmatcell.Elements().Where(tag => tag.Name != "br"));
                    }
                    // For example, 6 cells with rowcount 2 give 6 / 2 = 3. Cells 1 and 2 are each
                    // followed by Tab and cell 3 closes the row, which yields two melem rows of
                    // the form c1 Tab c2 Tab c3.
                    if (eqnums / rowcount == eqnum)
                    {
                        matcell.Add(ele);
                        eqnum = 0;
                        ele = new XElement("melem");
                    }
                    else
                    {
                        var tab = new XElement("munit");
                        tab.SetAttributeValue("entity", 1);
                        tab.Value = "Tab";
                        ele.Add(tab);
                    }
                }
                var openBracket = PatchClass.imlxArrayBorderTypeWithMathml((string)cmat.Attribute("openbracket"));
                var closeBracket = PatchClass.imlxArrayBorderTypeWithMathml((string)cmat.Attribute("closebracket"));
                string rightpar = null;
                // rightpar is written only when the closing bracket is not empty and differs from
                // the opening one. A null value makes SetAttributeValue add nothing.
                if (closeBracket != "empty" && closeBracket != openBracket)
                    rightpar = closeBracket;
                matcell.SetAttributeValue("type", openBracket);
                matcell.SetAttributeValue("rightpar", rightpar);
                // Add ignores null, so script links that were never built are left out.
                matcell.Add(gscript1link);
                matcell.Add(gscript2link);
                cmat.ReplaceWith(matcell);
            }
        }

        /// <summary>
        /// For copen and cclose, each cmatcell becomes its own melem row with no Tab separators.
        /// Unlike replace_matrix, both bracket values are always written, as type and rightpar, and
        /// no script links are read.
        /// </summary>
        public static void replace_matrix_harf(XDocument doc)
        {
            var cns = doc.Descendants().Where(tag => tag.Name == "copen" || tag.Name == "cclose");
            foreach (var cn in cns.ToList())
            {
                var matcell = new XElement("marray");
                foreach (var cmatcell in cn.Elements("cmatcell"))
                {
                    var tmpele = new XElement("melem");
                    tmpele.Add(cmatcell.Elements().Where(tag => tag.Name != "br"));
                    matcell.Add(tmpele);
                }
                var openBracket = PatchClass.imlxArrayBorderTypeWithMathml((string)cn.Attribute("openbracket"));
                var closeBracket = PatchClass.imlxArrayBorderTypeWithMathml((string)cn.Attribute("closebracket"));
                matcell.SetAttributeValue("type", openBracket);
                matcell.SetAttributeValue("rightpar", closeBracket);
                cn.ReplaceWith(matcell);
            }
        }

        /// <summary>
        /// Replaces each chemc whose text contains chembond with a munit named by the first
        /// PatchClass.BONDS_STYLES row whose second entry equals that text with %26amp; turned back
        /// into &amp;. It defaults to SingleBond when no row matches. Other chemc elements are not
        /// touched here.
        /// </summary>
        public static void replace_chem_bonds(XDocument doc)
        {
            var chems = doc.Descendants("chemc").Where(tag => tag.Value.IndexOf("chembond") > -1);
            foreach (var chemc in chems.ToList())
            {
                string[] bs = PatchClass.BONDS_STYLES.FirstOrDefault(row => row[1] == chemc.Value.Replace("%26amp;", "&"));
                string val = "SingleBond";
                if (bs != null)
                {
                    val = bs[0];
                }
                var bond = new XElement("munit", val);
                bond.SetAttributeValue("entity", 1);

                chemc.ReplaceWith(bond);
            }
        }

        public static void replace_chem_posattributes(XDocument doc)
        {
            // This matches a "cn" whose text is exactly "o-", "m-" or "p-" and splits it into the
            // letter and a hyphen unit.
            var cns = doc.Descendants("cn").Where(tag => tag.Value == "o-" || tag.Value == "m-" || tag.Value == "p-");
            foreach (var cn in cns.ToList())
            {
                // temp only collects the two units; ReplaceWith inserts copies of them in the cn's
                // place as siblings. This runs before replace_cn, which would otherwise turn the
                // cn into a single munit.
                var ret = new XElement("temp");
                var char1 = new XElement("munit", cn.Value.First());
                var hyphen = new XElement("munit", "hyphen");
                hyphen.SetAttributeValue("entity", 1);

                ret.Add(char1);
                ret.Add(hyphen);

                cn.ReplaceWith(ret.Elements());
            }
        }

        /// <summary>
        /// As the final pass, each math wrapper becomes an mblock holding its converted children.
        /// The chemical mark set by wrap_to_mathblock is kept as the type attribute.
        /// </summary>
        public static void replace_math(XDocument doc)
        {
            var maths = doc.Descendants("math");
            foreach (var math in maths.ToList())
            {
                // 0206 wrap mblock
                var ret = new XElement("mblock");
                ret.Add(math.Elements());
                // もしchemicalならtypeを入れる
                if ((string)math.Attribute("ciotype") == "chemical") {
                    ret.SetAttributeValue("type", "chemical");
                }
                math.ReplaceWith(ret);
            }
        }
    }
}
