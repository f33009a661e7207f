// Stand-in for TELTATRO.CoreKit, the maker's core library: a small working replacement written from the importer's calls.
// Urls, string lists and helpers, logging, file-system access, image sizes and the product brand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using SkiaSharp;

namespace TELTATRO.CoreKit
{
	/// <summary>
	/// Options for parsing a URL string.
	/// </summary>
	public enum UrlParseOptions
	{
		/// <summary>The item type is known from the text: a trailing "/" marks a folder.</summary>
		KnownItemType
	}

	/// <summary>
	/// A file, folder, http or "resources:" URL with an optional fragment.
	/// </summary>
	public interface IUrl
	{
		string NormalizedPlainPath { get; }
		string Name { get; }
		string NameWithoutExtension { get; }
		string Extension { get; }
		string Fragment { get; }
		string PlainFragment { get; }
		bool IsHttp { get; }
		IUrl ToFolder();
		Url ToUrl();
		IUrl ToRootFrom(IUrl root);
		Url ToRelative(IUrl baseFolder);
		string ToFileSystemPath();
		bool HasExtensionIn(string extensionList);
		bool DoesFileExist();
		string GetFileName();
		string GetFileNameAndExtension();
		IUrl AddFile(string fileName);
		IUrl AddFile(string fileName, string extension);
		IUrl AddFolder(string folderName);
		bool IsPrefixOf(IUrl url);
	}

	/// <summary>
	/// A URL: an optional scheme (http:, mailto:, resources: ...; file: is read as a plain path), a path
	/// using "/" (a folder ends with "/"; a relative path comes from ToRelative) and a fragment ("" or "#id").
	/// Equal Urls have the same scheme, path and fragment; OpenAs takes no part.
	/// </summary>
	public class Url : IUrl
	{
		private string mScheme;
		private bool mFileScheme;
		private string mPath = "";
		private string mFragment = "";
		private string mOpenAs;

		public Url(IUrl other)
		{
			CopyFrom(other as Url ?? other.ToUrl());
		}

		public Url(string url, UrlParseOptions options)
		{
			string text = url ?? "";
			int hash = text.IndexOf('#');
			if (hash >= 0)
			{
				Fragment = text.Substring(hash);
				text = text.Substring(0, hash);
			}

			string scheme = GetScheme(text);
			if (scheme == null)
			{
				mPath = text.Replace('\\', '/');
			}
			else if (scheme == "file")
			{
				mFileScheme = true;
				text = text.Substring(5);
				if (text.StartsWith("//"))
					text = text.Substring(2);
				if (text.Length > 3 && text[0] == '/' && IsDrive(text.Substring(1)))
					text = text.Substring(1);
				mPath = text;
			}
			else
			{
				mScheme = scheme;
				mPath = text.Substring(scheme.Length + 1);
			}

			if (mScheme == null || mScheme == "resources" || mPath.StartsWith("/"))
				mPath = Fold(mPath);
		}

		public Url(IUrl baseFolder, string relative)
		{
			CopyFrom(Resolve(baseFolder, new Url(relative, UrlParseOptions.KnownItemType)));
		}

		public Url(IUrl baseFolder, IUrl relative)
		{
			CopyFrom(Resolve(baseFolder, relative.ToUrl()));
		}

		public Url(IUrl folder, string fileName, string extension)
		{
			CopyFrom((Url)folder.AddFile(fileName, extension));
		}

