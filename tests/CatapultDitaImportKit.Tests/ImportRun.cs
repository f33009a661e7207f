using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CatapultDitaImportKit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.CatapultDitaImportKit.Tests
{
	/// <summary>
	/// A temp folder with DITA sources and a project, imported the way the host program does it.
	/// The log lines written during the import are kept in Log.
	/// </summary>
	internal sealed class ImportRun : IDisposable
	{
		private string mFolder = Path.Combine(Path.GetTempPath(), "ditaimport-" + Guid.NewGuid().ToString("N"));

		public string Log { get; private set; } = "";
		public string ProjectFolder { get { return Path.Combine(mFolder, "project"); } }
		public CatapultProject Project { get; private set; }
		public DitaImporter Importer { get; private set; }

		public ImportRun Write(string path, string text)
		{
			string full = Path.Combine(mFolder, "src", path);
			Directory.CreateDirectory(Path.GetDirectoryName(full));
			File.WriteAllText(full, text);
			return this;
		}

		/// <summary>Writes an import settings file (root attributes and content) for the first source.</summary>
		public ImportRun Settings(string firstSource, string attributes, string content = "")
		{
			Directory.CreateDirectory(Path.Combine(ProjectFolder, "Project", "Imports"));
			File.WriteAllText(Path.Combine(ProjectFolder, "Project", "Imports", Path.GetFileNameWithoutExtension(firstSource) + ".flimpdita"),
				"<CatapultImportDita " + attributes + ">" + content + "</CatapultImportDita>");
			return this;
		}

		/// <summary>Opens or creates the project and runs DitaImporter on the sources, as the example host does.</summary>
		public async Task<bool> ImportAsync(params string[] sources)
		{
			IUrl folder = Url(ProjectFolder + "/");
			Project = CatapultProject.Open(folder);
			bool newProject = Project == null;
			if (newProject)
				Project = CatapultProject.Create(folder, "project");

			UrlList urls = new UrlList();
			foreach (string s in sources)
				urls.Add((Url)Url(Path.Combine(mFolder, "src", s)));

			CatapultImportDitaFile importDocument = new CatapultImportDitaFile(Project);
			IUrl importUrl = Project.ImportFolder.AddFile(urls[0].GetFileName(), CatapultImportDitaFile.Extension);
			if (importUrl.DoesFileExist())
				importDocument.Load(importUrl);
			else
				importDocument.SourceUrl = importUrl;

			Importer = new DitaImporter();
			Importer.TemporaryProject = Project;
			Importer.Project = Project;
			Importer.SourceUrls = urls;
			Importer.ImportDocument = importDocument;
			Importer.NewProjectImport = newProject;
			if (importDocument.Stylesheet != null)
			{
				CssStylesheet css = new CssStylesheet();
				css.Load(importDocument.Stylesheet);
				Importer.PrimaryStylesheet = css;
			}

			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			Console.SetOut(log);
			try
			{
				return await Importer.ImportAsync();
			}
			finally
			{
				Console.SetOut(console);
				Log += log.ToString();
			}
		}

		public bool Exists(string projectPath)
		{
			return File.Exists(Path.Combine(ProjectFolder, projectPath));
		}

		public string Text(string projectPath)
		{
			return File.ReadAllText(Path.Combine(ProjectFolder, projectPath));
		}

		public XmlDocument Xml(string projectPath)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(ProjectFolder, projectPath));
			return doc;
		}

		/// <summary>The attribute's value, or null when the node has none.</summary>
		public static string Attr(XmlNode node, string name)
		{
			XmlAttribute attribute = node.Attributes[name];
			return attribute == null ? null : attribute.Value;
		}

		public static IUrl Url(string path)
		{
			return new Url(Path.GetFullPath(path), UrlParseOptions.KnownItemType);
		}

		public void Dispose()
		{
			if (Directory.Exists(mFolder))
				Directory.Delete(mFolder, true);
		}
	}
}
