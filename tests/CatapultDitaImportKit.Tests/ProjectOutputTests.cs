/*
 * Checks the project files written when a DITA map is imported into a Catapult project. These
 * cover condition tag sets and conditions on content and TOC entries, relationship tables,
 * context-sensitive alias and header files, project settings, targets, the master page and
 * stylesheet copies. Each test builds the same sources through Sources, awaits ImportAsync, and
 * then reads the output back as XML or text. Tests that import twice, or call
 * CatapultProject.Create first, check an existing project: new files get a numeric suffix and most
 * project settings are left alone. One test changes the static Branding.Name and sets it back in a
 * finally block.
 */
using System.Threading.Tasks;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.CatapultProjectKit;
using Xunit;

namespace TELTATRO.CatapultDitaImportKit.Tests
{
	public class ProjectOutputTests
	{
		/// <summary>
		/// Project-relative stylesheet folder. Project settings refer to it with a leading "/", and
		/// topics in Content/guide reach it as ../Resources/Stylesheets/.
		/// </summary>
		private const string Css = "Content/Resources/Stylesheets/";

		/// <summary>
		/// Inserts a prolog with a resourceid before the body, so the topic carries a help id that
		/// the import turns into alias and header entries. The replace only works if the topic text
		/// contains a literal &lt;body&gt; tag.
		/// </summary>
		private static string Helped(string id, string title, string helpId, string body)
		{
			return MapImportTests.Topic(id, title, body).Replace("<body>", "<prolog><resourceid id=\"" + helpId + "\"/></prolog><body>");
		}

		/// <summary>
		/// mapAttributes is pasted right after "&lt;map", so pass "" or text with a leading space,
		/// such as " xml:lang=\"de-DE\"". Topic b inherits platform linux from its topicgroup and
		/// has its own product x. The reltable's third cell reaches a.dita through key ka.
		/// </summary>
		private static ImportRun Sources(string mapAttributes)
		{
			ImportRun run = new ImportRun();
			run.Write("guide.ditamap", "<map" + mapAttributes + "><topicref href=\"a.dita\"/><topicgroup platform=\"linux\"><topicref href=\"b.dita\" product=\"x\"/></topicgroup>"
				+ "<reltable audience=\"admin\"><relrow><relcell><topicref href=\"a.dita\"/></relcell><relcell><topicref href=\"b.dita#b\"/></relcell>"
				+ "<relcell><topicref keyref=\"ka\"/></relcell></relrow></reltable><keydef keys=\"ka\" href=\"a.dita\"/></map>")
				.Write("a.dita", Helped("a", "A", "help_one", "<p id=\"p1\" audience=\"admin user\">Hi</p>"))
				.Write("b.dita", Helped("b", "B", "help_two", "<p>Ho</p>"))
				.Write("my.css", "p { color: red; }");
			return run;
		}

		/// <summary>
		/// Binds the TorbeTra prefix and returns the first match's Value, or null when nothing
		/// matches. An element's Value is null, so the xpath must select an attribute or a text
		/// node.
		/// </summary>
		private static string Attr(XmlDocument doc, string xpath)
		{
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("TorbeTra", "http://www.teltatro.com/Schemas/TorbeTra");
			XmlNode node = doc.SelectSingleNode(xpath, ns);
			return node == null ? null : node.Value;
		}

		[Fact]
		public async Task ConditionsGoOnContentAndTocEntriesWithATagSetPerCategory()
		{
			using (ImportRun run = Sources(""))
			{
				Assert.True(await run.ImportAsync("guide.ditamap"));

				// The two space-separated audience values become one comma list, each prefixed
				// with its category name.
				Assert.Equal("Audience.admin,Audience.user", Attr(run.Xml("Content/guide/a.htm"), "//p/@TorbeTra:conditions"));
				XmlNodeList entries = run.Xml("Project/TOCs/guide.fltoc").DocumentElement.SelectNodes("TocEntry");
				// Topic a has no conditions, so its TOC entry has no conditions attribute at all
				// rather than an empty one.
				Assert.Null(entries[0].Attributes["conditions"]);
				// The expected order puts b's own product before the platform inherited from the
				// topicgroup.
				Assert.Equal("Product.x,Platform.linux", entries[1].Attributes["conditions"].Value);

				// Each row holds a category name followed by its tags in the order they are
				// expected in that category's .flcts file.
				string[][] sets = { new[] { "Audience", "admin", "user" }, new[] { "Platform", "linux" }, new[] { "Product", "x" } };
				foreach (string[] set in sets)
				{
					XmlNodeList tags = run.Xml("Project/ConditionTagSets/" + set[0] + ".flcts").DocumentElement.SelectNodes("ConditionTag");
					Assert.Equal(set.Length - 1, tags.Count);
					for (int i = 1; i < set.Length; i++)
					{
						Assert.Equal(set[i], tags[i - 1].Attributes["Name"].Value);
						Assert.Matches("^#[0-9a-f]{6}$", tags[i - 1].Attributes["BackgroundColor"].Value);
					}
				}
				// Different categories get different colours, which is checked by comparing the
				// first tag colour of Platform with that of Product.
				Assert.NotEqual(Attr(run.Xml("Project/ConditionTagSets/Platform.flcts"), "//@BackgroundColor"), Attr(run.Xml("Project/ConditionTagSets/Product.flcts"), "//@BackgroundColor"));
				// No props attribute appears in the sources, so no Props tag set may be written.
				Assert.False(run.Exists("Project/ConditionTagSets/Props.flcts"));
			}
		}

