// Stand-in for TELTATRO.CatapultProjectKit, the authoring program's project model: a plain, small working
// replacement written from the importer's calls (a project folder with a .flprj file and plain XML project files).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlStylesKit;

namespace TELTATRO.CatapultProjectKit
{
	/// <summary>
	/// A project: a folder holding &lt;Name&gt;.flprj (root attributes are the project properties) and the
	/// standard content and project folders.
	/// </summary>
	public class CatapultProject
	{
		private static string smProjectExtension = "flprj";
		private static string smTargetExtension = "fltar";

		private IUrl mBaseUrl;
		private IUrl mProjectUrl;
		private XmlDocument mDocument = new XmlDocument();

		private CatapultProject(IUrl folder, string name)
		{
			mBaseUrl = folder.ToFolder();
			mProjectUrl = mBaseUrl.AddFile(name, smProjectExtension);
		}

		/// <summary>The project whose .flprj file is in folder, or null when there is none.</summary>
		public static CatapultProject Open(IUrl folder)
		{
			string path = folder.ToFileSystemPath();
			if (!Directory.Exists(path))
				return null;
			string[] files = Directory.GetFiles(path, "*." + smProjectExtension);
			if (files.Length == 0)
				return null;
			Array.Sort(files, StringComparer.Ordinal);
			CatapultProject project = new CatapultProject(folder, Path.GetFileNameWithoutExtension(files[0]));
			XmlDocumentWrapper.Load(project.mDocument, project.mProjectUrl);
			return project;
		}

		/// <summary>Creates a project in folder: the .flprj file, all folders, and a WebHelp (primary) and a PDF target.</summary>
		public static CatapultProject Create(IUrl folder, string name)
		{
			CatapultProject project = new CatapultProject(folder, name);
			project.mDocument.AppendChild(project.mDocument.CreateElement("CatapultProject"));
			IUrl[] folders = { project.ContentFolder, project.StylesheetFolder, project.SnippetFolder, project.MasterPageFolder,
				project.TocFolder, project.ConditionTagSetFolder, project.AliasFileFolder, project.RelationshipTableFileFolder,
				project.TargetFolder, project.ImportFolder };
			foreach (IUrl f in folders)
				FileSystem.Shared.CreateDirectory(f);
			foreach (string type in new string[] { "WebHelp", "PDF" })
			{
				CatapultTargetFile target = new CatapultTargetFile(project);
				target.SourceUrl = project.TargetFolder.AddFile(type, smTargetExtension);
				XmlNodeWrapper.SetAttribute(target.XmlRoot, "Type", type);
				target.Save();
			}
			project.TrySetPrimaryTargetPath("/Project/Targets/WebHelp." + smTargetExtension);
			project.Save();
			return project;
		}

		public IUrl BaseUrl
		{
			get { return mBaseUrl; }
		}

		public IUrl ContentFolder
		{
			get { return mBaseUrl.AddFolder("Content"); }
		}

		public IUrl StylesheetFolder
		{
			get { return ContentFolder.AddFolder("Resources").AddFolder("Stylesheets"); }
		}

		public IUrl SnippetFolder
		{
			get { return ContentFolder.AddFolder("Resources").AddFolder("Snippets"); }
		}

		public IUrl MasterPageFolder
		{
			get { return ContentFolder.AddFolder("Resources").AddFolder("MasterPages"); }
		}

		public IUrl TocFolder
		{
			get { return mBaseUrl.AddFolder("Project").AddFolder("TOCs"); }
		}

		public IUrl ConditionTagSetFolder
		{
			get { return mBaseUrl.AddFolder("Project").AddFolder("ConditionTagSets"); }
		}

		public IUrl AliasFileFolder
		{
			get { return mBaseUrl.AddFolder("Project").AddFolder("Advanced"); }
		}

		public IUrl HeaderFileFolder
		{
			get { return AliasFileFolder; }
		}

		public IUrl RelationshipTableFileFolder
		{
			get { return mBaseUrl.AddFolder("Project").AddFolder("RelationshipTables"); }
		}

		public IUrl ImportFolder
		{
			get { return mBaseUrl.AddFolder("Project").AddFolder("Imports"); }
		}

		private IUrl TargetFolder
		{
			get { return mBaseUrl.AddFolder("Project").AddFolder("Targets"); }
		}

		public XmlDocument Document
		{
			get { return mDocument; }
		}

