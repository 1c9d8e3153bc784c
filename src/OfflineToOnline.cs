/*
 * Rewrites an XML document whose root is InftyDocument into one rooted at InftyOnlineDocument. It
 * runs a fixed series of static passes, each editing one shared XDocument in place. The string
 * entry points turn every "&" into "%26" before parsing, so entity references travel through the
 * passes as plain text, and restore "&" after serializing; passes that add references also write
 * them with "%26". Pass order matters: head settings are read before the body is replaced,
 * animations are built before images become cimg, and the root is renamed before leftover
 * properties are appended to it. Separate helpers move animations or the user dictionary into
 * documents of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ImlxCioConverter
{
  /// <summary>
  /// Holds no state; every method is static and acts only on the document or string passed in, so a
  /// pass can be called alone as long as the passes it relies on have already run.
  /// </summary>
  public class OfflineToOnline
  {
    /// <summary>
    /// Returns the converted document as text. When anime is true the ianimation elements are also
    /// moved into a separate ianimations document returned through animations; otherwise animations
    /// is empty. debug gives indented output, false gives unindented output through
    /// DisableFormatting.
    /// </summary>
    public static string convert(string source,bool anime,out string animations,bool debug=true)
    {
      // Escaping first means "&lt;" is parsed as the literal text "%26lt;" rather than decoded to
      // "<". Any "%26" already in the source cannot be told apart from it and also comes back as
      // "&".
      XDocument xDoc = XDocument.Parse(source.Replace("&","%26"));
      convert(xDoc);
      animations = string.Empty;
      if (anime)
      {
        // Runs after convert has already built the ianimation elements, so the convertAnimation
        // call inside finds no new animations and keeps the stored used_anime_id.
        XDocument animeDocument = splitAnimations(xDoc);
        if (debug)
        {
          animations = animeDocument.ToString().Replace("%26", "&");
        }
        else
        {
          animations = animeDocument.ToString(SaveOptions.DisableFormatting).Replace("%26","&");
        }
      }
      if (debug)
      {
        return xDoc.ToString().Replace("%26", "&");
      }
      else
      {
        return xDoc.ToString(SaveOptions.DisableFormatting).Replace("%26","&");
      }
    }

    /// <summary>
    /// Each pass relies on earlier ones: bodyToSectionList wraps text into c elements that later
    /// passes move around, convertEqNumber must claim eqno boxes before convertBox turns every
    /// remaining box into deco, and wrapOtherProperties appends to the root only after
    /// chagneRootName has replaced it.
    /// </summary>
    public static void convert(XDocument document)
    {
      // Must precede bodyToSectionList because it reads fontface and fontsize from body, which
      // reorderSections replaces. It also creates the document_property element that
      // convertAnimation stores used_anime_id in.
      headToDocumentProperty(document);
      bodyToSectionList(document);

      convertEqNumber(document);

      convertReading(document);
      MblockToMathml.convert(document);

      convertChar(document);
      convertRuby(document);
      convertBox(document);
      convertAnimation(document);
      convertImage(document);
      chagneRootName(document);

      wrapOtherProperties(document);
    }

    /// <summary>
    /// Does the same as the animation branch of the string convert, without the other passes and
    /// always with indented output.
    /// </summary>
    public static string splitAnimationsExt(string document, out string animeString)
    {
      XDocument xDoc = XDocument.Parse(document.Replace("&", "%26"));
      XDocument animeDocument = splitAnimations(xDoc);
      animeString = animeDocument.ToString().Replace("%26","&");
      return xDoc.ToString().Replace("%26","&");
    }

    /// <summary>
    /// Each ianimation is copied into the new ianimations root and then removed from the source.
    /// Passes repeat until one finds nothing, so there are always at least two.
    /// </summary>
    public static XDocument splitAnimations(XDocument documment)
    {
      convertAnimation(documment);
      XDocument animeDocument = new XDocument();
      XElement newAnimationsRoot = new XElement("ianimations");
      // The query is lazy and is read again by each ToList, so every pass sees the document as it
      // stands after the previous removals.
      var animations = documment.Descendants("ianimation");
      int animationCount = 0;
      while(true)
      {
        animationCount = 0;
        foreach(var animation in animations.ToList())
        {
          newAnimationsRoot.Add(new XElement(animation));
          animation.Remove();
          animationCount++;
        }
        if (animationCount == 0) break;
      }
      animeDocument.Add(newAnimationsRoot);
      return animeDocument;
    }

    /// <summary>
    /// Moves the first userdic element, wherever it sits, into a document of its own and returns
    /// both as text. Any later userdic stays in newDoc because the method returns inside the first
    /// loop pass. Unlike the converters, this method parses the text without escaping "&amp;".
    /// </summary>
    public static void splitUserDic(string docString, out string newDoc, out string userdicString, bool debugMode= false)
    {
      var document = XDocument.Parse(docString);
      newDoc = string.Empty;
      userdicString = string.Empty;
      foreach (var root in document.Descendants("userdic").ToList())
      {
        var newDocument = new XDocument();
        newDocument.Add(new XElement(root));
        root.Remove();
        if (debugMode)
        {
          newDoc = document.ToString();
          userdicString = newDocument.ToString();
        }
        else
        {
          newDoc = document.ToString(SaveOptions.DisableFormatting);
          userdicString = newDocument.ToString(SaveOptions.DisableFormatting);
        }
        return;
      }
      // With no userdic element, the dictionary is an empty "<userdic />" and the document text is
      // returned exactly as given, with no reformatting.
      XElement node = new XElement("userdic");
      userdicString = node.ToString();
      newDoc = docString;
    }

    /// <summary>
    /// Uses only the first head. The listed settings children are serialized into a string kept as
    /// the text of other_headers; every other child of head moves into a new document_property
    /// element that takes head's place. Only the first child of each listed name is captured, so a
    /// second one with the same name is moved along with the rest.
    /// </summary>
    public static void headToDocumentProperty(XDocument doc)
    {
      var heads = doc.Descendants("head");
      if (heads.Count() == 0) return;
      var head = heads.First();
      string[] properties = { "paper", "printer", "port", "textsetting", "texsetting" };
      XElement other_headers = new XElement("other_headers");
      string otherHeadersString = string.Empty;
      foreach (string tag in properties)
      {
        var hs = head.Element(tag);
        if (hs != null)
        {
          // An empty element would serialize as "<paper />"; giving it an empty value makes it
          // "<paper></paper>".
          if (hs.IsEmpty)
          {
            hs.Value = string.Empty;
          }
          otherHeadersString += hs.ToString();
        }
      }
      // Value stores the markup as text, so on output "<paper>" is written escaped rather than as
      // a child element.
      other_headers.Value = otherHeadersString;
      head.Add(other_headers);
      foreach (string tag in properties)
      {
        var hs = head.Element(tag);
        if (hs != null)
        {
          hs.Remove();
        }
      }
      XElement p = new XElement("document_property");
      p.Add(head.Elements());
      head.ReplaceWith(p);

      // A body element is required, since First throws when there is none. The font elements are
      // inserted just before other_headers inside document_property.
      XElement body = doc.Descendants("body").First();
      other_headers = doc.Descendants("other_headers").First();
      if (body.Attribute("fontface")!=null)
      {
        var newelm = new XElement("font_family");
        newelm.Value = body.Attribute("fontface").Value;
        other_headers.AddBeforeSelf(newelm);
      }
      if (body.Attribute("fontsize") != null)
      {
        var newelm = new XElement("font_size");
        newelm.Value = body.Attribute("fontsize").Value;
        other_headers.AddBeforeSelf(newelm);
      }
    }

    /// <summary>
    /// Turns body into a flat section_list of sections that hold paragraph_list elements, then
    /// rewrites the paragraphs. convertTextTags comes before convertParagraphClass and
    /// wrapEachCharacter because those expect text already wrapped in c elements.
    /// </summary>
    public static void bodyToSectionList(XDocument doc)
    {
      reorderSections(doc);
      convertTextTags(doc);
      convertParagraphClass(doc);
      convertPageDelimitors(doc);
      wrapEachCharacter(doc);
      convertTable(doc);
      wrapInvisible(doc);
      addParagraphIds(doc);
    }

    /// <summary>
    /// Sections are added to section_list in document order. Each still has a parent when added, so
    /// Add stores a copy, and an outer section's copy also carries its nested sections. The second
    /// loop strips those nested copies so that each section appears once at the top level.
    /// </summary>
    public static void reorderSections(XDocument doc)
    {
      if (doc.Descendants("body").Count() == 0) return;
      var body = doc.Descendants("body").First();
      var sections = body.Descendants("section");
      var sectionList = new XElement("section_list");
      foreach (var section in sections.ToList())
      {
        if (section.Attribute("title_text") != null)
        {
          section.SetAttributeValue("title", (string)section.Attribute("title_text"));
          section.SetAttributeValue("title_text", null);
        }
        else
        {
          section.SetAttributeValue("title", string.Empty);
        }
        // Computed while the section still sits in the original tree. With root > body > section,
        // the ancestors are body and root, giving depth 0; a section inside that one gets 1.
        section.SetAttributeValue("indexdepth", section.Ancestors().Count() - 2);
        var paragraphList = new XElement("paragraph_list");
        // The children of contents move into a new paragraph_list appended at the end of the
        // section, and contents is dropped; a section without contents gets no paragraph_list.
        var targetPList = section.Element("contents");
        if (targetPList != null)
        {
          paragraphList.Add(targetPList.Elements());
          section.Add(paragraphList);
          section.Element("contents").Remove();
        }
        sectionList.Add(section);
      }

      sections = sectionList.Descendants("section");
      foreach (var section in sections.ToList())
      {
        var childSections = section.Descendants("section");
        foreach (var childSection in childSections.ToList())
        {
          childSection.Remove();
        }
      }
      body.ReplaceWith(sectionList);
    }

    /// <summary>
    /// Inside every p, each text node becomes a c element with a flag attribute for each formatting
    /// ancestor, and then the formatting elements are unwrapped. For
    /// &lt;p&gt;&lt;b&gt;&lt;i&gt;x&lt;/i&gt;&lt;/b&gt;&lt;/p&gt; the result is &lt;p&gt;&lt;c
    /// ital="" bold=""&gt;x&lt;/c&gt;&lt;/p&gt;. Text directly under munit or char stays as text.
    /// </summary>
    public static void convertTextTags(XDocument doc)
    {
      var pTags = doc.Descendants("p");
      foreach (var tag in pTags.ToList())
      {
        // Each row gives the element name looked for among ancestors (first entry) and the
        // attribute name and value set on the c (third and fourth). Every value is empty, so only
        // the attribute's presence carries the flag.
        var propList = new string[6][]{
          new String[]{"i","c","ital",String.Empty},
          new String[]{"b","c","bold",String.Empty},
          new String[]{"u","c","uline",String.Empty},
          new String[]{"s","c","strk",String.Empty},
          new String[]{"sup","c","sup",String.Empty},
          new String[]{"sub","c","sub",String.Empty}
        };
        var textNodes = tag.DescendantNodes().Where(tag2 => tag2.NodeType == System.Xml.XmlNodeType.Text);
        foreach (var textNode in textNodes.ToList())
        {
          if (textNode.Parent.Name == "munit") continue;
          if (textNode.Parent.Name == "char") continue;

          var newNode = new XElement("c");
          // ToString of a text node gives its escaped form, so "<" already written as "&lt;" is
          // escaped again when set as Value.
          newNode.Value = textNode.ToString();
          foreach (var key in propList)
          {
            var existParents = textNode.Ancestors().Where(tag2 => tag2.Name == key[0]);
            if (existParents.Any())
            {
              newNode.SetAttributeValue(key[2], key[3]);
            }
          }
          textNode.ReplaceWith(newNode);
        }

        foreach (var key in propList)
        {
          // ReplaceWith(Elements()) keeps only child elements. No text is lost, because every text
          // node outside munit and char was wrapped in c above.
          foreach (var innerTag in tag.Descendants(key[0]).ToList())
          {
            innerTag.ReplaceWith(innerTag.Elements());
          }
        }
      }
    }

    /// <summary>
    /// Each p becomes a paragraph holding only p's child elements. Apart from the fontsize class
    /// and align, p's attributes are not carried over.
    /// </summary>
    public static void convertParagraphClass(XDocument doc)
    {
      var pTags = doc.Descendants("p");
      foreach (var pTag in pTags.ToList())
      {
        var newElement = new XElement("paragraph", pTag.Elements());
        // A paragraph in this style keeps only its text, in a pagenumber attribute, with a single
        // br as its content.
        if ((string)pTag.Attribute("style") == "ページ番号")
        {
          newElement.SetAttributeValue("pagenumber", pTag.Value);
          newElement.RemoveNodes();
          newElement.Add(new XElement("br"));
          pTag.ReplaceWith(newElement);
          continue;
        }

        var fontClassTable = new string[][] {
          new string[]{"font-x-small","-2"},
          new string[]{"font-small","-1"},
          new string[]{"font-medium","0"},
          new string[]{"font-large","1"},
          new string[]{"font-x-large","2"}
        };
        // Maps the numeric size to a class, so fontsize "1" gives class "font-large". Only "-2" to
        // "2" are in the table; any other value leaves map null, and map[0] then throws.
        string fontSize = (string)pTag.Attribute("fontsize");
        if (fontSize != null)
        {
          var map = fontClassTable.FirstOrDefault(row => row[1] == fontSize);
          newElement.SetAttributeValue("fontsize", null);
          newElement.SetAttributeValue("class", map[0]);
        }

        newElement.SetAttributeValue("align", (string)pTag.Attribute("align"));
        // Together these two checks append one br when p has no elements or when its last element
        // is not already br.
        if (pTag.Elements().Any() && pTag.Elements().Last().Name != "br")
        {
          newElement.Add(new XElement("br"));
        }
        if (!pTag.Elements().Any())
        {
          newElement.Add(new XElement("br"));
        }

        pTag.ReplaceWith(newElement);
      }
    }

    /// <summary>
    /// Numbers paragraph elements across all paragraph_list elements in document order, starting at
    /// 1 and never restarting, and puts a comma-separated list of each list's ids just before it.
    /// Lists of 2 and 3 paragraphs get "1,2" and "3,4,5"; an empty list gets an empty
    /// paragraph_id_list.
    /// </summary>
    public static void addParagraphIds(XDocument doc)
    {
      if (doc.Descendants("paragraph_list").Count() == 0) return;

      var pLists = doc.Descendants("paragraph_list");
      int paragraphId = 1;

      foreach (var pList in pLists.ToList())
      {
        var pElems = pList.Elements("paragraph");
        int startParagraph = paragraphId;
        foreach (var pElem in pElems.ToList())
        {
          pElem.SetAttributeValue("id", paragraphId);
          paragraphId++;
        }
        string ids = string.Empty;
        for (int i = startParagraph; i < paragraphId; i++)
        {
          if (ids.Length != 0) ids += ",";
          ids += i.ToString();
        }
        var newElem = new XElement("paragraph_id_list", ids);
        pList.AddBeforeSelf(newElem);
      }
    }

    /// <summary>
    /// Every tex element is removed together with its content.
    /// </summary>
    public static void wrapInvisible(XDocument doc)
    {
      var texNodes = doc.Descendants("tex");
      foreach (var texNode in texNodes.ToList())
      {
        texNode.Remove();
      }
    }

    /// <summary>
    /// Each page element becomes an empty pbreak, and any content it had is dropped.
    /// </summary>
    public static void convertPageDelimitors(XDocument doc)
    {
      var pages = doc.Descendants("page");
      foreach (var page in pages.ToList())
      {
        page.ReplaceWith(new XElement("pbreak"));
      }
    }

    /// <summary>
    /// Every userdic, sheets, sheetes and BrailleSetting element anywhere is serialized, grouped in
    /// that name order, into one string stored as the text of an other_properties element appended
    /// to the root. Nothing is added when none exist. In convert this runs after chagneRootName, so
    /// doc.Root is already the renamed root.
    /// </summary>
    public static void wrapOtherProperties(XDocument doc)
    {
      string[] properties = { "userdic","sheets","sheetes","BrailleSetting" };

      string otherProperties = string.Empty;
      foreach (string key in properties)
      {
        var elms = doc.Descendants(key);
        foreach (var elm in elms.ToList())
        {
          // As in headToDocumentProperty, an empty value keeps separate start and end tags instead
          // of a self-closing tag.
          if (elm.IsEmpty)
          {
            elm.Value = string.Empty;
          }
          otherProperties += elm.ToString();
          elm.Remove();
        }
      }

      if (otherProperties.Length > 0)
      {
        XElement newElement = new XElement("other_properties", otherProperties);
        doc.Root.Add(newElement);
      }
    }

    /// <summary>
    /// Each row gives the element name, a class filter applied only when non-empty, the element
    /// made for each character, and whether to unwrap the original element afterwards.
    /// </summary>
    public static void wrapEachCharacter(XDocument doc)
    {
      string[][] charTagInfo = {
        new string[]{"c", string.Empty,"c","true"},
        new string[]{"box",string.Empty,"c",string.Empty},
        new string[]{"rb",string.Empty,"c",string.Empty}
      };

      foreach (string[] tagInfo in charTagInfo)
      {
        var tags = doc.Descendants(tagInfo[0]);
        if (tagInfo[1] != string.Empty)
        {
          tags = tags.Where(tag => tag.Attribute("class") != null && tag.Attribute("class").Value == tagInfo[1]);
        }
        foreach (var tag in tags.ToList())
        {
          // Only elements with a single text child of two or more characters are split; "ab"
          // becomes two "c" children "a" and "b", and a reference held as "%26lt;" stays one "c".
          if (tag.Nodes().Count() != 1) continue;
          if (tag.Nodes().First().NodeType != System.Xml.XmlNodeType.Text) continue;
          if (tag.Value.Length < 2) continue;
          string saveText = tag.Value;
          tag.Value = string.Empty;
          // Singleline lets "." match a newline too, so no character is dropped from the split.
          foreach (string c in System.Text.RegularExpressions.Regex.Matches(saveText, "%26#?\\w+;|.", System.Text.RegularExpressions.RegexOptions.Singleline).Select(m => m.Value))
          {
            XElement newNode = new XElement(tagInfo[2], c);
            if (c == " ")
            {
              // A space becomes a non-breaking space entity, written with "%26" so it reaches the
              // output as "&amp;nbsp;".
              newNode.Value = "%26amp;nbsp;";
            }
            tag.Add(newNode);
            newNode = null;
          }
          // A c without attributes is replaced at once by its pieces. A c with attributes is kept
          // so that the loops below can pass its attributes down.
          if (tagInfo[3] == "true" && tag.Attributes().Count() == 0)
          {
            tag.ReplaceWith(tag.Elements());
          }
        }
      }

      // Attributes on an outer c are copied onto the c elements it was split into, and the outer c
      // is then replaced by its children. <c bold="">ab</c> first becomes <c
      // bold=""><c>a</c><c>b</c></c>, then <c bold="">a</c><c bold="">b</c>.
      var charNodes = doc.Descendants("c");
      foreach (var tag in charNodes.ToList())
      {
        var parent = tag.Parent;
        if (parent.Name != "c") continue;
        foreach (XAttribute attribute in parent.Attributes())
        {
          tag.SetAttributeValue(attribute.Name, attribute.Value);
        }
      }

      // charNodes is a lazy query, so this ToList reads the document again.
      foreach (var tag in charNodes.ToList())
      {
        // Only a c with c descendants is unwrapped, and only its child elements are kept.
        if (tag.Descendants("c").Count() == 0) continue;
        tag.ReplaceWith(tag.Elements());
      }
    }

    /// <summary>
    /// Each table becomes a ctable with one ctd per direct cell child, in order, each ending with
    /// br. A cell with exactly one p contributes that p's nodes without the p wrapper; otherwise
    /// all of the cell's nodes are copied.
    /// </summary>
    public static void convertTable(XDocument doc)
    {
      var tables = doc.Descendants("table").ToList();
      foreach (var table in tables)
      {
        // Convert.ToInt32 of a null string gives 0, so a missing column_num yields rowcount 0;
        // non-numeric text throws FormatException.
        int colCount = Convert.ToInt32((string)table.Attribute("column_num"));
        var ctable = new XElement("ctable");
        foreach (var cell in table.Elements("cell").ToList())
        {
          int colNumber = Convert.ToInt32((string)cell.Attribute("col"));
          var ctd = new XElement("ctd");
          if (cell.Elements("p").Count() == 1)
          {
            ctd.Add(cell.Element("p").Nodes());
          }
          else
          {
            ctd.Add(cell.Nodes());
          }
          ctd.Add(new XElement("br"));
          ctable.Add(ctd);
        }
        ctable.SetAttributeValue("subcount", 0);
        ctable.SetAttributeValue("rowcount", colCount);
        table.ReplaceWith(ctable);
      }
    }

    /// <summary>
    /// Turns each char into a c holding the character itself, an nbsp reference for "Space", or a
    /// CodeData result for longer values. A HalfSpace directly inside tex replaces that whole tex
    /// with a pause instead.
    /// </summary>
    public static void convertChar(XDocument doc)
    {
      var charNodes = doc.Descendants("char");
      foreach (var node in charNodes.ToList())
      {
        var target = node;
        var newNode = new XElement("c", node.Value);
        if ((string)node.Attribute("style") == "Cyrillic")
        {
          // Any "&" in the returned text is written as "%26" so that the final restore turns it
          // back into an entity reference.
          newNode.Value = CodeData.Instance().cyrilMathmlWithImlNotation(node.Value).Replace("&","%26");
        }
        if (node.Value == "Space")
        {
          newNode.Value = "%26amp;nbsp;";
        }
        else if (node.Value == "HalfSpace" && node.Parent.Name == "tex")
        {
          newNode = new XElement("pause");
          target = node.Parent;
          // Because the list was taken up front, a second HalfSpace in the same tex finds that tex
          // already replaced and detached. Its Parent is then null, so it is skipped.
          if (target.Parent == null)
          {
            continue;
          }
          if ((string)node.Attribute("pause") == "long")
          {
            newNode.SetAttributeValue("long", string.Empty);
            target = node.Parent;
          }
        }
        else if (node.Value.Length > 1)
        {
          string mathmlstr = CodeData.Instance().mathmlWithImlNotation(node.Value);
          // Removes the mo and mi tags as plain strings, so only their content remains.
          mathmlstr = mathmlstr.Replace("<mo>", string.Empty)
                     .Replace("</mo>", string.Empty)
                     .Replace("<mi>", string.Empty)
                     .Replace("</mi>", string.Empty);
          
          mathmlstr = mathmlstr.Replace("&","%26");
          newNode.Value = mathmlstr;
        }
        // Each replacement is also written to the console, the old node first and then the new
        // one.
        Console.WriteLine("--");
        Console.WriteLine(target);
        Console.WriteLine(newNode);
        target.ReplaceWith(newNode);
        Console.WriteLine("--");

      }
    }

    /// <summary>
    /// An img that contains img elements is an animation whose frames are its child img elements.
    /// Each animation becomes an ianimation holding a copy of the outer img followed by the frames,
    /// with their data moved from text into src. Ids count from 0 in each call.
    /// </summary>
    public static void convertAnimation(XDocument doc)
    {
      var animationNodes = doc.Descendants("img").Where(tag => tag.Descendants("img").Count() > 0);
      int dataId = 0;
      foreach (var node in animationNodes.ToList())
      {
        XElement newNode = new XElement("ianimation");
        foreach (XElement childNode in node.Elements("img").ToList())
        {
          // Newlines and the literal escaped sequence shown are removed from the data text before
          // it is stored in src.
          string src = childNode.Value.Replace("\n",string.Empty).Replace("%26;#xA;",string.Empty);
          childNode.SetAttributeValue("src",src);
          childNode.SetValue(string.Empty);
          // childNode still has a parent, so Add stores a copy, and Remove then takes the original
          // frame out of the outer img.
          newNode.Add(childNode);
          childNode.Remove();
        }
        node.SetAttributeValue("src", node.Value.Replace("\n",string.Empty).Replace("%26;#xA;",string.Empty));
        node.Value = string.Empty;
        // Copies the outer img, which by now has its data in src and no text or frames, to the
        // front of the ianimation.
        newNode.AddFirst(new XElement(node));
        newNode.SetAttributeValue("x-id", dataId);
        XElement readNode = newNode.Element("img");
        // The data is put back as text only long enough to copy readNode into newTag. newTag
        // therefore keeps width, height and the data as text, while readNode then loses width,
        // height and text. newTag stays before the animation for convertImage to turn into a still
        // image.
        readNode.Value = (string)readNode.Attribute("src");
        XElement newTag = new XElement(readNode);
        newTag.SetAttributeValue("read_text", string.Empty);
        newTag.SetAttributeValue("x-animeDataId", dataId);
        readNode.SetAttributeValue("width", null);
        readNode.SetAttributeValue("height", null);
        node.AddBeforeSelf(newTag);
        readNode.Value = string.Empty;
        node.ReplaceWith(newNode);
		    dataId++;
      }
      foreach (var properties in doc.Descendants("document_property"))
      {
        var anime_id = properties.Element("used_anime_id");
        if (anime_id == null)
        {
          anime_id = new XElement("used_anime_id");
          properties.Add(anime_id);
        }
        // A later pass that finds only converted animations keeps the id stored by the first.
        else if (dataId == 0 && doc.Descendants("ianimation").Any()) continue;
        // Stores the last id used: three animations get ids 0 to 2 and store "2", while a first
        // pass that finds none stores "-1".
        anime_id.Value = (dataId-1).ToString();
      }
    }

    /// <summary>
    /// Each img not directly inside an ianimation or img, and with no img inside it, becomes a cimg
    /// whose data attribute is a data URI. A src that already contains "base64," is used as it is.
    /// </summary>
    public static void convertImage(XDocument doc)
    {
      var imgNodes = doc.Descendants("img");
      foreach (var node in imgNodes.ToList())
      {
        if (node.Parent.Name == "ianimation" || node.Parent.Name == "img") continue;
        if (node.Descendants("img").Count() > 0) continue;
        XElement newNode = new XElement("cimg");
        newNode.SetAttributeValue("x-content-id",(string)node.Attribute("x-content-id"));
        string data = String.Empty;
        if ((string)node.Attribute("src") == null || ((string)node.Attribute("src")).IndexOf("base64,") == -1)
        {
          string typeString = String.Empty;
          if (node.Attribute("filename") != null)
          {
            // The type is whatever follows the last dot, matched case-sensitively, so "photo.PNG"
            // falls through to the default "image/jpeg".
            typeString = ((string)node.Attribute("filename")).Split(".".ToCharArray()).Last();
          }
          else
          {
            // Without a filename, the first characters of the base64 text pick the type. Unmatched
            // text leaves the type empty and so becomes "image/jpeg".
            if (node.Value.IndexOf("/9j/4")==0) typeString = "jpeg";
			if (node.Value.IndexOf("iVBORw")==0) typeString = "png";
			if (node.Value.IndexOf("Qk02")==0) typeString = "bmp";
			if (node.Value.IndexOf("R0lGOD")==0) typeString = "gif";
          }
          string mimeType = String.Empty;
          switch (typeString)
          {
            case "jpg":
            case "jpeg":
              mimeType = "image/jpeg";
              break;
            case "png":
              mimeType = "image/png";
              break;
            case "gif":
              mimeType = "image/gif";
              break;
            case "bmp":
              mimeType = "image/bmp";
              break;
            default:
              mimeType = "image/jpeg";
              break;
          }
          var prefix = "data:" + mimeType + ";base64,";
          // Empty text leaves data empty, so the cimg gets data="".
          if (node.Value.Length > 0)
          {
		        data = prefix + node.Value;
            // there is sometime 'A=' at tail, so I just remove it.
            if (mimeType == "image/jpeg" && node.Value.Substring(node.Value.Length-2) == "A=")
            {
              data = prefix + node.Value.Substring(0,node.Value.Length-2);
            }
          }
        }
        else
        {
          data = (string)node.Attribute("src");
        }
        newNode.SetAttributeValue("data",data.Replace("%26;#xA;",String.Empty).Replace("\n",String.Empty));

		if (node.Attribute("x-animeDataId") != null) newNode.SetAttributeValue("animeDataId", (string)node.Attribute("x-animeDataId"));
        string alttext = String.Empty;
        if ((string)node.Attribute("alt")!=null) alttext = (string)node.Attribute("alt");
        newNode.SetAttributeValue("alttext",alttext);
        string readingtext = String.Empty;
        if ((string)node.Attribute("read_text")!=null) readingtext = (string)node.Attribute("read_text");
        newNode.SetAttributeValue("readingtext",readingtext);

        // The factor is 1, so sizes only have "mm" removed and are truncated: width "12.7mm"
        // becomes 12.
        double mmToMbrf = 1;
        if ((string)node.Attribute("width") != null)
        {
          double original = Convert.ToDouble( ((string)node.Attribute("width")).Replace("mm",String.Empty) );
          newNode.SetAttributeValue("width", (int)(original*mmToMbrf));
        }
        if ((string)node.Attribute("height") != null)
        {
          double original = Convert.ToDouble( ((string)node.Attribute("height")).Replace("mm",String.Empty) );
          newNode.SetAttributeValue("height", (int)(original*mmToMbrf));
        }

		// These overwrite the attributes set above. A null value removes the attribute, so
		// readingtext, x-arign and alttext remain only when the img has read_text, align or alt.
		newNode.SetAttributeValue("readingtext", (string)node.Attribute("read_text"));
		newNode.SetAttributeValue("x-arign", (string)node.Attribute("align"));
		newNode.SetAttributeValue("alttext", (string)node.Attribute("alt"));
        if ((string)newNode.Attribute("x-id") != null) newNode.SetAttributeValue("animeDataId", (string)newNode.Attribute("x-id"));
        node.ReplaceWith(newNode);
      }
    }

    /// <summary>
    /// Each ruby becomes a cruby whose ruby attribute is the full text of rt, including text inside
    /// c wrappers, and whose g holds rb's child elements followed by br. Only elements of rb are
    /// kept, so its text must already be wrapped, as convertTextTags does for text inside a p. A
    /// ruby without rt or rb throws.
    /// </summary>
    public static void convertRuby(XDocument doc)
    {
      var rubynodes = doc.Descendants("ruby");
      foreach (var node in rubynodes.ToList())
      {
        XElement newNode = new XElement("cruby");
        string rubyString = node.Element("rt").Value;
        newNode.SetAttributeValue("ruby", rubyString);
        var children = node.Element("rb").Elements();
        XElement childContent = new XElement("g", children);
        childContent.Add(new XElement("br"));
        newNode.Add(childContent);
        node.ReplaceWith(newNode);
      }
    }

    /// <summary>
    /// A box with style eqno becomes an enumber around a g holding the box's nodes. Both get nt 2
    /// when the box contains an mblock; otherwise enumber gets nt 1 and g gets none. This must run
    /// before convertBox, which converts every box it finds.
    /// </summary>
    public static void convertEqNumber(XDocument doc)
    {
      var tags = doc.Descendants("box").Where(tag => (string)tag.Attribute("style") == "eqno");
      foreach (var tag in tags.ToList())
      {
        XElement newTag = new XElement("g", tag.Nodes());
        if (tag.Descendants("mblock").Any())
        {
          newTag.SetAttributeValue("nt", 2);
        }
        XElement enumberTag = new XElement("enumber", newTag);
        if (tag.Descendants("mblock").Any())
        {
          enumberTag.SetAttributeValue("nt", 2);
        }
        else
        {
          enumberTag.SetAttributeValue("nt", 1);
        }
        tag.ReplaceWith(enumberTag);
      }
    }

    /// <summary>
    /// Every box becomes a deco holding a g of its nodes, ending in br. When the box sits directly
    /// in an mblock, the style comes from the mblock, and the whole mblock is replaced along with
    /// its other children.
    /// </summary>
    public static void convertBox(XDocument doc)
    {
      var tags = doc.Descendants("box");
      foreach (var tag in tags.ToList())
      {
        XElement targetTag = tag;

        if (targetTag.Parent.Name == "mblock")
        {
          targetTag = targetTag.Parent;
        }

        string style = (string)targetTag.Attribute("style");
        if (style == null) style = "normal";

        XElement newTag = new XElement("deco");
        XElement newInnerTag = new XElement("g");
        newInnerTag.SetAttributeValue("nt", (string)tag.Attribute("nt"));
        newInnerTag.Add(tag.Nodes());

        // Takes the second entry of the first row whose first entry equals the style; a style with
        // no row leaves null, and the indexing throws.
        string bordertype = PatchClass.BOX_STYLES.FirstOrDefault(row => row[0] == style)[1];
        newTag.SetAttributeValue("bordertype", bordertype);

        // When the box's first node is an element, that element's nt replaces the box's nt on g
        // and is also set on deco. An empty box gets a c holding a space before the br.
        if (tag.Nodes().Count() > 0)
        {
          if (tag.Nodes().First().NodeType == System.Xml.XmlNodeType.Element)
          {
            string childNt = (string)tag.Elements().First().Attribute("nt");
            newTag.SetAttributeValue("nt", childNt);
            newInnerTag.SetAttributeValue("nt", childNt);
          }
        }
        else
        {
          newInnerTag.AddFirst(new XElement("c", " "));
        }

        newInnerTag.Add(new XElement("br"));

        newTag.Add(newInnerTag);
        targetTag.ReplaceWith(newTag);
      }
    }

    /// <summary>
    /// Each span with a yomi attribute becomes a cread carrying yomi, plus a g with the span's
    /// nodes. accent_control becomes "true" when it is absent or "1", and "false" for any other
    /// value, including "0" and the empty string.
    /// </summary>
    public static void convertReading(XDocument doc)
    {
      var spans = doc.Descendants("span").Where(tag => tag.Attribute("yomi") != null);
      foreach (var span in spans.ToList())
      {
        XElement newCread = new XElement("cread");
        XElement newG = new XElement("g");
        newG.Add(span.Nodes());
        newCread.SetAttributeValue("yomi", (string)span.Attribute("yomi"));
        if (span.Attribute("accent_control") == null || (string)span.Attribute("accent_control") == "1")
        {
          newCread.SetAttributeValue("accent_control", "true");
        }
        else
        {
          newCread.SetAttributeValue("accent_control", "false");
        }
        newCread.Add(newG);
        span.ReplaceWith(newCread);
      }
    }

    /// <summary>
    /// Only a root named InftyDocument is renamed. Its child elements move to the new root, but its
    /// attributes and any text or comment nodes directly under it are not carried over.
    /// </summary>
    public static void chagneRootName(XDocument doc)
    {
      XElement element = doc.Element("InftyDocument");
      if (element == null) return;
      XElement newRoot = new XElement("InftyOnlineDocument", element.Elements());
      element.ReplaceWith(newRoot);
    }

    /// <summary>
    /// Replaces each tex with its child nodes. When the tex sits directly in an mblock, the whole
    /// mblock is replaced by the tex's nodes instead.
    /// </summary>
    public static void ommitShortSpaces(XDocument doc)
    {
      var texNodes = doc.Descendants("tex");
      foreach (var texNode in texNodes.ToList())
      {
        XElement target = texNode;
        var texContent = target.Nodes();
        if (target.Parent.Name == "mblock")
        {
          target = target.Parent;
        }
        target.ReplaceWith(texContent);
      }
    }
  }
}
