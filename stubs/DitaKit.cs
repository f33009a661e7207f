// Stand-in for TELTATRO.DitaKit, the maker's DITA library: a small working replacement written from the importer's calls.
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.DitaKit
{
	/// <summary>
	/// A ditamap and the local DITA files its hrefs reach, nested maps followed.
	/// </summary>
	public class DitamapDitaXmlFile
	{
		private readonly UrlList mReachableFiles = new UrlList();
		private readonly UrlList mVisitedMaps = new UrlList();

		public DitamapDitaXmlFile()
		{
		}

		/// <summary>Absolute Urls (no fragment) of the topics and nested maps reached, in document order.</summary>
		public UrlList ReachableFiles
		{
			get { return mReachableFiles; }
		}

		public void Load(IUrl url)
		{
			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.LoadWithoutDocTypeDita(doc, url, false);
			mVisitedMaps.Add(new Url(url));
			Collect(doc.DocumentElement, url);
		}

		private void Collect(XmlElement root, IUrl mapUrl)
		{
			foreach (XmlNode node in root.SelectNodes("descendant-or-self::*[@href]"))
			{
				XmlElement element = (XmlElement)node;
				string href = element.GetAttribute("href");
				string scope = element.GetAttribute("scope");
				if (href.Length == 0 || href.StartsWith("#") || scope == "external" || scope == "peer")
					continue;

				Url url = new Url(mapUrl, href);
				url.Fragment = null;
				// Only DITA files are listed: the importer parses every one of them.
				string format = element.HasAttribute("format") ? element.GetAttribute("format") : url.Extension;
				if (!url.IsLocalFile || !Url.IsDitaFileExtension(format))
					continue;

				mReachableFiles.AddUnique(url);
				if ((format == "ditamap" || url.Extension == "ditamap") && mVisitedMaps.IndexOf(url) < 0)
					CollectNestedMap(url);
			}
		}

		private void CollectNestedMap(Url url)
		{
			mVisitedMaps.Add(url);
			if (!url.DoesFileExist())
				return;

			XmlDocument doc = new XmlDocument();
			try
			{
				XmlDocumentWrapper.LoadWithoutDocTypeDita(doc, url, false);
			}
			catch (XmlException)
			{
				// A malformed nested map stays listed, so the importer reports it when it parses the file.
				return;
			}
			Collect(doc.DocumentElement, url);
		}
	}
}