		public void Save()
		{
			XmlDocumentWrapper.Save(mDocument, mProjectUrl);
		}

		public IUrl GetMasterStylesheetUrl()
		{
			return ResolveRootPath("MasterStylesheet");
		}

		public IUrl GetPrimaryTargetUrl(string targetName)
		{
			return ResolveRootPath("PrimaryTarget");
		}

		/// <summary>The first target file whose output Type is targetType, loaded; null when none.</summary>
		public object FindTargetOfType(string targetType)
		{
			foreach (Url url in CollectTargets())
			{
				CatapultTargetFile target = new CatapultTargetFile(this);
				target.Load(url);
				if (XmlNodeWrapper.GetAttributeString(target.XmlRoot, "Type") == targetType)
					return target;
			}
			return null;
		}

		public UrlList CollectTargets()
		{
			UrlList targets = new UrlList();
			string path = TargetFolder.ToFileSystemPath();
			if (!Directory.Exists(path))
				return targets;
			string[] files = Directory.GetFiles(path, "*." + smTargetExtension);
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
				targets.Add(new Url(TargetFolder, Path.GetFileName(file)));
			return targets;
		}

		/// <summary>Sets the PrimaryTarget property to the project-root path when that target file exists; says whether it did.</summary>
		public bool TrySetPrimaryTargetPath(string path)
		{
			if (!new Url(mBaseUrl, path.TrimStart('/')).DoesFileExist())
				return false;
			SetProjectProperty("PrimaryTarget", path);
			return true;
		}

		public void SetProjectProperty(string name, string value)
		{
			XmlNodeWrapper.SetAttribute(mDocument.DocumentElement, name, value);
		}

		private IUrl ResolveRootPath(string attribute)
		{
			string path = XmlNodeWrapper.GetAttributeString(mDocument.DocumentElement, attribute);
			if (string.IsNullOrEmpty(path))
				return null;
			return new Url(mBaseUrl, path.TrimStart('/'));
		}
	}

	/// <summary>
	/// Common base of the project's files: an XML document belonging to a project, loaded from and saved to SourceUrl.
	/// </summary>
	public abstract class CatapultProjectFile
	{
		private CatapultProject mProject;
		private IUrl mSourceUrl;
		private XmlDocument mDocument;

		protected CatapultProjectFile()
		{
			mDocument = new XmlDocument();
		}

		/// <summary>A new file of project whose document holds an empty rootName element.</summary>
		protected CatapultProjectFile(CatapultProject project, string rootName) : this()
		{
			mProject = project;
			mDocument.AppendChild(mDocument.CreateElement(rootName));
		}

		public CatapultProject Project
		{
			get { return mProject; }
		}

		public IUrl SourceUrl
		{
			get { return mSourceUrl; }
			set { mSourceUrl = value; }
		}

		public XmlDocument Document
		{
			get { return mDocument; }
		}

		public XmlNode XmlRoot
		{
			get { return mDocument.DocumentElement; }
		}

		public virtual void Load(IUrl url)
		{
			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, url);
			mDocument = doc;
			mSourceUrl = url;
		}

