/*
 * Checks how single DITA topics become Catapult HTML. Covered are index terms and keywords turned
 * into markers, xrefs and related links, CALS and simple tables, images and imagemaps, notes and
 * other inline elements, and files or topics holding several topics. Most tests go through
 * Convert, which writes t.dita, imports it with any extra sources and returns t.htm as text. They
 * compare exact markup fragments, so a change in attribute order, spacing or self-closing form
 * breaks them. Outputs land under Content/t, keeping source subfolders such as sub.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

using SkiaSharp;
using Xunit;

namespace TELTATRO.CatapultDitaImportKit.Tests
{
	public class TopicContentTests
	{
		/// <summary>Imports t.dita (content after the title) and more sources; gives its output.</summary>
		private static async Task<string> Convert(ImportRun run, string content, params string[] more)
		{
			run.Write("t.dita", "<topic id=\"t\"><title>T</title>" + content + "</topic>");
			Assert.True(await run.ImportAsync(new[] { "t.dita" }.Concat(more).ToArray()));
			return run.Text("Content/t/t.htm");
		}

		[Fact]
		public async Task NestedIndexTermsAndPrologKeywordsBecomeMarkers()
		{
			using ImportRun run = new ImportRun();
			string t = await Convert(run, "<prolog><metadata><keywords><keyword>K</keyword><indexterm>L<indexterm>M</indexterm></indexterm></keywords></metadata></prolog>"
				+ "<body><p>x<indexterm>Parent<indexterm>Child</indexterm></indexterm></p><p><indexterm>Cars<indexterm>Sedans <b>new</b></indexterm>"
				+ "<indexterm>Coupes</indexterm></indexterm><indexterm>Tr<!-- c -->ucks<indexterm>Vans</indexterm></indexterm></p></body>");
			// Prolog keywords and index terms share one marker placed in the title, with entries
			// joined by ";" and levels by ":".
			Assert.Contains("<h1 class=\"topictitle\"><TorbeTra:keyword term=\"K;L:M\" />T</h1>", t);
			// Nested terms become one marker per level path. The comment inside Trucks is dropped
			// from the term text, and the second paragraph ends up with markers for Cars:Coupes
			// and Trucks:Vans.
			Assert.Contains("<p>x<TorbeTra:keyword term=\"Parent:Child\" /></p><p><TorbeTra:keyword term=\"Cars:Coupes\" /><TorbeTra:keyword term=\"Trucks:Vans\" /></p>", t);
		}

		[Fact]
		public async Task IndexSeeReferencesSeparatorsAndKeywords()
		{
			using ImportRun run = new ImportRun();
			string t = await Convert(run, "<body><p><indexterm>A<index-see>B</index-see></indexterm><indexterm>C<index-see-also>D</index-see-also></indexterm>"
				+ "<indexterm>E:F;G</indexterm><keyword>W</keyword>"
				+ "<indexterm>Cars<index-see>Vehicles<indexterm>Sedans</indexterm></index-see></indexterm></p></body>");
			// index-see marks its term {nopage} and adds {see}. index-see-also also keeps a plain
			// C entry, joined by ";". A literal ":" or ";" in a term is escaped with a backslash,
			// and a keyword gives both a marker and a keyword span.
			Assert.Contains("term=\"{nopage}A{see}B\" /><TorbeTra:keyword term=\"C;{nopage}C{seealso}D\" /><TorbeTra:keyword term=\"E\\:F\\;G\" />"
				+ "<TorbeTra:keyword term=\"W\" /><span class=\"keyword\">W</span>", t);
			// An indexterm inside index-see adds a level to the see target.
			Assert.Contains("term=\"{nopage}Cars{see}Vehicles:Sedans\"", t);
		}

		[Fact]
		public async Task XrefToTopicElementLinksOutputAndBookmarks()
		{
			using ImportRun run = new ImportRun();
			run.Write("sub/a.dita", MapImportTests.Topic("a", "A", "<p id=\"p1\">One</p>"));
			string t = await Convert(run, "<body><p><xref href=\"sub/a.dita#a/p1\">one</xref></p></body>");
			// The .dita path becomes .htm and the fragment keeps only the element id, while the
			// target paragraph gets an a name bookmark.
			Assert.Contains("<a href=\"sub/a.htm#p1\">one</a>", t);
			Assert.Contains("<p><a name=\"p1\" />One</p>", run.Text("Content/t/sub/a.htm"));
		}

		[Fact]
		public async Task XrefKindsMissingTargetAndRelatedLinks()
		{
			using ImportRun run = new ImportRun();
			run.Write("a.dita", MapImportTests.Topic("a", "A", "")).Write("m.pdf", "%PDF");
			string t = await Convert(run, "<body><p><xref href=\"a.dita#a/p1\"/><xref href=\"http://a.b/x\"/><xref href=\"m.pdf\">M</xref>"
				+ "<xref href=\"gone.dita\">g</xref><xref href=\"gone.dita\"/></p></body>"
				+ "<related-links><link href=\"a.dita\"><linktext>A</linktext></link><link/></related-links>");
			// An empty xref to a topic element becomes a TorbeTra:xref that shows its output path.
			// An empty external xref shows its URL, and a non-DITA file such as m.pdf is linked
			// and copied.
			Assert.Contains("<TorbeTra:xref href=\"a.htm#p1\">a.htm#p1</TorbeTra:xref>", t);
			Assert.Contains("<a href=\"http://a.b/x\">http://a.b/x</a>", t);
			Assert.Contains("<a href=\"m.pdf\">M</a>", t);
			Assert.True(run.Exists("Content/t/m.pdf"));
			// The two xrefs to the missing gone.dita give a single log line.
			Assert.Single(run.Log.Split('\n'), l => l.Contains("gone.dita"));
			// The link without an href is left out, so A is the only related topic.
			Assert.Contains("<TorbeTra:relatedTopic src=\"a.htm\">A</TorbeTra:relatedTopic></TorbeTra:relatedTopics>", t);
		}

		[Fact]
		public async Task CalsTableSpansWidthsAlignBordersAndCaption()
		{
			using ImportRun run = new ImportRun();
			await Convert(run, "<body><table frame=\"topbot\" rowsep=\"1\" colsep=\"0\"><title>C</title><tgroup><colspec colname=\"c2\" colwidth=\"50px\"/>"
				+ "<colspec colname=\"c3\"/><thead><row><entry>H</entry></row></thead><tbody><row><entry morerows=\"1\" align=\"center\" valign=\"top\">A</entry>"
				+ "<entry namest=\"c2\" nameend=\"c3\">BC</entry></row><row><entry>B</entry><entry>C</entry></row></tbody></tgroup></table></body>");
			XmlNode table = run.Xml("Content/t/t.htm").SelectSingleNode("//table");
			// The table title becomes the caption, and colwidth goes into the col style.
			Assert.Equal("C", table.SelectSingleNode("caption").InnerText);
			Assert.Equal("width: 50px", table.SelectSingleNode("col/@style").Value);
			// frame topbot gives solid top and bottom borders and none on the left and right,
			// followed by border-collapse.
			Assert.Matches("^border-top-style: solid.*border-bottom-style: solid.*border-left: none; border-right: none; border-collapse", table.Attributes["style"].Value);
			XmlNodeList cells = table.SelectNodes("tbody/tr/td");
			// morerows 1 gives rowspan 2. align and valign come first in the cell style, and
			// namest c2 to nameend c3 spans two columns, giving colspan 2.
			Assert.Equal("2", cells[0].Attributes["rowspan"].Value);
			Assert.StartsWith("text-align: center; vertical-align: top; border-top-style", cells[0].Attributes["style"].Value);
			Assert.Equal("2", cells[1].Attributes["colspan"].Value);
		}

		[Fact]
		public async Task SimpletableWidthsHeaderAndFrameEdges()
		{
			using ImportRun run = new ImportRun();
			string t = await Convert(run, "<body><simpletable relcolwidth=\"1* 3*\"><sthead><stentry>K</stentry></sthead>"
				+ "<strow><stentry>a</stentry></strow><strow><stentry>b</stentry></strow></simpletable>"
				+ "<table frame=\"top\"><tgroup><tbody>\n  <row><entry>x</entry></row>\n  <row><entry>y</entry></row>\n</tbody></tgroup></table></body>");
			// relcolwidth 1* 3* shares a total of 4: 1/4 is 25% and 3/4 is 75%.
			Assert.Contains("<col style=\"width: 25%\" /><col style=\"width: 75%\" /><thead class=\"sthead\"><tr><th>K</th></tr></thead><tbody><tr class=\"strow\">"
				+ "<td class=\"stentry\">a</td></tr><tr class=\"strow\">", t);
			// With frame top, cells lose their left and right borders and the last row also loses
			// its bottom. The whitespace between rows does not count as a row.
			Assert.Contains("<td class=\"entry\" style=\"border-left: none; border-right: none\">x</td></tr><tr class=\"row\">"
				+ "<td class=\"entry\" style=\"border-bottom: none; border-left: none; border-right: none\">y", t);
		}

		[Fact]
		public async Task ScaledImageIsSizedFromPixelsAndCopied()
		{
			using ImportRun run = new ImportRun();
			// The empty pic.png is replaced by a real 200x100 PNG written into the src folder
			// beside the project folder.
			run.Write("pic.png", "");
			using (SKBitmap bitmap = new SKBitmap(200, 100))
			using (SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
				File.WriteAllBytes(run.ProjectFolder + "/../src/pic.png", png.ToArray());
			string t = await Convert(run, "<body><p><image href=\"pic.png\" scale=\"50\"/></p></body>");
			// scale 50 halves 200x100 pixels to 100px by 50px.
			Assert.Contains("<img class=\"image\" src=\"pic.png\" style=\"width: 100px; height: 50px\" />", t);
			Assert.True(run.Exists("Content/t/pic.png"));
		}

		[Fact]
		public async Task SvgScaleKeepsUnitsAndImagemapInBodyBecomesMap()
		{
			using ImportRun run = new ImportRun();
			run.Write("p.svg", "<svg width=\"120.5px\" height=\"80px\"/>");
			// A German culture writes decimals with a comma, yet the SVG size must come out with a
			// dot: 120.5px at 50% is 60.25px, and 80px is 40px.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			string t = await Convert(run, "<body><image href=\"p.svg\" scale=\"50\"/><imagemap><image href=\"p.svg\"/><area><shape>rect</shape><coords>0,0,9,9</coords></area>"
				+ "<area><shape>poly</shape><coords>1,2</coords></area></imagemap></body>");
			Assert.Contains("style=\"width: 60.25px; height: 40px\"", t);
			// The imagemap areas become map map1, with rect spelt rectangle and poly spelt
			// polygon. The map is written before body, and the img points at it through usemap.
			Assert.Contains("<map id=\"map1\"><area shape=\"rectangle\" coords=\"0,0,9,9\" /><area shape=\"polygon\" coords=\"1,2\" /></map><body>", t);
			Assert.Contains("<img class=\"image\" src=\"p.svg\" usemap=\"#map1\" />", t);
		}

		[Fact]
		public async Task NotesMenucascadeTrademarkAndStates()
		{
			using ImportRun run = new ImportRun();
			string t = await Convert(run, "<body><note type=\"tip\">a</note><note type=\"other\" othertype=\"remember\">b</note><note>c</note>"
				+ "<p><menucascade><uicontrol>File</uicontrol><uicontrol>Open</uicontrol></menucascade></p>"
				+ "<p>A <tm tmtype=\"reg\">X</tm><boolean state=\"true\"/><state name=\"mode\" value=\"on\"/></p></body>");
			// The note type picks the class and bold label. Type other takes its label from
			// othertype with a capital, and no type gives Note.
			Assert.Contains("<div class=\"noteTip\"><b>Tip: </b>a</div><div class=\"noteRemember\"><b>Remember: </b>b</div><div class=\"note\"><b>Note: </b>c</div>", t);
			// Each menucascade item except the last is followed by " > ".
			Assert.Contains("<span class=\"menucascade\"><b class=\"uicontrol\">File &gt; </b><b class=\"uicontrol\">Open</b></span>", t);
			// tmtype reg appends the registered sign, and boolean and state become spans.
			Assert.Contains("<p>A X\u00AE<span class=\"boolean\">true</span><span class=\"state\" name=\"mode\">on</span></p>", t);
		}

		[Fact]
		public async Task PropertiesSubstepsCompositeAndNestedTopics()
		{
			using ImportRun run = new ImportRun();
			run.Write("r.dita", "<reference id=\"r\"><title>R</title><refbody><properties><property><propdesc>d</propdesc></property></properties></refbody></reference>")
				.Write("k.dita", "<task id=\"k\"><title>K</title><taskbody><steps><step><cmd>1</cmd><substeps><substep><cmd>a</cmd></substep></substeps></step></steps>"
				+ "<steps-unordered><step><cmd>2</cmd><substeps><substep><cmd>b</cmd></substep></substeps></step></steps-unordered></taskbody></task>")
				.Write("c.dita", "<dita><topic id=\"a\"><title>A</title><body/></topic><concept id=\"b\"><title>B</title><conbody/></concept></dita>");
			// t.dita holds topic N nested after its body, and r, k and c are imported after it.
			string t = await Convert(run, "<body><p>0</p></body><topic id=\"n\"><title>N</title><body><p>3</p></body></topic>", "r.dita", "k.dita", "c.dita");
			// Empty proptype and propvalue cells are filled with a no-break space.
			Assert.Contains("<td class=\"proptype\">\u00A0</td><td class=\"propvalue\">\u00A0</td><td class=\"propdesc\">d", run.Text("Content/t/r.htm"));
			// Substeps under steps become an ordered list, and under steps-unordered an unordered
			// one.
			Assert.Matches("<ol class=\"substeps\"><li class=\"substep\">.*<ul class=\"substeps\"><li", run.Text("Content/t/k.htm"));
			// The nested topic N stays in t.htm under its own h1.
			Assert.Contains("<body><h1 class=\"topictitle\">T</h1><p>0</p><h1 class=\"topictitle\">N</h1><p>3</p></body>", t);
			// A dita wrapper holding two topics gives one c.htm with a div per topic, classed by
			// element name.
			Assert.Contains("<body class=\"dita\"><div class=\"topic\"><h1 class=\"topictitle\">A</h1></div><div class=\"concept\">", run.Text("Content/t/c.htm"));
			// Exactly four .htm files exist: t, r, k and c. Nested and wrapped topics get no files
			// of their own.
			Assert.Equal(4, Directory.GetFiles(Path.Combine(run.ProjectFolder, "Content", "t"), "*.htm").Length);
		}
	}
}
