/*
 * Rewrites an XML tree of mblock, munit, mlink, marray and melem elements in place into another
 * element set (cn, g, br, frac, root, cmat, copen, cclose, uline, chemc, tpbtm, int, top, btm).
 * convert(XDocument, bool) runs the passes in a fixed order: an optional split of blocks, the
 * chemical rewrites, span unwrapping, then structural passes that move each mlink's content into
 * numbered pre-g elements and tag the owning munit with x-type. replace_munit then reads those
 * pre-g indexes and x-type values to build the final blocks, and replace_mblock stamps nt
 * attributes and unwraps the blocks. An "&" that must survive into the output is written as "%26"
 * and restored by convert(string).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace ImlxCioConverter
{
    /// <summary>
    /// mathmlとイメージブロックのパッチ当て用
    /// </summary>
    public class MblockToMathml
    {
        /// <summary>
        ///  Mblock to MathmlのGUI用
        /// </summary>
        public static string convert(string mblock)
        {
            // Parse fails on input that is not well-formed XML, so callers get an exception rather
            // than a partial result.
            XDocument document = XDocument.Parse(mblock);
            convert(document);
            // Restores every "%26" written by the passes to "&", so an attribute holding "%26amp;"
            // leaves as "&amp;". It also strips the empty default-namespace declarations that
            // serialization can add to new elements.
            return document.ToString().Replace("%26", "&").Replace(" xmlns=\"\"", string.Empty);
        }

        /// <summary>
        /// Same as the three-argument overload with cioMode on, so blocks are split first.
        /// </summary>
        public static void convert(XDocument document)
        {
            convert(document, true);
        }

        public static void convert(XDocument document, bool cioMode)
        {
            // Splitting first leaves each block holding a single child, so later passes see one
            // unit per block.
            if (cioMode == true)
            {
            split_mblock(document);
            }

            // The chemical passes run before unwrap_span because replace_chem_posattributes finds
            // the hyphen through the element that follows the munit's parent, and that grouping
            // must still be in place.
            replace_chembonds(document);
            replace_chem_posattributes(document);
            unwrap_span(document);

            // replace_sqrt runs before the subscript passes, so the lsup and rsup of a root are
            // taken into its own g slots rather than into pre-g elements.
            replace_sqrt(document);
            // Runs before replace_subscripts, which skips style="big" parents; the rsub and rsup
            // of those parents are consumed here as indexes 0 and 1.
            replace_rsub_rsup(document);
            // replace_underline and replace_overline both come before replace_under_upper, which
            // then skips "underline" bases and no longer sees the under links that
            // replace_overline removed.
            replace_underline(document);
            replace_overline(document);
            replace_marray(document);
            replace_marray_harf(document);
            // The rsub, rsup, lsub and lsup links left at this point become pre-g indexes 0 to 3.
            replace_subscripts(document);
            replace_limitunder(document);
            replace_under_upper(document);
            replace_frac(document);

            // replace_munit reads the pre-g and x-type markers set by every earlier pass, so it
            // has to run after all of them.
            replace_munit(document);
            replace_mblock(document);
        }

        /// <summary>
        /// Strips line feeds, spaces, carriage returns and tabs, so a munit's first node can be
        /// compared with names such as "frac" regardless of layout whitespace.
        /// </summary>
        public static string removeSpaces(string value)
        {
            return value.Replace("\n", string.Empty)
                .Replace(" ", string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\t", string.Empty);
        }

        /// <summary>
        /// mblockの最上位にあるspanを取る
        /// 変換の際に必要になるため
        /// </summary>
        /// <param name="doc"></param>
        public static void unwrap_span(XDocument doc)
        {

            // Every span under a block is replaced by its child elements, and any bare text
            // directly inside a span is dropped. Spans are taken in reverse document order, so an
            // inner span is unwrapped before the outer span moves its children.
            IEnumerable<XElement> list = doc.Descendants("mblock");
            foreach (XElement imageBlock in list.ToList())
            {
                //mblock配下の全てのspanに対して実行

                IEnumerable<XElement> spans = imageBlock.Descendants("span");
                foreach (XElement span in spans.Reverse().ToList())
                {
                    // Adding elements that already have a parent copies them, so the span's
                    // children are copied into its place. That is why inner spans go first.
                    span.ReplaceWith(span.Elements());
                }
            }
        }

        /// <summary>
        /// 縦組暗文字などを含むmblockを分割する。各mblock中で一種類のmunitのみという状態になる。
        /// </summary>
        /// <param name="doc"></param>
        public static void split_mblock(XDocument doc)
        {
            //step1 全てのmblockの最も外側に分割の識別属性x-split="1"を付ける。

            foreach (XElement imageBlock in doc.Descendants("mblock").ToList())
            {
                // The marker means "block present before splitting". Blocks created in step 2 lack
                // it, so the step-2 check skips them.
                imageBlock.SetAttributeValue("x-split", 1);
            }

            //step2 x-split属性のあるmblockを探し、配下の要素が一個以下になるまで分割を行う。
            foreach (XElement imageBlock in doc.Descendants("mblock").ToList())
            {
                // The step-2 list is taken before splitting begins. New wrapper blocks are never
                // in it, and any that were would fail this check.
                if (imageBlock.Attribute("x-split") == null) continue;
                // A block with exactly one child is already split. A block with no children passes
                // this check, finds nothing to wrap, and is then replaced by nothing, so it
                // disappears.
                if (imageBlock.Elements().Count() == 1) continue;

                // Example: a block with children A, B and C becomes three sibling blocks holding
                // A, B and C. Only type="chemical" is carried over; the original block's other
                // attributes are dropped.
                foreach (XElement childElement in imageBlock.Elements().ToList())
                {
                    XElement newOne = new XElement("mblock");

                    //ケミカルフォントの場合だけ、ケミカルフォント必須の縦組み文字対策で新しいmblockにその印をつける。
                    if ((String)imageBlock.Attribute("type") == "chemical")
                    {
                        newOne.SetAttributeValue("type", "chemical");
                    }

                    // Adding the attached child copies it into the new block, and the next line
                    // swaps the original child for that block.
                    newOne.Add(childElement);
                    childElement.ReplaceWith(newOne);
                }
                // The old block is replaced by its wrapper blocks, which removes the outer level.
                imageBlock.ReplaceWith(imageBlock.Elements());
            }

            //step3 x-split属性をもとに戻す
            foreach (XElement e in doc.Descendants("mblock").Where(mb => mb.Attribute("x-split") != null).ToList())
            {
                // Blocks that were not split, for example those with one child, still carry the
                // marker and are cleaned here.
                e.SetAttributeValue("x-split", null);
            }
        }

        /// <summary>
        /// 上付き下付きを含むブロックを扱えるか
        /// </summary>
        /// <param name="doc"></param>
        public static void replace_subscripts(XDocument doc)
        {
            // Only mlinks whose parent has at least one rsub, rsup, lsub or lsup child are
            // converted. The other mlinks get an x-comment and stay for later passes.
            IEnumerable<XElement> links = doc.Descendants("mlink");

            int flag = 0;

            foreach (XElement link in links.ToList())
            {
                XElement parent = link.Parent;

                // Once a sibling link has turned all of a parent's scripts into pre-g elements,
                // the parent's other script links in this list are detached and end here.
                if (parent == null)
                {
                    link.SetAttributeValue("x-comment", "null-parent");

                    continue;
                }

                //大型演算子の場合は特殊な処理をするので無視する。
                if ((String)parent.Attribute("style") == "big") continue;

                // The search covers all of the parent's child elements, so the current link and
                // any sibling script of the same parent are found together.
                XElement rsup = parent.Elements().FirstOrDefault((link2) => ((string)link2.Attribute("type") == "rsup"));

                XElement rsub = parent.Elements().FirstOrDefault((link2) => ((string)link2.Attribute("type") == "rsub"));

                XElement lsup = parent.Elements().FirstOrDefault((link2) => ((string)link2.Attribute("type") == "lsup"));

                XElement lsub = parent.Elements().FirstOrDefault((link2) => ((string)link2.Attribute("type") == "lsub"));

                // An under or upper link with no script siblings stays as it is for the later
                // under/upper passes.
                if (rsup == null && rsub == null && lsup == null && lsub == null)
                {
                    link.SetAttributeValue("x-comment", "no-subscript");

                    continue;
                }

                // The array order fixes the index values: rsub is 0, rsup is 1, lsub is 2 and lsup
                // is 3. replace_munit builds four g slots for a cn in this order.
                XElement[] subscripts = { rsub, rsup, lsub, lsup };
                flag++;

                // Example: a parent with only rsup ends with pre-g index 1 holding the rsup
                // content, plus empty pre-g elements for 0, 2 and 3 added at the end.
                for (int i = 0; i < 4; i++)
                {
                    if (subscripts[i] != null)
                    {
                        XElement newOne = new XElement("pre-g");
                        newOne.SetAttributeValue("index", i);
                        newOne.Add(subscripts[i].Elements());
                        subscripts[i].ReplaceWith(newOne);
                    }
                    else
                    {
                        //空の項を追加してパラメータにindexを加算しなくてもいいようにする。
                        XElement newOne = new XElement("pre-g");
                        newOne.SetAttributeValue("index", i);
                        // Every index from 0 to 3 then exists, so replace_munit can fetch each
                        // slot by number.
                        parent.Add(newOne);
                    }
                }
            }

            // Script content is copied into the new pre-g, so scripts nested in it appear only as
            // copies. Another pass handles those copies and stops once a pass finds no script
            // siblings.
            if (flag > 0) replace_subscripts(doc);
        }

        public static void replace_rsub_rsup(XDocument doc)
        {
            IEnumerable<XElement> links = doc.Descendants("mlink");

            foreach (XElement link in links.ToList())
            {
                // Reads the type value directly, so every mlink is expected to carry a type
                // attribute.
                if (!link.Attribute("type").Value.Equals("rsub") && !link.Attribute("type").Value.Equals("rsup"))
                {
                    continue;
                }

                // A link removed earlier in this loop as the partner of an earlier link has no
                // parent and is skipped here.
                XElement imageBlock = link.Parent;
                if (imageBlock == null)
                {
                    continue;
                }

                // Only big-operator parents are handled here; replace_subscripts skips them later.
                if ((String)imageBlock.Attribute("style") != "big")
                {
                    continue;
                }

                XElement rsub = null;
                XElement rsup = null;

                if ((String)link.Attribute("type") == "rsub")
                {
                    rsub = link;
                }
                else
                {
                    rsup = link;
                }

                // Only the immediately following sibling is checked for a partner. Example: rsup
                // followed by rsub fills both slots, while rsup, under, rsub finds only the rsup.
                IEnumerable<XElement> nextElements = link.ElementsAfterSelf();
                if (nextElements.Count() != 0)
                {
                    XElement nextElement = nextElements.First();
                    if ((String)nextElement.Attribute("type") == "rsub")
                    {
                        rsub = nextElement;
                    }
                    else if ((String)nextElement.Attribute("type") == "rsup")
                    {
                        rsup = nextElement;
                    }
                }

                // Both pre-g elements are always added, even when one is empty, because an int
                // block in replace_munit reads exactly indexes 0 and 1.
                XElement pre_g_down = new XElement("pre-g"); 
                if(rsub!=null)
                {
                    pre_g_down.Add(rsub.Elements());                
                    rsub.Remove();
                }
                pre_g_down.SetAttributeValue("index", 0);

                XElement pre_g_up = new XElement("pre-g"); 
                if(rsup!=null)
                {
                     pre_g_up.Add(rsup.Elements());
                    rsup.Remove();
                }
                pre_g_up.SetAttributeValue("index", 1);

                // Moved rsub content ends up in slot 0 and rsup content in slot 1.
                imageBlock.Add(pre_g_down);
                imageBlock.Add(pre_g_up);

                // This x-type makes replace_munit build an int block; it also sets this value when
                // a symbol's text contains "int;" or "Int;".
                imageBlock.SetAttributeValue("x-type", "int");
            }
        }

        /// <summary>
        /// Under functionに下げ部分記号文字をつける
        /// 縦組みも含む
        /// </summary>
        /// <param name="doc"></param>
        public static void replace_limitunder(XDocument doc)
        {
            // Attaches an under link to the base only when the base's text is listed in
            // PatchClass.BOTTOM_FUNCTION.
            IEnumerable<XElement> blockTypeLinks = doc.Descendants("mlink")
                .Where(tag => ((String)tag.Attribute("type") == "under"));

            foreach (XElement currentBlockTypeLink in blockTypeLinks.ToList())
            {
                XElement parentElement = currentBlockTypeLink.Parent;
                // The base name is the munit's first node with whitespace removed, usually its
                // text.
                String iml = removeSpaces(parentElement.Nodes().First().ToString());
                // Skips the link unless the name exactly matches a table entry.
                if (PatchClass.BOTTOM_FUNCTION.All((name) => { return name != iml; }))
                {
                    continue;
                }

                // replace_munit turns this into a btm block with one g slot, index 0.
                parentElement.SetAttributeValue("x-type", "btm");
                XElement pre_g_down = new XElement("pre-g");
                pre_g_down.SetAttributeValue("index", 0);
                // Nodes are taken rather than Elements, so text directly inside the link is kept.
                pre_g_down.Add(currentBlockTypeLink.Nodes());
                parentElement.Add(pre_g_down);

                // The under link is removed, so replace_under_upper no longer sees it on this
                // base.
                currentBlockTypeLink.Remove();
            }
        }

        /// <summary>
        /// Wraps each base of CodeData category "42" that has an under link in a mover element:
        /// first an mrow holding the link's content, then the base marked x-locked.
        /// </summary>
        public static void replcae_accent(XDocument doc)
        {
            IEnumerable<XElement> blockTypeLinks = doc.Descendants("mlink")
                .Where((tag) => ((String)tag.Attribute("type") == "under"));
            foreach (XElement currentBlockTypeLink in blockTypeLinks.ToList())
            {
                XElement parentElement = currentBlockTypeLink.Parent;
                String iml = removeSpaces(parentElement.Nodes().First().ToString());
                // Bases outside category "42" are left untouched.
                if (CodeData.Instance().IsEqualCategoryOfImlNotation(iml, "42") == false)
                {
                    continue;
                }

                XElement mover = new XElement("mover");
                mover.SetAttributeValue("accent", "true");

                // munderに入る要素を下げ部用のmrow表に入れる
                XElement under = new XElement("mrow");
                // The link content is copied into the mrow before the link is removed.
                under.Add(currentBlockTypeLink.Elements());
                currentBlockTypeLink.Remove();

                mover.Add(under);

                parentElement.SetAttributeValue("x-locked", "locked");
                // The base is still attached here, so adding it copies it into mover, and the next
                // line puts mover in the original's place.
                mover.Add(parentElement);
                parentElement.ReplaceWith(mover);
            }
        }

        /// <summary>
        /// For a base of CodeData category "42" with an under link, moves the under content and the
        /// base's rsub and rsup into pre-g indexes 0, 1 and 2 and tags the base x-type "top".
        /// </summary>
        public static void replace_overline(XDocument doc)
        {
            List<XElement> blockTypeLinks = doc.Descendants("mlink")
                .Where((tag) => ((String)tag.Attribute("type") == "under")).ToList();

            foreach (XElement currentBlockTypeLink in blockTypeLinks)
            {
                XElement parentElement = currentBlockTypeLink.Parent;
                String iml = removeSpaces(parentElement.Nodes().First().ToString());
                // The category test is the same one replcae_accent uses.
                if (CodeData.Instance().IsEqualCategoryOfImlNotation(iml, "42") == false)
                {
                    continue;
                }

                XElement pre_g_up = new XElement("pre-g");
                pre_g_up.SetAttributeValue("index", 0);
                XElement pre_g_left = new XElement("pre-g");
                pre_g_left.SetAttributeValue("index", 1);
                XElement pre_g_rigth = new XElement("pre-g");
                pre_g_rigth.SetAttributeValue("index", 2);

                // Index 0 gets the under link's nodes, including bare text.
                pre_g_up.Add(currentBlockTypeLink.Nodes());
                // The scripts are looked up among direct children. Indexes 1 and 2 hold rsub and
                // rsup in that order.
                XElement downscript = parentElement.Elements("mlink").FirstOrDefault((tag) => ((String)tag.Attribute("type") == "rsub"));
                XElement upscript = parentElement.Elements("mlink").FirstOrDefault((tag) => ((String)tag.Attribute("type") == "rsup"));
                if (downscript != null)
                {
                    pre_g_left.Add(downscript.Nodes());
                }
                if (upscript != null)
                {
                    pre_g_rigth.Add(upscript.Nodes());
                }

                // All three slots are always added, even when empty, because a top block in
                // replace_munit reads indexes 0 to 2.
                parentElement.Add(pre_g_up);
                parentElement.Add(pre_g_left);
                parentElement.Add(pre_g_rigth);
                parentElement.SetAttributeValue("x-type", "top");
                // The consumed links are removed, so replace_under_upper and replace_subscripts do
                // not handle them again.
                currentBlockTypeLink.Remove();
                if (downscript != null)
                {
                    downscript.Remove();
                }
                if (upscript != null)
                {
                    upscript.Remove();
                }
            }
        }

        /// <summary>
        /// For an upper link whose base text contains "underline", replaces the entire base with a
        /// uline element that has three g parts: the upper content, then the rsub content, then the
        /// rsup content, each ending in br.
        /// </summary>
        public static void replace_underline(XDocument doc)
        {
            IEnumerable<XElement> blockTypeLinks = doc.Descendants("mlink")
                .Where((tag) => ((String)tag.Attribute("type") == "upper"));

            foreach (XElement currentBlockTypeLink in blockTypeLinks.ToList())
            {
                XElement parentElement = currentBlockTypeLink.Parent;

                string iml = removeSpaces(parentElement.Nodes().First().ToString());
                // A substring test, so any base whose text contains "underline" qualifies.
                if (iml.IndexOf("underline") == -1) continue;

                XElement gup = new XElement("g");
                XElement gleft = new XElement("g");
                XElement grigth = new XElement("g");

                // The upper link's content is copied rather than moved, but the whole base is
                // replaced below, so nothing stays behind.
                gup.Add(currentBlockTypeLink.Nodes());
                gup.Add(new XElement("br"));

                // Scripts are looked up only among the base's direct mlink children.
                XElement downscript = parentElement.Elements("mlink").FirstOrDefault((tag) => ((String)tag.Attribute("type") == "rsub"));

                XElement upscript = parentElement.Elements("mlink").FirstOrDefault((tag) => ((String)tag.Attribute("type") == "rsup"));


                // A missing script still produces a g that holds only br.
                if (downscript != null)
                {
                    gleft.Add(downscript.Nodes());
                }
                if (upscript != null)
                {
                    grigth.Add(upscript.Nodes());
                }

                gleft.Add(new XElement("br"));
                grigth.Add(new XElement("br"));

                XElement uline = new XElement("uline");
                String under_bar = "&UnderBar;";
                // The entity text is stored as attribute text. On serialization "&" is escaped to
                // "&amp;", and the final step in convert(string) turns "%26" back into "&" but
                // does not unescape this.
                uline.SetAttributeValue("line", under_bar);

                uline.Add(gup);
                uline.Add(gleft);
                uline.Add(grigth);

                // The base's own text is dropped; only the uline line attribute represents the
                // mark.
                parentElement.ReplaceWith(uline);
            }
        }

        /// <summary>
        /// Pairs each under link with the first later sibling upper link, or the reverse, and moves
        /// them into pre-g slots so replace_munit builds a tpbtm block with two g slots.
        /// </summary>
        public static void replace_under_upper(XDocument doc)
        {
            IEnumerable<XElement> blockTypeLinks = doc.Descendants("mlink")
                .Where((tag) => ((String)tag.Attribute("type") == "under") || ((String)tag.Attribute("type") == "upper"));

            foreach (XElement currentBlockTypeLink in blockTypeLinks.ToList())
            {
                XElement currentLimitUnderElement = null;
                XElement currentLimitOverElement = null;

                // Whichever link of a pair comes first in document order is processed. It removes
                // its partner, which then has no parent and is skipped below.
                if ((String)currentBlockTypeLink.Attribute("type") == "upper")
                {
                    currentLimitOverElement = currentBlockTypeLink;

                    currentLimitUnderElement = currentBlockTypeLink.ElementsAfterSelf()
                        .FirstOrDefault((tag) => ((String)tag.Attribute("type") == "under"));
                }
                else if ((String)currentBlockTypeLink.Attribute("type") == "under")
                {
                    currentLimitUnderElement = currentBlockTypeLink;

                    currentLimitOverElement = currentBlockTypeLink.ElementsAfterSelf()
                        .FirstOrDefault((tag) => ((String)tag.Attribute("type") == "upper"));
                }

                XElement parentElement = currentBlockTypeLink.Parent;
                // Links already removed as the partner of an earlier link end here.
                if (parentElement == null) continue;

                // Bases named exactly frac, vec, lim or sqrt keep their under and upper links for
                // their own passes.
                string[] jugdeType = { "frac", "vec", "lim", "sqrt" };

                string baseName = removeSpaces(parentElement.Nodes().First().ToString());

                if (jugdeType.Where((tag) => (tag == baseName)).Count() > 0)
                {
                    continue;
                }

                // Underline bases are turned into uline by replace_underline, which runs earlier.
                if (baseName.IndexOf("underline") != -1) continue;

                XElement pre_g_up = new XElement("pre-g");
                XElement pre_g_down = new XElement("pre-g");

                if (currentLimitUnderElement != null)
                {
                    // A detached link still holds its children, so its content can be read after
                    // Remove.
                    currentLimitUnderElement.Remove();
                    // Index 0 gets the under content and index 1 the upper content, whatever the
                    // variable names suggest.
                    pre_g_up.Add(currentLimitUnderElement.Elements());
                }

                if (currentLimitOverElement != null)
                {
                    currentLimitOverElement.Remove();
                    pre_g_down.Add(currentLimitOverElement.Elements());
                }

                // Both attributes are set even when only one of the two links exists; the missing
                // slot becomes an empty pre-g.
                parentElement.SetAttributeValue("x-movablelimits", "false");
                parentElement.SetAttributeValue("x-type", "tpbtm");

                pre_g_up.SetAttributeValue("index", 0);
                pre_g_down.SetAttributeValue("index", 1);

                parentElement.Add(pre_g_up);
                parentElement.Add(pre_g_down);
            }
        }

        /// <summary>
        /// For each mlink of typeName, wraps the link's base in a newTagName element that holds a
        /// copy of the base followed by an mrow of the link's content.
        /// </summary>
        public static void replace_mlink_rsup(String typeName, String newTagName, XDocument doc)
        {
            IEnumerable<XElement> blockTypeLinks = doc.Descendants("mlink");

            foreach (XElement currentBlockTypeLink in blockTypeLinks.ToList())
            {
                if (!currentBlockTypeLink.Attribute("type").Value.Equals(typeName))
                {
                    continue;
                }

                XElement parentElement = currentBlockTypeLink.Parent;
                // Enumerated lazily, when added to the mrow below; the detached link still owns
                // the children at that point.
                IEnumerable<XElement> childElements = currentBlockTypeLink.Elements();

                // The link is removed first, so the base copied next no longer contains it.
                currentBlockTypeLink.Remove();

                XElement newFracElement = new XElement(newTagName);
                newFracElement.Add(parentElement);

                XElement rsupRow = new XElement("mrow");
                rsupRow.Add(childElements);

                newFracElement.Add(rsupRow);

                // The original base is swapped for the wrapper, which holds its copy.
                parentElement.ReplaceWith(newFracElement);
            }
        }

        /// <summary>
        /// frac（/）の置き換え
        /// </summary>
        /// <param name="doc"></param>
        public static void replace_frac(XDocument doc)
        {
            // Replaces each munit whose text is "frac" with a frac element whose numerator is the
            // first mlink's content and whose denominator is the last mlink's content, each in a g
            // ending in br.
            IEnumerable<XElement> funcUnits = doc.Descendants("munit");

            int flag = 0;

            foreach (XElement munit in funcUnits.ToList())
            {
                // An empty munit has no first node to read, so it is skipped.
                if (munit.Nodes().Count() == 0) continue;
                if (removeSpaces(munit.Nodes().First().ToString()) != "frac") continue;

                XElement newMFrac = new XElement("frac");

                XElement numeratorFunction = new XElement("g");
                // Requires at least one mlink. With a single mlink, the first and last are the
                // same, so its content fills both parts.
                numeratorFunction.Add(munit.Elements("mlink").First().Elements());
                numeratorFunction.Add(new XElement("br"));

                XElement denominatorFunction = new XElement("g");
                denominatorFunction.Add(munit.Elements("mlink").Last().Elements());
                denominatorFunction.Add(new XElement("br"));

                newMFrac.Add(numeratorFunction);
                newMFrac.Add(denominatorFunction);

                // The child content was copied into the new parts, so a frac nested inside is
                // still an unconverted munit in the document.
                munit.ReplaceWith(newMFrac);

                flag++;
            }

            // Those nested copies are converted by another pass, which repeats until a pass finds
            // no "frac" munit.
            if (flag > 0) replace_frac(doc);
        }

        /// <summary>
        /// Replaces each "sqrt" munit with a root element holding three g parts in this order: the
        /// under content (the radicand), the lsup content (the index) and the rsup content.
        /// </summary>
        public static void replace_sqrt(XDocument doc)
        {
            IEnumerable<XElement> funcUnits = doc.Descendants("munit");
            int flag = 0;

            foreach (XElement munit in funcUnits.ToList())
            {
                if (munit.Nodes().Count() == 0) continue;
                if (removeSpaces(munit.Nodes().First().ToString()) != "sqrt") continue;

                XElement newMSqrt = new XElement("root");

                // The under link is required, because its Elements are read without a null check.
                XElement underBlock = munit.Elements().FirstOrDefault((elm) => elm.Name == "mlink" && (string)elm.Attribute("type") == "under");
                XElement newUnder = new XElement("g", underBlock.Elements());
                newUnder.Add(new XElement("br"));
                newMSqrt.Add(newUnder);

                // This lookup reads type via .Value, so every mlink in a sqrt munit needs a type
                // attribute.
                XElement lsupBlock = munit.Elements().FirstOrDefault((elm) => elm.Name == "mlink" && elm.Attribute("type").Value == "lsup");
                XElement newLsup = new XElement("g");
                if (lsupBlock != null)
                {
                    newLsup.Add(lsupBlock.Elements());
                }
                newLsup.Add(new XElement("br"));
                newMSqrt.Add(newLsup);

                // A missing lsup or rsup still yields a g holding only br, so the root always has
                // three parts.
                XElement rsupBlock = munit.Elements().FirstOrDefault((elm) => elm.Name == "mlink" && (string)elm.Attribute("type") == "rsup");
                XElement newRsup = new XElement("g");
                if (rsupBlock != null)
                {
                    newRsup.Add(rsupBlock.Elements());
                }

                newRsup.Add(new XElement("br"));
                newMSqrt.Add(newRsup);

                // Content was copied into the new parts, so a nested sqrt stays as a copy for the
                // recursive pass below.
                munit.ReplaceWith(newMSqrt);

                flag++;
            }
            // Stops once a pass converts nothing.
            if (flag > 0) replace_sqrt(doc);
        }

        /// <summary>
        /// 配列の置き換え
        /// </summary>
        /// <param name="doc"></param>
        public static void replace_marray(XDocument doc)
        {
            // Converts full arrays into a cmat element. Arrays typed "empty", or with rightpar
            // "empty", are left for replace_marray_harf.
            IEnumerable<XElement> marrays = doc.Descendants("marray");
            List<XElement> existedMArrays = marrays.ToList();
            foreach (XElement marray in existedMArrays)
            {
                // By C# precedence, the && binds first, so either "empty" test alone causes a
                // skip.
                if ((String)marray.Attribute("type") == "empty" || marray.Attribute("rightpar") != null && (String)marray.Attribute("rightpar") == "empty") continue;
                int rowCount = 0;
                int colums = 0;

                XElement allCells = new XElement("cells");

                IEnumerable<XElement> melems = marray.Elements("melem");

                // Each melem is one row, and rowCount ends up equal to the number of melem
                // children.
                foreach (XElement melem in melems.ToList())
                {
                    rowCount++;

                    XElement th = new XElement("cmatcell");
                    foreach (XElement child in melem.Elements().ToList())
                    {
                        //marrayの区切り文字をmatの区切り文字へ変換
                        if (child.Value == "Tab")
                        {
                            // A child whose text is "Tab" closes the current cell and opens a new
                            // one. Example: a row with children a, Tab, b yields cells [a, br] and
                            // [b, br].
                            colums++;
                            th.Add(new XElement("br"));
                            allCells.Add(th);
                            th = new XElement("cmatcell");
                            continue;
                        }
                        // The child is copied into the cell; the original array is replaced
                        // afterwards.
                        th.Add(child);
                    }
                    // The last cell of each row is closed after the loop, so every row yields one
                    // cell more than its Tab count.
                    colums++;
                    th.Add(new XElement("br"));
                    allCells.Add(th);
                }
                string openingBracket = string.Empty;
                string closingBracket = string.Empty;

                // Finds the first ARRAY_BORDER_TYPE row whose middle entry equals the array's
                // type; entry 0 is the opening bracket and entry 2 the closing one.
                String[] borderType = PatchClass.ARRAY_BORDER_TYPE.FirstOrDefault((r) => { return (r[1] == (string)marray.Attribute("type")); });

                if (borderType == null || borderType.Count() == 0)
                {
                    openingBracket = "[";
                    closingBracket = "]";
                }
                else
                {
                    // "&" is written as "%26", so entity text in attribute values is not escaped
                    // on serialization; convert(string) turns it back.
                    openingBracket = borderType[0].Replace("&", "%26");
                    closingBracket = borderType[2].Replace("&", "%26");
                }

                // A rightpar attribute replaces only the closing bracket, and "]" is used when it
                // has no table row.
                if (marray.Attribute("rightpar") != null)
                {
                    String[] borderTypeRightpar = PatchClass.ARRAY_BORDER_TYPE.FirstOrDefault((r) => { return (r[1] == (string)(marray.Attribute("rightpar"))); });
                    if (borderTypeRightpar == null || borderTypeRightpar.Count() == 0)
                    {
                        closingBracket = "]";
                    }
                    else
                    {
                        closingBracket = borderTypeRightpar[2].Replace("&", "%26");
                    }
                }

                // Array scripts are direct mlink children of the marray, next to the melem rows.
                XElement rsup = marray.Elements("mlink").FirstOrDefault((tag) => ((String)tag.Attribute("type") == "rsup"));
                XElement rsub = marray.Elements("mlink").FirstOrDefault((tag) => ((String)tag.Attribute("type") == "rsub"));

                IEnumerable<XElement> upScript = null;
                IEnumerable<XElement> downScript = null;
                if (rsup != null) upScript = rsup.Elements();
                if (rsub != null) downScript = rsub.Elements();

                // A null script adds nothing, so the g then holds only br.
                XElement upWindow = new XElement("g", upScript, new XElement("br"));
                XElement downWindow = new XElement("g", downScript, new XElement("br"));

                XElement cells = new XElement("cmat");
                cells.SetAttributeValue("rowcount", rowCount);
                cells.SetAttributeValue("subcount", 2);

                cells.SetAttributeValue("openbracket", openingBracket);
                cells.SetAttributeValue("closebracket", closingBracket);

                // cmat's children are ordered: the rsub g, the rsup g, then every cell row by row;
                // subcount 2 records the two script parts.
                cells.Add(downWindow);
                cells.Add(upWindow);
                cells.Add(allCells.Elements());

                marray.ReplaceWith(cells);
            }
        }

        /// <summary>
        /// Converts half arrays, those with type "empty" or rightpar "empty", into copen or cclose.
        /// Each melem becomes one cell and no Tab splitting is done.
        /// </summary>
        public static void replace_marray_harf(XDocument doc)
        {
            IEnumerable<XElement> marrays = doc.Descendants("marray");
            List<XElement> existedMArrays = marrays.ToList();
            foreach (XElement marray in existedMArrays)
            {
                // Continues only when the type is "empty" or rightpar is "empty"; every other
                // array was handled by replace_marray.
                if ((String)marray.Attribute("type") != "empty")
                {
                    if ((marray.Attribute("rightpar") == null || (String)marray.Attribute("rightpar") != "empty"))
                    {
                        continue;
                    }
                }

                XElement allCells = new XElement("cells");

                IEnumerable<XElement> melems = marray.Elements("melem");

                foreach (XElement melem in melems)
                {
                    XElement th = new XElement("cmatcell");
                    // The row's elements are copied whole into a single cell, so a Tab unit stays
                    // inside it as content.
                    th.Add(melem.Elements());
                    th.Add(new XElement("br"));
                    allCells.Add(th);
                }

                string openingBracket = string.Empty;
                string closingBracket = string.Empty;

                String[] borderType = PatchClass.ARRAY_BORDER_TYPE.FirstOrDefault((r) => { return (r[1] == (string)marray.Attribute("type")); });

                if (borderType == null || borderType.Count() == 0)
                {
                    openingBracket = "[";
                    closingBracket = "]";
                }
                else
                {
                    openingBracket = borderType[0].Replace("&", "%26");
                    closingBracket = borderType[2].Replace("&", "%26");
                }

                if (marray.Attribute("rightpar") != null)
                {
                    String[] borderTypeRightpar = PatchClass.ARRAY_BORDER_TYPE.FirstOrDefault((r) => { return (r[1] == (string)(marray.Attribute("rightpar"))); });
                    if (borderTypeRightpar == null || borderTypeRightpar.Count() == 0)
                    {
                        closingBracket = "]";
                    }
                    else
                    {
                        closingBracket = borderTypeRightpar[2].Replace("&", "%26");
                    }
                }

                XElement cells;
                // The default bracket is "]", so copen is chosen only when a matched table row's
                // closing entry is an empty string.
                if (closingBracket == string.Empty)
                {
                    cells = new XElement("copen");
                    cells.SetAttributeValue("openbracket", openingBracket);
                }
                else
                {
                    cells = new XElement("cclose");
                    cells.SetAttributeValue("closebracket", closingBracket);
                }
                cells.Add(allCells.Elements());

                marray.ReplaceWith(cells);
            }
        }

                /// <summary>
        /// variantに設定する値を返す
        /// </summary>
        public static String mathvariant(XElement tag)
        {
            // normal, italic, bold, bold-italicが設定される
            XAttribute boldAttr = tag.Attribute("bold");     //  ボールド
            XAttribute italicAttr = tag.Attribute("italic");   // ｲﾀﾘｯｸ
            // The result depends only on whether bold and italic are present, not on their values;
            // for example, a tag with just italic gives "italic".
            if ((boldAttr != null) && (italicAttr != null))
            {
                return "bold-italic";
            }
            else if (boldAttr != null)
            {
                return "bold";
            }
            else if (italicAttr != null)
            {
                return "italic";
            }
            return "normal";
        }

        /// <summary>
        /// 変換元(src)のftを変換先(dst)に設定する
        /// </summary>
        public static void setVariant(XElement src, XElement dst)
        {
            // iml:    mi   cn   chemc
            // mathml: mi   cn   cn(chem)
            int slant = 0;
            // Builds a score: -1 if the target is mi, +1 if the source is italic, -1 for a single
            // Latin letter without italic, -1 for x-chemical. A positive score sets ital and a
            // negative one sets ut.
            if (dst.Name == "mi") slant--;
            if (src.Attribute("italic") != null) slant++;
            // Reads the target's first node, which for a cn from replace_munit is its text. The
            // target must have at least one node.
            string child_val = dst.Nodes().First().ToString();
            Regex reg = new Regex("^[a-zA-Z]$");
            Match m = reg.Match(child_val);
            // Example: source without italic, cn text "x": score -1, so ut is set. With italic on
            // the source the score is +1 and ital is set, then cleared further down because the
            // text holds a letter.
            if (m.Success == true)
            {
                if (src.Attribute("italic") == null) slant--;
            }
            if (src.Attribute("x-chemical") != null) slant--;
            // Example: an italic source with cn text "2" scores +1; the letter test below fails,
            // so ital stays.
            if (slant > 0) // 斜体
            {
                dst.SetAttributeValue("ital", String.Empty);
            }
            if (slant < 0) // 立体
            {
                dst.SetAttributeValue("ut", String.Empty);
            }
            if (src.Attribute("bold") != null) // ボールド
            {
                dst.SetAttributeValue("bold", String.Empty);
            }
            // mi mn cnの三種類の場合に考える
            Regex reg2 = new Regex("[a-zA-Z]");
            // When slant is 0, any ut left from a target is cleared, but only if the text has no
            // Latin letter or contains an encoded entity.
            if (slant == 0)
            {
                if (reg2.IsMatch(child_val) == false)
                {
                    dst.SetAttributeValue("ut", null);
                }
            }
            if (slant == 0)
            {
                if (child_val.Contains("%26") == true)
                {
                    dst.SetAttributeValue("ut", null);
                }
            }
            // With a positive score, any Latin letter anywhere in the text clears the ital just
            // set.
            if (slant > 0)
            {
                if (reg2.IsMatch(child_val) == true)
                {
                    dst.SetAttributeValue("ital", null);
                }
            }

            // src.Attribute("style")==Nullだったら、フォントなんだけど、Cyrillだったらフォント別扱いなので、ここで抜ける形にしている。
            if (src.Attribute("style") == null) return;
            // Cyrillic text keeps its slant attributes and gets no font.
            if ((String)src.Attribute("style") == "Cyrillic") return;
            // Any other style becomes the font and removes ut, whatever the score decided.
            dst.SetAttributeValue("font", (String)src.Attribute("style"));
            dst.SetAttributeValue("ut", null);
        }


        /// <summary>
        /// マークアップ表現にある化学結合文字を置き換える
        /// </summary>
        /// <param name="doc"></param>
        public static void replace_chembonds(XDocument doc)
        {
            // Only munits inside chemical blocks that have an entity attribute and whose text
            // contains "Bond" are replaced.
            IEnumerable<XElement> funcUnits = doc.Descendants("mblock")
                .Where((tag) => (String)tag.Attribute("type") == "chemical")
                .Descendants("munit")
                .Where((tag) => tag.Attribute("entity") != null && tag.Value.IndexOf("Bond") > -1);

            foreach (XElement bond in funcUnits.ToList())
            {
                string[] type = null;

                //iml上の表現から対応する結合文字実態参照文字列を探す
                type = PatchClass.BONDS_STYLES.FirstOrDefault((row) => { return row[0] == bond.Value; });

                // A bond text with no row in PatchClass.BONDS_STYLES falls back to this text.
                string bondEntity = "&amp;chembond1;";
                if (type != null)
                {
                    // The lookup compares the full text against entry 0 of each row, and entry 1
                    // becomes the chemc text.
                    bondEntity = type[1];
                }
                
                // The munit becomes a chemc, so replace_munit no longer sees it and replace_mblock
                // does not give it nt.
                XElement chemicMath = new XElement("chemc", bondEntity);
                bond.ReplaceWith(chemicMath);
            }
        }

        /// <summary>
        /// マークアップ表現なのでオルソ・メタ・パラを置き換える
        /// </summary>
        /// <param name="doc"></param>
        public static void replace_chem_posattributes(XDocument doc)
        {
            // The matches are listed before the loop, because replacing a unit detaches it and a
            // lazy query would stop there.
            IEnumerable<XElement> tags = doc.Descendants("mblock").Where((tag) => (String)tag.Attribute("type") == "chemical")
                .Descendants("munit").Where((tag) => (tag.Value == "o" || tag.Value == "m" || tag.Value == "p"));

            foreach (XElement currentElement in tags.ToList())
            {
                // The hyphen is looked for in the first element after the munit's parent, not
                // after the munit itself.
                XElement hyphenElement = currentElement.Parent.ElementsAfterSelf().FirstOrDefault();

                // Without a hyphen unit in that position, the o, m or p unit stays for
                // replace_munit.
                if (hyphenElement == null ||
                    hyphenElement.Element("munit") == null ||
                    hyphenElement.Element("munit").Value != "hyphen")
                {
                    continue;
                }

                // A template cn with four empty g slots and nt 3, the same shape replace_munit
                // builds for a cn.
                XElement newone = XDocument.Parse(
@"<cn ut="""" nt=""3""><g nt=""3""><br /></g><g nt=""3""><br /></g><g nt=""3""><br /></g><g nt=""3""><br /></g></cn>").Root;

                // The two AddFirst calls run in reverse order, so the text reads value then
                // hyphen. Example: "o" gives "o-".
                newone.AddFirst("-");
                newone.AddFirst(currentElement.Value);

                // The hyphen's container is removed, so the hyphen is not converted again.
                hyphenElement.Remove();
                currentElement.ReplaceWith(newone);
            }
        }

        /// <summary>
        /// munitの置き換え
        /// </summary>
        /// <param name="doc"></param>
        public static void replace_munit(XDocument doc)
        {
            // Replaces each munit that no longer has mlink children with a cn, tpbtm, int, top or
            // btm block. The block's symbol comes from CodeData and its g slots are filled from
            // the pre-g elements left by the earlier passes.
            IEnumerable<XElement> funcUnits = doc.Descendants("munit");

            int flag = 0;

            foreach (XElement currentElement in funcUnits.ToList())
            {
                // A munit that still has an mlink is never replaced and does not count as a
                // change, so leftover links cannot cause endless passes.
                if (currentElement.Elements("mlink").Count() > 0) continue;

                if (currentElement.Value == null || currentElement.Value == String.Empty)
                {
                    // An empty unit is treated as "HalfSpace"; setting Value replaces all of its
                    // child nodes.
                    currentElement.Value = "HalfSpace";
                    //Halfspaceの場合、置き換えの必要はなく、文字を空白に置き換えるだけ
                    if(currentElement.ElementsAfterSelf().Count() == 0)
                    {
                        // Only a last-in-line empty unit becomes a plain space.
                        XElement tmp = currentElement;
                        // If the unit is its parent's only child, the parent is replaced instead.
                        if(currentElement.Parent.Elements().Count() == 1)
                        {
                            tmp = currentElement.Parent;
                        }
                        // This path and the Tab path do not count as changes, so on their own they
                        // do not start another pass.
                        tmp.ReplaceWith(new XElement("c", " "));
                        continue;
                    }    
                }

                if (currentElement.Value == "Tab") //Mathmlで対応するものがないためスピンアウト
                {
                    // "%26amp;tab;" becomes "&amp;tab;" in convert(string)'s output, which an XML
                    // reader takes as the text "&tab;".
                    String tabLikeSpace = "%26amp;tab;";
                    XElement tab = new XElement("c", tabLikeSpace);
                    currentElement.ReplaceWith(tab);
                    continue;
                }

                // The symbol name is the first node with whitespace removed. An empty unit arrives
                // here as "HalfSpace".
                string iml = removeSpaces(currentElement.Nodes().First().ToString());
                // An empty result means there is no mapping, and the name itself is used as the
                // symbol.
                String mathmlString = CodeData.Instance().mathmlWithImlNotation(iml);

                String innerValue;

                if (mathmlString.Length == 0)
                {
                    innerValue = iml;
                }
                else
                {
                    // Cyrillic units use their own table, and that value is used without parsing.
                    if((String)currentElement.Attribute("style") ==  "Cyrillic")
                    {
                        innerValue = CodeData.Instance().cyrilMathmlWithImlNotation(iml);
                    }
                    else
                    {
                        // Entity references in the mapped markup are written as "%26" so that
                        // parsing does not fail on undeclared entities; only the element's text is
                        // kept.
                        XElement cNode = XElement.Parse(mathmlString.Replace("&", "%26"));
                        innerValue  =  cNode.Value;
                    }
                }

                // A name written as an encoded entity, starting with "%26" and ending with ";", is
                // kept as written even when a mapping exists.
                if (iml.IndexOf("%26") == 0 && iml.IndexOf(";") == (iml.Length - 1))
                {
                    innerValue = iml;
                }

                // Any symbol text containing "int;" or "Int;" is built as an int block, even
                // without an earlier x-type.
                if (innerValue.Contains("int;") || innerValue.Contains("Int;"))
                {
                    currentElement.SetAttributeValue("x-type", "int");
                }

                XElement block;
                int count;

                // The x-type values from the earlier passes decide the block and its slot count:
                // tpbtm 2, int 2, top 3, btm 1, otherwise cn 4.
                if ((String)currentElement.Attribute("x-type") == "tpbtm")
                {
                    block = new XElement("tpbtm");
                    count = 2;
                    // "%26" becomes "%26amp;" in bs. Example: "%26name;" is stored as
                    // "%26amp;name;" and leaves convert(string) as "&amp;name;".
                    block.SetAttributeValue("bs", innerValue.Replace("%26", "%26amp;"));
                }
                else if ((String)currentElement.Attribute("x-type") == "int")
                {
                    block = new XElement("int");
                    count = 2;
                    block.SetAttributeValue("bs", innerValue.Replace("%26", "%26amp;"));
                }
                else if ((String)currentElement.Attribute("x-type") == "top")
                {
                    block = new XElement("top");
                    count = 3;
                    block.SetAttributeValue("bs", innerValue.Replace("%26", "%26amp;"));
                }
                else if ((String)currentElement.Attribute("x-type") == "btm")
                {
                    block = new XElement("btm");
                    count = 1;
                    block.SetAttributeValue("bs", innerValue.Replace("%26", "%26amp;"));
                }
                else
                {
                    block = new XElement("cn");
                    count = 4;
                    block.AddFirst(innerValue.Replace("&", "%26"));
                }

                // A cn gets no nt here; replace_mblock sets nt on cn blocks later.
                if (block.Name != "cn") block.SetAttributeValue("nt", 2); //marray以外はcnを３重にしない

                // Slot i takes the content of the pre-g whose index is i, or stays empty. Example:
                // a btm block reads only index 0.
                for (int i = 0; i < count; i++)
                {
                    XElement glyf = new XElement("g");

                    // Every pre-g is expected to carry a numeric index attribute.
                    XElement grp = currentElement.Elements("pre-g").FirstOrDefault(g => (int)g.Attribute("index") == i);

                    if (grp != null)
                    {
                        glyf.Add(grp.Elements());
                        grp.Remove();

                    }
                    glyf.Add(new XElement("br"));
                    block.Add(glyf);
                }

                // Only cn and top blocks get slant, bold and font attributes.
                if (block.Name != "tpbtm" && block.Name != "int" && block.Name != "btm")
                {
                    setVariant(currentElement, block);
                }

                // Slot content was copied, so munits nested inside remain as unconverted copies
                // and need the recursive pass.
                flag++;


                currentElement.ReplaceWith(block);
            }
            // Passes repeat until one replaces no munit.
            if (flag > 0) replace_munit(doc);
        }

        /// <summary>
        /// mblockの置き換え
        /// </summary>
        /// <param name="doc"></param>
        public static void replace_mblock(XDocument doc)
        {
            // Sets nt on every converted element inside each block, then replaces the block with
            // its children.
            IEnumerable<XElement> funcUnits = doc.Descendants("mblock");
            int flag = 0;

            foreach (XElement mblock in funcUnits.ToList())
            {
                // The block's type decides the marking for all of its descendants.
                string blocktype = (string)mblock.Attribute("type");

                foreach (XElement elem in mblock.Descendants().ToList())
                {
                    // Line breaks and plain c characters get no nt.
                    if (elem.Name == "br") continue;
                    if (elem.Name == "c") continue;

                    // In chemical blocks every element except chemc gets nt 3.
                    if (blocktype == "chemical")
                    {
                        if (elem.Name != "chemc")
                        {
                            elem.SetAttributeValue("nt", 3);
                            // A chemical cn without ital is marked ut, which makes it upright.
                            if (elem.Name == "cn" && elem.Attribute("ital") == null)
                            {
                                elem.SetAttributeValue("ut", String.Empty);
                            }
                        }
                    }
                    else
                    {
                        // In other blocks nt is set to 2 on every other element, overwriting any
                        // earlier value.
                        elem.SetAttributeValue("nt", 2);
                    }
                }

                // The children are copied into the block's place, so a nested block survives only
                // as a copy.
                mblock.ReplaceWith(mblock.Elements());
                flag++;
            }
            // Each pass removes every block it listed, and nested copies are handled by later
            // passes until no mblock remains.
            if (flag > 0) replace_mblock(doc);
        }
    }
}