		public void Save()
		{
			XmlDocumentWrapper.Save(mDocument, mSourceUrl);
		}
	}

	/// <summary>An XHTML topic file; only its extension list is used.</summary>
	public class CatapultTopicFile : CatapultProjectFile
	{
		public static string ExtensionList
		{
			get { return "htm;html"; }
		}
	}

	/// <summary>
	/// A snippet (XHTML) file whose href/src links can be made absolute against ResolveUrl and relative again.
	/// </summary>
	public class CatapultSnippetFile : CatapultProjectFile
	{
		private IUrl mResolveUrl;
		private List<XmlAttribute> mLinks = new List<XmlAttribute>();

		public CatapultSnippetFile(CatapultProject project) : base(project, "html")
		{
		}

		public static string Extension
		{
			get { return "flsnp"; }
		}

		public static string ExtensionList
		{
			get { return "flsnp"; }
		}

		public IUrl ResolveUrl
		{
			get { return mResolveUrl; }
			set { mResolveUrl = value; }
		}

		/// <summary>Collects the local href/src links of the loaded snippet (not fragment-only or scheme URLs).</summary>
		public void CacheLinkSet()
		{
			mLinks.Clear();
			foreach (XmlAttribute attr in Document.SelectNodes("//@href | //@src"))
			{
				if (attr.Value.Length == 0 || attr.Value.StartsWith("#"))
					continue;
				if (new Url(mResolveUrl, attr.Value).IsLocalFile)
					mLinks.Add(attr);
			}
		}

		public void MakeAbsoluteLinks()
		{
			foreach (XmlAttribute attr in mLinks)
				attr.Value = new Url(mResolveUrl, attr.Value).ToString();
		}

		/// <summary>Rewrites the cached links relative to the folder of relativeTo (the snippet file or its folder).</summary>
		public void MakeRelativeLinks(IUrl relativeTo)
		{
			IUrl folder = relativeTo.ToFolder();
			foreach (XmlAttribute attr in mLinks)
				attr.Value = new Url(mResolveUrl, attr.Value).ToRelative(folder).ToString();
		}
	}

	/// <summary>A table of contents: root CatapultToc with TocEntry children.</summary>
	public class CatapultTocFile : CatapultProjectFile
	{
		public CatapultTocFile(CatapultProject project) : base(project, "CatapultToc")
		{
		}

		public static string Extension
		{
			get { return "fltoc"; }
		}
	}

	/// <summary>A relationship table file.</summary>
	public class CatapultRelationshipTableFile : CatapultProjectFile
	{
		public CatapultRelationshipTableFile(CatapultProject project) : base(project, "CatapultRelationshipTable")
		{
		}

		public static string Extension
		{
			get { return "flrtb"; }
		}
	}

	/// <summary>A condition tag set: root CatapultConditionTagSet with ConditionTag Name BackgroundColor children.</summary>
	public class CatapultConditionTagSetFile : CatapultProjectFile
	{
		public CatapultConditionTagSetFile(CatapultProject project) : base(project, "CatapultConditionTagSet")
		{
		}

		public static string Extension
		{
			get { return "flcts"; }
		}
	}

	/// <summary>An alias (context-sensitive help) file: one Map Name Link element per identifier.</summary>
	public class CatapultAliasFile : CatapultProjectFile
	{
		public CatapultAliasFile(CatapultProject project) : base(project, "CatapultAlias")
		{
		}

		public static string Extension
		{
			get { return "flali"; }
		}

		public void AddIdentifier(string name, IUrl link)
		{
			XmlNode map = XmlNodeWrapper.AddChild(XmlRoot, "Map");
			XmlNodeWrapper.SetAttribute(map, "Name", name);
			XmlNodeWrapper.SetAttribute(map, "Link", link);
		}
	}

	/// <summary>A C header file of help ids; only its extension is used.</summary>
	public class CatapultHeaderFile : CatapultProjectFile
	{
		public static string Extension
		{
			get { return "h"; }
		}
	}

	/// <summary>A stylesheet file; only its extension is used.</summary>
	public class CatapultCssFile : CatapultProjectFile
	{
		public static string Extension
		{
			get { return "css"; }
		}
	}

	/// <summary>An output target: root CatapultTarget with attributes Type and (optional) MasterPage.</summary>
	public class CatapultTargetFile : CatapultProjectFile
	{
		public CatapultTargetFile(CatapultProject project) : base(project, "CatapultTarget")
		{
		}

		public bool IsWebHelp
		{
			get { return XmlNodeWrapper.GetAttributeString(XmlRoot, "Type") == "WebHelp"; }
		}

		public bool IsPdf
		{
			get { return XmlNodeWrapper.GetAttributeString(XmlRoot, "Type") == "PDF"; }
		}

		public string MasterPage
		{
			get { return XmlNodeWrapper.GetAttributeString(XmlRoot, "MasterPage"); }
			set { XmlNodeWrapper.SetAttribute(XmlRoot, "MasterPage", value); }
		}
	}

	/// <summary>Import settings; lists the files the previous import generated (GeneratedFile Url children).</summary>
	public class CatapultImportFile : CatapultProjectFile
	{
		protected CatapultImportFile(CatapultProject project, string rootName) : base(project, rootName)
		{
		}

		public IUrlList GeneratedFiles
		{
			get
			{
				UrlList files = new UrlList();
				foreach (XmlNode node in XmlNodeWrapper.LookupChildren(XmlRoot, "GeneratedFile"))
					files.Add(new Url(SourceUrl, XmlNodeWrapper.GetAttributeString(node, "Url")));
				return files;
			}
		}
	}

	/// <summary>
	/// DITA import settings (.flimpdita): root attributes KeepSourceLinks, KeepElementIDs, SaveContentToOneFolder,
	/// Stylesheet (relative to the file) and an optional XmlStyles child. Without a file every option is off.
	/// </summary>
	public class CatapultImportDitaFile : CatapultImportFile
	{
		private bool mKeepSourceLinks;
		private bool mKeepElementIDs;
		private bool mSaveContentToOneFolder;
		private IUrl mStylesheet;
		private XmlStylesDocument mImportStyles;

		public CatapultImportDitaFile(CatapultProject project) : base(project, "CatapultImportDita")
		{
		}

		public static string Extension
		{
			get { return "flimpdita"; }
		}

		public bool KeepSourceLinks
		{
			get { return mKeepSourceLinks; }
		}

		public bool KeepElementIDs
		{
			get { return mKeepElementIDs; }
		}

		public bool SaveContentToOneFolder
		{
			get { return mSaveContentToOneFolder; }
		}

		public IUrl Stylesheet
		{
			get { return mStylesheet; }
		}

		public XmlStylesDocument ImportStyles
		{
			get { return mImportStyles; }
		}

		public override void Load(IUrl url)
		{
			base.Load(url);
			mKeepSourceLinks = IsOn("KeepSourceLinks");
			mKeepElementIDs = IsOn("KeepElementIDs");
			mSaveContentToOneFolder = IsOn("SaveContentToOneFolder");
			string css = XmlNodeWrapper.GetAttributeString(XmlRoot, "Stylesheet");
			mStylesheet = string.IsNullOrEmpty(css) ? null : new Url(url, css);
			mImportStyles = null;
			XmlNode styles = XmlNodeWrapper.LookupChild(XmlRoot, "XmlStyles");
			if (styles != null)
			{
				mImportStyles = new XmlStylesDocument();
				mImportStyles.Load((XmlElement)styles);
			}
		}

		private bool IsOn(string name)
		{
			return string.Equals(XmlNodeWrapper.GetAttributeString(XmlRoot, name), "true", StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// Base of the importers: the destination and staging projects, the output lists, cancellation and progress counters.
	/// </summary>
	public abstract class ImporterBase
	{
		protected CatapultProject mProject;
		protected CatapultProject mTemporaryProject;
		protected UrlList mOutputUrls = new UrlList();
		protected UrlList mTopicUrls = new UrlList();
		protected CssStylesheet mPrimaryCss;
		protected bool mFailed;

		private bool mKeepSourceLinks;
		private HashSet<string> mGivenNames = new HashSet<string>();

		public CatapultProject Project
		{
			get { return mProject; }
			set { mProject = value; }
		}

		public CatapultProject TemporaryProject
		{
			get { return mTemporaryProject; }
			set { mTemporaryProject = value; }
		}

		public UrlList OutputUrls
		{
			get { return mOutputUrls; }
		}

		/// <summary>The import's chosen stylesheet, loaded by the host.</summary>
		public CssStylesheet PrimaryStylesheet
		{
			set { mPrimaryCss = value; }
		}

		public bool KeepSourceLinks
		{
			get { return mKeepSourceLinks; }
			set { mKeepSourceLinks = value; }
		}

		public abstract IUrlList SourceUrls { get; set; }

		public abstract void CleanUp();

		public abstract Task<bool> ImportAsync();

		protected abstract void SetProjectDefaultTarget();

		protected IUrl GetUniqueFilename(IUrl url)
		{
			return GetUniqueFilename(url.ToUrl());
		}

		/// <summary>
		/// url when no file exists there and this importer has not handed it out yet (files such as TOCs are saved
		/// only at the end), else the first free "name1.ext", "name2.ext"... in the same folder.
		/// </summary>
		protected Url GetUniqueFilename(Url url)
		{
			Url candidate = url;
			for (int i = 1; candidate.DoesFileExist() || mGivenNames.Contains(candidate.NormalizedPlainPath); i++)
				candidate = new Url(url.ToFolder(), url.GetFileName() + i, url.Extension);
			mGivenNames.Add(candidate.NormalizedPlainPath);
			return candidate;
		}

		// The example host has no cancel button and no progress bar: these do nothing.
		protected void ThrowOnAborted()
		{
		}

		protected void SetProgress(int value, int max)
		{
		}

		protected void IncProgress()
		{
		}

		protected void SetProgress2(int value, int max)
		{
		}

		protected void IncProgress2()
		{
		}
	}
}
