/*
 * Checks basic map and topic import through ImportRun: topic conversion to XHTML, TOC shape from
 * topicref nesting, topichead and navtitle rules, loose topic sources, submaps, topicsetref and
 * anchorref, and the exceptions an import throws. Topic builds a complete topic document with an
 * XML declaration and DOCTYPE, and BookmapTests uses it too. Each test writes sources under src,
 * imports them, and reads the Content and Project/TOCs files back as XML.
 */
using System.Threading.Tasks;
using System.Xml;

using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.CatapultDitaImportKit.Tests
{
	public class MapImportTests
	{
		private const string Doctype = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE topic PUBLIC \"-//OASIS//DTD DITA Topic//EN\" \"topic.dtd\">\n";

		/// <summary>
		/// Title and body are inserted raw, so body may hold inline markup such as &lt;b&gt;, or
		/// broken markup, as ImportErrors uses.
		/// </summary>
		internal static string Topic(string id, string title, string body)
		{
			return Doctype + "<topic id=\"" + id + "\"><title>" + title + "</title><body>" + body + "</body></topic>";
		}

		[Fact]
		public async Task MapWithTwoTopicsGivesTopicsTocAndLinkedStylesheet()
		{
			using (ImportRun run = new ImportRun())
			{
				// setup.dita sits in sub/, so its page lands in Content/guide/sub/ and its
				// stylesheet link climbs two folders instead of one.
				run.Write("guide.ditamap", "<map><title>Guide</title><topicref href=\"intro.dita\"/><topicref href=\"sub/setup.dita\"/></map>")
					.Write("intro.dita", Topic("intro", "Introduction", "<p>Hello <b>world</b> <i>again</i></p>"))
					.Write("sub/setup.dita", Topic("setup", "Setting up", "<p>Run it.</p>"));

				Assert.True(await run.ImportAsync("guide.ditamap"));

				XmlDocument intro = run.Xml("Content/guide/intro.htm");
				Assert.Equal("Introduction", intro.SelectSingleNode("//body/h1").InnerText);
				// Inline b and i come through verbatim; this is checked on the raw text, so the
				// exact serialisation, spaces included, matters.
				Assert.Contains("<p>Hello <b>world</b> <i>again</i></p>", run.Text("Content/guide/intro.htm"));
				XmlDocument setup = run.Xml("Content/guide/sub/setup.htm");
				Assert.Equal("Run it.", setup.SelectSingleNode("//body/p").InnerText);

				XmlNodeList entries = run.Xml("Project/TOCs/guide.fltoc").DocumentElement.SelectNodes("TocEntry");
				Assert.Equal(2, entries.Count);
				Assert.Equal("Introduction", entries[0].Attributes["Title"].Value);
				Assert.Equal("/Content/guide/intro.htm", entries[0].Attributes["Link"].Value);
				Assert.Equal("Setting up", entries[1].Attributes["Title"].Value);
				Assert.Equal("/Content/guide/sub/setup.htm", entries[1].Attributes["Link"].Value);

				// One stylesheet named after the map is written and linked from every page by a
				// path relative to that page.
				Assert.True(run.Exists("Content/Resources/Stylesheets/guide.css"));
				Assert.Equal("../Resources/Stylesheets/guide.css", intro.SelectSingleNode("//head/link[@rel='stylesheet']/@href").Value);
				Assert.Equal("../../Resources/Stylesheets/guide.css", setup.SelectSingleNode("//head/link[@rel='stylesheet']/@href").Value);
			}
		}

		[Fact]
		public async Task NestedEntriesTopicheadAndLockedNavtitleShapeTheTocAndAMissingTopicOnlyWarns()
		{
			using (ImportRun run = new ImportRun())
			{
				// intro's navtitle is not locked, so its own topic title wins. locked.dita has
				// locktitle yes with a topicmeta navtitle, which wins. missing.dita is never
				// written.
				run.Write("guide.ditamap", "<map><topicref href=\"intro.dita\" navtitle=\"Unlocked\"><topicref href=\"sub/setup.dita\"/></topicref>"
						+ "<topichead navtitle=\"Heading\"><topicref href=\"locked.dita\" locktitle=\"yes\"><topicmeta><navtitle>Locked</navtitle></topicmeta></topicref>"
						+ "<topicref href=\"missing.dita\"/></topichead></map>")
					.Write("intro.dita", Topic("intro", "Introduction", "<p>a</p>"))
					.Write("sub/setup.dita", Topic("setup", "Setting up", "<p>b</p>"))
					.Write("locked.dita", Topic("locked", "Own title", "<p>c</p>"));

				Assert.True(await run.ImportAsync("guide.ditamap"));

				XmlNodeList top = run.Xml("Project/TOCs/guide.fltoc").DocumentElement.SelectNodes("TocEntry");
				Assert.Equal(2, top.Count);
				Assert.Equal("Introduction", ImportRun.Attr(top[0], "Title"));
				// A topicref nested in another becomes a child entry.
				XmlNode setup = top[0].SelectSingleNode("TocEntry");
				Assert.Equal("/Content/guide/sub/setup.htm", ImportRun.Attr(setup, "Link"));
				Assert.Equal("Heading", ImportRun.Attr(top[1], "Title"));
				// A topichead gives a titled entry with no Link.
				Assert.Null(ImportRun.Attr(top[1], "Link"));
				XmlNodeList under = top[1].SelectNodes("TocEntry");
				Assert.Equal("Locked", ImportRun.Attr(under[0], "Title"));
				Assert.Equal("/Content/guide/missing.htm", ImportRun.Attr(under[1], "Link"));
				// A missing file only logs a warning: it keeps an entry with its would-be Link, no
				// page is written, and the import still returns true.
				Assert.Contains("Linked DITA file does not exist: missing.dita", run.Log);
				Assert.True(run.Exists("Content/guide/locked.htm"));
				Assert.False(run.Exists("Content/guide/missing.htm"));
			}
		}

		[Fact]
		public async Task LooseTopicsShareOneTocNamedAfterTheFirst()
		{
			using (ImportRun run = new ImportRun())
			{
				// Two topics with no map, the second in a subfolder and with an .xml extension.
				run.Write("alpha.dita", Topic("alpha", "Alpha", "<p>a</p>")).Write("more/beta.xml", Topic("beta", "Beta", "<p>b</p>"));

				Assert.True(await run.ImportAsync("alpha.dita", "more/beta.xml"));

				// Loose topics share one TOC and one content folder named after the first source,
				// alpha; the second keeps its relative path as more/beta.htm.
				XmlNodeList entries = run.Xml("Project/TOCs/alpha.fltoc").DocumentElement.SelectNodes("TocEntry");
				Assert.Equal(2, entries.Count);
				Assert.Equal("Alpha", ImportRun.Attr(entries[0], "Title"));
				Assert.Equal("/Content/alpha/alpha.htm", ImportRun.Attr(entries[0], "Link"));
				Assert.Equal("Beta", ImportRun.Attr(entries[1], "Title"));
				Assert.Equal("/Content/alpha/more/beta.htm", ImportRun.Attr(entries[1], "Link"));
				Assert.False(run.Exists("Project/TOCs/beta.fltoc"));
			}
		}

		[Fact]
		public async Task SubmapsGetTheirOwnTocsLinkedWithReplaceMergeNode()
		{
			using (ImportRun run = new ImportRun())
			{
				// main references subs/one.ditamap twice, the first time with an audience, and
				// two/one.ditamap once through a topicref with format ditamap. Both submaps share
				// the name one.
				run.Write("main.ditamap", "<map><mapref href=\"subs/one.ditamap\" audience=\"admin\"/><topicref href=\"two/one.ditamap\" format=\"ditamap\"/>"
						+ "<mapref href=\"subs/one.ditamap\"/></map>")
					.Write("subs/one.ditamap", "<map><topicref href=\"b.dita\"/></map>")
					.Write("subs/b.dita", Topic("b", "Topic B", "<p>b</p>"))
					.Write("two/one.ditamap", "<map><topicref href=\"c.dita\"/></map>")
					.Write("two/c.dita", Topic("c", "Topic C", "<p>c</p>"));

				Assert.True(await run.ImportAsync("main.ditamap"));

				XmlNodeList entries = run.Xml("Project/TOCs/main.fltoc").DocumentElement.SelectNodes("TocEntry");
				// Each reference becomes an entry linking a submap TOC with ReplaceMergeNode True.
				// Repeat references to the same file share one TOC, while the other map of the
				// same name gets one1.
				Assert.Equal(3, entries.Count);
				Assert.Equal("/Project/TOCs/one.fltoc", ImportRun.Attr(entries[0], "Link"));
				Assert.Equal("True", ImportRun.Attr(entries[0], "ReplaceMergeNode"));
				// The mapref's audience is carried onto its entry as Audience.admin.
				Assert.Equal("Audience.admin", ImportRun.Attr(entries[0], "conditions"));
				Assert.Equal("/Project/TOCs/one1.fltoc", ImportRun.Attr(entries[1], "Link"));
				Assert.Equal("True", ImportRun.Attr(entries[1], "ReplaceMergeNode"));
				Assert.Equal("/Project/TOCs/one.fltoc", ImportRun.Attr(entries[2], "Link"));
				Assert.Equal("Topic B", ImportRun.Attr(run.Xml("Project/TOCs/one.fltoc").DocumentElement.SelectSingleNode("TocEntry"), "Title"));
				// c.dita's Link is /Content/main/c.htm: submap topics go into the main map's
				// content folder, placed relative to their own submap's folder.
				Assert.Equal("/Content/main/c.htm", ImportRun.Attr(run.Xml("Project/TOCs/one1.fltoc").DocumentElement.SelectSingleNode("TocEntry"), "Link"));

				// A second import links the TOCs saved for it.
				Assert.True(await run.ImportAsync("main.ditamap"));
				// A second run of the same import leaves the first TOCs in place and writes main1,
				// one2 and one3. In main1 the repeated subs map gets one2 and two/one gets one3.
				entries = run.Xml("Project/TOCs/main1.fltoc").DocumentElement.SelectNodes("TocEntry");
				Assert.Equal("/Project/TOCs/one3.fltoc", ImportRun.Attr(entries[1], "Link"));
				Assert.Equal("/Project/TOCs/one2.fltoc", ImportRun.Attr(entries[2], "Link"));
			}
		}

		[Fact]
		public async Task TopicsetrefAndAnchorrefBringEntriesInAndAnUnusedAnchorLeavesNone()
		{
			using (ImportRun run = new ImportRun())
			{
				// topicsetref pulls in the topicset with id set from lib.ditamap, and anchorref
				// #hook adds e at the hook anchor. The submap's anchorref aims at
				// main.ditamap#far, and nothing aims at unused.
				run.Write("main.ditamap", "<map><topicsetref href=\"sets/lib.ditamap#set\"/><anchor id=\"hook\"/><anchor id=\"unused\"/><anchor id=\"far\"/>"
						+ "<anchorref href=\"#hook\"><topicref href=\"e.dita\"/></anchorref><mapref href=\"sub.ditamap\"/></map>")
					.Write("sub.ditamap", "<map><anchorref href=\"main.ditamap#far\"><topicref href=\"e.dita\"/></anchorref></map>")
					.Write("sets/lib.ditamap", "<map><topicset id=\"set\" navtitle=\"The set\"><topicref href=\"d.dita\"/></topicset></map>")
					.Write("sets/d.dita", Topic("d", "Topic D", "<p>d</p>"))
					.Write("e.dita", Topic("e", "Topic E", "<p>e</p>"));

				// lib.ditamap is imported as a second source alongside main.
				Assert.True(await run.ImportAsync("main.ditamap", "sets/lib.ditamap"));

				XmlNode root = run.Xml("Project/TOCs/main.fltoc").DocumentElement;
				XmlNodeList entries = root.SelectNodes("TocEntry");
				// Five top-level entries. The first is the set, titled by its navtitle, with d
				// nested beneath it; entries 1 to 3 all link e.htm.
				Assert.Equal(5, entries.Count);
				Assert.Equal("The set", ImportRun.Attr(entries[0], "Title"));
				Assert.Equal("Topic D", ImportRun.Attr(entries[0].SelectSingleNode("TocEntry"), "Title"));
				Assert.Equal("/Content/main/d.htm", ImportRun.Attr(entries[0].SelectSingleNode("TocEntry"), "Link"));
				Assert.Equal("/Content/main/e.htm", ImportRun.Attr(entries[1], "Link"));
				Assert.Equal("/Content/main/e.htm", ImportRun.Attr(entries[2], "Link"));
				Assert.Equal("/Content/main/e.htm", ImportRun.Attr(entries[3], "Link"));
				// No entry keeps an anchorid, so anchors, used or unused, leave no attribute
				// behind.
				Assert.Null(root.SelectSingleNode("//TocEntry[@anchorid]"));
			}
		}

		[Fact]
		public async Task ImportErrors()
		{
			// A DitaImporter with no project throws straight away, and its log entry carries the
			// error id checked here.
			DitaImportException noProject = await Assert.ThrowsAsync<DitaImportException>(() => new DitaImporter().ImportAsync());
			Assert.Equal(150037, noProject.LogEntry.ErrorID);

			using (ImportRun run = new ImportRun())
			{
				// A map whose topics are all missing converts nothing, and the import throws
				// instead of returning false.
				run.Write("gone.ditamap", "<map><topicref href=\"a.dita\"/><topicref href=\"b.dita\"/></map>");
				DitaImportException nothing = await Assert.ThrowsAsync<DitaImportException>(() => run.ImportAsync("gone.ditamap"));
				Assert.StartsWith("No content was converted", nothing.Message);
			}

			using (ImportRun run = new ImportRun())
			{
				// bad.dita has an unclosed p, so loading it fails even though good.dita is valid.
				run.Write("bad.ditamap", "<map><topicref href=\"good.dita\"/><topicref href=\"bad.dita\"/></map>")
					.Write("good.dita", Topic("good", "Good", "<p>g</p>"))
					.Write("bad.dita", Topic("bad", "Bad", "<p>unclosed"));
				// DitaImportException can be assigned to LogEntryException, which exposes
				// LogEntry. Its File names the failing source, and its error id differs from the
				// one for having no project.
				LogEntryException bad = await Assert.ThrowsAsync<DitaImportException>(() => run.ImportAsync("bad.ditamap"));
				Assert.Equal(150038, bad.LogEntry.ErrorID);
				Assert.EndsWith("bad.dita", bad.LogEntry.File);
			}
		}
	}
}
