/*
 * Checks how content reuse and keys in DITA sources turn into Catapult output. Conrefs, conref
 * ranges and pushes become snippet files linked from topics, and keys fill in links, variable text
 * and images. Each test writes a map and topics into an ImportRun, imports the map, and then reads
 * topics, snippets, the TOC, the log or the importer's output list. Snippet names are built from
 * the source file name and element ids, and links inside a snippet are rewritten relative to the
 * snippet folder. Topics reached only through keydefs or marked resource-only feed reuse but get
 * no output of their own.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.CatapultDitaImportKit.Tests
{
	public class ReuseAndKeyTests
	{
		/// <summary>
		/// Default snippet folder: topics in Content/guide reach it as ../Resources/Snippets/, and
		/// snippets reach topics as ../../guide/.
		/// </summary>
		private const string Snippets = "Content/Resources/Snippets/";

		/// <summary>
		/// The title is "T " plus the id, so a topic with id target is titled "T target" in the
		/// TOC.
		/// </summary>
		private static string T(string id, string body)
		{
			return MapImportTests.Topic(id, "T " + id, body);
		}

		/// <summary>
		/// head markup such as keydefs goes first, then one topicref per name with .dita appended,
		/// in the given order. Names may include folders, e.g. "sub/main".
		/// </summary>
		private static string Map(string head, params string[] topics)
		{
			return "<map><title>Guide</title>" + head + string.Concat(topics.Select(t => "<topicref href=\"" + t + ".dita\"/>")) + "</map>";
		}

		/// <summary>
		/// Returns an attribute's value, an element's InnerText (all its descendant text joined),
		/// or null. No namespace manager is passed, so prefixed elements are matched with
		/// local-name().
		/// </summary>
		private static string Get(XmlDocument doc, string xpath)
		{
			XmlNode node = doc.SelectSingleNode(xpath);
			return node == null ? null : (node is XmlAttribute ? node.Value : node.InnerText);
		}

		[Fact]
		public async Task ConrefsBecomeSnippetsWithLinksFromTheSnippetFolder()
		{
			using (ImportRun run = new ImportRun())
			{
				run.Write("guide.ditamap", Map("", "main", "shared", "other"))
					.Write("main.dita", T("main", "<p conref=\"shared.dita#shared/p1\"/><p>In <ph conref=\"shared.dita#shared/w\"/></p>"))
					.Write("shared.dita", T("shared", "<p id=\"p1\">See <xref href=\"other.dita\">other</xref></p><p><ph id=\"w\">word</ph></p>"))
					.Write("other.dita", T("other", "<p>o</p>"));
				Assert.True(await run.ImportAsync("guide.ditamap"));

				XmlDocument main = run.Xml("Content/guide/main.htm");
				// The block conref on p becomes a snippetBlock directly in body, while the inline
				// ph conref becomes a snippetText inside its paragraph.
				Assert.Equal("../Resources/Snippets/shared_p1.flsnp", Get(main, "/html/body/*[local-name()='snippetBlock']/@src"));
				Assert.Equal("../Resources/Snippets/shared_w.flsnp", Get(main, "//p/*[local-name()='snippetText']/@src"));
				XmlDocument p1 = run.Xml(Snippets + "shared_p1.flsnp");
				// The xref text is kept, and its link is rewritten to climb two levels out of the
				// snippet folder into guide.
				Assert.Equal("See other", Get(p1, "//body/p"));
				Assert.Equal("../../guide/other.htm", Get(p1, "//a/@href"));
				Assert.Equal("word", Get(run.Xml(Snippets + "shared_w.flsnp"), "//body"));
			}
		}

		[Fact]
		public async Task RangePushWholeTopicConkeyrefAndTableRowConrefs()
		{
			using (ImportRun run = new ImportRun())
			{
				run.Write("guide.ditamap", Map("<keydef keys=\"k\" href=\"shared.dita\"/><keydef keys=\"kf\" href=\"shared.dita#shared/p2\"/>", "shared", "main"))
					.Write("main.dita", T("main", "<ul><li conref=\"shared.dita#shared/l1\" conrefend=\"shared.dita#shared/l3\"/></ul>"
						+ "<ol><li conaction=\"pushbefore\">Before</li><li conaction=\"mark\" conref=\"shared.dita#shared/s2\"/><li conaction=\"pushafter\">Pushed</li></ol>"
						+ "<p conkeyref=\"k/p2\"/><p conkeyref=\"kf\"/><section conref=\"whole.dita#whole\"/>"
						+ "<table><tgroup cols=\"1\"><tbody><row conref=\"shared.dita#shared/r1\"/></tbody></tgroup></table>"))
					.Write("shared.dita", T("shared", "<ul><li id=\"l1\">a</li><li id=\"l2\">b</li><li id=\"l3\">c</li><li>d</li></ul>"
						+ "<ol><li id=\"s2\">s</li></ol><p id=\"p2\">Keyed</p>"
						+ "<table><tgroup cols=\"1\"><tbody><row id=\"r1\"><entry>cell</entry></row></tbody></tgroup></table>"))
					.Write("whole.dita", T("whole", "<p>All <xref href=\"shared.dita\">s</xref></p>"));
				Assert.True(await run.ImportAsync("guide.ditamap"));

				// The range l1 to l3 puts a, b and c into one snippet whose name joins conrefrange
				// with both ids.
				Assert.Equal("abc", Get(run.Xml(Snippets + "shared_conrefrange_l1_l3.flsnp"), "//body"));
				XmlDocument shared = run.Xml("Content/guide/shared.htm");
				// Get reads only the first li, and in shared.htm that is d.
				Assert.Equal("d", Get(shared, "//ul/li"));
				// The mark conref on s2 has pushbefore and pushafter siblings. Their items go into
				// snippets named after the pushing topic, the target id and the action, and those
				// snippets are placed before and after s2 in shared.htm.
				Assert.Equal("../Resources/Snippets/main_s2_pushafter.flsnp", Get(shared, "//ol/li/following-sibling::*[local-name()='snippetBlock']/@src"));
				Assert.Equal("Pushed", Get(run.Xml(Snippets + "main_s2_pushafter.flsnp"), "//body/li"));
				Assert.Equal("../Resources/Snippets/main_s2_pushbefore.flsnp", Get(shared, "//ol/li/preceding-sibling::*[local-name()='snippetBlock']/@src"));
				Assert.Equal("Before", Get(run.Xml(Snippets + "main_s2_pushbefore.flsnp"), "//body/li"));

				XmlDocument main = run.Xml("Content/guide/main.htm");
				// conkeyref k/p2 and key kf, whose href already names #shared/p2, both resolve to
				// the same snippet.
				Assert.Equal("../Resources/Snippets/shared_p2.flsnp", Get(main, "/html/body/*[local-name()='snippetBlock'][1]/@src"));
				Assert.Equal("../Resources/Snippets/shared_p2.flsnp", Get(main, "/html/body/*[local-name()='snippetBlock'][2]/@src"));
				// A whole-topic conref gives a snippet named by file and then topic id, and its
				// xref is rewritten from the snippet folder.
				Assert.Equal("../Resources/Snippets/whole_whole.flsnp", Get(main, "/html/body/*[local-name()='snippetBlock'][3]/@src"));
				Assert.Equal("../../guide/shared.htm", Get(run.Xml(Snippets + "whole_whole.flsnp"), "//a/@href"));
				// A conref on a table row is filled in inline, so the cell text appears in main
				// and no snippet exists for r1.
				Assert.Equal("cell", Get(main, "//table//td"));
				Assert.False(run.Exists(Snippets + "shared_r1.flsnp"));
			}
		}

		[Fact]
		public async Task MissingConrefFileWarnsOnceAndBadRangeWarns()
		{
			using (ImportRun run = new ImportRun())
			{
				run.Write("guide.ditamap", Map("", "main", "shared"))
					.Write("main.dita", T("main", "<p conref=\"nope.dita#n/p1\"/><p conref=\"nope.dita#n/p1\"/>"
						+ "<ul><li conref=\"shared.dita#shared/p1\" conrefend=\"shared.dita#shared/p1\"/></ul>"
						+ "<p><keyword conref=\"shared.dita#shared/k1\"/><keyword conref=\"nope.dita#n/k\"/></p>"))
					.Write("shared.dita", T("shared", "<p id=\"p1\">x<keyword id=\"k1\">Widget</keyword></p>"));
				Assert.True(await run.ImportAsync("guide.ditamap"));

				// The keyword conref is replaced inline by the keyword's text in a keyword span.
				Assert.Equal("Widget", Get(run.Xml("Content/guide/main.htm"), "//p/span[@class='keyword']"));
				// The two identical conrefs to the missing nope.dita produce exactly one log line.
				Assert.Single(Regex.Matches(run.Log, "Missing linked .*nope\\.dita#n/p1"));
				// The li range points at a p element, so the mismatch is logged.
				Assert.Contains("Reference must match target", run.Log);
				// These warnings still leave main.htm written.
				Assert.True(run.Exists("Content/guide/main.htm"));
			}
		}

		[Fact]
		public async Task KeysFillKeyrefLinksAndVariableText()
		{
			using (ImportRun run = new ImportRun())
			{
				// k1 and k2 share one keydef, and dup is defined twice. prod carries only keyword
				// text, logo points at an image, and the keyref topicref puts target into the TOC.
				run.Write("guide.ditamap", Map("<keydef keys=\"k1 k2\" href=\"target.dita\"/><keydef keys=\"dup\" href=\"first.dita\"/><keydef keys=\"dup\" href=\"target.dita\"/>"
						+ "<keydef keys=\"prod\"><topicmeta><keywords><keyword>Widget</keyword></keywords></topicmeta></keydef><keydef keys=\"logo\" href=\"images/logo.png\"/>"
						+ "<topicref keyref=\"k1\"/>", "sub/main"))
					.Write("sub/main.dita", T("main", "<p><xref keyref=\"k2\"/></p><p><xref keyref=\"dup\"/></p><p>Use <keyword keyref=\"prod\"/></p><image keyref=\"logo\"/>"))
					.Write("images/logo.png", "png")
					.Write("target.dita", T("target", "<p>t</p>"))
					.Write("first.dita", T("first", "<p>f</p>"));
				Assert.True(await run.ImportAsync("guide.ditamap"));

				XmlDocument main = run.Xml("Content/guide/sub/main.htm");
				// main sits in sub, so links to outputs at the top of Content/guide start with
				// ../.
				Assert.Equal("../target.htm", Get(main, "//p[1]/*[local-name()='xref']/@href"));
				// Of the two dup definitions, the first one, first.dita, is the one used.
				Assert.Equal("../first.htm", Get(main, "//p[2]/*[local-name()='xref']/@href"));
				Assert.Equal("Use Widget", Get(main, "//p[3]"));
				// The image reached through key logo is linked relative to sub and copied into
				// Content/guide/images.
				Assert.Equal("../images/logo.png", Get(main, "//img/@src"));
				Assert.True(run.Exists("Content/guide/images/logo.png"));
				Assert.DoesNotContain("Missing linked", run.Log);

				// keydefs are resource-only: no TOC entry, and a topic only a keydef reaches is removed.
				XmlDocument toc = run.Xml("Project/TOCs/guide.fltoc");
				// Only two entries: target through keyref k1, followed by sub/main.
				Assert.Equal(2, toc.SelectNodes("//TocEntry").Count);
				Assert.Equal("T target", Get(toc, "//TocEntry[1]/@Title"));
				Assert.Equal("/Content/guide/target.htm", Get(toc, "//TocEntry[1]/@Link"));
				Assert.True(run.Exists("Content/guide/target.htm"));
				Assert.False(run.Exists("Content/guide/first.htm"));
			}
		}

		[Fact]
		public async Task LinktextKeyGivesLinkAndResourceOnlyTopicIsReusedThenRemoved()
		{
			using (ImportRun run = new ImportRun())
			{
				// Key lt gives both a target and link text, and site is an external key. The
				// Replace adds lib.dita as a resource-only topicref at the end of the map.
				run.Write("guide.ditamap", Map("<keydef keys=\"lt\" href=\"target.dita\"><topicmeta><linktext>Target topic</linktext></topicmeta></keydef>"
						+ "<keydef keys=\"site\" href=\"http://example.com/\" scope=\"external\" format=\"html\"><topicmeta><linktext>Site</linktext></topicmeta></keydef>", "sub/main")
						.Replace("</map>", "<topicref href=\"lib.dita\" processing-role=\"resource-only\"/></map>"))
					.Write("sub/main.dita", T("main", "<p>See <term keyref=\"lt\">t</term></p><p conref=\"../lib.dita#lib/lp\"/><p><term keyref=\"site\">s</term></p>"))
					.Write("target.dita", T("target", "<p>t</p>"))
					.Write("lib.dita", T("lib", "<p id=\"lp\">Library text</p>"));
				Assert.True(await run.ImportAsync("guide.ditamap"));

				XmlDocument main = run.Xml("Content/guide/sub/main.htm");
				Assert.Equal("../target.htm", Get(main, "//p/a/@href"));
				// The term becomes a link whose dfn shows the keydef's linktext rather than the
				// term's own text "t".
				Assert.Equal("Target topic", Get(main, "//p/a/dfn"));
				// The external key's URL is used exactly as written in the keydef.
				Assert.Equal("http://example.com/", Get(main, "//p[last()]/a/@href"));
				Assert.Equal("Library text", Get(run.Xml(Snippets + "lib_lp.flsnp"), "//body/p"));
				// lib.dita feeds the lp snippet but gets no .htm, either on disk or in the
				// importer's OutputUrls.
				Assert.False(run.Exists("Content/guide/lib.htm"));
				string[] outputs = run.Importer.OutputUrls.Cast<Url>().Select(u => u.Name).ToArray();
				Assert.DoesNotContain("lib.htm", outputs);
				Assert.Contains("main.htm", outputs);
			}
		}
	}
}
