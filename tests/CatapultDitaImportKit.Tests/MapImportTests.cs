using System.Threading.Tasks;
using System.Xml;

using Xunit;

namespace TELTATRO.CatapultDitaImportKit.Tests
{
	public class MapImportTests
	{
		private const string Doctype = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE topic PUBLIC \"-//OASIS//DTD DITA Topic//EN\" \"topic.dtd\">\n";

		internal static string Topic(string id, string title, string body)
		{
			return Doctype + "<topic id=\"" + id + "\"><title>" + title + "</title><body>" + body + "</body></topic>";
		}

		[Fact]
		public async Task MapWithTwoTopicsGivesTopicsTocAndLinkedStylesheet()
		{
			using (ImportRun run = new ImportRun())
			{
				run.Write("guide.ditamap", "<map><title>Guide</title><topicref href=\"intro.dita\"/><topicref href=\"sub/setup.dita\"/></map>")
					.Write("intro.dita", Topic("intro", "Introduction", "<p>Hello <b>world</b></p>"))
					.Write("sub/setup.dita", Topic("setup", "Setting up", "<p>Run it.</p>"));

				Assert.True(await run.ImportAsync("guide.ditamap"));

				XmlDocument intro = run.Xml("Content/guide/intro.htm");
				Assert.Equal("Introduction", intro.SelectSingleNode("//body/h1").InnerText);
				Assert.Equal("Hello world", intro.SelectSingleNode("//body/p").InnerText);
				XmlDocument setup = run.Xml("Content/guide/sub/setup.htm");
				Assert.Equal("Run it.", setup.SelectSingleNode("//body/p").InnerText);

				XmlNodeList entries = run.Xml("Project/TOCs/guide.fltoc").DocumentElement.SelectNodes("TocEntry");
				Assert.Equal(2, entries.Count);
				Assert.Equal("Introduction", entries[0].Attributes["Title"].Value);
				Assert.Equal("/Content/guide/intro.htm", entries[0].Attributes["Link"].Value);
				Assert.Equal("Setting up", entries[1].Attributes["Title"].Value);
				Assert.Equal("/Content/guide/sub/setup.htm", entries[1].Attributes["Link"].Value);

				Assert.True(run.Exists("Content/Resources/Stylesheets/guide.css"));
				Assert.Equal("../Resources/Stylesheets/guide.css", intro.SelectSingleNode("//head/link[@rel='stylesheet']/@href").Value);
				Assert.Equal("../../Resources/Stylesheets/guide.css", setup.SelectSingleNode("//head/link[@rel='stylesheet']/@href").Value);
			}
		}
	}
}
