/*
 * Checks how bookmap, learningBookmap and learningMap sources become TOC entries and converted
 * pages. Each test writes DITA files into an ImportRun temp folder and runs the example host's
 * import, then reads the project's .fltoc and .htm output back as XML. Every test wraps its
 * ImportRun in a using block, so the folder is deleted afterward. The Topics helper writes plain
 * topics through MapImportTests.Topic, and every check goes through ImportRun's Xml, Text, Exists,
 * Attr or Log. Output lands in Content/<first source name>/ and Project/TOCs/<first source
 * name>.fltoc, e.g. Content/book for book.ditamap.
 */
using System.Threading.Tasks;
using System.Xml;

using Xunit;

namespace TELTATRO.CatapultDitaImportKit.Tests
{
	public class BookmapTests
	{
		/// <summary>
		/// Writes one topic file for each id/title pair, so idTitles must alternate id and title
		/// and have an even length; an odd count makes idTitles[i + 1] throw
		/// IndexOutOfRangeException. Each topic gets a single paragraph made from its title, e.g.
		/// ("ch1", "One") writes ch1.dita titled One with the paragraph "One text". The run is
		/// returned so a map Write can be chained on.
		/// </summary>
		private static ImportRun Topics(ImportRun run, params string[] idTitles)
		{
			for (int i = 0; i < idTitles.Length; i += 2)
				run.Write(idTitles[i] + ".dita", MapImportTests.Topic(idTitles[i], idTitles[i + 1], "<p>" + idTitles[i + 1] + " text</p>"));
			return run;
		}

		[Fact]
		public async Task BookmapGivesChapterEntriesProxyTopicsAndConvertedTopics()
		{
			using (ImportRun run = new ImportRun())
			{
				// The bookmap has toc and indexlist booklists in its frontmatter, two chapters
				// with a topicref nested under ch1, one appendix and a backmatter topichead.
				// book2.ditamap is a second source whose only content is another toc booklist.
				Topics(run, "ch1", "One", "ch1sub", "One Detail", "ch2", "Two", "appa", "Appendix", "notes", "Notes")
					.Write("book.ditamap", "<bookmap><booktitle><mainbooktitle>Book</mainbooktitle></booktitle>"
						+ "<frontmatter><booklists><toc/><indexlist/></booklists></frontmatter>"
						+ "<chapter href=\"ch1.dita\"><topicref href=\"ch1sub.dita\"/></chapter><chapter href=\"ch2.dita\"/>"
						+ "<appendices><appendix href=\"appa.dita\"/></appendices>"
						+ "<backmatter><topichead navtitle=\"Extras\"><topicref href=\"notes.dita\"><topicmeta><navtitle>Nav</navtitle></topicmeta></topicref></topichead></backmatter></bookmap>");
				run.Write("book2.ditamap", "<bookmap><frontmatter><booklists><toc/></booklists></frontmatter></bookmap>");

				// Both sources ask for a toc, yet exactly one toc.htm is expected among the
				// importer's output URLs.
				Assert.True(await run.ImportAsync("book.ditamap", "book2.ditamap"));
				Assert.Single(run.Importer.OutputUrls, (CoreKit.Url u) => u.Name == "toc.htm");

				XmlNodeList entries = run.Xml("Project/TOCs/book.fltoc").DocumentElement.SelectNodes("TocEntry");
				// Six top-level entries: the toc and index proxies, the two chapters, the appendix
				// and the Extras topichead. ch1sub nests under ch1 instead of adding a row, and
				// book2's toc adds none.
				Assert.Equal(6, entries.Count);
				Assert.Equal("Table of Contents", ImportRun.Attr(entries[0], "Title"));
				Assert.Equal("/Content/book/toc.htm", ImportRun.Attr(entries[0], "Link"));
				Assert.Equal("Index", ImportRun.Attr(entries[1], "Title"));
				Assert.Equal("/Content/book/indexlist.htm", ImportRun.Attr(entries[1], "Link"));
				string[] titles = { "One", "Two", "Appendix" };
				// entries[2] to entries[4] line up with titles[0] to titles[2], and every chapter
				// and the appendix is marked StartChapter True.
				for (int i = 0; i < 3; i++)
				{
					Assert.Equal(titles[i], ImportRun.Attr(entries[i + 2], "Title"));
					Assert.Equal("True", ImportRun.Attr(entries[i + 2], "StartChapter"));
				}
				Assert.Equal("/Content/book/ch1sub.htm", ImportRun.Attr(entries[2].SelectSingleNode("TocEntry"), "Link"));
				// The backmatter topichead becomes an entry titled by its navtitle, with no
				// StartChapter attribute, and notes keeps its own Link beneath it.
				Assert.Equal("Extras", ImportRun.Attr(entries[5], "Title"));
				Assert.Null(ImportRun.Attr(entries[5], "StartChapter"));
				Assert.Equal("/Content/book/notes.htm", ImportRun.Attr(entries[5].SelectSingleNode("TocEntry"), "Link"));

				// The booklist pages hold only a prefixed proxy element in their body, so they are
				// checked as raw text.
				Assert.Contains("<body><TorbeTra:tocProxy /></body>", run.Text("Content/book/toc.htm"));
				Assert.Contains("<body><TorbeTra:indexProxy /></body>", run.Text("Content/book/indexlist.htm"));
				// Every referenced topic still gets its own converted page with a body paragraph,
				// ch1sub included, although it has no top-level row.
				foreach (string id in new string[] { "ch1", "ch1sub", "ch2", "appa", "notes" })
					Assert.NotNull(run.Xml("Content/book/" + id + ".htm").SelectSingleNode("//body/p"));
			}
		}

