using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CatapultDitaImportKit;

namespace DitaImportHost
{
	/// <summary>
	/// Does the authoring program's part of a DITA import from the command line:
	/// DitaImportHost &lt;project-folder&gt; &lt;source.ditamap|.dita|.xml&gt;...
	/// </summary>
	public static class Program
	{
		public static async Task<int> Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: DitaImportHost <project-folder> <source.ditamap|.dita|.xml>...");
				return 1;
			}

			try
			{
				DitaImporter importer = new DitaImporter();
				bool ok = await ImportAsync(importer, args[0], args[1..]);
				foreach (Url output in importer.OutputUrls)
					Console.WriteLine(output.ToRootFrom(importer.Project.BaseUrl));
				return ok ? 0 : 1;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return 1;
			}
		}

		/// <summary>
		/// Opens the project in projectFolder (creating it when the folder holds none), sets importer up with the sources
		/// and the options of Project/Imports/&lt;first source name&gt;.flimpdita, imports, and after a successful import
		/// saves the generated files into that import file.
		/// </summary>
		public static async Task<bool> ImportAsync(DitaImporter importer, string projectFolder, params string[] sourcePaths)
		{
			IUrl folder = ToUrl(projectFolder, true);
			CatapultProject project = CatapultProject.Open(folder);
			bool newProject = project == null;
			if (newProject)
				project = CatapultProject.Create(folder, Path.GetFileName(Path.GetFullPath(projectFolder).TrimEnd('/')));

			UrlList sources = new UrlList();
			foreach (string path in sourcePaths)
				sources.Add((Url)ToUrl(path, false));

			CatapultImportDitaFile importDocument = new CatapultImportDitaFile(project);
			IUrl importUrl = project.ImportFolder.AddFile(sources[0].GetFileName(), CatapultImportDitaFile.Extension);
			if (importUrl.DoesFileExist())
				importDocument.Load(importUrl);
			else
				importDocument.SourceUrl = importUrl;

			importer.TemporaryProject = project;
			importer.Project = project;
			importer.SourceUrls = sources;
			importer.ImportDocument = importDocument;
			importer.NewProjectImport = newProject;
			if (importDocument.Stylesheet != null)
			{
				CssStylesheet stylesheet = new CssStylesheet();
				stylesheet.Load(importDocument.Stylesheet);
				importer.PrimaryStylesheet = stylesheet;
			}

			bool ok = await importer.ImportAsync();
			if (ok)
			{
				// The next import reads this list to tell whether it made the master stylesheet.
				foreach (XmlNode old in importDocument.XmlRoot.LookupChildren("GeneratedFile"))
					old.RemoveNode();
				foreach (Url output in importer.OutputUrls)
					importDocument.XmlRoot.AddChild("GeneratedFile").SetAttribute("Url", output.ToRelative(importUrl.ToFolder()));
				importDocument.Save();
			}
			return ok;
		}

		private static IUrl ToUrl(string path, bool folder)
		{
			string full = Path.GetFullPath(path).Replace('\\', '/');
			if (folder && !full.EndsWith("/"))
				full += "/";
			return new Url(full, UrlParseOptions.KnownItemType);
		}
	}
}