		[Fact]
		public async Task NewProjectImportWritesReltableCshFilesAndProjectSettings()
		{
			using (ImportRun run = Sources(" xml:lang=\"de-DE\""))
			{
				Assert.True(await run.ImportAsync("guide.ditamap"));

				XmlDocument rel = run.Xml("Project/RelationshipTables/reltable1.flrtb");
				// The reltable keeps its audience condition. Each href becomes an absolute project
				// path to the .htm output, b keeps its #b fragment, and the keyref cell resolves
				// through ka to a.htm.
				Assert.Equal("Audience.admin", Attr(rel, "/reltable/@TorbeTra:conditions"));
				Assert.Equal("/Content/guide/a.htm", Attr(rel, "//relcell[1]/topicref/@href"));
				Assert.Equal("/Content/guide/b.htm#b", Attr(rel, "//relcell[2]/topicref/@href"));
				Assert.Equal("/Content/guide/a.htm", Attr(rel, "//relcell[3]/topicref/@href"));

				XmlDocument alias = run.Xml("Project/Advanced/guide.flali");
				// Each resourceid maps to the output of the topic that declares it.
				Assert.Equal("/Content/guide/a.htm", Attr(alias, "//*[@Name='help_one']/@Link"));
				Assert.Equal("/Content/guide/b.htm", Attr(alias, "//*[@Name='help_two']/@Link"));
				string header = run.Text("Project/Advanced/guide.h");
				// help_one is given 1001 and help_two 1002.
				Assert.Matches(@"#define\s+help_one\s+1001", header);
				Assert.Matches(@"#define\s+help_two\s+1002", header);

				XmlElement project = run.Xml("project.flprj").DocumentElement;
				// The map's de-DE comes back lowercased as de-de.
				Assert.Equal("de-de", project.GetAttribute("xml:lang"));
				// For a new project under the default brand, WebHelp is the primary target and no
				// PDF target is written. The WebHelp target uses a generated master page whose
				// body holds a bodyProxy.
				Assert.Equal("/Project/Targets/WebHelp.fltar", project.GetAttribute("PrimaryTarget"));
				Assert.Equal("/" + Css + "guide.css", project.GetAttribute("MasterStylesheet"));
				Assert.False(run.Exists("Project/Targets/PDF.fltar"));
				Assert.Equal("/Content/Resources/MasterPages/MasterPage.flmsp", Attr(run.Xml("Project/Targets/WebHelp.fltar"), "/*/@MasterPage"));
				Assert.NotNull(run.Xml("Content/Resources/MasterPages/MasterPage.flmsp").SelectSingleNode("//body/*[local-name()='bodyProxy']"));

				// Options off: no source links, ids removed.
				XmlDocument a = run.Xml("Content/guide/a.htm");
				// The union xpath yields null only when a.htm has neither an id nor a
				// sourceDocument attribute anywhere.
				Assert.Null(Attr(a, "//@id | //@TorbeTra:sourceDocument"));
			}
		}

		[Fact]
		public async Task PdfBrandKeepsPdfTargetWithoutMasterPageOrCshFiles()
		{
			// Branding.Name is static, so the finally block restores TorbeTra_Flare for later
			// tests.
			Branding.Name = Brand.TorbeTra_Flare_PDF;
			try
			{
				using (ImportRun run = Sources(""))
				{
					Assert.True(await run.ImportAsync("guide.ditamap"));

					// Under the PDF brand no alias or header file is written, even though both
					// topics carry resourceids.
					Assert.False(run.Exists("Project/Advanced/guide.flali"));
					Assert.False(run.Exists("Project/Advanced/guide.h"));
					XmlElement project = run.Xml("project.flprj").DocumentElement;
					// The map sets no language, so the project gets en-us.
					Assert.Equal("en-us", project.GetAttribute("xml:lang"));
					Assert.Equal("/Project/Targets/PDF.fltar", project.GetAttribute("PrimaryTarget"));
					Assert.False(run.Exists("Project/Targets/WebHelp.fltar"));
					Assert.Null(Attr(run.Xml("Project/Targets/PDF.fltar"), "/*/@MasterPage"));
					Assert.False(run.Exists("Content/Resources/MasterPages/MasterPage.flmsp"));
				}
			}
			finally
			{
				Branding.Name = Brand.TorbeTra_Flare;
			}
		}

