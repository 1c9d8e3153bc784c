/*
 * Tests for Converter's conversions between offline and online document XML, between mblock math
 * and MathML, and of user dictionaries. Online and Offline wrap a paragraph fragment in a minimal
 * document of each kind. ToOnline and ToOffline assert that the call succeeded and return its
 * output, so a test can convert one way and then back. Most tests compare the round trip against
 * the original fragment, or check that the intermediate output contains an expected substring.
 */
using System.Xml.Linq;
using Xunit;

namespace ImlxCioConverter.Tests
{
	public class ConverterTests
	{
		/// <summary>
		/// Builds a single section holding one paragraph with id 1, which is also listed in
		/// paragraph_id_list. The paragraph ends with a br. The property text goes inside
		/// document_property, for example a font_family element.
		/// </summary>
		static string Online(string paragraph, string property = "")
		{
			return "<InftyOnlineDocument><document_property>" + property + "</document_property><section_list>"
				+ "<section title=\"\" indexdepth=\"0\"><paragraph_id_list>1</paragraph_id_list><paragraph_list>"
				+ "<paragraph id=\"1\">" + paragraph + "<br/></paragraph></paragraph_list></section></section_list></InftyOnlineDocument>";
		}

		static string Offline(string paragraph)
		{
			return "<InftyDocument><head/><body><section><contents><p>" + paragraph + "</p></contents></section></body></InftyDocument>";
		}

		/// <summary>
		/// Animation handling is off, so the animation output is ignored.
		/// </summary>
		static string ToOnline(string offline)
		{
			string online, animation;
			Assert.True(Converter.ConvertToOnline(offline, out online, false, out animation).IsOK);
			return online;
		}

		/// <summary>
		/// Animation handling is off and no animation string is given.
		/// </summary>
		static string ToOffline(string online)
		{
			string offline;
			Assert.True(Converter.ConvertToOffline(online, out offline, false, null).IsOK);
			return offline;
		}

		[Fact]
		public void AnimationIsSplitOutAndIntegratedBack()
		{
			// The outer img text is the frame that is shown, and the nested img elements are the
			// later frames.
			string paragraph = "x<img width=\"30mm\" height=\"20mm\">AAAA<img>BBBB</img><img>CCCC</img></img>";
			string online, animation, offline;
			// With animation on, the online output keeps only the first frame, as a jpeg data URI
			// with animeDataId 0. The animation string lists all three frames in order under x-id
			// 0.
			Assert.True(Converter.ConvertToOnline(Offline(paragraph), out online, true, out animation).IsOK);
			Assert.Contains("<cimg data=\"data:image/jpeg;base64,AAAA\" animeDataId=\"0\"", online);
			Assert.Contains("<used_anime_id>0</used_anime_id>", online);
			Assert.DoesNotContain("BBBB", online);
			Assert.Equal("<ianimations><ianimation x-id=\"0\"><img src=\"AAAA\"></img><img src=\"BBBB\"></img><img src=\"CCCC\"></img></ianimation></ianimations>", animation);

			// Passing the animation string back rebuilds the nested frames exactly as they were
			// given.
			Assert.True(Converter.ConvertToOffline(online, out offline, true, animation).IsOK);
			Assert.Contains("<p>" + paragraph + "</p>", offline);
			Assert.StartsWith("<InftyDocument version=\"3.2\">", offline);

			// A newline character reference inside frame data is expected to vanish, so the frame
			// comes back as BBBB.
			Assert.True(Converter.ConvertToOffline(online, out offline, true, animation.Replace("BBBB", "BB&#xA;BB")).IsOK);
			Assert.Contains("<p>" + paragraph + "</p>", offline);
			// Without animation only the first frame survives, and its data gains a trailing "A=":
			// AAAA becomes AAAAA=.
			Assert.Contains("<p>x<img filename=\"image.jpg\" read_text=\"\" width=\"30mm\" height=\"20mm\">AAAAA=</img></p>", ToOffline(online));
		}

		[Fact]
		public void FailedCallReturnsMessageAndNoOutput()
		{
			string online, animation;
			// The unclosed root makes parsing fail, so the result carries a message and the out
			// value stays null.
			var result = Converter.ConvertToOnline("<InftyDocument>", out online, false, out animation);
			Assert.False(result.IsOK);
			Assert.NotEmpty(result.Message);
			Assert.Null(online);
		}

		[Fact]
		public void UserDicIsSplitAndIntegrated()
		{
			string doc, userdic, online;
			// The userdic element is cut out of the document, and the remainder is reserialized
			// with "<body />" spacing.
			Assert.True(Converter.SplitUserDic("<InftyDocument><userdic><w>a</w></userdic><body/></InftyDocument>", out doc, out userdic).IsOK);
			Assert.Equal("<InftyDocument><body /></InftyDocument>", doc);
			Assert.Equal("<userdic><w>a</w></userdic>", userdic);
			// The dictionary is appended as the last child of the online root.
			Assert.True(Converter.IntegrateUserDic("<InftyOnlineDocument><section_list/></InftyOnlineDocument>", userdic, out online).IsOK);
			Assert.Equal("<InftyOnlineDocument><section_list /><userdic><w>a</w></userdic></InftyOnlineDocument>", online);
		}

