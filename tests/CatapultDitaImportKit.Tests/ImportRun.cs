using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CatapultDitaImportKit;
using DitaImportHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.CatapultDitaImportKit.Tests
{
	/// <summary>
	/// A temp folder with DITA sources and a project, imported through the example host.
	/// The log lines written during the import are kept in Log.
	/// </summary>
	internal sealed class ImportRun : IDisposable
	{
		private string mFolder = Path.Combine(Path.GetTempPath(), "ditaimport-" + Guid.NewGuid().ToString("N"));

		public string Log { get; private set; } = "";
		public string ProjectFolder { get { return Path.Combine(mFolder, "project"); } }
		public CatapultProject Project { get { return Importer.Project; } }
		public DitaImporter Importer { get; private set; }

		public ImportRun Write(string path, string text)
		{
			string full = Path.Combine(mFolder, "src", path);
			Directory.CreateDirectory(Path.GetDirectoryName(full));
			File.WriteAllText(full, text);
			return this;
		}

		/// <summary>Writes an import settings file (its root attributes) for the first source.</summary>
		public ImportRun Settings(string firstSource, string attributes)
		{
			Directory.CreateDirectory(Path.Combine(ProjectFolder, "Project", "Imports"));
			File.WriteAllText(Path.Combine(ProjectFolder, "Project", "Imports", Path.GetFileNameWithoutExtension(firstSource) + ".flimpdita"),
				"<CatapultImportDita " + attributes + " />");
			return this;
		}

		/// <summary>Runs the sources through the example host's import, as its Main does.</summary>
		public async Task<bool> ImportAsync(params string[] sources)
		{
			Importer = new DitaImporter();
			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			Console.SetOut(log);
			try
			{
				return await Program.ImportAsync(Importer, ProjectFolder, Array.ConvertAll(sources, s => Path.Combine(mFolder, "src", s)));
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