		/// <summary>True for the DITA formats and extensions ("dita", "xml", "ditamap").</summary>
		public static bool IsDitaFileExtension(string extensionOrFormat)
		{
			string s = extensionOrFormat.Trim().TrimStart('.');
			return string.Equals(s, "dita", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(s, "xml", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(s, "ditamap", StringComparison.OrdinalIgnoreCase);
		}

		public string NormalizedPlainPath
		{
			get { return mScheme == null ? mPath : mScheme + ":" + mPath; }
		}

		public string Name
		{
			get
			{
				string p = IsFolder && mPath.Length > 0 ? mPath.Substring(0, mPath.Length - 1) : mPath;
				return p.Substring(p.LastIndexOf('/') + 1);
			}
		}

		public string NameWithoutExtension
		{
			get
			{
				string name = Name;
				int dot = name.LastIndexOf('.');
				return dot > 0 ? name.Substring(0, dot) : name;
			}
		}

		public string Extension
		{
			get
			{
				if (IsFolder)
					return "";
				string name = Name;
				int dot = name.LastIndexOf('.');
				return dot > 0 ? name.Substring(dot + 1) : "";
			}
			set
			{
				string ext = string.IsNullOrEmpty(value) ? "" : "." + value.TrimStart('.');
				mPath = FolderPath + NameWithoutExtension + ext;
			}
		}

		public string Fragment
		{
			get { return mFragment; }
			set
			{
				if (string.IsNullOrEmpty(value) || value == "#")
					mFragment = "";
				else
					mFragment = value.StartsWith("#") ? value : "#" + value;
			}
		}

		public string PlainFragment
		{
			get { return mFragment.Length > 0 ? mFragment.Substring(1) : ""; }
		}

		public string OpenAs
		{
			get { return mOpenAs; }
			set { mOpenAs = value; }
		}

		public bool IsHttp
		{
			get { return mScheme == "http" || mScheme == "https"; }
		}

		public bool IsLocalFile
		{
			get { return mScheme == null; }
		}

		public bool IsExternalFile
		{
			get { return !IsLocalFile; }
		}

		private bool IsFolder
		{
			get { return mPath.Length == 0 || mPath.EndsWith("/"); }
		}

		/// <summary>The path of the containing folder, ending with "/" (the path itself for a folder).</summary>
		private string FolderPath
		{
			get { return IsFolder ? mPath : mPath.Substring(0, mPath.LastIndexOf('/') + 1); }
		}

		public IUrl ToFolder()
		{
			Url u = new Url(this);
			u.mPath = FolderPath;
			u.mFragment = "";
			u.mOpenAs = null;
			return u;
		}

		public Url ToUrl()
		{
			return new Url(this);
		}

		/// <summary>"/Content/x.htm" style path from the root folder; a copy of this Url when it lies outside root.</summary>
		public IUrl ToRootFrom(IUrl root)
		{
			Url u = ToUrl();
			string rel = GetRelativePath(root.ToUrl());
			if (rel != null && !rel.StartsWith("../"))
			{
				u.mScheme = null;
				u.mFileScheme = false;
				u.mPath = "/" + rel;
			}
			return u;
		}

		/// <summary>"../x/y.htm#f" style Url from baseFolder; a copy of this Url when no relative path exists.</summary>
		public Url ToRelative(IUrl baseFolder)
		{
			Url u = ToUrl();
			string rel = GetRelativePath(baseFolder.ToUrl());
			if (rel != null)
			{
				u.mScheme = null;
				u.mFileScheme = false;
				u.mPath = rel;
			}
			return u;
		}

		public Url ToAbsolute(IUrl baseFolder)
		{
			return Resolve(baseFolder, this);
		}

		public IUrl ToExtension(string extension)
		{
			Url u = ToUrl();
			u.Extension = extension;
			return u;
		}

		public Url ToNoScheme()
		{
			Url u = ToUrl();
			u.mFileScheme = false;
			return u;
		}

		public string ToFileSystemPath()
		{
			if (mScheme == "resources")
				return Path.Combine(AppContext.BaseDirectory, "Resources", Uri.UnescapeDataString(mPath).Replace('/', Path.DirectorySeparatorChar));
			if (mScheme != null)
				return mScheme + ":" + mPath;
			return Uri.UnescapeDataString(mPath);
		}

		public bool HasExtensionIn(string extensionList)
		{
			string ext = Extension;
			if (ext.Length == 0)
				return false;
			foreach (string item in extensionList.Split(';'))
			{
				if (string.Equals(item.Trim().TrimStart('*', '.'), ext, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		public bool DoesFileExist()
		{
			if (mScheme != null && mScheme != "resources")
				return false;
			string path = ToFileSystemPath();
			return File.Exists(path);
		}

		public string GetFileName()
		{
			return NameWithoutExtension;
		}

		public string GetFileNameAndExtension()
		{
			return Name;
		}

		public IUrl AddFile(string fileName)
		{
			Url u = ToUrl();
			u.mPath = (IsFolder ? mPath : mPath + "/") + fileName;
			u.mFragment = "";
			u.mOpenAs = null;
			return u;
		}

		public IUrl AddFile(string fileName, string extension)
		{
			return AddFile(fileName + "." + extension);
		}

		public IUrl AddFolder(string folderName)
		{
			return AddFile(folderName + "/");
		}

		/// <summary>True when url lies inside this folder.</summary>
		public bool IsPrefixOf(IUrl url)
		{
			Url u = url.ToUrl();
			string folder = IsFolder ? mPath : mPath + "/";
			return mScheme == u.mScheme && u.mPath.StartsWith(folder, StringComparison.Ordinal);
		}

		public override bool Equals(object obj)
		{
			Url u = obj as Url;
			return u != null && mScheme == u.mScheme && mPath == u.mPath && mFragment == u.mFragment;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(mScheme, mPath, mFragment);
		}

		public override string ToString()
		{
			string prefix = "";
			if (mFileScheme)
				prefix = IsDrive(mPath) ? "file:///" : "file://";
			else if (mScheme != null)
				prefix = mScheme + ":";
			return prefix + mPath + mFragment;
		}

		private void CopyFrom(Url other)
		{
			mScheme = other.mScheme;
			mFileScheme = other.mFileScheme;
			mPath = other.mPath;
			mFragment = other.mFragment;
			mOpenAs = other.mOpenAs;
		}

		/// <summary>
		/// rel resolved against baseUrl: a scheme or rooted rel stands alone; an empty path gives the base
		/// (with rel's fragment, if any); otherwise rel is appended to the base's folder and "."/".." are folded.
		/// </summary>
		private static Url Resolve(IUrl baseUrl, Url rel)
		{
			if (rel.mScheme != null || rel.mFileScheme || IsRooted(rel.mPath))
				return rel.ToUrl();

			Url u = baseUrl.ToUrl();
			if (rel.mPath.Length == 0)
			{
				if (rel.mFragment.Length > 0)
					u.mFragment = rel.mFragment;
				return u;
			}
			u.mPath = Fold(u.FolderPath + rel.mPath);
			u.mFragment = rel.mFragment;
			u.mOpenAs = rel.mOpenAs;
			return u;
		}

		/// <summary>Path of this Url relative to the folder of baseUrl, or null when there is none.</summary>
		private string GetRelativePath(Url baseUrl)
		{
			string from = baseUrl.FolderPath;
			string root = GetRoot(mPath);
			if (mScheme != baseUrl.mScheme || root.Length == 0 || root != GetRoot(from))
				return null;

			string[] fromParts = from.Substring(root.Length).Split('/', StringSplitOptions.RemoveEmptyEntries);
			string[] toParts = FolderPath.Substring(root.Length).Split('/', StringSplitOptions.RemoveEmptyEntries);
			int common = 0;
			while (common < fromParts.Length && common < toParts.Length && fromParts[common] == toParts[common])
				common++;

			StringBuilder sb = new StringBuilder();
			for (int i = common; i < fromParts.Length; i++)
				sb.Append("../");
			for (int i = common; i < toParts.Length; i++)
				sb.Append(toParts[i]).Append('/');
			if (!IsFolder)
				sb.Append(Name);
			return sb.ToString();
		}

		/// <summary>Lower-case scheme of text ("http" for "http://..."), or null (single letters are drives).</summary>
		private static string GetScheme(string text)
		{
			int colon = text.IndexOf(':');
			if (colon < 2 || !char.IsAsciiLetter(text[0]))
				return null;
			for (int i = 1; i < colon; i++)
			{
				char c = text[i];
				if (!char.IsAsciiLetterOrDigit(c) && c != '+' && c != '-' && c != '.')
					return null;
			}
			return text.Substring(0, colon).ToLowerInvariant();
		}

		private static bool IsDrive(string path)
		{
			return path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':' && (path.Length == 2 || path[2] == '/');
		}

		private static bool IsRooted(string path)
		{
			return GetRoot(path).Length > 0;
		}

		/// <summary>The root of a path: "//", "/", "C:/" or "" for a relative path.</summary>
		private static string GetRoot(string path)
		{
			if (path.StartsWith("//"))
				return "//";
			if (path.StartsWith("/"))
				return "/";
			if (IsDrive(path))
				return path.Length > 2 ? path.Substring(0, 3) : path;
			return "";
		}

		/// <summary>Drops "." and empty steps and folds ".." into the step before it; a folder keeps its trailing "/".</summary>
		private static string Fold(string path)
		{
			string root = GetRoot(path);
			string[] parts = path.Substring(root.Length).Split('/');
			List<string> kept = new List<string>();
			foreach (string part in parts)
			{
				if (part.Length == 0 || part == ".")
					continue;
				if (part == "..")
				{
					if (kept.Count > 0 && kept[kept.Count - 1] != "..")
						kept.RemoveAt(kept.Count - 1);
					else if (root.Length == 0)
						kept.Add(part);
					continue;
				}
				kept.Add(part);
			}

			string last = parts[parts.Length - 1];
			bool folder = last.Length == 0 || last == "." || last == "..";
			string result = root + string.Join("/", kept);
			if (folder && kept.Count > 0)
				result += "/";
			return result;
		}
	}

	/// <summary>
	/// A read-only list of Urls.
	/// </summary>
	public interface IUrlList : IEnumerable<IUrl>
	{
		int Count { get; }
		IUrl this[int index] { get; }
		UrlList ToUrlList();
	}

	/// <summary>
	/// A list of Urls; membership uses Url value equality, the *Normalized members compare NormalizedPlainPath.
	/// </summary>
	public class UrlList : IUrlList, IEnumerable<Url>
	{
		private readonly List<Url> mItems = new List<Url>();

		public UrlList()
		{
		}

		public UrlList(IUrl url)
		{
			mItems.Add(url.ToUrl());
		}

		public int Count
		{
			get { return mItems.Count; }
		}

		public Url this[int index]
		{
			get { return mItems[index]; }
		}

		IUrl IUrlList.this[int index]
		{
			get { return mItems[index]; }
		}

		public void Add(Url url)
		{
			mItems.Add(url);
		}

		public void AddUnique(Url url)
		{
			if (!mItems.Contains(url))
				mItems.Add(url);
		}

		public void AppendUnique(UrlList urls)
		{
			foreach (Url url in urls)
				AddUnique(url);
		}

		public bool Remove(Url url)
		{
			return mItems.Remove(url);
		}

		public void RemoveAt(int index)
		{
			mItems.RemoveAt(index);
		}

		public int IndexOf(IUrl url)
		{
			return mItems.FindIndex(u => u.Equals(url));
		}

		public int IndexOfNormalized(IUrl url)
		{
			if (url == null)
				return -1;
			string path = url.NormalizedPlainPath;
			return mItems.FindIndex(u => u.NormalizedPlainPath == path);
		}

		public bool ContainsNormalized(IUrl url)
		{
			return IndexOfNormalized(url) >= 0;
		}

		public UrlList ToUrlList()
		{
			UrlList list = new UrlList();
			list.mItems.AddRange(mItems);
			return list;
		}

		public IEnumerator<Url> GetEnumerator()
		{
			return mItems.GetEnumerator();
		}

		IEnumerator<IUrl> IEnumerable<IUrl>.GetEnumerator()
		{
			return mItems.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return mItems.GetEnumerator();
		}
	}

	/// <summary>
	/// A list of strings that splits from and joins to text with one separator character.
	/// </summary>
	public class StringList : List<string>
	{
		private readonly char mSeparator = ',';

		public StringList()
		{
		}

		public StringList(char separator)
		{
			mSeparator = separator;
		}

		/// <summary>An empty list joined with separator (flag: always false from the callers, no effect).</summary>
		public StringList(char separator, bool flag)
		{
			mSeparator = separator;
		}

		/// <summary>The items of text split on separator, empty items kept; null text gives an empty list.</summary>
		public StringList(string text, char separator)
		{
			mSeparator = separator;
			if (text != null)
				AddRange(text.Split(separator));
		}

		public StringList(string[] items)
		{
			AddRange(items);
		}

		/// <summary>Adds s unless it is null or already present.</summary>
		public void AddUnique(string s)
		{
			if (s != null && !Contains(s))
				Add(s);
		}

		public override string ToString()
		{
			return string.Join(mSeparator, this);
		}
	}

	/// <summary>
	/// Helpers for "tag.class" names and camel/CSS case conversion.
	/// </summary>
	public static class StringHelpers
	{
		public static string FormatTagAndClass(string tag, string cls)
		{
			return string.IsNullOrEmpty(cls) ? tag : tag + "." + cls;
		}

		public static string SplitTagAndClass(string longName, out string cls)
		{
			cls = null;
			int dot = longName == null ? -1 : longName.IndexOf('.');
			if (dot < 0)
				return longName;
			cls = longName.Substring(dot + 1);
			return longName.Substring(0, dot);
		}

		/// <summary>"FontFamily" gives "font-family".</summary>
		public static string CamelToCssProperty(string camel)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < camel.Length; i++)
			{
				char c = camel[i];
				if (char.IsUpper(c) && i > 0)
					sb.Append('-');
				sb.Append(char.ToLowerInvariant(c));
			}
			return sb.ToString();
		}

		/// <summary>"section-title" gives "sectionTitle".</summary>
		public static string CssToCamelProperty(string css)
		{
			string[] parts = css.Split('-');
			StringBuilder sb = new StringBuilder(parts[0]);
			for (int i = 1; i < parts.Length; i++)
				sb.Append(Capitalize(parts[i]));
			return sb.ToString();
		}

		public static string Capitalize(string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;
			return char.ToUpperInvariant(s[0]) + s.Substring(1);
		}
	}

	/// <summary>
	/// Numeric parsing helper.
	/// </summary>
	public static class Value
	{
		/// <summary>s as a number (invariant culture), or defaultValue when it does not parse.</summary>
		public static float GetFloatValue(string s, float defaultValue)
		{
			float value;
			return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}
	}

	/// <summary>
	/// Base of localised-string lookups. No localised tables ship, so every lookup gives its default text.
	/// </summary>
	public abstract class StringManager
	{
		public static string Get(int id, string s)
		{
			return s;
		}

		public static string Get(StringList langs, int id, string s)
		{
			return s;
		}

		public static string GetSL(int id, string s)
		{
			return s;
		}

		public static string Get(Type resourceType, int id, string s)
		{
			return s;
		}

		public static string Get(StringList langs, Type resourceType, int id, string s)
		{
			return s;
		}

		public static string GetSL(Type resourceType, int id, string s)
		{
			return s;
		}
	}

	/// <summary>
	/// A structured log record.
	/// </summary>
	public class LogEntry
	{
		public LogEntry()
		{
			ErrorID = -1;
		}

		/// <summary>errorID -1 means none.</summary>
		public LogEntry(string subsystem, string message, int errorID)
		{
			Subsystem = subsystem;
			Message = message;
			ErrorID = errorID;
		}

		public int ErrorID { get; set; }

		public string File { get; set; }

		public string Subsystem { get; set; }

		public string Message { get; set; }
	}

	/// <summary>
	/// An exception carrying a LogEntry; its Message is the entry's message.
	/// </summary>
	public class LogEntryException : Exception
	{
		private readonly LogEntry mLogEntry;

		public LogEntryException(LogEntry entry)
			: base(entry.Message)
		{
			mLogEntry = entry;
		}

		public LogEntry LogEntry
		{
			get { return mLogEntry; }
		}
	}

	/// <summary>
	/// Logging: one line a message on standard output, warnings and errors marked as such.
	/// </summary>
	public static class ExecContext
	{
		public static void LogStandard(string format, params object[] args)
		{
			Console.Out.WriteLine(Format(format, args));
		}

		public static void LogException(string format, params object[] args)
		{
			Console.Out.WriteLine("Error: " + Format(format, args));
		}

		public static void LogException(LogEntry entry)
		{
			Console.Out.WriteLine("Error: " + Describe(entry));
		}

		public static void LogWarning(LogEntry entry)
		{
			Console.Out.WriteLine("Warning: " + Describe(entry));
		}

		private static string Format(string format, object[] args)
		{
			string text = args != null && args.Length > 0 ? string.Format(format, args) : format;
			return text.TrimEnd();
		}

		private static string Describe(LogEntry entry)
		{
			string text = (entry.Message ?? "").TrimEnd();
			return string.IsNullOrEmpty(entry.File) ? text : text + " (file: " + entry.File + ")";
		}
	}

	/// <summary>
	/// File-system access by Url, reached through FileSystem.Shared.
	/// </summary>
	public class FileSystem
	{
		private static readonly FileSystem smShared = new FileSystem();

		private FileSystem()
		{
		}

		public static FileSystem Shared
		{
			get { return smShared; }
		}

		/// <summary>Writes stream to target, creating its folder; false when the write fails.</summary>
		public bool TryWriteToDisk(Stream stream, IUrl target)
		{
			try
			{
				string path = target.ToFileSystemPath();
				CreateFolderOf(path);
				using (FileStream file = File.Create(path))
					stream.CopyTo(file);
				return true;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return false;
			}
		}

		public void CreateDirectory(IUrl folder)
		{
			Directory.CreateDirectory(folder.ToFileSystemPath());
		}

		/// <summary>Copies source over destination, creating the destination's folder.</summary>
		public void CopyFile(IUrl source, IUrl destination)
		{
			string path = destination.ToFileSystemPath();
			CreateFolderOf(path);
			File.Copy(source.ToFileSystemPath(), path, true);
		}

		public bool TrySetReadOnly(IUrl file, bool readOnly)
		{
			try
			{
				new FileInfo(file.ToFileSystemPath()).IsReadOnly = readOnly;
				return true;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return false;
			}
		}

		public bool TryDeleteFile(IUrl file)
		{
			try
			{
				File.Delete(file.ToFileSystemPath());
				return true;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return false;
			}
		}

		public void DeleteFile(IUrl file)
		{
			File.Delete(file.ToFileSystemPath());
		}

		private static void CreateFolderOf(string path)
		{
			string folder = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(folder))
				Directory.CreateDirectory(folder);
		}
	}

	/// <summary>
	/// A text buffer of lines.
	/// </summary>
	public class FileLines
	{
		private readonly List<string> mLines = new List<string>();

		public FileLines()
		{
		}

		public void AddLine(string line)
		{
			mLines.Add(line);
		}

		/// <summary>The lines as UTF-8 text, each ended by "\n".</summary>
		public Stream ToStream()
		{
			StringBuilder sb = new StringBuilder();
			foreach (string line in mLines)
				sb.Append(line).Append('\n');
			return new MemoryStream(new UTF8Encoding(false).GetBytes(sb.ToString()));
		}
	}

	/// <summary>
	/// Image helper: pixel sizes of raster images, read with SkiaSharp.
	/// </summary>
	public static class ImageHelper
	{
		/// <summary>Width and height in pixels; an empty size when the image cannot be decoded.</summary>
		public static Size GetPixelSize(IUrl image)
		{
			using (SKCodec codec = SKCodec.Create(image.ToFileSystemPath()))
			{
				if (codec == null)
					return Size.Empty;
				return new Size(codec.Info.Width, codec.Info.Height);
			}
		}
	}

	/// <summary>
	/// Product brands.
	/// </summary>
	public enum Brand
	{
		/// <summary>The full product.</summary>
		TorbeTra_Flare,
		/// <summary>The PDF-only product.</summary>
		TorbeTra_Flare_PDF
	}

	/// <summary>
	/// The current product brand.
	/// </summary>
	public static class Branding
	{
		private static Brand smName = Brand.TorbeTra_Flare;

		/// <summary>The full brand unless set (the setter is for tests).</summary>
		public static Brand Name
		{
			get { return smName; }
			set { smName = value; }
		}
	}
}