		[Fact]
		public void VersionIsTheAssemblyVersion()
		{
			Assert.Equal(typeof(Converter).Assembly.GetName().Version.ToString(), Converter.Version());
		}

		[Fact]
		public void EscapedCharactersStayOneCharacterEach()
		{
			// Every character becomes its own c element, including the escaped < and &. Each space
			// becomes the text "&nbsp;", which the XML escapes again.
			string online = ToOnline(Offline("a&lt;b &amp; c"));
			Assert.Contains("<c>a</c><c>&lt;</c><c>b</c><c>&amp;nbsp;</c><c>&amp;</c><c>&amp;nbsp;</c><c>c</c>", online);
			Assert.Contains("<p>a&lt;b &amp; c</p>", ToOffline(online));
		}

		[Fact]
		public void CyrillicCharGoesToEntityAndBack()
		{
			// A char with the Cyrillic style maps to the named entity on the way out and back to
			// the styled char on the way in.
			string online = ToOnline(Offline("<char style=\"Cyrillic\">Ж</char>"));
			Assert.Contains("<c>&ZHcy;</c>", online);
			Assert.Contains("<p><char style=\"Cyrillic\">Ж</char></p>", ToOffline(online));
		}

		[Fact]
		public void OnlineImagesKeepTheirType()
		{
			// The MIME type picks the filename: png gives image.png and jpeg gives image.jpg. The
			// &#xA; in the data is dropped, and unitless sizes gain "mm". The jpeg data also gains
			// "A=": /9j/4AB becomes /9j/4ABA=.
			string offline = ToOffline(Online("<cimg data=\"data:image/png;base64,iVBOR&#xA;w0KGgo=\" width=\"10\" height=\"5\"/>"
				+ "<cimg data=\"data:image/jpeg;base64,/9j/4AB\" width=\"10\" height=\"5\"/>"));
			Assert.Contains("<img filename=\"image.png\" width=\"10mm\" height=\"5mm\">iVBORw0KGgo=</img>", offline);
			Assert.Contains("<img filename=\"image.jpg\" width=\"10mm\" height=\"5mm\">/9j/4ABA=</img>", offline);
		}

		[Fact]
		public void GroupsOfPlainTextWithoutBreakConvert()
		{
			// A group without a closing br must still convert. The one-cell ctable becomes a
			// centred table cell holding a p, cruby becomes ruby with rt and rb, and the double
			// box deco becomes a box with style double.
			string offline = ToOffline(Online("<ctable rowcount=\"1\" subcount=\"0\"><ctd><c>a</c></ctd></ctable>"
				+ "<cruby ruby=\"r\"><g><c>b</c></g></cruby><deco bordertype=\"box-border-double\"><g><c>c</c></g></deco>"));
			Assert.Contains("vert_align=\"center\"><p>a</p></cell></table><ruby><rt>r</rt><rb>b</rb></ruby><box style=\"double\">c</box>", offline);
		}

		[Fact]
		public void FontOfAnEarlierDocumentIsNotReused()
		{
			// Two conversions run in one process. The second has no font_family, so it must get
			// the default face rather than Foo from the first call.
			Assert.Contains("<body fontface=\"Foo\" fontsize=\"12pt\">", ToOffline(Online("<c>a</c>", "<font_family>Foo</font_family>")));
			Assert.Contains("<body fontface=\"ＭＳ Ｐ明朝\" fontsize=\"12pt\">", ToOffline(Online("<c>a</c>")));
		}

		/// <summary>
		/// Each case turns an munit into MathML, checks one fragment, then converts back and
		/// expects the exact input. Overline with an under link gives top, underline with an upper
		/// link gives uline, lim gives btm, big sum gives tpbtm and big int gives int.
		/// </summary>
		[Theory]
		[InlineData("<munit entity=\"1\">alpha</munit>", "<cn nt=\"2\">&alpha;")]
		[InlineData("<munit entity=\"1\">leq</munit>", "<cn nt=\"2\">&leq;")]
		[InlineData("<munit style=\"Cyrillic\" entity=\"1\">Ж</munit>", "<cn nt=\"2\">&ZHcy;")]
		[InlineData("<munit entity=\"1\">overline<mlink type=\"under\"><munit>x</munit></mlink></munit>", "<top bs=\"&amp;OverBar;\"")]
		[InlineData("<munit entity=\"1\">overline<mlink type=\"under\"><munit>x<mlink type=\"rsub\"><munit>i</munit></mlink></munit></mlink></munit>", "<top bs=\"&amp;OverBar;\"")]
		[InlineData("<munit entity=\"1\">underline<mlink type=\"upper\"><munit>x<mlink type=\"rsub\"><munit>i</munit></mlink></munit></mlink></munit>", "<uline line=\"&amp;UnderBar;\"")]
		[InlineData("<munit entity=\"1\">lim<mlink type=\"under\"><munit>x</munit></mlink></munit>", "<btm bs=\"lim\"")]
		[InlineData("<munit entity=\"1\" style=\"big\">sum<mlink type=\"under\"><munit>i</munit></mlink><mlink type=\"upper\"><munit>n</munit></mlink></munit>", "<tpbtm bs=\"&amp;sum;\"")]
		[InlineData("<munit entity=\"1\" style=\"big\">int<mlink type=\"rsub\"><munit>0</munit></mlink><mlink type=\"rsup\"><munit>1</munit></mlink></munit>", "<int bs=\"&amp;int;\"")]
		public void MathGoesToMathmlAndBack(string munit, string mathml)
		{
			string online, mblock;
			Assert.True(Converter.ConvertToMathml("<p><mblock>" + munit + "</mblock></p>", out online).IsOK);
			Assert.Contains(mathml, online);
			Assert.True(Converter.ConvertToMblock(online, out mblock).IsOK);
			// Reparsing and serializing without formatting makes the comparison ignore indentation
			// in the mblock output.
			Assert.Equal("<p><mblock>" + munit + "</mblock></p>", XElement.Parse(mblock).ToString(SaveOptions.DisableFormatting));
		}