		[Fact]
		public async Task LearningObjectGivesEntriesChildListAndFamilyLinks()
		{
			using (ImportRun run = new ImportRun())
			{
				// One learningObject pointing at lo.dita, with overview, content and summary refs
				// in that order.
				Topics(run, "lo", "Lesson", "ov", "Overview", "co", "Content", "su", "Summary")
					.Write("course.ditamap", "<learningMap><title>Course</title><learningObject href=\"lo.dita\">"
						+ "<learningOverviewRef href=\"ov.dita\"/><learningContentRef href=\"co.dita\"/>"
						+ "<learningSummaryRef href=\"su.dita\"/></learningObject></learningMap>");

				Assert.True(await run.ImportAsync("course.ditamap"));

				// lesson is the first top-level entry, and its three children keep the map order,
				// so children[2] is the summary.
				XmlNode lesson = run.Xml("Project/TOCs/course.fltoc").DocumentElement.SelectSingleNode("TocEntry");
				Assert.Equal("Lesson", ImportRun.Attr(lesson, "Title"));
				Assert.Equal("/Content/course/lo.htm", ImportRun.Attr(lesson, "Link"));
				XmlNodeList children = lesson.SelectNodes("TocEntry");
				Assert.Equal(3, children.Count);
				Assert.Equal("/Content/course/su.htm", ImportRun.Attr(children[2], "Link"));

				// The learningObject page lists its refs as an ordered list of links inside the
				// related-links div, in map order ov, co, su; items[1] shows the content topic's
				// title.
				XmlNodeList items = run.Xml("Content/course/lo.htm").SelectNodes("//body/div[@class='related-links']/ol/li/strong/a");
				Assert.Equal(3, items.Count);
				Assert.Equal("ov.htm", ImportRun.Attr(items[0], "href"));
				Assert.Equal("Content", items[1].InnerText);

				// Family links: co.htm has parent lo, previous ov and next su. The overview, first
				// in the sequence, has a parent but no previous link. The summary, last, has
				// previous co but no next link.
				XmlDocument content = run.Xml("Content/course/co.htm");
				Assert.Equal("lo.htm", content.SelectSingleNode("//div[@class='parentlink']/a/@href").Value);
				Assert.Equal("ov.htm", content.SelectSingleNode("//div[@class='previouslink']/a/@href").Value);
				Assert.Equal("su.htm", content.SelectSingleNode("//div[@class='nextlink']/a/@href").Value);
				XmlDocument overview = run.Xml("Content/course/ov.htm");
				Assert.Null(overview.SelectSingleNode("//div[@class='previouslink']"));
				Assert.NotNull(overview.SelectSingleNode("//div[@class='parentlink']"));
				XmlDocument summary = run.Xml("Content/course/su.htm");
				Assert.Equal("co.htm", summary.SelectSingleNode("//div[@class='previouslink']/a/@href").Value);
				Assert.Null(summary.SelectSingleNode("//div[@class='nextlink']"));
			}
		}

