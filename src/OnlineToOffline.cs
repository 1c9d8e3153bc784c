/*
 * Converts an online-format XML document into the offline document format. The string entry point
 * rewrites every '&' as "%26" so that entity text survives XDocument parsing, can insert
 * separately supplied animation markup next to the matching images, runs the XDocument pipeline,
 * and turns "%26" back into '&' when it serializes. The pipeline moves document_property into head
 * and rebuilds section_list as a nested body. It then rewrites paragraphs, characters,
 * decorations, ruby, boxes, pauses, tables, readings, animations and images, renames the root and
 * expands other_properties. The order of steps matters: documentPropertyToHead resets the
 * per-thread tempData that reorderSections later reads, and convertAnimation removes or clears
 * animated images before convertImage runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace ImlxCioConverter
{
    /// <summary>
    /// All members are static; the only shared state is the per-thread tempData table at the end of
    /// the class.
    /// </summary>
    public class OnlineToOffline
    {
        public OnlineToOffline()
        {

        }

        // cio->imlのコンバート
        public static string convert(string source, bool anime, string animations, bool debug = true)
        {
            // サニタイズ
            // 正規化
            var document = XDocument.Parse(source.Replace("&", "%26"));

            // アニメーション情報の統合
            if (anime)
            {
                // The merge runs before the pipeline so that convertAnimation finds each
                // ianimation as a following sibling of its cimg and absorbs that image.
                integrateAnimation(document, animations);
            }

            // 変換実行と出力
            convert(document);
            // With debug set the output is indented; otherwise formatting is disabled so no
            // whitespace is added between elements. Because "%26" is turned back into '&' on the
            // way out, a literal "%26" already in the source also comes out as '&'.
            if (debug)
            {
                return document.ToString().Replace("%26", "&");
            }
            return document.ToString(SaveOptions.DisableFormatting).Replace("%26", "&");
        }

        /// <summary>
        /// Runs only the animation merge on a string, with the same '&amp;' escaping and indented
        /// output; the conversion pipeline is not applied.
        /// </summary>
        public static string integrateAnimationExt(string document, string animations)
        {
            var doc = XDocument.Parse(document.Replace("&", "%26"));
            integrateAnimation(doc, animations);
            return doc.ToString().Replace("%26", "&");
        }

        // 埋め込んであるアニメーション情報を統合する
        public static void integrateAnimation(XDocument document, string animations)
        {
            // The animation markup gets the same '&' rewrite, so its text is in the same escaped
            // form as the document it is merged into.
            var aniDoc = XDocument.Parse(animations.Replace("&", "%26"));
            var animationImgs = aniDoc.Descendants("ianimation");

            foreach (var animationImg in animationImgs.ToList())// Listは追加部分を巻き込んでループしないように追加
            {
                // Each animation is matched to the first cimg whose animeDataId attribute equals
                // the animation's x-id.
                var animeDataId = (string)animationImg.Attribute("x-id");
                var srcImg = document
                                    .Descendants("cimg")
                                    .Where(tag => (string)tag.Attribute("animeDataId") == animeDataId)
                                    .FirstOrDefault();

                // An animation with no matching image is not inserted anywhere.
                if (srcImg == null)
                {
                    continue;
                }
                // The image's width and height are copied onto the animation; if the image lacks
                // one, SetAttributeValue with null removes that attribute from the animation
                // instead.
                animationImg.SetAttributeValue("width", (string)srcImg.Attribute("width"));
                animationImg.SetAttributeValue("height", (string)srcImg.Attribute("height"));

                // The animation is placed directly after its image, which is where
                // convertAnimation looks for it among the following siblings.
                srcImg.AddAfterSelf(animationImg);
            }
        }

        // ユーザー辞書を統合する
        public static void integrateUserdic(string docString, string userdic, out string newDocString, bool debug = false)
        {
            // Only the document string gets the '&' rewrite; the dictionary text is parsed as
            // given, so it must already be well-formed XML on its own.
            var document = XDocument.Parse(docString.Replace("&", "%26"));
            var userdicEl = XElement.Parse(userdic);

            // The dictionary element becomes the last child of the root.
            document.Root.Add(userdicEl);

            // Same output switch as convert: indented when debug is set, unformatted otherwise,
            // with "%26" turned back into '&' in both cases.
            if (debug)
            {
                newDocString = document.ToString().Replace("%26", "&");
            }
            else
            {
                newDocString = document.ToString(SaveOptions.DisableFormatting).Replace("%26", "&");
            }
        }

        // xDocumentの変換
        public static void convert(XDocument document)
        {
            // document_propertyの内容をheadタグに格納
            documentPropertyToHead(document);

            // section_listの内容をbodyタグに格納する
            sectionListTobody(document);

            // インライン数式をブロック数式に変換
            MathmlToMblock.convert(document);

            // アニメーションをイラストタグに格納
            convertAnimation(document);

            // 画像タグの変換・統合
            convertImage(document);

            // ルート要素名の変更
            changeRootName(document);

            // 拡張タグが含まれているなら外す
            unwrapOtherProperties(document);
        }

        // documentタグのプロパティをheadへ移動
        public static void documentPropertyToHead(XDocument doc)
        {
            // The table is made anew before the early return, so a document without
            // document_property leaves it empty and reorderSections falls back to its default font
            // values.
            tempData = new Hashtable();
            if (!doc.Descendants("document_property").Any())
            {
                return;
            }
            // Only the first document_property is converted.
            var docProperty = doc.Descendants("document_property").First();

            if (docProperty.Element("other_headers") != null)
            {
                var otherHeaders = docProperty.Element("other_headers");
                var valueString = otherHeaders.Value;
                // other_headers holds markup as escaped text, in either the "%26lt;" form produced
                // by the '&' rewrite or as "&lt;", so both are unescaped before the text is parsed
                // as child elements under a temporary <params> root.
                valueString = valueString.Replace("%26lt;", "<").Replace("%26gt;", ">");
                valueString = valueString.Replace("&lt;", "<").Replace("&gt;", ">");
                var otherDoc = XDocument.Parse("<params>" + valueString + "</params>");
                // The parsed header elements are appended to document_property, so they are moved
                // into head with the other children below.
                foreach (var otherHeader in otherDoc.Root.Elements().ToList())
                {
                    docProperty.Add(otherHeader);
                }
                // The escaped text element is dropped so its raw text is not also carried into
                // head.
                otherHeaders.Remove();
            }

            // Font family and size are taken out of the properties and kept in tempData; they end
            // up as attributes on body, not as children of head.
            if (docProperty.Element("font_family") != null)
            {
                var fontFamily = docProperty.Element("font_family");
                tempData["font_family"] = fontFamily.Value;
                fontFamily.Remove();
            }
            if (docProperty.Element("font_size") != null)
            {
                var fontSize = docProperty.Element("font_size");
                tempData["font_size"] = docProperty.Element("font_size").Value;
                fontSize.Remove();
            }

            // Every remaining child of document_property moves into head, and head takes the old
            // element's place in the tree.
            var head = new XElement("head");
            head.Add(docProperty.Elements());
            docProperty.ReplaceWith(head);
        }

        // section_listの中身をbody内に配置しなおす
        public static void sectionListTobody(XDocument doc)
        {
            // Order matters: reorderSections builds body and the contents wrappers,
            // convertParagraph turns paragraph into p, and the later steps search for p.
            // concatCharacters unwraps plain c elements and merges adjacent decorated runs before
            // convertTextTags turns the decorated c elements into nested b, i, u, s, sup and sub
            // tags.
            reorderSections(doc);
            convertParagraph(doc);
            convertEqNumber(doc);

            concatCharacters(doc);
            removeParagraphids(doc);
            convertTextTags(doc);
            convertRuby(doc);
            convertBox(doc);
            convertPause(doc);
            unwrapInvisible(doc);
            convertPageDelimitors(doc);
            convertTable(doc);
            convertReading(doc);
        }

        // セクションのネストを整える
        public static void reorderSections(XDocument doc)
        {
            // Without a section_list no body is built and the document is left unchanged here.
            if (!doc.Descendants("section_list").Any())
            {
                return;
            }

            var sectionList = doc.Descendants("section_list").First();
            var body = new XElement("body");

            var properties = doc.Descendants("document_property");
            string fontFace = null;
            string fontSize = null;
            // When document_property is gone, the font values come from tempData, which
            // documentPropertyToHead makes anew and fills; this relies on that step having run
            // first, so a document without a font gets the defaults below.
            if (properties.Count() > 0)
            {
                // When document_property is still present, the first font_family and font_size
                // elements anywhere in the document are read.
                fontFace = doc.Descendants("font_family").First().Value;
                fontSize = doc.Descendants("font_size").First().Value;
            }
            else
            {
                fontFace = (string)tempData["font_family"];
                fontSize = (string)tempData["font_size"];
            }
            // A missing or empty value takes the default; for example a font_size of "" becomes
            // "12pt".
            if (fontFace == null || fontFace == String.Empty)
            {
                fontFace = "ＭＳ Ｐ明朝";
            }
            if (fontSize == null || fontSize == String.Empty)
            {
                fontSize = "12pt";
            }

            body.SetAttributeValue("fontface", fontFace);
            body.SetAttributeValue("fontsize", fontSize);
            // Each section loses its title attribute in favour of title_text, gets a new contents
            // child holding the elements of its paragraph_list, and has paragraph_id_list and
            // paragraph_list removed.
            foreach (var section in sectionList.Elements("section").ToList()) // Listは追加部分を巻き込んでループしないように追加
            {
                section.SetAttributeValue("title_text", (string)section.Attribute("title"));
                section.SetAttributeValue("title", null);
                var contents = new XElement("contents");
                contents.Add(section.Element("paragraph_list").Elements());
                section.Add(contents);
                section.Element("paragraph_id_list").Remove();
                section.Element("paragraph_list").Remove();

                // Sections are nested by indexdepth: depth 0 goes directly under body, and depth n
                // is appended to the last depth n-1 section in document order. For depths 0,1,0,1,
                // the second section goes under the first and the fourth under the third.
                var indexdepth = (int)section.Attribute("indexdepth");

                if (indexdepth == 0)
                {
                    body.Add(section);
                }
                else
                {
                    var lastDepth = body
                                    .Descendants("section")
                                    .Where(tag => (int)tag.Attribute("indexdepth") == indexdepth - 1)
                                    .Last();
                    lastDepth.Add(section);
                }
            }

            // indexdepth is removed only after all sections are placed, because the nesting lookup
            // above reads it on sections that are already in body.
            foreach (var section in body.Descendants("section").ToList())
            {
                section.SetAttributeValue("indexdepth", null);
            }

            // body takes the position of section_list in the document.
            sectionList.ReplaceWith(body);
        }

        // 変換前のスタイルのスタイル定義している属性の数を数えて(2^n)の総和にして返す
        public static int attrNum(XElement element, string[] styles)
        {
            // Builds a bitmask in which bit n is set when the attribute styles[n] is present;
            // attribute values are ignored. With the style order ital, bold, uline, strk, sup,
            // sub, an element with bold and sup gives 2 + 16 = 18. Two elements give the same
            // number exactly when they carry the same set of these attributes.
            var num = 0;
            for (int n = 0; n < styles.Length; n++)
            {
                if (element.Attribute(styles[n]) != null)
                {
                    num += 1 << n;
                }
            }
            return num;
        }

        // 属性のないノード(標準文字)を削除してテキストとして結合する
        public static void concatCharacters(XDocument doc)
        {
            // Candidates are c elements with at most one attribute; those with two or more
            // attributes are left for the merging pass below.
            var characters = doc.Descendants("c").Where(tag => tag.Attributes().Count() < 2).ToList();

            // 移動前に変換しておく
            foreach (var character in characters)
            {
                // Text that CodeData puts in category "19" when tested as an mi element is
                // replaced by a char element in "Cyrillic" style, whose text comes from
                // imlNodataionWithMathml.
                if (CodeData.Instance().IsEqualCategoryOfMathml("<mi>" + character.Value.Replace("%26", "&") + "</mi>", "19"))
                {
                    var nd = new XElement("char", CodeData.Instance().imlNodataionWithMathml(character.Value.Replace("%26", "&"), null));
                    nd.SetAttributeValue("style", "Cyrillic");
                    character.ReplaceWith(nd);
                    continue;
                }

                // A c element whose only attribute is something other than cid is kept; those with
                // no attributes or only cid are unwrapped at the end of this loop.
                if (character.Attributes().Count() == 1 && character.Attribute("cid") == null)
                {
                    continue;
                }

                // Text is still in the escaped "%26" form here, so an nbsp entity appears as
                // "%26nbsp;" and a doubly escaped one as "%26amp;nbsp;". Each becomes one space,
                // and the doubled entity becomes two.
                if (character.Value == "%26nbsp;")
                {
                    character.Value = " ";
                }
                if (character.Value == "%26amp;nbsp;")
                {
                    character.Value = " ";
                }
                if (character.Value == "%26nbsp;%26nbsp;")
                {
                    character.Value = "  ";
                }
                // A tab entity becomes a math munit "Tab" with entity=1 when the sibling elements
                // on both sides are cn elements, and a plain char "Tab" otherwise.
                if (character.Value == "%26amp;tab;")
                {
                    character.RemoveNodes();

                    var lastCn = character.ElementsBeforeSelf().LastOrDefault();
                    var nextCn = character.ElementsAfterSelf().FirstOrDefault();

                    if (lastCn != null && lastCn.Name == "cn" &&
                        nextCn != null && nextCn.Name == "cn")
                    {
                        var tab = new XElement("munit", "Tab");
                        tab.SetAttributeValue("entity", 1);
                        character.Add(new XElement("math", tab));
                    }
                    else
                    {
                        character.Add(new XElement("char", "Tab"));
                    }
                }
                // The c element is replaced by its own child nodes, so its text joins the
                // surrounding paragraph content.
                character.ReplaceWith(character.Nodes());
            }

            // 装飾がかかっているなら、一つ前のノードと結合する
            var styles = new string[] { "ital", "bold", "uline", "strk", "sup", "sub" };
            // Within each p, a decorated c element whose style bitmask matches the kept element
            // and whose previous node is that element has its text appended to the kept one and is
            // removed. For example, two adjacent bold elements holding "ab" and "cd" become one
            // bold element holding "abcd". A text node between them stops the merge, and
            // attributes outside the six styles are not compared.
            foreach (var paragraph in doc.Descendants("p").ToList())
            {

                foreach (var style in styles)
                {
                    var decoratedText = paragraph.Descendants("c").Where(t => t.Attributes().Count() > 0).ToList();
                    XElement lastNode = null;
                    var lastValue = -1;
                    foreach (var textTag in decoratedText)
                    {
                        var value = attrNum(textTag, styles);
                        if (lastValue != value || textTag.PreviousNode != lastNode)
                        {
                            lastNode = textTag;
                            lastValue = value;
                        }
                        else
                        {
                            lastNode.Value = lastNode.Value + textTag.Value;
                            textTag.Remove();
                        }
                    }
                }
            }
        }

        // 段落を変換する(つけるべき属性などわかっていない状態)
        public static void convertParagraph(XDocument doc)
        {
            // Each paragraph becomes a p element holding the paragraph's child elements; text
            // nodes placed directly under paragraph are not carried over.
            var paragraphs = doc.Descendants("paragraph");
            // Maps the class to a relative font size; for example "font-large" gives fontsize="1",
            // and any class not in the table gives no fontsize.
            var clsWithFontSize = new string[][]{
                new string[]{ "font-x-small", "-2"},
                new string[]{ "font-small", "-1"},
                new string[]{ "font-medium", "0"},
                new string[]{ "font-large", "1"},
                new string[]{ "font-x-large", "2"}
            };

            foreach (var paragraph in paragraphs.ToList())// Listは追加部分を巻き込んでループしないように追加
            {
                var newElement = new XElement("p", paragraph.Elements());
                var className = (string)paragraph.Attribute("class");
                // pagenumberはページ番号フラグなので、段落要素にはそれ以下の属性はいらない
                if (paragraph.Attribute("pagenumber") != null)
                {
                    // Setting Value replaces the copied children with only the page number text,
                    // and no other attributes are added.
                    newElement.SetAttributeValue("style", "ページ番号");
                    newElement.Value = (string)paragraph.Attribute("pagenumber");
                    paragraph.ReplaceWith(newElement);
                    continue;
                }

                if (paragraph.Attribute("class") != null)
                {
                    var fontRow = clsWithFontSize.FirstOrDefault(row => row[0] == className);
                    if (fontRow != null)
                    {
                        newElement.SetAttributeValue("fontsize", fontRow[1]);
                    }
                }

                // A missing align attribute yields null, which leaves no align attribute on the p.
                newElement.SetAttributeValue("align", (string)paragraph.Attribute("align"));

                // <br>が招いた空行をなくす
                if (newElement.Elements().Any() && newElement.Elements().Last().Name == "br")
                {
                    // Only one trailing br is removed.
                    newElement.Elements().Last().Remove();
                }

                paragraph.ReplaceWith(newElement);
            }
        }

        // 文字装飾をdecode前に変換
        public static void convertTextTags(XDocument doc)
        {
            // Only column 1 (the source attribute) and column 3 (the output tag name) of each row
            // are read below.
            var paragraphs = doc.Descendants("p").ToList();
            var styles = new string[][]{
                    new string[] { "c", "bold", "", "b"},
                    new string[] { "c", "ital", "", "i"},
                    new string[] { "c", "uline", "", "u"},
                    new string[] { "c", "strk", "", "s"},
                    new string[] { "c", "sup", "", "sup"},
                    new string[] { "c", "sub", "", "sub" }
            };

            foreach (var paragraph in paragraphs)
            {
                // Both c and span descendants of each p are considered.
                var textTags = paragraph.Descendants().Where(t => t.Name == "c" || t.Name == "span");
                foreach (var tag in textTags.ToList())
                {
                    // Elements without attributes stay as they are.
                    if (tag.Attributes().Count() == 0)
                    {
                        continue;
                    }
                    // A span with attributes but no class is left untouched.
                    if(tag.Name == "span" && tag.Attribute("class") == null && tag.Attributes().Count() > 0)
                    {
                        continue;
                    }
                    // 文字装飾属性を探して上にネストする
                    var currentStyles = styles.Where(s => tag.Attribute(s[1]) != null);
                    var newEl = (object)tag.Value;
                    foreach (var style in currentStyles)
                    {
                        newEl = new XElement(style[3], newEl);
                    }
                    tag.ReplaceWith(newEl);
                }
            }
        }

        // 数式の番号
        public static void convertEqNumber(XDocument doc)
        {
            // Each enumber becomes a box with style "eqno" holding the content of its g child;
            // that content is wrapped in an mblock when the enumber contains any cn element.
            var eqNumbers = doc.Descendants("enumber");
            foreach (var eqNumber in eqNumbers.ToList())
            {
                var box = new XElement("box");
                var mathContent = eqNumber.Element("g").Nodes();

                if (eqNumber.Descendants("cn").Any())
                {
                    box.Add(new XElement("mblock", mathContent));
                }
                else
                {
                    box.Add(mathContent);
                }
                box.SetAttributeValue("style", "eqno");
                eqNumber.ReplaceWith(box);
            }
        }

        // ルビを変換する
        public static void convertRuby(XDocument doc)
        {
            // The ruby attribute becomes the rt text, and rt is placed before rb, which holds the
            // nodes of the g child.
            var rubyTags = doc.Descendants("cruby");
            foreach (var rubyTag in rubyTags.ToList())// Listは追加部分を巻き込んでループしないように追加
            {
                var newEl = new XElement("ruby");
                var rbEl = new XElement("rb");
                var rtEl = new XElement("rt", (string)rubyTag.Attribute("ruby"));
                rbEl.Add(rubyTag.Element("g").Nodes());
                // A single trailing br inside the base text is dropped.
                if (rbEl.Elements().Any() && rbEl.Elements().Last().Name == "br")
                {
                    rbEl.Elements().Last().Remove();
                }
                newEl.Add(rtEl);
                newEl.Add(rbEl);
                rubyTag.ReplaceWith(newEl);
            }
        }

        // 枠
        public static void convertBox(XDocument doc)
        {
            // Only deco elements whose bordertype contains "box-" are converted.
            var boxEls = doc.Descendants("deco").Where(tag => ((string)tag.Attribute("bordertype")).Contains("box-"));
            foreach (var decobox in boxEls.ToList())// Listは追加部分を巻き込んでループしないように追加
            {
                // The output style is column 0 of the BOX_STYLES row whose column 1 equals the
                // bordertype; the style "normal" produces a box with no style attribute.
                var style = PatchClass.BOX_STYLES.FirstOrDefault(row => row[1] == (string)decobox.Attribute("bordertype"))[0];
                var newEl = new XElement("box");
                var gEl = decobox.Element("g");
                if (gEl.Elements().Any() && gEl.Elements().Last().Name == "br")
                {
                    gEl.Elements().Last().Remove();
                }
                // When nt is "2" only the child elements are moved, wrapped in an mblock;
                // otherwise every node, text included, is moved as is.
                if ((string)gEl.Attribute("nt") == "2")
                {
                    newEl.Add(new XElement("mblock", gEl.Elements()));
                }
                else
                {
                    newEl.Add(gEl.Nodes());
                }
                if (style != "normal")
                {
                    newEl.SetAttributeValue("style", style);
                }
                decobox.ReplaceWith(newEl);
            }
        }

        // 強制改行
        public static void convertPause(XDocument doc)
        {
            var newLines = doc.Descendants("pause");
            foreach (var newLine in newLines.ToList())
            {
                XElement newElement;
                // A pause with a long attribute becomes an mblock holding a tex with a HalfSpace
                // char marked pause="long"; any other pause becomes a tex holding a plain
                // HalfSpace char.
                if (newLine.Attribute("long") != null)
                {
                    var spaceEl = new XElement("char", "HalfSpace");
                    spaceEl.SetAttributeValue("pause", "long");
                    newElement = new XElement("mblock", new XElement("tex", spaceEl));
                }
                else
                {

                    newElement = new XElement("tex", new XElement("char", "HalfSpace"));
                }
                newLine.ReplaceWith(newElement);
            }
        }

        // paragraphのid消し
        public static void removeParagraphids(XDocument doc)
        {
            // Drops the id attribute from every p; elements without one are skipped.
            foreach (var paragraph in doc.Descendants("p").ToList())// Listは追加部分を巻き込んでループしないように追加
            {
                if (paragraph.Attribute("id") == null)
                {
                    continue;
                }
                paragraph.SetAttributeValue("id", null);
            }
        }

        // 数式の非表示
        public static void unwrapInvisible(XDocument doc)
        {
            // Each invisible element inside a p is replaced by its child elements; text placed
            // directly inside it is not kept.
            var paragraphs = doc.Descendants("p").ToList();
            foreach (var paragraph in paragraphs)
            {
                var invisibleTags = paragraph.Descendants("invisible").ToList();
                foreach (var invisibleTag in invisibleTags)
                {
                    invisibleTag.ReplaceWith(invisibleTag.Elements());
                }
            }
        }

        // ページ区切りを変換
        public static void convertPageDelimitors(XDocument doc)
        {
            // Each pbreak becomes an empty page element.
            var separaters = doc.Descendants("pbreak").ToList();
            foreach (var separater in separaters)
            {
                separater.ReplaceWith(new XElement("page"));
            }
        }

        // 拡張タグの中身を出す
        public static void unwrapOtherProperties(XDocument doc)
        {
            // Only the first other_properties element is expanded.
            if (!doc.Descendants("other_properties").Any())
            {
                return;
            }
            var otherPropertiesList = doc.Descendants("other_properties").First();
            if (otherPropertiesList == null)
            {
                return;
            }
            // The text is unescaped in two steps, "%26" back to '&' and then HTML entities
            // decoded, and the result is parsed as elements that replace other_properties. For
            // example "%26lt;x/%26gt;" becomes "&lt;x/&gt;", then "<x/>", which yields an x
            // element.
            var vstr = HttpUtility.HtmlDecode(otherPropertiesList.Value.Replace("%26", "&"));
            var otherPropertyDoc = XElement.Parse("<params>" + vstr + "</params>");
            otherPropertiesList.ReplaceWith(otherPropertyDoc.Elements());
        }

        // 表
        public static void convertTable(XDocument doc)
        {
            var tables = doc.Descendants("ctable").ToList();// Listは追加部分を巻き込んでループしないように追加
            foreach (var table in tables)
            {
                // rowcount is used as the number of columns: cells are read in row order and the
                // row count is the integer quotient. For six ctd elements with rowcount 3 this
                // gives row_num 2 and column_num 3, with cells at (1,1), (1,2), (1,3), (2,1),
                // (2,2) and (2,3).
                var rowCount = (int)table.Attribute("rowcount");
                var rows = table.Elements("ctd").Count() / rowCount;
                var imlTable = new XElement("table");
                imlTable.SetAttributeValue("row_num", rows);
                imlTable.SetAttributeValue("column_num", rowCount);
                imlTable.SetAttributeValue("use_marray_data", 1);

                var row = 1;
                var col = 1;
                foreach (var ctd in table.Elements("ctd").ToList())
                {
                    var cell = new XElement("cell");
                    var p = new XElement("p");
                    // The ctd nodes move into a single p, and one trailing br is dropped.
                    p.Add(ctd.Nodes());
                    if (p.Elements().Any() && p.Elements().Last().Name == "br")
                    {
                        p.Elements().Last().Remove();
                    }
                    cell.Add(p);
                    cell.SetAttributeValue("row", row);
                    cell.SetAttributeValue("col", col);
                    // Every cell gets the same fixed set of attributes, including row_num and
                    // column_num of 1 on the cell itself.
                    var defaults = new string[][]{
                    new string[] { "row_num", "1"},
                    new string[] { "column_num", "1"},
                    new string[] { "border_left", "1"},
                    new string[] { "border_top", "1"},
                    new string[] { "border_right", "1"},
                    new string[] { "border_bottom", "1"},
                    new string[] { "cell_color", "ffffff"},
                    new string[] { "text_color", "0"},
                    new string[] { "math_color", "ff0000"},
                    new string[] { "horz_align", "left"},
                    new string[] { "vert_align", "center"}
                };
                    foreach (var def in defaults)
                    {
                        cell.SetAttributeValue(def[0], def[1]);
                    }
                    imlTable.Add(cell);
                    col++;
                    // After rowcount cells the column returns to 1 and the row advances.
                    if (col > rowCount)
                    {
                        col = 1;
                        row++;
                    }
                }
                table.ReplaceWith(imlTable);
            }
        }

        // 読み
        public static void convertReading(XDocument doc)
        {
            var readings = doc.Descendants("cread");
            foreach (var reading in readings.ToList())// Listは追加部分を巻き込んでループしないように追加
            {
                // The span holds the nodes of the g child of the cread.
                var newTag = new XElement("span", reading.Element("g").Nodes());
                // 語釈コントロール
                if ((string)reading.Attribute("accent_control") == "false")
                {
                    newTag.SetAttributeValue("accent_control", 0);
                }
                else
                {
                    newTag.SetAttributeValue("accent_control", 1);
                }
                newTag.SetAttributeValue("yomi", (string)reading.Attribute("yomi"));
                // A reading that contains any cn element is additionally wrapped in a math
                // element.
                if (reading.Descendants("cn").Any())
                {
                    newTag = new XElement("math", newTag);
                }
                reading.ReplaceWith(newTag);
            }
        }

        // アニメーションの変換
        public static void convertAnimation(XDocument doc)
        {
            // イラストを取り除く
            var animatedImages = doc.Descendants("cimg").Where(tag => (string)tag.Attribute("animeDataId") != null);
            // For each image with animeDataId, the first ianimation among its following siblings,
            // not necessarily the adjacent one, takes the image's width and height, and the image
            // is removed.
            foreach (var animatedImage in animatedImages.ToList())// Listは追加部分を巻き込んでループしないように追加
            {
                // ianimationに吸収
                var animation = animatedImage.ElementsAfterSelf("ianimation").FirstOrDefault();
                // An image with no animation after it stays as a plain image for convertImage.
                if (animation == null)
                {
                    // Clearing animeDataId stops convertImage from skipping this image, so it is
                    // converted as an ordinary picture.
                    animatedImage.SetAttributeValue("animeDataId", null);
                    continue;
                }
                animation.SetAttributeValue("width", (string)animatedImage.Attribute("width"));
                animation.SetAttributeValue("height", (string)animatedImage.Attribute("height"));
                animatedImage.Remove();
            }

            // アニメーションを変換
            var animations = doc.Descendants("ianimation");
            foreach (var ia in animations.ToList())// Listは追加部分を巻き込んでループしないように追加
            {
                // The first <img> becomes the output element, and the following images are nested
                // inside it as frames; the source path moves from src into the element text, with
                // "&#xA;" newline marks removed.
                var newEl = ia.Element("img");
                // Any content of the first img is cleared before its src becomes the text.
                newEl.Value = String.Empty;
                if ((string)newEl.Attribute("src") != null)
                {
                    newEl.Value = ((string)newEl.Attribute("src")).Replace("%26#xA;", String.Empty);
                }
                // A size without "mm" gets the unit added, so "40" becomes "40mm" while "40mm"
                // stays as it is.
                if ((string)ia.Attribute("width") != null)
                {
                    var width = (string)ia.Attribute("width");
                    if (!width.Contains("mm"))
                    {
                        width = width + "mm";
                    }
                    newEl.SetAttributeValue("width", width);
                }
                if ((string)ia.Attribute("height") != null)
                {
                    var height = (string)ia.Attribute("height");
                    if (!height.Contains("mm"))
                    {
                        height = height + "mm";
                    }
                    newEl.SetAttributeValue("height", height);
                }

                int i = 0;
                // The first img is skipped because it is the output element itself; each later
                // image becomes a frame copied inside it.
                foreach (var img in ia.Elements("img").ToList())// Listは追加部分を巻き込んでループしないように追加
                {
                    if (i == 0)
                    {
                        i++;
                        continue;
                    }
                    i++;

                    // Each frame's src moves into its text with newline marks removed, and src is
                    // dropped before the copy.
                    img.Value = String.Empty;
                    if ((string)img.Attribute("src") != null)
                    {
                        img.Value = ((string)img.Attribute("src")).Replace("%26#xA;", String.Empty);
                    }
                    img.SetAttributeValue("src", null);

                    // A copy of the frame is nested in the first img and the original is removed,
                    // so the result has the shape img(width, height) > "path1" + img > "path2".
                    newEl.Add(new XElement(img));
                    img.Remove();

                }
                newEl.SetAttributeValue("src", null); // 追加されたsrc属性を外す
                ia.ReplaceWith(newEl);

            }
        }

        // 画像を変換
        public static void convertImage(XDocument doc)
        {
            var images = doc.Descendants("cimg");
            foreach (var image in images.ToList())// Listは追加部分を巻き込んでループしないように追加
            {
                // アニメーションが入っていたら除外
                if ((string)image.Attribute("animeDataId") != null)
                {
                    // Images that still carry animeDataId are left as cimg.
                    continue;
                }

                // An image without a data attribute gets no content and no filename, only the
                // attributes set below.
                var pic = new XElement("img");

                if (image.Attribute("data") != null)
                {
                    var base64 = ((string)image.Attribute("data")).Replace("%26#xA;", String.Empty);
                    // A data URI "data:image/png;base64,AAAA" gives mime "png" once the prefix
                    // and the ";" are stripped; an unknown type falls back to "jpg", and IndexOf
                    // returning -1 would make Substring throw.
                    var imgIndex = base64.IndexOf("base64,");
                    // The payload starts after "base64,", which is 7 characters long.
                    pic.Value = base64.Substring(imgIndex + 7);
                    var mime = base64.Substring(0, imgIndex).Replace("data:image/", String.Empty).TrimEnd(';');
                    string ext;
                    switch (mime)
                    {
                        case "jpeg":
                            ext = "jpg";
                            break;
                        case "png":
                            ext = "png";
                            break;
                        case "gif":
                            ext = "gif";
                            break;
                        case "bmp":
                            ext = "bmp";
                            break;
                        default:
                            ext = "jpg";
                            break;
                    }

                    // A jpeg payload that does not end in "A=" has "A=" appended.
                    if (mime == "jpeg" && pic.Value.Substring(pic.Value.Length - 2) != "A=")
                    {
                        pic.Value = pic.Value + "A=";
                    }
                    pic.SetAttributeValue("filename", "image." + ext);
                }
                // readingtext becomes read_text; when it is missing, SetAttributeValue with null
                // leaves no attribute.
                pic.SetAttributeValue("read_text", (string)image.Attribute("readingtext"));

                // A multiplier of 1 keeps the sizes as given.
                double multiplier = 1;

                var width = Convert.ToDouble((string)image.Attribute("width"));
                var height = Convert.ToDouble((string)image.Attribute("height"));

                pic.SetAttributeValue("width", (width * multiplier).ToString() + "mm");
                pic.SetAttributeValue("height", (height * multiplier).ToString() + "mm");
                pic.SetAttributeValue("alt", (string)image.Attribute("alttext"));
                pic.SetAttributeValue("x-content-id", (string)image.Attribute("x-content-id"));

                image.ReplaceWith(pic);
            }
        }

        // ルート要素名を変える
        public static void changeRootName(XDocument doc)
        {
            // Only a root named InftyOnlineDocument is renamed; the new root takes its child
            // elements but not its attributes, and the version attribute is set to "3.2".
            var ionlineDoc = doc.Element("InftyOnlineDocument");
            if (ionlineDoc == null)
            {
                return;
            }
            var iDoc = new XElement("InftyDocument", ionlineDoc.Elements());
            iDoc.SetAttributeValue("version", "3.2");
            ionlineDoc.ReplaceWith(iDoc);

        }
        /// <summary>
        /// This is kept per thread and made anew by documentPropertyToHead at the start of each
        /// conversion, so no conversion sees another's font values.
        /// </summary>
        [ThreadStatic]
        public static Hashtable tempData;
    }
}