		[Fact]
		public async Task ImportsIntoAnExistingProjectKeepTargetsAndNumberFileNames()
		{
			using (ImportRun run = Sources(" xml:lang=\"de-DE\""))
			{
				// Creating project.flprj before importing makes this an existing project: the
				// map's language and master stylesheet stay out of the project file, the PDF
				// target is kept and WebHelp gets no master page.
				CatapultProject.Create(ImportRun.Url(run.ProjectFolder + "/"), "project");
				Assert.True(await run.ImportAsync("guide.ditamap"));
				// Importing twice makes file names collide, so the later files take a 1 after the
				// base name, which turns reltable1 into reltable11.
				Assert.True(await run.ImportAsync("guide.ditamap"));

				XmlElement project = run.Xml("project.flprj").DocumentElement;
				Assert.False(project.HasAttribute("xml:lang"));
				Assert.False(project.HasAttribute("MasterStylesheet"));
				Assert.True(run.Exists("Project/Targets/PDF.fltar"));
				Assert.Null(Attr(run.Xml("Project/Targets/WebHelp.fltar"), "/*/@MasterPage"));

				foreach (string file in new[] { Css + "guide1.css", "Project/TOCs/guide1.fltoc", "Project/ConditionTagSets/Audience1.flcts",
					"Project/RelationshipTables/reltable11.flrtb", "Project/Advanced/guide1.flali", "Project/Advanced/guide1.h" })
					Assert.True(run.Exists(file), file);
				// a.htm links to the newest copy, guide1.css, by a path relative to Content/guide.
				Assert.Equal("../Resources/Stylesheets/guide1.css", Attr(run.Xml("Content/guide/a.htm"), "//link/@href"));
			}
		}

		[Fact]
		public async Task ChosenStylesheetIsCopiedWithRulesAndBecomesMasterWhenGenerated()
		{
			using (ImportRun run = Sources(""))
			{
				// Points the map's settings at the my.css that Sources wrote. The copy keeps its
				// own rule first and has the default rules, including h1.topictitle, after it.
				run.Settings("guide.ditamap", "Stylesheet=\"../../../src/my.css\"");
				Assert.True(await run.ImportAsync("guide.ditamap"));
				Assert.Matches(@"^p \{ color: red; \}\n(.|\n)*h1\.topictitle", run.Text(Css + "my.css"));
				Assert.Equal("/" + Css + "my.css", run.Xml("project.flprj").DocumentElement.GetAttribute("MasterStylesheet"));

				// Not a new project: the copy gets a unique name; the host recorded that the previous import made the master stylesheet.
				Assert.True(await run.ImportAsync("guide.ditamap"));
				Assert.Matches(@"^p \{ color: red; \}\n(.|\n)*h1\.topictitle", run.Text(Css + "my1.css"));
				Assert.Equal("../Resources/Stylesheets/my1.css", Attr(run.Xml("Content/guide/a.htm"), "//link/@href"));
				// The MasterStylesheet attribute moves to the renamed copy my1.css.
				Assert.Equal("/" + Css + "my1.css", run.Xml("project.flprj").DocumentElement.GetAttribute("MasterStylesheet"));
			}
		}

		[Fact]
		public async Task OptionsKeepSourceLinksAndIdsAndPutContentInOneFolder()
		{
			using (ImportRun run = Sources(""))
			{
				// Turns on all three options, and rewrites b so it holds a conref to its own
				// paragraph x.
				run.Settings("guide.ditamap", "KeepSourceLinks=\"true\" KeepElementIDs=\"true\" SaveContentToOneFolder=\"true\"")
					.Write("b.dita", Helped("b", "B", "help_two", "<p id=\"x\">Ho</p><p conref=\"#b/x\"/>"));
				Assert.True(await run.ImportAsync("guide.ditamap"));
				// With SaveContentToOneFolder, the snippet for b's paragraph x is named b_x.flsnp
				// and sits beside the topics in Content/guide.
				Assert.True(run.Exists("Content/guide/b_x.flsnp"));

				XmlDocument a = run.Xml("Content/guide/a.htm");
				// sourceDocument holds the full path of the source file, so only its end is
				// compared.
				Assert.EndsWith("/src/a.dita", Attr(a, "/html/@TorbeTra:sourceDocument"));
				Assert.Equal("a", Attr(a, "/html/@id"));
				Assert.Equal("p1", Attr(a, "//p/@id"));
				// The stylesheet also moves into Content/guide, so the topic's link is a bare file
				// name.
				Assert.True(run.Exists("Content/guide/guide.css"));
				Assert.Equal("guide.css", Attr(a, "//link/@href"));
			}
		}
	}
}