		[Fact]
		public async Task BookmapEntriesFollowLocktitleResourceOnlyMissingAndGroupRules()
		{
			using (ImportRun run = new ImportRun())
			{
				// The map covers locktitle YES and no, a part, a resource-only topicref, a
				// topicref to a file that is never written, and a topicgroup with an audience.
				Topics(run, "a", "Alpha", "b", "Beta", "res", "Resource", "t", "Grouped")
					.Write("r.ditamap", "<learningBookmap><chapter href=\"a.dita\" locktitle=\"YES\" navtitle=\"Alpha Kept\"/>"
						+ "<part href=\"b.dita\" locktitle=\"no\" navtitle=\"Dropped\"/>"
						+ "<topicref href=\"res.dita\" processing-role=\"resource-only\"/><topicref href=\"missing.dita\"/>"
						+ "<topicgroup audience=\"expert\"><topicref href=\"t.dita\"/></topicgroup></learningBookmap>");

				Assert.True(await run.ImportAsync("r.ditamap"));

				XmlNodeList entries = run.Xml("Project/TOCs/r.fltoc").DocumentElement.SelectNodes("TocEntry");
				// Four entries: a, b, the missing topic and one carrying the group's audience; the
				// resource-only topicref yields no entry.
				Assert.Equal(4, entries.Count);
				// locktitle="YES" in capitals still keeps the navtitle Alpha Kept.
				Assert.Equal("Alpha Kept", ImportRun.Attr(entries[0], "Title"));
				// With locktitle="no" the navtitle Dropped gives way to the topic's own title
				// Beta, and the part still starts a chapter.
				Assert.Equal("Beta", ImportRun.Attr(entries[1], "Title"));
				Assert.Equal("True", ImportRun.Attr(entries[1], "StartChapter"));
				// A missing topic keeps an entry with the Link it would have had, but no
				// StartChapter, and a warning is written to the log.
				Assert.Equal("/Content/r/missing.htm", ImportRun.Attr(entries[2], "Link"));
				Assert.Null(ImportRun.Attr(entries[2], "StartChapter"));
				Assert.Contains("Linked DITA topic does not exist: missing.dita", run.Log);
				// The topicgroup's audience is written as the condition Audience.expert.
				Assert.Equal("Audience.expert", ImportRun.Attr(entries[3], "conditions"));
				// The resource-only topic is not converted at all, while the grouped topic is.
				Assert.False(run.Exists("Content/r/res.htm"));
				Assert.True(run.Exists("Content/r/t.htm"));
			}
		}

		[Fact]
		public async Task LearningSequencesWithoutLeadingOverviewGetNoPreviousOrNextLinks()
		{
			using (ImportRun run = new ImportRun())
			{
				// The learningObject starts with a content ref rather than an overview. It mixes
				// in a ref to gone.dita, which is never written, an XML comment and a ref into a
				// subfolder. The learningGroup has only an overview ref.
				Topics(run, "lo", "Lesson", "grp", "Group", "ov", "Overview", "co", "Content", "su", "Summary")
					.Write("m.ditamap", "<learningMap><learningObject href=\"lo.dita\"><learningContentRef href=\"co.dita\"/><learningContentRef href=\"gone.dita\"/><!-- c -->"
						+ "<learningSummaryRef href=\"su.dita\"/><learningContentRef href=\"sub/s2.dita\"/></learningObject>"
						+ "<learningGroup href=\"grp.dita\"><learningOverviewRef href=\"ov.dita\"/></learningGroup></learningMap>");
				// s2 sits in sub/ and has a shortdesc, so it is written directly; Topics puts
				// every file at the root.
				run.Write("sub/s2.dita", "<topic id=\"s2\"><title>Sub</title><shortdesc>Tips &amp; tricks</shortdesc><body/></topic>");

				Assert.True(await run.ImportAsync("m.ditamap"));

				// Four refs give three list items because gone.dita leaves none. Without a leading
				// overview the list is a ul, where the overview-led object in the earlier test
				// gives an ol.
				Assert.Equal(3, run.Xml("Content/m/lo.htm").SelectNodes("//div[@class='related-links']/ul/li").Count);
				Assert.Equal("sub/s2.htm", run.Xml("Content/m/lo.htm").SelectSingleNode("//ul/li[3]/strong/a/@href").Value);
				// InnerText joins the link title and the shortdesc with nothing between them, and
				// &amp; comes back unescaped: "Sub" + "Tips & tricks".
				Assert.Equal("SubTips & tricks", run.Xml("Content/m/lo.htm").SelectSingleNode("//ul/li[3]").InnerText);
				Assert.Equal("lo.htm", run.Xml("Content/m/co.htm").SelectSingleNode("//div[@class='parentlink']/a/@href").Value);
				// Parent links are relative to the child page, so sub/s2.htm climbs one folder to
				// reach ../lo.htm.
				Assert.Equal("../lo.htm", run.Xml("Content/m/sub/s2.htm").SelectSingleNode("//div[@class='parentlink']/a/@href").Value);
				Assert.Equal(1, run.Xml("Content/m/grp.htm").SelectNodes("//div[@class='related-links']/ol/li").Count);
				// co and su, in a sequence led by content, and ov, alone in its group, each keep a
				// parent link but get no previous or next link.
				foreach (string id in new string[] { "co", "su", "ov" })
				{
					XmlDocument doc = run.Xml("Content/m/" + id + ".htm");
					Assert.NotNull(doc.SelectSingleNode("//div[@class='parentlink']"));
					Assert.Null(doc.SelectSingleNode("//div[@class='previouslink' or @class='nextlink']"));
				}
			}
		}
	}
}