		[Fact]
		public void MathTabComesBackWithoutPercentEscape()
		{
			string online, mblock;
			// The Tab entity becomes the escaped text &tab; in a c element and comes back
			// unchanged rather than in another escaped form.
			Assert.True(Converter.ConvertToMathml("<p><mblock><munit>x</munit><munit entity=\"1\">Tab</munit><munit>y</munit></mblock></p>", out online).IsOK);
			Assert.Contains("<c>&amp;tab;</c>", online);
			Assert.True(Converter.ConvertToMblock(online, out mblock).IsOK);
			Assert.Contains("<c>&amp;tab;</c>", mblock);
		}

		[Fact]
		public void EachFractionKeepsItsOwnParts()
		{
			string mblock;
			// The first fraction nests another in its numerator. The later d/e fraction must map
			// to its own frac munit and not pick up a, b or c.
			Assert.True(Converter.ConvertToMblock("<p><frac><g><frac><g><cn>a</cn><br/></g><g><cn>b</cn><br/></g></frac><br/></g><g><cn>c</cn><br/></g></frac>"
				+ "<c>x</c><frac><g><cn>d</cn><br/></g><g><cn>e</cn><br/></g></frac></p>", out mblock).IsOK);
			Assert.Contains("<munit entity=\"1\">frac<mlink type=\"upper\"><munit italic=\"1\">d</munit></mlink><mlink type=\"under\"><munit italic=\"1\">e</munit>",
				XElement.Parse(mblock).ToString(SaveOptions.DisableFormatting));
		}

		[Fact]
		public void CnWithHyphenInsideKeepsItsText()
		{
			string mblock;
			// The hyphen inside the cn text must not split or drop the text.
			Assert.True(Converter.ConvertToMblock("<p><cn>Co-x</cn></p>", out mblock).IsOK);
			Assert.Contains(">Co-x</munit>", mblock);
		}

		[Fact]
		public void ChemicalPositionsAndNestedSpansGoToMathml()
		{
			string online;
			// In a chemical mblock, a letter followed by a hyphen munit merges into one cn such as
			// "o-" with nt 3. The nested span wrappers are removed.
			Assert.True(Converter.ConvertToMathml("<p><mblock type=\"chemical\"><munit>o</munit><munit entity=\"1\">hyphen</munit><munit>C</munit>"
				+ "<munit>p</munit><munit entity=\"1\">hyphen</munit></mblock><mblock><span><munit>x</munit><span><munit>y</munit></span></span></mblock></p>", out online).IsOK);
			Assert.Contains("<cn ut=\"\" nt=\"3\">o-", online);
			Assert.Contains("<cn ut=\"\" nt=\"3\">p-", online);
			Assert.DoesNotContain("hyphen", online);
			Assert.DoesNotContain("span", online);
		}

		[Fact]
		public void MultiCharacterTagsAreAllSplitIntoLiteralUnits()
		{
			// Every character of every mi becomes a separate italic munit, across both elements.
			var doc = XDocument.Parse("<p><mi>ab</mi><mi>cd</mi></p>");
			MathmlToMblock.replace_mtag("mi", doc);
			Assert.Equal("<p><munit italic=\"1\">a</munit><munit italic=\"1\">b</munit><munit italic=\"1\">c</munit><munit italic=\"1\">d</munit></p>",
				doc.ToString(SaveOptions.DisableFormatting));
		}

		[Fact]
		public void BoxInsideMblockBecomesDecoWithItsContent()
		{
			// The double style of the mblock becomes the deco bordertype. The content is wrapped
			// in a g with a br appended, and the content's nt=2 appears on both deco and g.
			var doc = XDocument.Parse("<p><mblock style=\"double\"><box><cn nt=\"2\">x</cn></box></mblock></p>");
			OfflineToOnline.convertBox(doc);
			Assert.Equal("<p><deco bordertype=\"box-border-double\" nt=\"2\"><g nt=\"2\"><cn nt=\"2\">x</cn><br /></g></deco></p>",
				doc.ToString(SaveOptions.DisableFormatting));
		}
	}
}
