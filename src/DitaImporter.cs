/*
 * Converts DITA maps, bookmaps and topic files into XHTML topics, TOC files, snippets,
 * relationship tables, a generated stylesheet, condition tag sets and alias files inside a
 * temporary project. ImportAsync gathers the files and walks each map; map entries become TocEntry
 * nodes, and every referenced topic is converted through ProcessTopic, CopyContent and
 * MapToHtmlNode using tag and class pairs from computed styles. A stack of current input files
 * decides how links resolve and where outputs land. Shared dictionaries collect bookmarks, conref
 * ids, keys, conditions and mapped tags during the walk. Only afterwards are TOCs completed, CSS
 * rules generated, and anchors, snippets and links patched in PostProcessTopics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;

using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlStylesKit;
using TELTATRO.DitaKit;
using TELTATRO.HtmlKit;
using TELTATRO.CssKit;
using TELTATRO.CatapultProjectKit;

namespace TELTATRO.CatapultDitaImportKit
{
	/// <summary>
	/// Relies on ImporterBase for the temporary project, the output url list, the topic url list,
	/// the primary stylesheet, progress reporting and abort checks. Every field below holds state
	/// for a single import run and is filled while maps and topics are walked.
	/// </summary>
	public class DitaImporter : ImporterBase
	{
		/// <summary>
		/// Position of the next color in smColorList; GetUniqueColor wraps it back to zero after
		/// the last entry.
		/// </summary>
		private int mColorPicker;
		/// <summary>
		/// Base name for the import's content folder, the primary stylesheet and the alias and
		/// header files. ImportAsync fills it from the import document, or from the first source
		/// url, when it is still null.
		/// </summary>
		private string mImportName;
		/// <summary>
		/// When true, the stylesheet keeps its plain name instead of a unique one, and ImportAsync
		/// also sets the project language, default target and master page.
		/// </summary>
		private bool mNewProjectImport;
		private bool mCreateSeparateTocs;
		/// <summary>
		/// True while nested topics are converted into an existing body. MapToHtmlNode then returns
		/// null for any element whose mapping is the body tag, so that content merges into the
		/// current body instead of creating a second one.
		/// </summary>
		private bool mCompositeMode;
		/// <summary>
		/// Built-in master DITA styles merged with the import document's own styles; every tag,
		/// class and surrounding-markup lookup reads from it.
		/// </summary>
		private XmlComputedStylesDocument mComputedStyles;
		private CatapultImportDitaFile mImportDocument;
		/// <summary>
		/// Folder named after the import under the project content folder; GetOutputUrl places
		/// every converted topic and copied file below it.
		/// </summary>
		private IUrl mTemporaryContentFolder;
		/// <summary>
		/// Supplies CSS display types. They choose between block and inline snippet elements and
		/// decide whether a converted span must be wrapped in a paragraph.
		/// </summary>
		private CssComputedStylesheet mComputedCss;
		/// <summary>
		/// TOC that receives new entries; ProcessDitaMap(IUrl) replaces it for each new map, and
		/// ProcessMapRef puts the previous one back afterwards.
		/// </summary>
		private CatapultTocFile mCurrentTocFile;
		/// <summary>
		/// Output file that GetRelativeOutputLink measures relative links from. ProcessTopic sets
		/// it before converting, and ProcessLearningSequence switches it while linking learning
		/// topics.
		/// </summary>
		private IUrl mCurrentOutputFile;
		/// <summary>
		/// Prolog keywords of the topic being converted, joined with ';'. The first title or text
		/// node written afterwards receives them as one index marker element, and the field is then
		/// cleared.
		/// </summary>
		private string mPendingKeywordToAdd;
		/// <summary>
		/// xml:lang of the first processed map that declares one; SetProjectLanguage falls back to
		/// "en-us" when none was found.
		/// </summary>
		private string mLanguage;

		/// <summary>
		/// Background colors handed out in turn to condition tags; with 22 entries, the 23rd tag
		/// reuses the first color.
		/// </summary>
		private static StringList smColorList = new StringList(new string[] {
																			"#ff0000","#0000ff","#008000","#800000",
																			"#808080","#00008b","#ff00ff","#ffd700",
																			"#cd853f","#b0e0e6","#bdb76b","#008b8b",
																			"#ffa500","#ffff00","#4682b4","#800080",
																			"#ffc8cb","#9370db","#008080","#40e0d0",
																			"#8b4513","#fa8072"
																		});
		/// <summary>
		/// Elements whose conref is resolved by copying the referenced element inline in
		/// ReplaceConrefNodes, instead of being turned into a snippet reference.
		/// </summary>
		private static StringList smNonSnippetTags = new StringList(new string[]{
																					"simpletable", "sthead", "strow", 
																					"stentry", "table", "thead",
																					"row", "entry", "tbody", "tgroup", "keyword"
																				});

		/// <summary>
		/// Style property names copied from the computed styles into each generated CSS rule;
		/// GenerateCssForDitaTag converts them to CSS property names.
		/// </summary>
		private static string[] smStyleProps = new string[]{
															"FontFamily","FontSize","FontWeight", "FontStyle", 
															"LetterSpacing", "TextIndent","VerticalAlign", 	"Color",
															"BackgroundColor", "BorderLeft", "BorderRight",	"BorderTop",
															"BorderBottom", "BorderCollapse", "PaddingLeft", "PaddingRight",
															"PaddingTop", "PaddingBottom", "MarginLeft", "MarginRight",
															"MarginTop", "MarginBottom"
														};
		/// <summary>
		/// Next question number per input file, keyed by normalized path, so learning interactions
		/// are numbered from 1 within each topic.
		/// </summary>
		private Dictionary<string, int> mTopicQuestionNumberMap = new Dictionary<string, int>();
		/// <summary>
		/// Counter behind the "mapN" ids of image maps. It runs across the whole import, so ids
		/// stay distinct even when several topics hold image maps.
		/// </summary>
		private int mImageMapId = 1;
		/// <summary>
		/// Maps and topics selected for import; the first entry also gives the fallback base folder
		/// and the default import name.
		/// </summary>
		private IUrlList mSourceUrls = new UrlList();
		/// <summary>
		/// Conditions of the enclosing topicgroup elements; each TocEntry created inside them
		/// merges these with its own conditions.
		/// </summary>
		private Stack<string> mConditionStack = new Stack<string>();
		/// <summary>
		/// Top entry is the file whose content is being read. GetAbsolutePathForLink, CurrentBase
		/// and warnings all use it, so every push has to be matched by a pop.
		/// </summary>
		private Stack<IUrl> mCurrentInFileStack = new Stack<IUrl>();
		/// <summary>
		/// Maps currently being walked; topics resolve their output locations against the folder of
		/// the top map.
		/// </summary>
		private Stack<IUrl> mCurrentDitaMap = new Stack<IUrl>();
		/// <summary>
		/// Every TOC file created during the run, saved after anchor and title references are
		/// resolved.
		/// </summary>
		private List<CatapultTocFile> mTocFiles = new List<CatapultTocFile>();
		/// <summary>
		/// Set of written output files, with the same url as key and value. ProcessTopic uses it to
		/// skip topics already converted, and PostProcessTopics patches each entry.
		/// </summary>
		private Dictionary<IUrl, IUrl> mOutputTopicsToPatch = new Dictionary<IUrl, IUrl>();
		/// <summary>
		/// Missing link targets already reported, so each missing file produces one warning no
		/// matter how many elements point at it.
		/// </summary>
		private Dictionary<IUrl, IUrl> mMissingLinkUrls = new Dictionary<IUrl, IUrl>();
		/// <summary>
		/// Maps already walked; a second reference to the same map links to its existing TOC
		/// instead of building a new one.
		/// </summary>
		private UrlList mProcessedDitamaps = new UrlList();
		/// <summary>The TOC file saved for each processed map, by the map's normalized plain path.</summary>
		private Dictionary<string, IUrl> mMapTocUrls = new Dictionary<string, IUrl>();
		/// <summary>
		/// Values found in audience attributes; this list and the four below each become one
		/// condition tag set file.
		/// </summary>
		private StringList mAudienceConditions = new StringList();
		private StringList mPlatformConditions = new StringList();
		private StringList mProductConditions = new StringList();
		private StringList mPropsConditions = new StringList();
		private StringList mOtherPropsConditions = new StringList();
		/// <summary>
		/// Ids that links point into, grouped by the converted output topic; PostProcessTopics
		/// inserts a named anchor for each one.
		/// </summary>
		private Dictionary<IUrl, List<string>> mTopicBookmarks = new Dictionary<IUrl, List<string>>();
		/// <summary>
		/// Cache from source url to output url; the first computed location of a file is kept for
		/// the rest of the import.
		/// </summary>
		private Dictionary<IUrl, IUrl> mOutputUrlMap = new Dictionary<IUrl, IUrl>();
		/// <summary>
		/// Resource ids from topic prologs, keyed by the topic's output path relative to the
		/// project root, later written to the alias and header files.
		/// </summary>
		private Dictionary<IUrl, List<string>> mAliases = new Dictionary<IUrl, List<string>>();
		/// <summary>
		/// Ids referenced through conref, grouped by the output topic that holds them. Besides
		/// plain ids it holds "conrefrange|begin|end" entries and the special "conref_remove_mark"
		/// id.
		/// </summary>
		private Dictionary<IUrl, List<string>> mTopicSnippets = new Dictionary<IUrl, List<string>>();
		/// <summary>
		/// DITA files reachable from the sources; PostProcessTopics converts any of them that no
		/// TOC walk reached.
		/// </summary>
		private UrlList mFilesToConvert = new UrlList();
		/// <summary>
		/// Maps a snippet source reference (topic url plus "#id") to the snippet file created for
		/// it; PatchSnippet rewrites src attributes through it.
		/// </summary>
		private Dictionary<IUrl, IUrl> mSnippetLinkMap = new Dictionary<IUrl, IUrl>();
		/// <summary>
		/// Maps a DITA tag or style name to the "tag.class" it was converted to; GenerateCssRules
		/// emits one CSS rule per entry.
		/// </summary>
		private Dictionary<string, string> mConvertedTagList = new Dictionary<string, string>();
		/// <summary>
		/// Keys defined by the map being imported; ImportAsync replaces it for each top-level map.
		/// </summary>
		private DitaKeyManager mKeyManager = new DitaKeyManager();
		/// <summary>
		/// Content captured by anchorref elements, looked up by TOC url and anchor id when the TOC
		/// placeholders are filled.
		/// </summary>
		private DitaAnchorManager mAnchorManager = new DitaAnchorManager();
		/// <summary>
		/// Converted learning topics that already received their sequence list, so a second
		/// learningObject reference does not add another one.
		/// </summary>
		private UrlList mProcessedLearningTopics = new UrlList();
		/// <summary>
		/// Output files of resource-only references; they are deleted at the end of
		/// PostProcessTopics unless a TOC entry also references them.
		/// </summary>
		private UrlList mResourceOnlyTopics = new UrlList();
		/// <summary>
		/// Snippet files created from each source topic, searched when an id is no longer in the
		/// topic because an earlier snippet took it.
		/// </summary>
		private Dictionary<IUrl, UrlList> mSnippetConversionMap = new Dictionary<IUrl, UrlList>();

		/// <summary>
		/// Subsystem name stamped on log entries raised by this importer.
		/// </summary>
		private static string smSubsystem = ResourceStrings.Get(28, "DITA Importer");
		
		/// <summary>
		/// Question number for the current input file. The getter stores 1 the first time a file is
		/// seen, so a topic's first question is numbered 1. It needs a non-empty input file stack.
		/// </summary>
		protected int CurrentQuestionNumber
		{
			get
			{
				int currentNumber = 1;

				if (!mTopicQuestionNumberMap.ContainsKey(CurrentInFile.NormalizedPlainPath))
				{
					mTopicQuestionNumberMap.Add(CurrentInFile.NormalizedPlainPath, currentNumber);
				}
				else
				{
					mTopicQuestionNumberMap.TryGetValue(CurrentInFile.NormalizedPlainPath, out currentNumber);
				}

				return currentNumber;
			}
			set { mTopicQuestionNumberMap[CurrentInFile.NormalizedPlainPath] = value; }
		}

		/// <summary>
		/// Writes an h3 holding a span with the title content, prefixes it with the running
		/// question number, then advances the counter. For example, the second question of a topic
		/// gets "Question 2. " before its span.
		/// </summary>
		protected XmlNode ProcessLearningTitle(XmlNode ditaroot, XmlNode htmlroot)
		{
			XmlNode title_node = XmlNodeWrapper.LookupChild(ditaroot, "title");
			XmlNode h3_node = null;

			h3_node = XmlNodeWrapper.AddChild(htmlroot, "h3", false);
			XmlNode new_title_node = XmlNodeWrapper.AddChild(h3_node, "span");
			CopyContent(title_node, new_title_node);

			int number = CurrentQuestionNumber;
			// The prefix goes in front of the h3's existing markup, so the span with the copied
			// title follows the number text.
			h3_node.InnerXml = string.Format("Question {0}. {1}", number, h3_node.InnerXml);

			CurrentQuestionNumber = CurrentQuestionNumber + 1;

			return h3_node;
		}

		/// <summary>
		/// Writes the numbered title, the question text through its mapped element and, when
		/// present, the asset content directly into the interaction's container.
		/// </summary>
		protected void ProcessLearningContentHeader(XmlNode ditaroot, XmlNode htmlroot)
		{
			ProcessLearningTitle(ditaroot, htmlroot);

			XmlNode question = XmlNodeWrapper.LookupChild(ditaroot, "lcQuestion");
			XmlNode p_node = MapToHtmlNode(question, htmlroot);
			CopyContent(question, p_node);

			XmlNode asset = XmlNodeWrapper.LookupChild(ditaroot, "lcAsset");
			if (asset != null)
			{
				CopyContent(asset, htmlroot);
			}
		}

		/// <summary>
		/// Appends incorrect and correct feedback as hidden blocks, then copies every DITA sibling
		/// from lastDitaChild onward into the container. Each feedback found moves lastDitaChild
		/// past itself, so the trailing loop starts after the last feedback, or after the answer
		/// element passed in when there is none.
		/// </summary>
		protected void ProcessLearningContentEnd(XmlNode ditaroot, string id, XmlNode htmlMatchingRoot, XmlNode lastDitaChild)
		{
			XmlNode feedback_incorrect = XmlNodeWrapper.LookupChild(ditaroot, "lcFeedbackIncorrect");
			if (feedback_incorrect != null)
			{
				// The id joins the interaction id, an underscore and the absolute hash code of the
				// feedback markup, so each feedback block gets an id tied to its content.
				string hashCode = string.Format("{0}_{1}", id, Math.Abs(feedback_incorrect.InnerXml.GetHashCode()));
				XmlNode copy_node = MapToHtmlNode(feedback_incorrect, htmlMatchingRoot);
				CopyContent(feedback_incorrect, copy_node);
				XmlNodeWrapper.SetAttributeString(copy_node, "id", hashCode, true, null);
				// The inline display:none style keeps the feedback hidden in the output.
				XmlNodeWrapper.SetAttributeString(copy_node, "style", "display:none", true, null);
				lastDitaChild = feedback_incorrect.NextSibling;
			}

			XmlNode feedback_correct = XmlNodeWrapper.LookupChild(ditaroot, "lcFeedbackCorrect");
			if (feedback_correct != null)
			{
				string hashCode = string.Format("{0}_{1}", id, Math.Abs(feedback_correct.InnerXml.GetHashCode()));
				XmlNode copy_node = MapToHtmlNode(feedback_correct, htmlMatchingRoot);
				CopyContent(feedback_correct, copy_node);
				XmlNodeWrapper.SetAttributeString(copy_node, "id", hashCode, true, null);
				XmlNodeWrapper.SetAttributeString(copy_node, "style", "display:none", true, null);
				lastDitaChild = feedback_correct.NextSibling;
			}

			// copy any trailing elements - learningRelatedLink
			while (lastDitaChild != null)
			{
				CopyContent(lastDitaChild, htmlMatchingRoot);
				lastDitaChild = lastDitaChild.NextSibling;
			}
		}

		/// <summary>
		/// Converts each lcAnswerOption of an answer group; other children are ignored. Every
		/// option shares the name "&lt;id&gt;_&lt;interaction element name&gt;" and shows its
		/// content inside a link whose href raises an alert: "Correct" when lcCorrectResponse is
		/// present, "Incorrect" otherwise. Its lcFeedback goes hidden into the interaction
		/// container.
		/// </summary>
		private void ProcessAnswerGroup(XmlNode ditaroot, XmlNode htmlroot, XmlNode answersGroup, 
										XmlNode htmlAnswersGroup, string id)
		{
			string answerName = string.Format("{0}_{1}", id, ditaroot.Name);
			foreach (XmlNode answerOption in answersGroup.ChildNodes)
			{
				if (answerOption.Name == "lcAnswerOption")
				{
					XmlNode form = MapToHtmlNode(answerOption, htmlAnswersGroup);
					XmlNodeWrapper.SetAttributeString(form, "name", answerName, true, null);
					XmlNode content = XmlNodeWrapper.LookupChild(answerOption, "lcAnswerContent");

					XmlNode content_spot = XmlNodeWrapper.AddChild(form, "a");
					CopyContent(content, content_spot);

					XmlNode isCorrect = XmlNodeWrapper.LookupChild(answerOption, "lcCorrectResponse");
					XmlNodeWrapper.SetAttributeString(content_spot, "href",
													  string.Format("javascript:alert('{0}');", isCorrect != null ? "Correct" : "Incorrect")
													  , true, null);

					XmlNode feedback_node = XmlNodeWrapper.LookupChild(answerOption, "lcFeedback");
					if (feedback_node != null)
					{
						// The feedback id joins the interaction id and the answer text with spaces
						// turned into underscores; id "q1" and answer "Blue sky" give
						// "q1Blue_sky".
						string hashCode = id + content.InnerText.Replace(' ', '_');
						XmlNode copy_node = MapToHtmlNode(feedback_node, htmlroot);
						CopyContent(feedback_node, copy_node);
						XmlNodeWrapper.SetAttributeString(copy_node, "id", hashCode, true, null);
						XmlNodeWrapper.SetAttributeString(copy_node, "style", "display:none", true, null);
					}
				}
			}
		}

		/// <summary>
		/// Converts a true/false interaction in three steps: header, answer group, then whatever
		/// follows the answer group. The group's next sibling is taken before the answers are
		/// converted, so the closing step starts right after it.
		/// </summary>
		protected void ProcessLearningTrueFalse(XmlNode ditaroot, XmlNode htmlroot)
		{
			string id = XmlNodeWrapper.GetAttributeString(ditaroot, "id", string.Empty, true, null, true);
			XmlNode div = MapToHtmlNode(ditaroot, htmlroot);
			
			ProcessLearningContentHeader(ditaroot, div);

			XmlNode last_dita_child = null;
			XmlNode answers_container = XmlNodeWrapper.LookupChild(ditaroot, "lcAnswerOptionGroup");
			XmlNode answers_group = MapToHtmlNode(answers_container, div);
			last_dita_child = answers_container.NextSibling;

			ProcessAnswerGroup(ditaroot, div, answers_container, answers_group, id);

			ProcessLearningContentEnd(ditaroot, id, div, last_dita_child);
		}

		/// <summary>
		/// Converts an open question: header, then the lcOpenAnswer content in its mapped element,
		/// then every element after it through the closing step.
		/// </summary>
		protected void ProcessLearningOpenQuestion(XmlNode ditaroot, XmlNode htmlroot)
		{
			string id = XmlNodeWrapper.GetAttributeString(ditaroot, "id", string.Empty, true, null, true);
			XmlNode div = MapToHtmlNode(ditaroot, htmlroot);
			
			ProcessLearningContentHeader(ditaroot, div);
			
			XmlNode content = XmlNodeWrapper.LookupChild(ditaroot, "lcOpenAnswer");
			XmlNode answer_node = MapToHtmlNode(content, div);
			CopyContent(content, answer_node);
			
			XmlNode last_dita_child = content.NextSibling;

			ProcessLearningContentEnd(ditaroot, id, div, last_dita_child);
		}

		/// <summary>
		/// Same steps as the true/false conversion; only the element name differs, which changes
		/// the style mapping and the shared answer name.
		/// </summary>
		protected void ProcessLearningSingleSelect(XmlNode ditaroot, XmlNode htmlroot)
		{
			string id = XmlNodeWrapper.GetAttributeString(ditaroot, "id", string.Empty, true, null, true);
			XmlNode div = MapToHtmlNode(ditaroot, htmlroot);
			
			ProcessLearningContentHeader(ditaroot, div);

			XmlNode last_dita_child = null;
			XmlNode answers_container = XmlNodeWrapper.LookupChild(ditaroot, "lcAnswerOptionGroup");
			XmlNode answers_group = MapToHtmlNode(answers_container, div);
			last_dita_child = answers_container.NextSibling;

			ProcessAnswerGroup(ditaroot, div, answers_container, answers_group, id);

			ProcessLearningContentEnd(ditaroot, id, div, last_dita_child);
		}

		/// <summary>
		/// Same steps as the single-select conversion, with the multiple-select element name
		/// driving the mapping and the answer name.
		/// </summary>
		protected void ProcessLearningMultiSelect(XmlNode ditaroot, XmlNode htmlroot)
		{
			string id = XmlNodeWrapper.GetAttributeString(ditaroot, "id", string.Empty, true, null, true);
			XmlNode div = MapToHtmlNode(ditaroot, htmlroot);
			
			ProcessLearningContentHeader(ditaroot, div);

			XmlNode last_dita_child = null;
			XmlNode answers_container = XmlNodeWrapper.LookupChild(ditaroot, "lcAnswerOptionGroup");
			XmlNode answers_group = MapToHtmlNode(answers_container, div);
			last_dita_child = answers_container.NextSibling;

			ProcessAnswerGroup(ditaroot, div, answers_container, answers_group, id);

			ProcessLearningContentEnd(ditaroot, id, div, last_dita_child);
		}

		/// <summary>
		/// Converts a sequencing interaction: each child of the option group becomes a mapped row.
		/// Each row receives all of the item content except lcSequence, so the expected order is
		/// not printed.
		/// </summary>
		protected void ProcessLearningSequencing(XmlNode ditaroot, XmlNode htmlroot)
		{
			string id = XmlNodeWrapper.GetAttributeString(ditaroot, "id", string.Empty, true, null, true);
			XmlNode div = MapToHtmlNode(ditaroot, htmlroot);
			
			ProcessLearningContentHeader(ditaroot, div);

			XmlNode sequence = XmlNodeWrapper.LookupChild(ditaroot, "lcSequenceOptionGroup");
			XmlNode input_table = MapToHtmlNode(sequence, div);

			foreach (XmlNode sequence_item in sequence.ChildNodes)
			{
				XmlNode table_row = MapToHtmlNode(sequence_item, input_table);
				foreach (XmlNode sequence_data in sequence_item.ChildNodes)
				{
					if (sequence_data.Name != "lcSequence")
					{
						CopyContent(sequence_data, table_row);
					}
				}
			}

			XmlNode last_dita_child = sequence.NextSibling;
			ProcessLearningContentEnd(ditaroot, id, div, last_dita_child);
		}

		/// <summary>
		/// Converts a matching interaction into a table. Header cells get ids
		/// "&lt;id&gt;_&lt;hash&gt;" and a class "th_&lt;item name&gt;", registered so a
		/// "th.th_&lt;item name&gt;" rule is generated. Body cells get a "header" attribute naming
		/// the header at the same position.
		/// </summary>
		protected void ProcessLearningMatching(XmlNode ditaroot, XmlNode htmlroot)
		{
			string id = XmlNodeWrapper.GetAttributeString(ditaroot, "id", string.Empty, true, null, true);
			XmlNode div = MapToHtmlNode(ditaroot, htmlroot);
			
			ProcessLearningContentHeader(ditaroot, div);

			XmlNode last_dita_child = null;
			XmlNode match_table = XmlNodeWrapper.LookupChild(ditaroot, "lcMatchTable");
			XmlNode new_match_table = MapToHtmlNode(match_table, div);
			XmlNode new_table_body = null;
			last_dita_child = match_table.NextSibling;

			string itemNameId = string.Empty;
			List<string> itemNameIds = new List<string>();
			int itemIndex = 0, lastHash = 0;

			foreach (XmlNode matching_data in match_table.ChildNodes)
			{
				if (matching_data.Name == "lcMatchingHeader")
				{
					// The header element maps to a row group that receives one tr; each header
					// item becomes a th.
					XmlNode header_row = XmlNodeWrapper.AddChild(MapToHtmlNode(matching_data, new_match_table), "tr");
					foreach (XmlNode headerItem in matching_data.ChildNodes)
					{
						XmlNode headerNode = XmlNodeWrapper.AddChild(header_row, "th");
						lastHash = Math.Abs(headerItem.InnerXml.GetHashCode());

						itemNameId = string.Format("{0}_{1}", id, lastHash);
						XmlNodeWrapper.SetAttributeString(headerNode, "id", itemNameId, true);
						string classID = string.Format("th_{0}", headerItem.Name);
						string converted = string.Format("th.{0}", classID);
						XmlNodeWrapper.SetAttributeString(headerNode, "class", classID, true);
						mConvertedTagList[classID] = converted;
						itemNameIds.Add(itemNameId);

						CopyContent(headerItem, headerNode);
					}

					continue;
				}

				// Column position restarts for every body row. Feedback items are skipped without
				// using a position, so the first and second matched items point at the first and
				// second header ids.
				itemIndex = 0;
				// The tbody is created once, on the first body row, and every later row goes into
				// it.
				if (new_table_body == null)
				{
					new_table_body = XmlNodeWrapper.AddChild(new_match_table, "tbody");
				}
				XmlNode body_row = MapToHtmlNode(matching_data, new_table_body);
				foreach (XmlNode matchingItem in matching_data.ChildNodes)
				{
					if (matchingItem.Name != "lcMatchingItemFeedback")
					{
						XmlNode matchNode = MapToHtmlNode(matchingItem, body_row);
						CopyContent(matchingItem, matchNode);
						XmlNodeWrapper.SetAttribute(matchNode, "header", itemNameIds[itemIndex++]);
					}
				}
			}

			ProcessLearningContentEnd(ditaroot, id, div, last_dita_child);
		}

		/// <summary>
		/// Converts a hotspot interaction: the image gets usemap "#map&lt;id&gt;", and a map
		/// element with one area per lcArea is inserted next to the body.
		/// </summary>
		protected void ProcessLearningHotSpot(XmlNode ditaroot, XmlNode htmlroot)
		{
			string id = XmlNodeWrapper.GetAttributeString(ditaroot, "id", string.Empty, true, null, true);
			XmlNode div = MapToHtmlNode(ditaroot, htmlroot);
			
			ProcessLearningContentHeader(ditaroot, div);

			XmlNode hotspot_container = XmlNodeWrapper.LookupChild(ditaroot, "lcHotspotMap");
			XmlNode hotspot_contents = MapToHtmlNode(hotspot_container, div);
			string id_name = "map" + id;

			XmlNode hotspot_image = XmlNodeWrapper.LookupChild(hotspot_container, "image");
			XmlNode hotspot_display_image = MapToHtmlNode(hotspot_image, hotspot_contents);
			if (hotspot_display_image != null)
			{
				CopyContent(hotspot_image, hotspot_display_image);
				XmlNodeWrapper.SetAttributeString(hotspot_display_image, "usemap", "#" + id_name, true);
			}

			// The map element is placed in the document element right before the body, not inside
			// the converted content.
			XmlNode body = htmlroot.OwnerDocument.DocumentElement.LookupDecendant("body");
			XmlNodeList areas = hotspot_container.LookupChildren("lcArea");
			XmlNode new_map_node = body.OwnerDocument.CreateElement("map");
			XmlNodeWrapper.SetAttribute(new_map_node, "id", id_name);
			XmlNodeWrapper.InsertChildAt(body.ParentNode, body.GetChildIndex(), new_map_node);
			foreach (XmlNode map_area in areas)
			{
				XmlNode new_area = XmlNodeWrapper.AddChild(new_map_node, "area");

				XmlNode area_shape = XmlNodeWrapper.LookupChild(map_area, "lcAreaShape");
				if (area_shape != null)
				{
					// Shape text is copied as given; "poly" and "rect" are renamed to "polygon"
					// and "rectangle", and any other value stays as written.
					XmlNodeWrapper.SetAttribute(new_area, "shape", area_shape.InnerText);
					if (area_shape.InnerText == "poly")
					{
						XmlNodeWrapper.SetAttribute(new_area, "shape", "polygon");
					}
					else if(area_shape.InnerText == "rect")
					{
						XmlNodeWrapper.SetAttribute(new_area, "shape", "rectangle");
					}
				}
				XmlNode coords = XmlNodeWrapper.LookupChild(map_area, "lcAreaCoords");
				if (coords != null)
				{
					XmlNodeWrapper.SetAttribute(new_area, "coords", coords.InnerText);
				}

				// An xref inside the area supplies the link target, and its text becomes the
				// area's title and alt.
				XmlNode xref = XmlNodeWrapper.LookupChild(map_area, "xref");
				if (xref != null)
				{
					CopyLinkAttribute(xref, new_area);
					XmlNodeWrapper.SetAttribute(new_area, "title", xref.InnerText);
					XmlNodeWrapper.SetAttribute(new_area, "alt", xref.InnerText);
				}
			}

			XmlNode last_dita_child = hotspot_container.NextSibling;
			ProcessLearningContentEnd(ditaroot, id, div, last_dita_child);
		}

		/// <summary>
		/// Turns CALS table attributes on a DITA node into HTML attributes and inline styles.
		/// morerows n becomes rowspan n+1, so morerows="2" gives rowspan="3". align and valign
		/// become text-align and vertical-align unless they start with "-dita-", and namest with
		/// nameend becomes a colspan.
		/// </summary>
		protected void CopyTableAttributes(XmlNode ditanode, XmlNode htmlnode)
		{
			// morerows
			int moreRows = XmlNodeWrapper.GetAttributeInt(ditanode, "morerows", -1);
			if (moreRows != -1)
			{
				XmlNodeWrapper.SetAttribute(htmlnode, "rowspan", (moreRows + 1));
			}

			// align (skip -dita- values)
			string s = XmlNodeWrapper.GetAttributeString(ditanode, "align", null, true, null, true);
			if (s != null && !s.StartsWith("-dita-"))
			{
				CopyStyleAttribute(ditanode, "align", htmlnode, "text-align");
			}

			// valign (skip -dita- values)
			s = XmlNodeWrapper.GetAttributeString(ditanode, "valign", null, true, null, true);
			if (s != null && !s.StartsWith("-dita-"))
			{
				CopyStyleAttribute(ditanode, "valign", htmlnode, "vertical-align");
			}

			// namest, nameend
			s = XmlNodeWrapper.GetAttributeString(ditanode, "namest", null, true, null, true);
			string s2 = XmlNodeWrapper.GetAttributeString(ditanode, "nameend", null, true, null, true);
			if (s != null && s2 != null)
			{
				// Climbs to the nearest table ancestor so the colspec list covers the whole table.
				XmlNode node = ditanode.ParentNode;
				while (node.Name != "table")
					node = node.ParentNode;

				XmlNodeList cols = XmlNodeWrapper.LookupDecendants(node, "colspec");
				int startCol = -1;
				int endCol = -1;

				// Column positions count every colspec under the table in document order. Colspecs
				// c1, c2, c3 with namest="c1" and nameend="c3" give positions 0 and 2 and a
				// colspan of 3. The loop stops at the end column.
				for (int i = 0; i < cols.Count; ++i)
				{
					string colName = XmlNodeWrapper.GetAttributeString(cols[i], "colname", null, true, null, true);
					if (colName == s)
					{
						startCol = i;
					}
					if (colName == s2)
					{
						endCol = i;
						break;
					}
				}

				if ((startCol >= 0) && (endCol >= 0))
				{
					int val = endCol - startCol;
					// A span of one column, or an end column found before the start, sets no
					// colspan.
					if (val > 0)
					{
						XmlNodeWrapper.SetAttribute(htmlnode, "colspan", (val + 1));
					}
				}
			}

			// colspec elements keep their name as a title and their width as a CSS width.
			if (ditanode.Name == "colspec")
			{
				CopySimpleAttribute(ditanode, "colname", htmlnode, "title");
				CopyStyleAttribute(ditanode, "colwidth", htmlnode, "width");
			}

			// Table Node
			if (ditanode.Name == "table")
			{
				SetTableOuterBorders(ditanode, htmlnode);
			}

			// Cell Node
			if (ditanode.Name == "entry")
			{
				// Separator borders are set first and then cleared on outer edges the frame
				// excludes; reversing the two calls would let the separators redraw those edges.
				SetTableCellBorders(ditanode, htmlnode);
				RemoveTableCellBorders(ditanode, htmlnode);
			}
		}

		/// <summary>
		/// Builds col elements from a relcolwidth list such as "1* 3*". The text is split on '*'
		/// and the final piece, which follows the last '*', is dropped. The remaining numbers
		/// become percentages of their sum, so "1* 3*" yields widths of 25% and 75%.
		/// </summary>
		protected void ProcessRelColWidth(XmlNode htmlroot, XmlNode ditaroot, string relcolwidth)
		{
			StringList colwidths = new StringList(relcolwidth, '*');
			if (colwidths.Count == 0)
				return;

			colwidths.RemoveAt(colwidths.Count - 1);
			double totalRatio = 0;
			foreach (string s in colwidths)
				totalRatio += Value.GetFloatValue(s, 0);

			XmlNode insertBefore = htmlroot.FirstChild;
			foreach (string s in colwidths)
			{
				XmlNode col = XmlDocumentWrapper.CreateElement(htmlroot.OwnerDocument, "col");
				// Each share is rounded to one decimal; "1* 1* 1*" gives 33.3% per column.
				double val = (Value.GetFloatValue(s, 0) / totalRatio) * 100;
				string widthValue = string.Format("{0}%", Math.Round(val, 1));

				CssRulesetItem.SetStyleProperty(col, "width", widthValue);

				// The original first child's index grows with every col inserted before it, so the
				// cols keep their source order ahead of the existing content.
				int index = XmlNodeWrapper.GetChildIndex(insertBefore);
				XmlNodeWrapper.InsertChildAt(htmlroot, index, col);
			}
		}

		/// <summary>
		/// Applies the table frame attribute to the table's own borders. frame="topbot" draws thin
		/// solid gray top and bottom borders and sets left and right to none. border-collapse is
		/// set to collapse for every frame value except "none".
		/// </summary>
		protected void SetTableOuterBorders(XmlNode table, XmlNode htmlnode)
		{
			// set table outer borders
			// this basically handles the "frame" attribute
			string s = XmlNodeWrapper.GetAttributeString(table, "frame", null, true, null, true);
			if (s == null)
				return;

			// top border
			if (s == "top" || s == "topbot" || s == "all")
				SetCellBorder(htmlnode, "top");
			else
				CssRulesetItem.SetStyleProperty(htmlnode, "border-top", "none");

			// bottom border
			if (s == "bottom" || s == "topbot" || s == "all")
				SetCellBorder(htmlnode, "bottom");
			else
				CssRulesetItem.SetStyleProperty(htmlnode, "border-bottom", "none");

			// left/right borders
			if (s == "sides" || s == "all")
			{
				SetCellBorder(htmlnode, "left");
				SetCellBorder(htmlnode, "right");
			}
			else
			{
				CssRulesetItem.SetStyleProperty(htmlnode, "border-left", "none");
				CssRulesetItem.SetStyleProperty(htmlnode, "border-right", "none");
			}

			if (s != "none")
			{
				CssRulesetItem.SetStyleProperty(htmlnode, "border-collapse", "collapse");
			}
		}

		/// <summary>
		/// Applies rowsep and colsep to a table cell, reading the tgroup value first and the table
		/// value when the tgroup has none. A value of 1 draws thin borders on both sides of that
		/// axis, and any other given value clears them. No value on either element leaves the cell
		/// untouched.
		/// </summary>
		protected void SetTableCellBorders(XmlNode entry, XmlNode htmlnode)
		{
			XmlNode table = XmlNodeWrapper.LookupAncestor(entry, "table");
			XmlNode tgroup = XmlNodeWrapper.LookupAncestor(entry, "tgroup");
			if (tgroup == null)
				return;

			if (table == null)
				return;

			// first see if we have specific rowsep or colsep values that we can use
			int s = XmlNodeWrapper.GetAttributeInt(tgroup, "rowsep", -1);
			if (s == -1)
				s = XmlNodeWrapper.GetAttributeInt(table, "rowsep", -1);

			if (s != -1)
			{
				if (s == 1)
				{
					SetCellBorder(htmlnode, "top");
					SetCellBorder(htmlnode, "bottom");
				}
				else
				{
					ClearCellBorder(htmlnode, "top");
					ClearCellBorder(htmlnode, "bottom");
				}
			}

			s = XmlNodeWrapper.GetAttributeInt(tgroup, "colsep", -1);
			if (s == -1)
				s = XmlNodeWrapper.GetAttributeInt(table, "colsep", -1);

			if (s != -1)
			{
				if (s == 1)
				{
					SetCellBorder(htmlnode, "left");
					SetCellBorder(htmlnode, "right");
				}
				else
				{
					ClearCellBorder(htmlnode, "left");
					ClearCellBorder(htmlnode, "right");
				}
			}
		}

		/// <summary>
		/// Sets the style, width and color longhands for one edge; edge is "top", "bottom", "left"
		/// or "right" and forms names such as border-top-style.
		/// </summary>
		protected void SetCellBorder(XmlNode htmlnode, string edge)
		{
			string styleProp = string.Format("border-{0}-style", edge);
			string widthProp = string.Format("border-{0}-width", edge);
			string colorProp = string.Format("border-{0}-color", edge);

			CssRulesetItem.SetStyleProperty(htmlnode, styleProp, "solid");
			CssRulesetItem.SetStyleProperty(htmlnode, widthProp, "thin");
			CssRulesetItem.SetStyleProperty(htmlnode, colorProp, "gray");
		}

		/// <summary>
		/// Clears one edge with the border shorthand set to none, which overrides any longhands
		/// SetCellBorder wrote.
		/// </summary>
		protected void ClearCellBorder(XmlNode htmlnode, string edge)
		{
			string styleProp = string.Format("border-{0}", edge);

			CssRulesetItem.SetStyleProperty(htmlnode, styleProp, "none");
		}

		/// <summary>
		/// Clears cell borders that sit on an outer table edge the frame leaves open, so cells do
		/// not draw a frame the table lacks. With frame="top", last-row cells lose their bottom
		/// border and first- and last-column cells lose their side borders. "all" or no frame
		/// changes nothing, and "sides" keeps the side borders.
		/// </summary>
		protected void RemoveTableCellBorders(XmlNode cell, XmlNode htmlnode)
		{
			XmlNode table = XmlNodeWrapper.LookupAncestor(cell, "table");
			if (table == null)
				return;

			string s = XmlNodeWrapper.GetAttributeString(table, "frame", null, true, null, true);
			if (string.IsNullOrEmpty(s))
				return;

			bool firstRow = IsCellInFirstRow(cell);
			bool lastRow = IsCellInLastRow(cell);
			bool firstCell = IsCellInFirstColumn(cell);
			bool lastCell = IsCellInLastColumn(cell);

			if (s == "top" || s == "bottom" || s == "topbot" || s == "none" || s == "sides")
			{
				if (lastRow)
				{
					if (s == "top" || s == "none" || s == "sides")
					{
						ClearCellBorder(htmlnode, "bottom");
					}
				}

				if (firstRow)
				{
					if (s == "bottom" || s == "none" || s == "sides")
					{
						ClearCellBorder(htmlnode, "top");
					}
				}

				if (firstCell)
				{
					if (s != "sides")
						ClearCellBorder(htmlnode, "left");
				}

				if (lastCell)
				{
					if (s != "sides")
						ClearCellBorder(htmlnode, "right");
				}
			}
		}

		/// <summary>
		/// Every header row counts as a first row; without a thead, only the row at child position
		/// 0 counts. When a thead exists, no body row is first.
		/// </summary>
		protected bool IsCellInFirstRow(XmlNode cell)
		{
			// is the "parent" of this cell a "row" element - this should always be true in DITA, 
			// but not necessarily true in the XHTML section any time when we call this function...
			if (cell.ParentNode != null && cell.ParentNode.Name != "row")
				return false;

			XmlNode row = cell.ParentNode;

			// are we in a header row?
			if (row.ParentNode != null && row.ParentNode.Name == "thead")
				return true;

			XmlNode tgroup = XmlNodeWrapper.LookupAncestor(cell, "tgroup");
			if (tgroup == null)
				return false;

			// check for no header row
			XmlNode thead = XmlNodeWrapper.LookupChild(tgroup, "thead");
			if (thead == null)
			{
				// are we the first row
				if (row.GetChildIndex() == 0)
					return true;
			}

			// nope
			return false;
		}

		/// <summary>
		/// Header rows are never last; a body row is last when its child position equals the number
		/// of row elements in the tgroup's tbody minus one.
		/// </summary>
		protected bool IsCellInLastRow(XmlNode cell)
		{
			// is the "parent" of this cell a "row" element
			if (cell.ParentNode != null && cell.ParentNode.Name != "row")
				return false;

			XmlNode row = cell.ParentNode;

			// Is this the last row in a header row?
			if (row.ParentNode != null && row.ParentNode.Name == "thead")
				return false;

			XmlNode tgroup = XmlNodeWrapper.LookupAncestor(cell, "tgroup");
			if (tgroup == null)
				return false;

			// see if we are the last row in the body
			XmlNode tbody = XmlNodeWrapper.LookupChild(tgroup, "tbody");
			if (tbody != null)
			{
				XmlNodeList rows = XmlNodeWrapper.LookupChildren(tbody, "row");
				if (rows.Count > 0)
				{
					if (row.GetChildIndex() == rows.Count - 1)
						return true;
				}
			}

			// nope
			return false;
		}

		/// <summary>
		/// A cell is in the first column when it is the first child of its row.
		/// </summary>
		protected bool IsCellInFirstColumn(XmlNode cell)
		{
			// is the "parent" of this cell a "row" element
			if (cell.ParentNode != null && cell.ParentNode.Name != "row")
				return false;

			// see if we are the first child
			if (cell.GetChildIndex() == 0)
				return true;

			// there's no more...
			return false;
		}

		/// <summary>
		/// A cell is in the last column when its child position equals the number of entry elements
		/// in its row minus one.
		/// </summary>
		protected bool IsCellInLastColumn(XmlNode cell)
		{
			// is the "parent" of this cell a "row" element
			if (cell.ParentNode != null && cell.ParentNode.Name != "row")
				return false;

			// see if we are the last child
			XmlNodeList entries = XmlNodeWrapper.LookupChildren(cell.ParentNode, "entry");
			if (entries.Count > 0)
			{
				if (cell.GetChildIndex() == entries.Count - 1)
					return true;
			}

			// there's no more...
			return false;
		}

		/// <summary>
		/// Saves each reltable directly under the map root as its own relationship table file,
		/// named reltable1, reltable2 and so on, made unique in the folder. The map is pushed as
		/// the current input file so relative links in the tables resolve against it, and popped
		/// when done.
		/// </summary>
		protected void ProcessRelationshipTables(XmlNode rootNode, IUrl mapUrl)
		{
			int nameCounter = 1;
			XmlNodeList relNodes = XmlNodeWrapper.LookupChildren(rootNode, "reltable");
			mCurrentInFileStack.Push(mapUrl);
			foreach (XmlNode relNode in relNodes)
			{
				ProcessRelTableNode(relNode);

				CatapultRelationshipTableFile file = new CatapultRelationshipTableFile(base.TemporaryProject);
				// The file takes the table markup after ProcessRelTableNode has rewritten its
				// links.
				file.Document.InnerXml = relNode.OuterXml;
				string filename = string.Format("reltable{0}", nameCounter++);
				file.SourceUrl = base.TemporaryProject.RelationshipTableFileFolder.AddFile(filename, CatapultRelationshipTableFile.Extension);
				file.SourceUrl = GetUniqueFilename(file.SourceUrl);
				file.Save();
				mOutputUrls.Add(file.SourceUrl.ToUrl());
			}
			mCurrentInFileStack.Pop();
		}

		/// <summary>
		/// Walks a relationship table recursively, copying each element's conditions into the
		/// conditions attribute and rewriting topicref links. A non-empty href is used as is; only
		/// without one is keyref resolved through the key manager. The link then becomes the
		/// project-root path of the topic's output file.
		/// </summary>
		protected void ProcessRelTableNode(XmlNode relNode)
		{
			CopyConditions(relNode, relNode);
			foreach (XmlNode child in relNode.ChildNodes)
			{
				if (child.Name == "topicref")
				{
					string link = null;

					// first process href/keyref attributes
					string href = XmlNodeWrapper.GetAttributeString(child, "href", null, true, null, true);

					if (string.IsNullOrEmpty(href))
					{
						string key = XmlNodeWrapper.GetAttributeString(child, "keyref", null, true, null, true);
						if (!string.IsNullOrEmpty(key))
						{
							DitaKeyReference keyref = mKeyManager.GetKey(key);
							if (keyref != null)
							{
								link = keyref.Link;
							}
						}
					}
					else
					{
						link = href;
					}

					if (string.IsNullOrEmpty(link))
						continue;		// no link so nothing to do... unusual

					IUrl rootLink = GetAbsolutePathForLink(link);
					IUrl rootFilePath = GetOutputUrl(rootLink).ToRootFrom(base.TemporaryProject.BaseUrl);
					XmlNodeWrapper.SetAttribute(child, "href", rootFilePath.ToString());
				}

				ProcessRelTableNode(child);
			}
		}

		/// <summary>
		/// Converts an imagemap: the image is copied with usemap "#mapN", where N comes from the
		/// import-wide counter. The areas become a map element placed just before the body in the
		/// document element. Without area children no map element is written, though the usemap
		/// attribute stays.
		/// </summary>
		protected void ProcessImageMap(XmlNode ditaroot, XmlNode htmlroot)
		{
			string id_name = string.Format("map{0}", this.mImageMapId++);

			// first do the image part
            XmlNode imageNode = XmlNodeWrapper.LookupChild(ditaroot, "image");
			XmlNode matchingImageNode = this.MapToHtmlNode(imageNode, htmlroot);
			if (matchingImageNode != null)
			{
				this.CopyContent(imageNode, matchingImageNode);
				XmlNodeWrapper.SetAttribute(matchingImageNode, "usemap", "#" + id_name);
			}

			// Climbs to the body element that holds the converted content.
			XmlNode body = htmlroot;
			while (body.Name != "body")
				body = body.ParentNode;

			XmlNodeList areaNodes = XmlNodeWrapper.LookupChildren(ditaroot, "area");
			if (areaNodes.Count == 0)
				return;

			XmlNode map = body.OwnerDocument.CreateElement("map");
			XmlNodeWrapper.SetAttribute(map, "id", id_name);
			XmlNodeWrapper.InsertChildAt(body.ParentNode, body.GetChildIndex(), map);
			foreach (XmlNode area in areaNodes)
			{
				XmlNode matchingAreaNode = XmlNodeWrapper.AddChild(map, "area");

				// Shape, coords and xref handling matches the hotspot conversion: "poly" and
				// "rect" are renamed, coords are copied as text, and the xref text becomes title
				// and alt.
				XmlNode shapeNode = XmlNodeWrapper.LookupChild(area, "shape");
				if (shapeNode != null)
				{
					XmlNodeWrapper.SetAttribute(matchingAreaNode, "shape", shapeNode.InnerText);
					if (shapeNode.InnerText == "poly")
					{
						XmlNodeWrapper.SetAttribute(matchingAreaNode, "shape", "polygon");
					}
					else if(shapeNode.InnerText == "rect")
					{
						XmlNodeWrapper.SetAttribute(matchingAreaNode, "shape", "rectangle");
					}
				}
				XmlNode coordsNode = XmlNodeWrapper.LookupChild(area, "coords");
				if (coordsNode != null)
				{
					XmlNodeWrapper.SetAttribute(matchingAreaNode, "coords", coordsNode.InnerText);
				}

				XmlNode link = XmlNodeWrapper.LookupChild(area, "xref");
				if (link != null)
				{
					CopyLinkAttribute(link, matchingAreaNode);
					XmlNodeWrapper.SetAttribute(matchingAreaNode, "title", link.InnerText);
					XmlNodeWrapper.SetAttribute(matchingAreaNode, "alt", link.InnerText);
				}
			}
		}

		/// <summary>
		/// Creates a placeholder topic for a booklists element, named after the element in the
		/// current base folder (toc becomes toc.htm), plus a TocEntry linking it. The title comes
		/// from the element's "Title" style, with the element name as fallback. The body holds the
		/// style's AfterHeadXml followed by BeforeTailXml.
		/// </summary>
		protected void GenerateProxyTopic(string ditaTag, XmlNode flroot)
		{
			// First create child TocEntry
			Url urDitaProxy = new Url(CurrentBase, ditaTag, "htm");
			IUrl urOut = GetOutputUrl(urDitaProxy);
			XmlNode flnode = flroot.AddChild("TocEntry");
			string sTitle = LookupStyleString(ditaTag, "Title", ditaTag);
			flnode.SetAttribute("Title", sTitle);
			IUrl urFLEntry = urOut.ToRootFrom(mTemporaryProject.BaseUrl);
			flnode.SetAttribute("Link", urFLEntry.ToString());

			XmlDocument doc = XmlDocumentWrapper.CreateEmptyTorbeTraXhtmlTopic(true);
			XmlNode body_node = doc.DocumentElement.LookupChild("body");

			string afterHeadXML = LookupStyleString(ditaTag, "AfterHeadXml", null);
			string beforeTailXML = LookupStyleString(ditaTag, "BeforeTailXml", null);
			// Missing style strings are null and add nothing to the concatenation.
			body_node.InnerXml = body_node.InnerXml + afterHeadXML + beforeTailXML;

			SaveConvertedTopic(doc, urOut);
			mOutputUrls.AddUnique(urOut.ToUrl());
			// Queued so the patch pass reloads and saves it with the other generated topics.
			mOutputTopicsToPatch[urOut] = urOut;
		}

		/// <summary>
		/// Only the listed book list elements produce placeholder topics; other children of
		/// booklists are ignored.
		/// </summary>
		protected void ProcessBookLists(XmlNode child, XmlNode flroot)
		{
			foreach (XmlNode subchild in child.ChildNodes)
			{
				switch (subchild.Name)
				{
					case "toc":
					case "indexlist":
					case "glossarylist":
					case "figurelist":
					case "tablelist":
					case "abbrevlist":
					case "trademarklist":
					case "bibliolist":
						GenerateProxyTopic(subchild.Name, flroot);
						break;
					default:
						continue;
				}
			}
		}

		/// <summary>
		/// Walks a bookmap element, adding TocEntry nodes under flroot and converting each
		/// referenced topic. A conref to a same-named element makes that element be walked instead,
		/// with its map as the current input file, and the element's own children are skipped. Keys
		/// are collected before the children so keyrefs in this subtree resolve.
		/// </summary>
		protected void ProcessDitaBookmap(XmlNode ditaroot, XmlNode flroot)
		{
			string conref = XmlNodeWrapper.GetAttributeString(ditaroot, "conref", null, true);
			if (conref != null)
			{
				IUrl srcMap = GetAbsolutePathForLink(conref);
				XmlNode refnode = GetConrefMapNode(srcMap, conref);
				if (refnode != null && ditaroot.Name == refnode.Name)
				{
					PushCurrentInFile(srcMap);
					ProcessDitaBookmap(refnode, flroot);
					PopCurrentInFile();
					return;
				}
			}

			ProcessKeyNodes(ditaroot);

			foreach (XmlNode child in ditaroot.ChildNodes)
			{
				string sName = child.Name;
				// Conditions are parsed for every child, which also records each condition value
				// for the tag set files.
				string condition = ParseCondition(child);
				switch (sName)
				{
					case "topicgroup":
						// The topicgroup's conditions stay on the stack for everything nested
						// inside it and are popped once the group is done.
						mConditionStack.Push(condition);
						ProcessDitaBookmap(child, flroot);
						mConditionStack.Pop();
						break;
					case "booklists":
						ProcessBookLists(child, flroot);
						break;
					case "frontmatter":
					case "backmatter":
					case "appendices":
						// nothing to do here, but we still want to toss it through the appropriate switch block
						ProcessDitaBookmap(child, flroot);
						break;
					// child-level elements
					case "navref":
						// A navref becomes an entry that links to the TOC built for the referenced
						// map.
						string sNavRef = XmlNodeWrapper.GetAttributeString(child, "mapref", null, true);
						if (sNavRef != null)
						{
							XmlNode newNode = XmlNodeWrapper.AddChild(flroot, "TocEntry", false);
							XmlNodeWrapper.SetAttribute(newNode, "conditions", GetCurrentStackConditions(condition));
							Url url = new Url(CurrentBase, sNavRef);
							url.OpenAs = url.Extension;
							url.Fragment = null;
							ProcessMapRef(url, newNode);
						}
						break;
					case "mapref":
						ProcessMapRefNode(flroot, child);
						break;
					case "topicsetref":
						ProcessTopicSetRefNode(flroot, child);
						break;
					case "anchor":
						ProcessAnchorNode(flroot, child);
						break;
					case "anchorref":
						ProcessAnchorRefNode(flroot, child);
						break;
				// sub-map level, front/backmatter, or topicgroup sub-element: more TOCs of some variety or another
					case "part":
					case "chapter":
					case "appendix":
					case "bookabstract":
					case "notices":
					case "preface":
					case "draftintro":
					case "colophon":
					case "dedication":
					case "topichead":
					case "topicref":
					case "keydef":
					case "topicset":
					case "learningGroup":
					case "learningObject":
					case "learningPlanRef":
					case "learningPreAssessmentRef":
					case "learningOverviewRef":
					case "learningContentRef":
					case "learningContentComponentRef":
					case "learningSummaryRef":
					case "learningPostAssessmentRef":
						// keydef defaults to resource-only, so it produces no TOC entry unless
						// processing-role says otherwise.
						string processingRole = XmlNodeWrapper.GetAttributeString(child, "processing-role", sName == "keydef" ? "resource-only" : null, true);
						string navtitle = null;
						string href = GetReferenceLink(child);
						string format = XmlNodeWrapper.GetAttributeString(child, "format", "dita", true);
						// Resource-only references produce no TOC entry. keydef targets are copied
						// to the output, while other targets only have their output url recorded.
						// Resource-only topics (.dita/.xml) are deleted at the end of PostProcessTopics;
						// other files stay.
						if (processingRole == "resource-only")
						{
							if (!string.IsNullOrEmpty(href))
							{
								Url url = new Url(CurrentBase, href);
								url.Fragment = null;
								IUrl outUrl = null;
								if (sName == "keydef")
								{
									outUrl = CopyFileToOutput(url);
								}
								else
								{
									outUrl = GetOutputUrl(url);
								}
								if (url.HasExtensionIn("xml;dita"))
									mResourceOnlyTopics.AddUnique(outUrl.ToUrl());
							}
						}
						else
						{
							XmlNode newNode = XmlNodeWrapper.AddChild(flroot, "TocEntry", false);
							if ((sName == "chapter" || sName == "part" || sName == "appendix"))
							{
								// Chapter-level elements mark their entry as the start of a
								// chapter.
								XmlNodeWrapper.SetAttribute(newNode, "StartChapter", "True");
							}
							XmlNodeWrapper.SetAttribute(newNode, "conditions", GetCurrentStackConditions(condition));
							XmlNode navtitle_node = child.SelectSingleNode("topicmeta/navtitle");
							if (navtitle_node != null)
							{
								navtitle = navtitle_node.InnerText;
							}
							else
							{
								navtitle = XmlNodeWrapper.GetAttributeString(child, "navtitle", null, true);
							}

							// A topichead, or an element without a link, becomes a title-only
							// entry with its children nested under it.
							if (sName == "topichead" || href == null)
							{
								XmlNodeWrapper.SetAttribute(newNode, "Title", navtitle);
								ProcessDitaBookmap(child, newNode);
							}
							else
							{
								string navTitleRef = null;
								string fragValue = null;
								// The fragment is kept aside for TitleRef and dropped from the
								// url, so output paths refer to whole files.
								Url url = new Url(CurrentBase, href);
								url.OpenAs = format;
								navTitleRef = url.ToString();
								fragValue = url.PlainFragment;
								url.Fragment = null;

								// Targets whose format is not DITA are copied unchanged to the
								// output.
								if (!Url.IsDitaFileExtension(format))
								{
									CopyFileToOutput(url);
								}
								else
								{
									// The map's navtitle is kept only with locktitle="yes", in any
									// letter case; otherwise the topic's own navtitle or title
									// wins.
									if (string.Compare(XmlNodeWrapper.GetAttributeString(child, "locktitle", null, true), "yes", true) != 0)
									{
										navtitle = null;
									}

									if (string.IsNullOrEmpty(navtitle))
									{
										navtitle = GetTopicNavTitle(url);
									}
									XmlNodeWrapper.SetAttribute(newNode, "Title", navtitle);
									// With a fragment, TitleRef keeps the full reference so
									// ProcessTOCTitleReferences can later take the title from that
									// element.
									if (!string.IsNullOrEmpty(fragValue))
									{
										XmlNodeWrapper.SetAttribute(newNode, "TitleRef", navTitleRef);
									}

									if (format == "ditamap" && url.Extension == "ditamap")
									{
										ProcessMapRef(url, newNode);
									}
									else
									{
										IUrl urlLink = GetOutputUrl(url).ToRootFrom(mTemporaryProject.BaseUrl);
										XmlNodeWrapper.SetAttribute(newNode, "Link", urlLink.ToString());
										// A missing topic only logs a warning and keeps its link.
										// An existing one is recorded in the topic url list, which
										// keeps it from being deleted as resource-only, and is
										// converted with itself on the input stack.
										if (href != null && !url.DoesFileExist())
										{
											LogCurrentFileWarning(ResourceStrings.Get(2, "Linked DITA topic does not exist: {0}"), 150049, href);
										}
										else
										{
											mTopicUrls.AddUnique(url);
											PushCurrentInFile(url);
											ProcessTopic(url, false);
											PopCurrentInFile();
										}
										// The reference's own children are walked next, nested
										// under its entry, before any learning sequence list is
										// built, so those child topics are already converted.
										ProcessDitaBookmap(child, newNode);
										if (sName == "learningObject" || sName == "learningGroup")
										{
											ProcessLearningSequence(child, href);
										}
										ThrowOnAborted();
										IncProgress2();
										if (newNode.FirstChild == null && href == null)
										{
											newNode.ParentNode.RemoveChild(newNode);
										}
									}
								}
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// Writes the element's parsed conditions into the conditions attribute of the output node.
		/// </summary>
		protected void CopyConditions(XmlNode ditaNode, XmlNode flNode)
		{
			string s = ParseCondition(ditaNode);
			XmlNodeWrapper.SetAttribute(flNode, "TorbeTra:conditions", s);
		}

		/// <summary>
		/// Merges the element's own conditions with those of every enclosing topicgroup, skipping
		/// repeats, and returns null when there are none. Own "Audience.admin" inside a group with
		/// "Platform.win" gives both values in one ','-delimited list.
		/// </summary>
		protected string GetCurrentStackConditions(string condition)
		{
			StringList list = new StringList(condition, ',');
			foreach (string s in mConditionStack)
				list.AddUnique(s);

			if (list.Count > 0)
				return list.ToString();
			
			return null;
		}

		/// <summary>
		/// Returns the next color in turn, restarting at the first after the last one.
		/// </summary>
		protected string GetUniqueColor()
		{
			if (mColorPicker >= smColorList.Count)
				mColorPicker = 0;

			return smColorList[mColorPicker++];
		}

		/// <summary>
		/// Builds an element's condition list from its audience, platform, product, props and
		/// otherprops attributes. Each attribute is split on spaces and each value prefixed with
		/// its set name: audience="admin novice" gives "Audience.admin" and "Audience.novice". The
		/// bare values are also recorded in the matching set list. Returns null when none of the
		/// attributes is present.
		/// </summary>
		protected string ParseCondition(XmlNode node)
		{
			StringList list = new StringList(',');

			string text = XmlNodeWrapper.GetAttributeString(node, "audience", null, true);
			if (text != null)
			{
				StringList aud = new StringList(text, ' ');
				foreach (string s in aud)
				{
					list.Add("Audience." + s);
					mAudienceConditions.AddUnique(s);
				}
			}

			text = XmlNodeWrapper.GetAttributeString(node, "platform", null, true);
			if (text != null)
			{
				StringList platform = new StringList(text, ' ');
				foreach (string s in platform)
				{
					list.Add("Platform." + s);
					mPlatformConditions.AddUnique(s);
				}
			}

			text = XmlNodeWrapper.GetAttributeString(node, "product", null, true);
			if (text != null)
			{
				StringList product = new StringList(text, ' ');
				foreach (string s in product)
				{
					list.Add("Product." + s);
					mProductConditions.AddUnique(s);
				}
			}

			text = XmlNodeWrapper.GetAttributeString(node, "props", null, true);
			if (text != null)
			{
				StringList props = new StringList(text, ' ');
				foreach (string s in props)
				{
					list.Add("Props." + s);
					mPropsConditions.AddUnique(s);
				}
			}

			text = XmlNodeWrapper.GetAttributeString(node, "otherprops", null, true);
			if (text != null)
			{
				StringList otherProps = new StringList(text, ' ');
				foreach (string s in otherProps)
				{
					list.Add("OtherProps." + s);
					mOtherPropsConditions.AddUnique(s);
				}
			}

			if (list.Count == 0)
				return null;

			return list.ToString();
		}

		/// <summary>
		/// Writes one condition tag set file per set that collected at least one value.
		/// </summary>
		protected void SaveConditionTagSets()
		{
			if (mAudienceConditions.Count > 0)
				WriteConditionTagSetFile(mAudienceConditions, "Audience");
			if (mPlatformConditions.Count > 0)
				WriteConditionTagSetFile(mPlatformConditions, "Platform");
			if (mProductConditions.Count > 0)
				WriteConditionTagSetFile(mProductConditions, "Product");
			if (mPropsConditions.Count > 0)
				WriteConditionTagSetFile(mPropsConditions, "Props");
			if (mOtherPropsConditions.Count > 0)
				WriteConditionTagSetFile(mOtherPropsConditions, "OtherProps");
		}

		/// <summary>
		/// Creates a uniquely named tag set file in which every collected value becomes a tag with
		/// the next color from the palette.
		/// </summary>
		protected void WriteConditionTagSetFile(StringList conds, string setName)
		{
			CatapultConditionTagSetFile file = new CatapultConditionTagSetFile(mTemporaryProject);
			file.SourceUrl = file.Project.ConditionTagSetFolder.AddFile(setName, CatapultConditionTagSetFile.Extension);
			file.SourceUrl = GetUniqueFilename(file.SourceUrl);

			// write the conditions to files
			foreach (string s in conds)
			{
				// walk the conditions adding them to the file
				XmlNode newNode = file.XmlRoot.AddChild("ConditionTag");
				newNode.SetAttribute("Name", s);
				newNode.SetAttribute("BackgroundColor", GetUniqueColor());
			}

			// save it and we're done with it
			ExecContext.LogStandard(ResourceStrings.Get(3, "Saving condition tag set file: ") + file.SourceUrl.GetFileNameAndExtension());
			file.Save();
			mOutputUrls.Add(file.SourceUrl.ToUrl());
		}

		/// <summary>
		/// Records the ids of all resourceid elements in a prolog under the current topic's output
		/// path relative to the project root; a later prolog for the same output replaces the
		/// earlier list.
		/// </summary>
		protected void ParseResourceIds(XmlNode prolog)
		{
			XmlNodeList resourceids = XmlNodeWrapper.LookupChildren(prolog, "resourceid");
			if (resourceids.Count > 0)
			{
				StringList ids = new StringList();
				foreach (XmlNode resourceid in resourceids)
				{
					ids.AddUnique(XmlNodeWrapper.GetAttributeString(resourceid, "id", null, true));
				}
				IUrl targetFileUrl = GetOutputUrl(CurrentInFile).ToRootFrom(mTemporaryProject.BaseUrl);
				mAliases[targetFileUrl] = ids;
			}
		}
		/// <summary>
		/// Writes an alias file mapping every recorded id to its topic, and a header file with one
		/// "#define" line per id. Numbers start at 1001 and rise across all ids in dictionary
		/// order, so two ids give 1001 and 1002. Nothing is written when no ids were found.
		/// </summary>
		protected void SaveCSHFiles()
		{
			if (mAliases.Keys.Count == 0)
				return;

			CatapultAliasFile aliasFile = new CatapultAliasFile(mTemporaryProject);
			int helpFileIndex = 1001;
			FileLines headerFile = new FileLines();
			foreach (KeyValuePair<IUrl, List<string>> kvp in mAliases)
			{
				foreach (string s in kvp.Value)
				{
					aliasFile.AddIdentifier(s, kvp.Key);
					headerFile.AddLine(string.Format("#define\t\t{0}\t\t{1}", s, helpFileIndex++));
				}
			}

            // Both files are named after the import and made unique in their folders.
            Url urAliasFile = new Url(mTemporaryProject.AliasFileFolder, mImportName, CatapultAliasFile.Extension);

			urAliasFile = GetUniqueFilename(urAliasFile);
			aliasFile.SourceUrl = urAliasFile;
			aliasFile.Save();
			mOutputUrls.AddUnique(urAliasFile);

			Url urCSHFile = new Url(mTemporaryProject.HeaderFileFolder, mImportName, CatapultHeaderFile.Extension);
			urCSHFile = GetUniqueFilename(urCSHFile);
			FileSystem.Shared.TryWriteToDisk(headerFile.ToStream(), urCSHFile);
			mOutputUrls.AddUnique(urCSHFile);
		}

		/// <summary>
		/// Copies a non-DITA file to its output location and returns that location. The output url
		/// is returned even when the source does not exist. An existing output file is not copied
		/// again, so repeated references copy the file once.
		/// </summary>
		protected IUrl CopyFileToOutput(IUrl ditaurl)
		{
			IUrl o = GetOutputUrl(ditaurl);

			if (!ditaurl.DoesFileExist())
				return o;
			
			if (!o.DoesFileExist())
			{	
				FileSystem.Shared.CreateDirectory(o.ToFolder());
				FileSystem.Shared.CopyFile(ditaurl, o);
				// The copy's read-only flag is cleared.
				FileSystem.Shared.TrySetReadOnly(o, false);

				// Add to the outputurls
				mOutputUrls.Add(o.ToUrl());
			}

			return o;
		}

		/// <summary>
		/// Copies link, id, alt, title, language, class, conditions, table and size attributes from
		/// a DITA node to its output node. The link goes first because it can replace the node (an
		/// xref becomes an a). Every later attribute lands on the returned node, which callers must
		/// use.
		/// </summary>
		protected XmlNode CopyAttributes(XmlNode ditanode, XmlNode htmlnode)
		{
			XmlNode newnode = CopyLinkAttribute(ditanode, htmlnode);

			CopySimpleAttribute(ditanode, newnode, "id");
			CopySimpleAttribute(ditanode, newnode, "alt");
			CopySimpleAttribute(ditanode, newnode, "title");
			CopySimpleAttribute(ditanode, newnode, "xml:lang");
			CopySimpleAttribute(ditanode, "outputclass", newnode, "class");
			CopyConditions(ditanode, newnode);
			CopyTableAttributes(ditanode, newnode);
			CopyStyleAttribute(ditanode, newnode, "width");
			CopyStyleAttribute(ditanode, newnode, "height");
			// Footnotes carry their callout as a custom CSS property.
			if (newnode.LocalName == "footnote")
				CopyStyleAttribute(ditanode, "callout", newnode, "mc-footnote-format");
			
			return newnode;
		}

		/// <summary>
		/// Copies an href from a DITA node to its output node, resolving it from the current input
		/// file. Local DITA targets point at their converted output, other local files are copied
		/// and linked, and external links keep their text. Any id named in the fragment is recorded
		/// as a bookmark of the target's output, so an anchor is inserted there later.
		/// </summary>
		protected XmlNode CopyLinkAttribute(XmlNode ditanode, XmlNode htmlnode)
		{
			string attribute = "href";
			string href = XmlNodeWrapper.GetAttributeString(ditanode, attribute, null, true, null, true);

			if (href == null)
				return htmlnode;

			Url url = GetAbsolutePathForLink(href);
			// For a same-file reference such as "#p1", the url is based on the current file itself
			// and the fragment is set explicitly.
			if (href.StartsWith("#"))
			{
				url.Fragment = href;
			}

			if (url.IsLocalFile && !url.DoesFileExist() && !mMissingLinkUrls.ContainsKey(url))
			{
				LogCurrentFileWarning(SharedStrings.MissingLinkedFile, 150042, ditanode.Name, attribute, href);
				mMissingLinkUrls[url] = url;
			}

			// Copy the link to the appropriate attribute
			string htmlAtt = "href";
			// Related-topic and image elements keep their target in src instead of href.
			if (htmlnode.LocalName == "relatedTopic" || htmlnode.LocalName == "img")
				htmlAtt = "src";

			// See if we have any funky path going on
			int i = url.Fragment.IndexOf('/');
			if (i == -1 && !url.Fragment.StartsWith("#"))
			{
				// Nope
				url.Fragment = null;
			}
			else
			{
				// Yep, we got one
				if (!url.Fragment.StartsWith("#") || i > -1)
					url.Fragment = string.Format("#{0}", url.Fragment.Substring(i + 1));

				string s = url.Fragment.Substring(1);

				url.Fragment = null;
				List<string> links = null;
				// Bookmarks are keyed by the target's output url without fragment, the same file
				// PostProcessTopics later opens.
				Url key = GetOutputUrl(url).ToUrl();
				if (!mTopicBookmarks.TryGetValue(key, out links))
					links = new List<string>();
				
				if (!links.Contains(s))
					links.Add(s);
				
				mTopicBookmarks[key] = links;
				url.Fragment = s;
			}

			// Convert xrefs which have no text into regular links
			if (htmlnode.LocalName == "xref")
			{
				// An xref with text, or one pointing outside, becomes an a element; an external
				// xref with no text shows its href.
				if (!string.IsNullOrEmpty(ditanode.InnerText) || url.IsExternalFile)
				{
					htmlnode = XmlNodeWrapper.ReplaceName(htmlnode, "a");

					if (string.IsNullOrEmpty(ditanode.InnerText))
						htmlnode.InnerText = href;
				}
				else
				{
					// An empty local xref keeps its name and shows the text of a leading
					// processing instruction, or else the relative path of the converted target.
					if (ditanode.FirstChild != null && ditanode.FirstChild.NodeType == XmlNodeType.ProcessingInstruction)
						htmlnode.InnerText = ditanode.FirstChild.Value;
					else
						htmlnode.InnerText = GetRelativeOutputLink(url);
				}
			}

			// Now figure out how to set it
			if (url.IsLocalFile)
			{
				if (url.HasExtensionIn("xml;dita"))
				{
					string newHref = GetRelativeOutputLink(url);
					XmlNodeWrapper.SetAttribute(htmlnode, htmlAtt, newHref);
				}
				else
				{
					CopyFileToOutput(url);

					string newpath = GetRelativeOutputLink(url);
					XmlNodeWrapper.SetAttribute(htmlnode, htmlAtt, newpath);
				}
			}
			else
			{
				XmlNodeWrapper.SetAttribute(htmlnode, htmlAtt, href);
			}

			return htmlnode;
		}

		/// <summary>
		/// Copies one attribute under the same name when present.
		/// </summary>
		protected void CopySimpleAttribute(XmlNode ditanode, XmlNode htmlnode, string prop)
		{
			string value = XmlNodeWrapper.GetAttributeString(ditanode, prop, null, true, null, true);
			if (value == null)
				return;

			XmlNodeWrapper.SetAttribute(htmlnode, prop, value);
		}

		/// <summary>
		/// Copies one attribute under a different name, e.g. outputclass into class.
		/// </summary>
		protected void CopySimpleAttribute(XmlNode ditanode, string ditaprop, XmlNode htmlnode, string htmlprop)
		{
			string value = XmlNodeWrapper.GetAttributeString(ditanode, ditaprop, null, true, null, true);
			if (value == null)
				return;

			XmlNodeWrapper.SetAttribute(htmlnode, htmlprop, value);
		}

		/// <summary>
		/// Copies one attribute into the inline style under the same property name, e.g. a width
		/// attribute becomes the width property.
		/// </summary>
		protected void CopyStyleAttribute(XmlNode ditanode, XmlNode htmlnode, string prop)
		{
			string value = XmlNodeWrapper.GetAttributeString(ditanode, prop, null, true, null, true);
			if (value != null)
				CssRulesetItem.SetStyleProperty(htmlnode, prop, value);
		}

		/// <summary>
		/// Copies one attribute into the inline style under another property name, e.g. valign into
		/// vertical-align.
		/// </summary>
		protected void CopyStyleAttribute(XmlNode ditanode, string ditaprop, XmlNode htmlnode, string cssprop)
		{
			string value = XmlNodeWrapper.GetAttributeString(ditanode, ditaprop, null, true, null, true);
			if (value != null)
				CssRulesetItem.SetStyleProperty(htmlnode, cssprop, value);
		}

		/// <summary>
		/// Converts the children of a DITA node into htmlroot and returns the output node. That
		/// node may differ from the one passed in when a link renames it or a conref turns it into
		/// a snippet reference. Special elements go to their own handlers, text is copied, and
		/// other elements are mapped and converted recursively. After the children come attributes,
		/// conref handling and post-processing.
		/// </summary>
		protected XmlNode CopyContent(XmlNode ditaroot, XmlNode htmlroot)
		{
			// Copy Children - add conversion for children, checking for special tags first,
			// otherwise, copying children directly (model graph, note, tm, mathml?)
			foreach (XmlNode child in ditaroot.ChildNodes)
			{
				if (child.Name == "indexterm" || child.Name == "keyword")
				{
					// Index terms and keywords first yield an index marker. A keyword whose keyref
					// resolves is written from the key; any other keyword becomes a span with
					// class keyword holding its text.
					ParseIndexTerms(child, htmlroot);
					string keyRef = XmlNodeWrapper.GetAttributeString(child, "keyref", string.Empty, true, null, true);
					if ((string.IsNullOrEmpty(keyRef) || !MapToKeyRefNode(keyRef, child, htmlroot))
						&& child.Name == "keyword")
					{
						XmlNode spNode = XmlNodeWrapper.AddChild(htmlroot, "span");
						XmlNodeWrapper.SetAttribute(spNode, "class", "keyword");
						spNode.InnerText = child.InnerText;
					}
					continue;
				}
				// A term is written from its key only when the keyref resolves; otherwise it falls
				// through and is converted like any other element.
				if (child.Name == "term")
				{
					string keyRef = XmlNodeWrapper.GetAttributeString(child, "keyref", string.Empty, true, null, true);
					if (!string.IsNullOrEmpty(keyRef) && MapToKeyRefNode(keyRef, child, htmlroot))
					{
						continue;
					}
				}

				// Trademark content is copied straight into the parent; the recursive call's
				// post-processing then appends the trademark sign to the parent, right after that
				// text.
				if (child.Name == "tm")
				{
					CopyContent(child, htmlroot);
					continue;
				}

				if (child.Name == "boolean")
				{
					ProcessBoolean(child, htmlroot);
					continue;
				}

				if (child.Name == "state")
				{
					ProcessState(child, htmlroot);
					continue;
				}

				if (child.Name == "note")
				{
					string type = XmlNodeWrapper.GetAttributeString(child, "type", null, true);
					ProcessNoteType(child, htmlroot, type);
					continue;
				}

				if (child.Name == "menucascade")
				{
					ProcessMenucascade(child, htmlroot);
					continue;
				}

				if (child.Name == "imagemap")
				{
					ProcessImageMap(child, htmlroot);
					continue;
				}

				if (child.Name == "alt")
				{
					ProcessAlt(child, htmlroot);
					continue;
				}

				if (child.Name == "lcTrueFalse")
				{
					ProcessLearningTrueFalse(child, htmlroot);
					continue;
				}

				if (child.Name == "lcOpenQuestion")
				{
					ProcessLearningOpenQuestion(child, htmlroot);
					continue;
				}

				if (child.Name == "lcSingleSelect")
				{
					ProcessLearningSingleSelect(child, htmlroot);
					continue;
				}

				if (child.Name == "lcMultipleSelect")
				{
					ProcessLearningMultiSelect(child, htmlroot);
					continue;
				}

				if (child.Name == "lcSequencing")
				{
					ProcessLearningSequencing(child, htmlroot);
					continue;
				}

				if (child.Name == "lcMatching")
				{
					ProcessLearningMatching(child, htmlroot);
					continue;
				}

				if (child.Name == "lcHotspot")
				{
					ProcessLearningHotSpot(child, htmlroot);
					continue;
				}
				
				// Asset content is copied into the current node without a wrapping element.
				if (child.Name == "lcAsset")
				{
					CopyContent(child, htmlroot);
					continue;
				}

				// Textual nodes - copy through
				if (child is XmlText)
				{
					// Only XmlText nodes reach here; comments, processing instructions, whitespace
					// and CDATA nodes are not XmlText and are dropped. The first text after a
					// prolog with keywords is preceded by the pending index marker, written once.
					if (!string.IsNullOrEmpty(mPendingKeywordToAdd))
					{
						string converted = MapDitaTagToXhtmlTag("keyword");
						XmlNode kwdnode = XmlNodeWrapper.AddChild(htmlroot, GetTag(converted));
						XmlNodeWrapper.SetAttribute(kwdnode, "class", GetTagClass(converted));
						XmlNodeWrapper.SetAttribute(kwdnode, "term", mPendingKeywordToAdd);
						mPendingKeywordToAdd = null;
					}
					// A deep ImportNode brings the text into the output document.
					XmlNode newnode = htmlroot.OwnerDocument.ImportNode(child, true);
					htmlroot.AppendChild(newnode);
					continue;
				}

				// Element nodes - check for conversion and recurse for 
				// children if no conversion, otherwise recurse as well
				// into converted node for children
				if (child is XmlElement)
				{
					// A null mapping means the element has no output element of its own, and its
					// content merges into the current node.
					XmlNode matchingHtmlNode = MapToHtmlNode(child, htmlroot);

					// If we have a mapping to a new node, 
					// copy the content into it
					if (matchingHtmlNode != null)
					{
						// Converted content can replace the mapped node, so the returned node is
						// the one that receives the surrounding style markup.
						matchingHtmlNode = CopyContent(child, matchingHtmlNode);
						AddSurroundingXml(child, matchingHtmlNode);
					}
					else // otherwise, copy the content into the current one
						htmlroot = CopyContent(child, htmlroot);
				}
			} // end converting children

			// Attributes, conref and post-processing run after the children so they see the
			// finished content; the table caption, for one, is built from already converted title
			// spans.
			htmlroot = CopyAttributes(ditaroot, htmlroot);

			// A conref replaces the output node with a snippet reference, which becomes the
			// returned node.
			XmlNode newNode = ProcessConrefAttribute(ditaroot, htmlroot);
			if (newNode != null)
				htmlroot = newNode;

			PostProcessConvertedNode(ditaroot, htmlroot);

			return htmlroot;
		}

		// This is used to allow us to do some tasks after the node has been converted, but not the children.
		// For instance it adds placeholder cells to properties and moves rows of simple tables into a tbody.
		protected void PostProcessConvertedNode(XmlNode ditaroot, XmlNode htmlroot)
		{
			// A property without proptype gets non-breaking placeholder cells so its values stay
			// in their columns. The propvalue and propdesc placeholders are each added only when
			// every earlier column is also missing. A property holding only propdesc gets proptype
			// and propvalue placeholders in front of it.
			if (ditaroot.Name == "property" && XmlNodeWrapper.LookupChild(ditaroot, "proptype") == null)
			{
				// add a new div element for proptype first
				string converted = MapDitaTagToXhtmlTag("proptype");
				string tag = GetTag(converted);
				XmlNode newNode = htmlroot.OwnerDocument.CreateElement(tag);
				string className = GetTagClass(converted);
				XmlNodeWrapper.SetAttribute(newNode, "class", className);
				newNode.InnerXml = "&#160;";
				XmlNodeWrapper.InsertChildAt(htmlroot, 0, newNode);
				mConvertedTagList["proptype"] = converted;

				if (XmlNodeWrapper.LookupChild(ditaroot, "propvalue") == null)
				{
					// and another one for propvalue if needed
					converted = MapDitaTagToXhtmlTag("propvalue");
					tag = GetTag(converted);
					XmlNode valueNode = htmlroot.OwnerDocument.CreateElement(tag);
					className = GetTagClass(converted);
					XmlNodeWrapper.SetAttribute(valueNode, "class", className);
					valueNode.InnerXml = "&#160;";
					newNode.ParentNode.InsertAfter(valueNode, newNode);
					mConvertedTagList["propvalue"] = converted;

					if (XmlNodeWrapper.LookupChild(ditaroot, "propdesc") == null)
					{
						// and then finally one for propdesc if needed (that'll keep the later columns in their own column)
						converted = MapDitaTagToXhtmlTag("propdesc");
						tag = GetTag(converted);
						XmlNode descNode = htmlroot.OwnerDocument.CreateElement(tag);
						className = GetTagClass(converted);
						XmlNodeWrapper.SetAttribute(descNode, "class", className);
						descNode.InnerXml = "&#160;";
						valueNode.ParentNode.InsertAfter(descNode, valueNode);
						mConvertedTagList["propdesc"] = converted;
					}
				}
			}

			// table title/desc become the caption
			if (ditaroot.Name == "table")
			{
				// A table's title and desc arrive as its first two span children; the first is
				// wrapped in a caption and the second moved into it.
				XmlNode titleNode = XmlNodeWrapper.LookupChild(ditaroot, "title");
				XmlNode descNode = XmlNodeWrapper.LookupChild(ditaroot, "desc");
				if (titleNode != null || descNode != null)
				{
					XmlNodeList spanList = XmlNodeWrapper.LookupChildren(htmlroot, "span");
					if (spanList.Count > 0)
					{
						XmlNode firstSpanNode = spanList[0];
						XmlNode captionNode = this.InjectParentNode(firstSpanNode, "caption");
						if (spanList.Count > 1)
						{
							XmlNode nextChildNode = spanList[1];
							nextChildNode.ParentNode.RemoveChild(nextChildNode);
							captionNode.AppendChild(nextChildNode);
						}
					}
				}
			}

			// simple tables and choice tables
			if (ditaroot.Name == "simpletable" || ditaroot.Name =="choicetable" || ditaroot.Name == "properties")
			{
				// Rows written directly under a simple, choice or properties table are moved into
				// a tbody placed after the thead, or first when there is none. The move stops at
				// the first following sibling that is not a tr.
				XmlNode tbody = htmlroot.OwnerDocument.CreateElement("tbody");
				XmlNode thead = XmlNodeWrapper.LookupChild(htmlroot, "thead");
				if (thead != null)
				{
					XmlNodeWrapper.InsertChildAt(htmlroot, thead.GetChildIndex() + 1, tbody);
				}
				else
				{
					XmlNodeWrapper.InsertChildAt(htmlroot, 0, tbody);
				}
				while (tbody.NextSibling != null && tbody.NextSibling.Name == "tr")
				{
					XmlNode removed = htmlroot.RemoveChild(tbody.NextSibling);
					tbody.AppendChild(removed);
				}

				// relcolwidth is read from the DITA element and turned into col elements.
				string relColWidth = XmlNodeWrapper.GetAttributeString(ditaroot, "relcolwidth", null, true);
				if (relColWidth != null)
					ProcessRelColWidth(htmlroot, ditaroot, relColWidth);
			}

			// Images - check for scaling factors and apply them
			if (ditaroot.Name == "image")
			{
				ConvertScaleForImage(htmlroot, ditaroot);

				// images placed directly in a div get wrapped in a paragraph
				if(htmlroot.ParentNode.Name == "div")
					this.InjectParentNode(htmlroot, "p");
			}

			// add the non-break space if one is needed...
			if (string.IsNullOrEmpty(htmlroot.InnerXml) && !HtmlElementNode.IsAtomicNode(htmlroot.Name))
			{
				// An empty element that is not atomic receives a non-breaking space so it is not
				// written empty.
				htmlroot.InnerXml = "&#160;";
			}

			// spans placed in body tags?
			if (htmlroot.Name == "span" && htmlroot.ParentNode != null && 
				this.mComputedCss.GetDisplayType(htmlroot.ParentNode) != CssDisplayType.none &&
				this.mComputedCss.GetDisplayType(htmlroot.ParentNode) != CssDisplayType.block &&
				this.mComputedCss.GetDisplayType(htmlroot.ParentNode) != CssDisplayType.tableCell &&
				this.mComputedCss.GetDisplayType(htmlroot.ParentNode) != CssDisplayType.runin &&
				this.mComputedCss.GetDisplayType(htmlroot.ParentNode) != CssDisplayType.listItem)
			{
				// A span whose parent is displayed as none, block, table-cell, run-in or list-item
				// is left alone; under any other parent it is wrapped in a new paragraph.
				this.InjectParentNode(htmlroot, "p");
			}

			// trademark symbols
			if (ditaroot.Name == "tm")
			{
				// tmtype "reg", "tm" and "service" append the registered, trademark and service
				// mark signs; other values add nothing.
				string s = XmlNodeWrapper.GetAttributeString(ditaroot, "tmtype", null, true);
				if (s == "reg")
				{
					htmlroot.InnerXml += "&#xAE;";
					return;
				}

				if (s == "tm")
				{
					htmlroot.InnerXml += "&#x2122;";
					return;
				}
				
				if (s == "service")
				{
					htmlroot.InnerXml += "&#x2120;";
					return;
				}
			}
		}

		/// <summary>
		/// Converts one named DITA child into an html child obtained by AcquireChild and adds its
		/// surrounding style markup; nothing happens when the DITA child is absent. ProcessTopic
		/// uses it to fill the head title.
		/// </summary>
		protected void CopyContentChild(XmlNode ditaroot, string ditatag, XmlNode htmlroot, string htmltag)
		{
			XmlNode ditaChild = XmlNodeWrapper.LookupChild(ditaroot, ditatag);
			if (ditaChild == null)
				return;

			XmlNode htmlChild = XmlNodeWrapper.AcquireChild(htmlroot, htmltag);
			CopyContent(ditaChild, htmlChild);
			AddSurroundingXml(ditaChild, htmlChild);
		}

		/// <summary>
		/// Fallback when a tag has no XhtmlTag style. Titles and notes are looked up again under
		/// qualified style names, such as the parent-and-title name for a section title, or "note"
		/// plus the type for a typed note. Any other tag logs a warning and becomes a div with the
		/// tag name as its class.
		/// </summary>
		protected string HandleSpecialTag(XmlNode ditaroot, XmlNode htmlroot)
		{
			// Title, Note, Other tags listed above
			if (ditaroot.Name == "title")
			{
				string xmlStyleName = GetTitleXmlStyleName(ditaroot);
				return MapDitaTagToXhtmlTag(xmlStyleName);
			}

			if (ditaroot.Name == "note")
			{
				string xmlStyleName = GetNoteXmlStyleName(ditaroot);
				return MapDitaTagToXhtmlTag(xmlStyleName);
			}

			LogCurrentFileWarning(string.Format(ResourceStrings.Get(4, "Unsupported dita tag - {0}"), ditaroot.Name), 150043);
			return "div." + ditaroot.Name;
		}
		
		/// <summary>
		/// Reads XhtmlTag and Class from the tag's style and joins them into one "tag.class"
		/// string, returning null when the style gives no tag. Each successful lookup is recorded
		/// in the converted tag list, so the stylesheet later gets a rule for it.
		/// </summary>
		protected string MapDitaTagToXhtmlTag(string ditaTag)
		{
			string xhtmlTag = LookupStyleString(ditaTag, "XhtmlTag", null);

			if (xhtmlTag == null)
				return null;

			string cls = LookupStyleString(ditaTag, "Class", null);
			string joined = StringHelpers.FormatTagAndClass(xhtmlTag, cls);
			mConvertedTagList[ditaTag] = joined;

			return joined;
		}

		/// <summary>
		/// Creates the output element for a DITA element under htmlroot and returns it. It returns
		/// null when the element should have no output element of its own. Mapping comes from the
		/// styles, with special cases for tgroup, composite topics, substeps, header cells and
		/// simple-table headers.
		/// </summary>
		protected XmlNode MapToHtmlNode(XmlNode ditaroot, XmlNode htmlroot)
		{
			// First, map the actual dita tag to an html tag and class (if necessary)
			string converted = MapDitaTagToXhtmlTag(ditaroot.Name);

			if (converted == null)
			{
				// Nothing there we recognize - do special processing (some
				// nodes can not be mapped directly to tags - other convert)
				if (ditaroot.Name == "tgroup")
				{
					// Is the table already in the node?
					if (XmlNodeWrapper.LookupDecendant(htmlroot, "tbody") != null)
					{
						// we need to create a new htmlroot node...
						XmlNode newNode = htmlroot.CloneNode(false);
						htmlroot.ParentNode.AppendChild(newNode);
						return newNode;
					}
				}
				else
					converted = HandleSpecialTag(ditaroot, htmlroot);
			}
			
			// Return if we couldn't find a mapping or an special handler
			if (converted == null)
				return null;

			// Check for composite - only map to body if
			// we are working with a composite topic
			if (this.mCompositeMode && GetTag(converted) == "body")
				return null;

			// if we have "substeps" handle proper mapping
			if (converted.StartsWith("$auto$") && ditaroot.Name == "substeps")
			{
				// An "$auto$" substeps tag takes ol, unless a steps-unordered ancestor comes
				// before any steps ancestor; then it takes ul.
				string cls = GetTagClass(converted);
				string s = "ol";
				for (XmlNode parent = ditaroot.ParentNode; parent != null; parent = parent.ParentNode)
				{
					if (parent.Name == "steps")
						break;
					if (parent.Name == "steps-unordered")
					{
						s = "ul";
						break;
					}
				}
				converted = StringHelpers.FormatTagAndClass(s, cls);
			}

			// cells in a header row become header cells
			if (GetTag(converted) == "td" && htmlroot.ParentNode.Name == "thead")
			{
				// A td inside a thead becomes a th, using the th style's tag and class when given.
				string altTag = LookupStyleString("th", "XhtmlTag", null);

				if (altTag == null)
					altTag = "th";

				string cls = LookupStyleString("th", "Class", null);
				converted = StringHelpers.FormatTagAndClass(altTag, cls);
				mConvertedTagList["th"] = converted;
			}
			
			XmlNode newhtmlnode = htmlroot.AddChild(GetTag(converted));
			newhtmlnode.SetAttribute("class", GetTagClass(converted));

			// sthead and prophead get a row inside the thead
			if (newhtmlnode.Name == "thead")
			{
				if (ditaroot.Name == "sthead" || ditaroot.Name == "prophead")
				{
					// sthead and prophead map to a thead and get a tr inside it, and the tr is
					// returned so their cells land in the row.
					newhtmlnode = newhtmlnode.AddChild("tr");
				}
			}

			return newhtmlnode;
		}

		/// <summary>
		/// Writes the text of a key reference and returns true, or returns false so the caller
		/// falls back. Text comes from the key's keyword, term, linktext or navtitle metadata in
		/// that order, then the element's own text, then, for link keys, the target topic's title
		/// or file name. A variable-only key with none of these gives false. Link keys wrap the
		/// text in an a element whose alt is the key's shortdesc.
		/// </summary>
		protected bool MapToKeyRefNode(string key, XmlNode ditaroot, XmlNode htmlroot)
		{
			DitaKeyReference keyref = mKeyManager.GetKey(key);

			// key not found so exit
			if (keyref == null)
				return false;

			string value = null;
			keyref.MetaDataElements.TryGetValue("keyword", out value);
			if (string.IsNullOrEmpty(value))
			{
				keyref.MetaDataElements.TryGetValue("term", out value);
				if (string.IsNullOrEmpty(value))
				{
					keyref.MetaDataElements.TryGetValue("linktext", out value);
					if (string.IsNullOrEmpty(value))
					{
						keyref.MetaDataElements.TryGetValue("navtitle", out value);
					}
				}
			}

			if (string.IsNullOrEmpty(value))
			{
				// if we don't have any metaData get the value from text
				if (string.IsNullOrEmpty(ditaroot.InnerText))
				{
					// nothing here so do we have a link to an external topic to get the title from
					if (keyref.KeyType == DitaKeyType.Link || keyref.KeyType == DitaKeyType.Both)
					{
						Url url = new Url(CurrentBase, keyref.Link);
						value = GetTopicNavTitle(url);
						if (string.IsNullOrEmpty(value))
							value = url.GetFileName();
					}
					else
					{
						return false;
					}
				}
				else
				{
					value = ditaroot.InnerText;
				}
			}

			// If we have a link then create the a element
			XmlNode link = htmlroot;
			if (keyref.KeyType == DitaKeyType.Link || keyref.KeyType == DitaKeyType.Both)
			{
				link = htmlroot.AddChild("a");
				Url keyUrl = new Url(CurrentBase, keyref.Link);
				// Local targets link to their converted output relative to the current output
				// file; other targets keep the key's link.
				link.SetAttribute("href", keyUrl.IsLocalFile ? GetRelativeOutputLink(keyUrl) : keyref.Link);
				string desc = null;
				keyref.MetaDataElements.TryGetValue("shortdesc", out desc);
				if (!string.IsNullOrEmpty(desc))
				{
					link.SetAttribute("alt", desc);
				}
			}

			// The text goes into the element mapped from the referencing element's own name, such
			// as a keyword or term.
			string converted = MapDitaTagToXhtmlTag(ditaroot.Name);
			XmlNode matchingNode = link.AddChild(GetTag(converted));
			matchingNode.SetAttribute("class", GetTagClass(converted));
			matchingNode.InnerText = value;

			return true;
		}

		/// <summary>
		/// Appends the tag's AfterHeadXml fragment to the node's children when the style defines
		/// it.
		/// </summary>
		protected void AddAfterHeadXml(string tag, XmlNode htmlnode)
		{
			string xml = LookupStyleString(tag, "AfterHeadXml", null);
			if (xml == null)
				return;

			htmlnode.AppendChildren(xml);
		}

		/// <summary>
		/// Inserts the tag's AfterTailXml fragment after the node when the style defines it.
		/// </summary>
		protected void AddAfterTailXml(string tag, XmlNode htmlnode)
		{
			string xml = LookupStyleString(tag, "AfterTailXml", null);
			if (xml == null)
				return;

			htmlnode.InsertAfter(xml);
		}

		/// <summary>
		/// Inserts the tag's BeforeHeadXml fragment before the node when the style defines it.
		/// </summary>
		protected void AddBeforeHeadXml(string tag, XmlNode htmlnode)
		{
			string xml = LookupStyleString(tag, "BeforeHeadXml", null);
			if (xml == null)
				return;

			htmlnode.InsertBefore(xml);
		}

		/// <summary>
		/// Appends the tag's BeforeTailXml fragment to the node's children when the style defines
		/// it.
		/// </summary>
		protected void AddBeforeTailXml(string tag, XmlNode htmlnode)
		{
			string xml = LookupStyleString(tag, "BeforeTailXml", null);
			if (xml == null)
				return;

			htmlnode.AppendChildren(xml);
		}

		/// <summary>
		/// Wraps an output node with the four surrounding fragments from its style by rebuilding it
		/// as text: BeforeHeadXml, start tag, AfterHeadXml, content, BeforeTailXml, end tag,
		/// AfterTailXml. The new markup is inserted after the node and the node is removed, so
		/// callers must not use it afterwards. Nodes from a conref are skipped.
		/// </summary>
		protected void AddSurroundingXml(XmlNode ditanode, XmlNode htmlnode)
		{
			// if this is a conref, skip it
			string conref = XmlNodeWrapper.GetAttributeString(ditanode, "conref", null, true);
			if (conref != null)
				return;

			// Titles and notes use their qualified style names, matching the lookup in
			// HandleSpecialTag.
			string xmlStyleName = ditanode.Name;

			if (ditanode.Name == "title")
			{
				xmlStyleName = GetTitleXmlStyleName(ditanode);
			}

			if (ditanode.Name == "note")
			{
				xmlStyleName = GetNoteXmlStyleName(ditanode);
			}

			// separators for <var> and <kwd> inside a groupchoice
			if (ditanode.Name == "var" || ditanode.Name == "kwd")
			{
				// Inside a groupchoice, var and kwd get the style's separator in front of their
				// content.
				if (ditanode.ParentNode.Name == "groupchoice")
				{
					string separatorXML = LookupStyleString(xmlStyleName, "SeparatorXml", null);
					if (separatorXML != null)
					{
						htmlnode.InnerXml = separatorXML + htmlnode.InnerXml;
					}
				}
			}

			string beforeHeadXml = LookupStyleString(xmlStyleName, "BeforeHeadXml", null);
			string afterHeadXML = LookupStyleString(xmlStyleName, "AfterHeadXml", null);
			string beforetailXml = LookupStyleString(xmlStyleName, "BeforeTailXml", null);
			string aftertailXml = LookupStyleString(xmlStyleName, "AfterTailXml", null);
			
			if (beforeHeadXml != null || afterHeadXML != null || beforetailXml != null || aftertailXml != null)
			{
				// The start tag is the outer markup up to its first '>'. A self-closing start tag
				// loses its slash, so "<br/>" becomes "<br>", and "</br>" closes it later.
				int i = htmlnode.OuterXml.IndexOf('>');
				string s0 = htmlnode.OuterXml.Substring(0, i+1);
				if (s0.LastIndexOf('/') == s0.Length - 2)
				{
					s0 = s0.Substring(0, s0.Length-2);
					s0 += ">";
				}
				StringBuilder sb = new StringBuilder();
				sb.Append(beforeHeadXml);
				sb.Append(s0);
				sb.Append(afterHeadXML);
				sb.Append(htmlnode.InnerXml);
				sb.Append(beforetailXml);
				sb.Append(string.Format ("</{0}>", htmlnode.Name));
				sb.Append(aftertailXml);

				htmlnode.InsertAfter(sb.ToString());
				htmlnode.ParentNode.RemoveChild(htmlnode);
			}
		}

		/// <summary>
		/// Links the primary stylesheet into topic files, optionally records the source document
		/// path on the root, and saves the document as XHTML.
		/// </summary>
		protected void SaveConvertedTopic(XmlDocument doc, IUrl targetUrl)
		{
			if (targetUrl.HasExtensionIn(CatapultTopicFile.ExtensionList))
			{
				LinkToStylesheet(mPrimaryCss.SourceUrl, doc, targetUrl, StylesheetType.XHTML); 
			}

			// Add Source Link(s) 
			if (KeepSourceLinks && CurrentInFile != null)
			{
				XmlNodeWrapper.SetAttribute(doc.DocumentElement, "TorbeTra:sourceDocument", CurrentInFile.ToFileSystemPath());
			}

			XmlDocumentWrapper.SaveAsXhtml(doc, targetUrl);
		}

		/// <summary>
		/// Turns an indexterm or keyword subtree into one marker element whose term attribute holds
		/// the parsed term text; nothing is added when parsing yields no text.
		/// </summary>
		protected void ParseIndexTerms(XmlNode ditaroot, XmlNode htmlroot)
		{
			DitaIndexConverter conv = new DitaIndexConverter();
			string termname = conv.ParseIndexTerms(ditaroot);

			if (!string.IsNullOrEmpty(termname))
			{
				string converted = MapDitaTagToXhtmlTag(ditaroot.Name);
				XmlNode node = XmlNodeWrapper.AddChild(htmlroot, GetTag(converted));
				XmlNodeWrapper.SetAttribute(node, "class", GetTagClass(converted));
				XmlNodeWrapper.SetAttribute(node, "term", termname);
			}
		}

		/// <summary>
		/// Reads the prolog of a topic. All keywords elements are parsed and joined with ';' into
		/// the pending keyword, and resource ids are recorded except under the PDF-only branding. A
		/// topic without a prolog leaves the pending keyword as it was.
		/// </summary>
		protected void ProcessProlog(XmlNode ditaroot)
		{
			XmlNode prolog = XmlNodeWrapper.LookupChild(ditaroot, "prolog");

			if (prolog == null)
				return;

			// Gather Keywords to perform indexing during topic preprocessing.
			StringList strList = new StringList(';');
			XmlNodeList kwdNodes = XmlNodeWrapper.LookupDecendants(prolog, "keywords");
			foreach (XmlNode keyword in kwdNodes)
			{
				DitaIndexConverter conv = new DitaIndexConverter();
				// Each keywords element adds its parsed terms to the ';'-joined list.
				strList.Add(conv.ParsePrologKeywords(keyword));
			}
			mPendingKeywordToAdd = strList.ToString();

			if (Branding.Name != Brand.TorbeTra_Flare_PDF)
				ParseResourceIds(prolog);
		}

		/// <summary>
		/// Converts a DITA element into a snippet.
		/// </summary>
		/// <returns>
		/// The Url for the new snippet.
		/// </returns>
		protected IUrl ConvertElementToSnippet(XmlDocument doc, string id, IUrl sourceUrl)
		{
			// Have to determine if we have a conrefrange
			// Format for range is conrefrange|beginid|endid
			bool isConrefRange = id.StartsWith("conrefrange|");
            // Called for each recorded id of an output topic, with doc being that topic and
            // sourceUrl its output url. A plain id is searched in the body, then in snippet files
            // already made from this topic; a range is looked up by its first id. When nothing
            // matches, the whole topic is tried as a snippet.
            XmlNode body = doc.DocumentElement.LookupChild("body");
			XmlNode snippetNode = null;

			if (isConrefRange)
			{
				string[] parts = id.Replace("conrefrange|", string.Empty).Split(new char[] { '|' });

				snippetNode = body.LookupDecendantWithId(parts[0]);
			}
			else
			{
				snippetNode = body.LookupDescendantWithAttribute(null, "id", id);

				// Try to look up a matching snippet definition in the conversion list
				if (snippetNode == null)
				{
					snippetNode = LookupSourceSnippet(id, sourceUrl);
				}
			}

			// we didn't find our snippet
			if (snippetNode == null)
			{
				return ConvertTopicToSnippet(doc, id, sourceUrl);
			}

			// special id for removing marks
			if (id == "conref_remove_mark")
			{
				// The mark element left by a push conaction is deleted from the topic, and no
				// snippet is created.
				snippetNode.ParentNode.RemoveChild(snippetNode);
				return null;
			}

			// snippetText and snippetBlock elements are already snippets.
			if (snippetNode.Name == "TorbeTra:snippetText" || snippetNode.Name == "TorbeTra:snippetBlock")
			{
				// A match that is already a snippet reference is followed into its snippet file,
				// and the id is converted there. That file is saved when a snippet came out of it.
				Url url = new Url(XmlNodeWrapper.GetAttributeString(snippetNode, "src", string.Empty, true), UrlParseOptions.KnownItemType);
				IUrl snippetUrl = null;
				mSnippetLinkMap.TryGetValue(url, out snippetUrl);
				
				if (snippetUrl == null)
					return null;

				XmlDocument snippetDoc = new XmlDocument();
				XmlDocumentWrapper.Load(snippetDoc, snippetUrl);

				IUrl r = this.ConvertElementToSnippet(snippetDoc, id, sourceUrl);
				if (r != null)
					XmlDocumentWrapper.SaveAsXhtml(snippetDoc, snippetUrl);

				return r;
			}

			string tag = "TorbeTra:snippetText";
			// Block, list-item and table-cell elements become block snippet references; everything
			// else becomes an inline one.
			CssDisplayType display = mComputedCss.GetCachedDisplayType(snippetNode.Name);
			if (display == CssDisplayType.block || display == CssDisplayType.listItem || display == CssDisplayType.tableCell)
			{
				tag = "TorbeTra:snippetBlock";
			}

			XmlDocument snippetDoc2 = XmlDocumentWrapper.CreateEmptyTorbeTraXhtmlTopic(true);
			XmlNode snippetBody = snippetDoc2.DocumentElement.LookupDecendant("body");

			string snippetIdBase = id;

			if (isConrefRange)
			{
				string[] parts = id.Replace("conrefrange|", string.Empty).Split(new char[] { '|' });

				snippetIdBase = parts[0];
				
				XmlNode beginChild = body.LookupDecendantWithId(parts[0]);
				XmlNode endChild = body.LookupDecendantWithId(parts[1]);

				// For a range, the siblings from the begin element through the end element are
				// copied into the snippet. Every one of them except the begin element is removed
				// from the topic, and the begin element is replaced by the snippet reference
				// below. Thus p1, p2, p3 end up as one reference where p1 stood.
				XmlNode workingChild = beginChild;

				if (beginChild == null || endChild == null)
					return null;

				// start at beginning child node and copy element to "snippets" document
				while (workingChild != null)
				{
					XmlNodeWrapper.AppendChildWithClone(snippetBody, workingChild);
					if (workingChild == endChild)
					{
						XmlNodeWrapper.RemoveNode(workingChild);
						workingChild = null;
					}
					else
					{
						XmlNode nextChild = workingChild.NextSibling;
						if (workingChild != beginChild)
						{
							XmlNodeWrapper.RemoveNode(workingChild);
						}
						workingChild = nextChild;
					}
				}
			}
			else
			{
				XmlNodeWrapper.AppendChildWithClone(snippetBody, snippetNode);
			}

			// Save the converted snippet
            Url urOut = GetOutputSourceUrl(sourceUrl).ToUrl();
			// The key is the topic path mapped back under the source base, with its converted
			// extension, plus "#id": the same form PatchSnippet builds from a src to find this
			// snippet.
			urOut.Fragment = "#" + id;

			XmlNode xmlSnippetNode = XmlDocumentWrapper.CreateElement(doc, tag);
			XmlNodeWrapper.SetAttribute(xmlSnippetNode, "src", urOut.ToString());
			XmlNodeWrapper.SetAttribute(xmlSnippetNode, "id", snippetIdBase);
			XmlNodeWrapper.ReplaceChildWithClone(snippetNode, xmlSnippetNode);

			IUrl snippetOutputFolder = mTemporaryProject.SnippetFolder;
			if(this.ImportDocument.SaveContentToOneFolder)
			{
				snippetOutputFolder = mTemporaryContentFolder;
			}
			// The file name joins the topic name and the id with '|' replaced; a range
			// "conrefrange|a|b" in "intro" gives "intro_conrefrange_a_b".
			string filename = string.Format("{0}_{1}", sourceUrl.GetFileName(), id.Replace('|', '_'));
            Url urSnippetFile = new Url(snippetOutputFolder, filename, CatapultSnippetFile.Extension);
			XmlDocumentWrapper.SaveAsXhtml(snippetDoc2, urSnippetFile);

			mSnippetLinkMap[urOut] = urSnippetFile;

			// The snippet's links are made absolute against the topic they came from; the patch
			// pass later makes them relative to the snippet's own location.
			CatapultSnippetFile snip = new CatapultSnippetFile(Project);
			snip.Load(urSnippetFile);
			snip.ResolveUrl = sourceUrl;
			snip.CacheLinkSet();
			snip.MakeAbsoluteLinks();
			snip.Save();

			ExecContext.LogStandard(ResourceStrings.Get(5, "Created snippet: {0}"), filename);
			mOutputUrls.Add(urSnippetFile);
			// Queued so the patch pass resolves its own snippet references and links.
			mOutputTopicsToPatch.Add(urSnippetFile, urSnippetFile);
			
			// record the snippet conversion link
			AddSnippetConversionUrl(sourceUrl, urSnippetFile);
			
			return urSnippetFile;
		}

		/// <summary>
		/// Searches the snippet files already created from a topic for an element with the given
		/// id, returning the first match or null.
		/// </summary>
		private XmlNode LookupSourceSnippet(string id, IUrl sourceUrl)
		{
			XmlNode snippetNode = null;

			UrlList snippetFiles = null;
			mSnippetConversionMap.TryGetValue(sourceUrl, out snippetFiles);
			if (snippetFiles != null)
			{
				foreach (Url u in snippetFiles)
				{
					XmlDocument doc = new XmlDocument();
					XmlDocumentWrapper.LoadWithoutDocTypeDita(doc, u, false);
					XmlNode body = doc.DocumentElement.LookupChild("body");
					if(body != null)
					{
						XmlNode processNode = body.LookupDescendantWithAttribute(null, "id", id);
						if (processNode != null)
						{
							snippetNode = processNode;
							break;
						}
					}
				}
			}
			return snippetNode;
		}

		/// <summary>
		/// Turns a whole topic into a snippet when the id is the body's or the root's id, and
		/// returns null otherwise. The body's content moves into a new snippet file, and the body
		/// keeps only a block snippet reference to it.
		/// </summary>
		protected IUrl ConvertTopicToSnippet(XmlDocument doc, string id, IUrl sourceUrl)
		{
			XmlNode body = doc.DocumentElement.LookupChild("body");
			string bodyID = XmlNodeWrapper.GetAttributeString(body, "id", null, true);
			string docID = XmlNodeWrapper.GetAttributeString(doc.DocumentElement, "id", null, true);
			if(bodyID != id && docID != id)
			{
				return null;
			}

			// Snippets are topics which have a conref to a an entire topic
			// we need to convert the topic body into a snippet and create a conref
			// to it within the existing topic body.

			// convert the body element into a snippetBlock
			XmlDocument snippetDoc = XmlDocumentWrapper.CreateEmptyTorbeTraXhtmlTopic(true);
			XmlNode snippetBody = snippetDoc.DocumentElement.LookupDecendant("body");
			XmlNodeWrapper.AppendChildren(snippetBody, body.InnerXml);

			// Save the converted snippet
            Url urOut = GetOutputSourceUrl(sourceUrl).ToUrl();
			urOut.Fragment = "#" + id;

			XmlNode snippet = XmlDocumentWrapper.CreateElement(doc, "TorbeTra:snippetBlock");
			XmlNodeWrapper.SetAttribute(snippet, "src", urOut.ToNoScheme().ToString());
			body.InnerXml = "";
			XmlNodeWrapper.AppendChildWithClone(body, snippet);

			IUrl snippetOutputFolder = mTemporaryProject.SnippetFolder;
			if (this.ImportDocument.SaveContentToOneFolder)
			{
				snippetOutputFolder = mTemporaryContentFolder;
			}
			string filename = string.Format("{0}_{1}", sourceUrl.GetFileName(), id);
            Url urSnippetFile = new Url(snippetOutputFolder, filename, CatapultSnippetFile.Extension);
			XmlDocumentWrapper.SaveAsXhtml(snippetDoc, urSnippetFile);

			mSnippetLinkMap[urOut] = urSnippetFile;

			CatapultSnippetFile snip = new CatapultSnippetFile(Project);
			snip.Load(urSnippetFile);
			snip.ResolveUrl = sourceUrl;
			snip.CacheLinkSet();
			snip.MakeAbsoluteLinks();
			snip.Save();

			ExecContext.LogStandard(ResourceStrings.Get(5, "Created snippet: {0}"), filename);
			mOutputUrls.Add(urSnippetFile);
			mOutputTopicsToPatch.Add(urSnippetFile, urSnippetFile);
			
			return urSnippetFile;
		}

		/// <summary>
		/// Rewrites the src of one snippet reference to the snippet file created for it, relative
		/// to the file being patched. An unresolved conref is logged when no '#' is present or no
		/// snippet matches. The lookup key gets the converted extension and the last path step of
		/// its fragment, so "a.dita#t1/p2" is looked up as "a.htm#p2".
		/// </summary>
		protected void PatchSnippet(XmlNode snippet, IUrl url)
		{
			string s = XmlNodeWrapper.GetAttributeString(snippet, "src", null, true);
			if (s == null)
				return;

			// If we don't have an ID... this isn't our problem...
			if (!s.Contains("#"))
			{
				ExecContext.LogException(ResourceStrings.Get(7, "Unresolved conref in file {0}"), url.GetFileNameAndExtension());
				return;
			}

			// Do we have the conref?
			Url conref = new Url(s, UrlParseOptions.KnownItemType);
			conref.Extension = "htm";
			string id = GetIdFromFragment(conref.Fragment);
			conref.Fragment = "#" + id;

			IUrl newRef = null;
			if (mSnippetLinkMap.TryGetValue(conref, out newRef))
			{
				Url newLink = newRef.ToRelative(url.ToFolder());
				XmlNodeWrapper.SetAttribute(snippet, "src", newLink.ToString());
				return;
			}

			// we couldn't find the reference down in our converted list
			ExecContext.LogException(ResourceStrings.Get(7, "Unresolved conref in file {0}"), url.GetFileNameAndExtension());
		}

		/// <summary>
		/// Handles a conref or conkeyref on a converted node and returns the replacement node, or
		/// null when nothing changed. A conkeyref that resolves overrides conref. conaction and
		/// conrefend go to their own handlers. An ordinary reference records the id under the
		/// referenced topic's output and replaces the node with a snippet reference.
		/// </summary>
		protected XmlNode ProcessConrefAttribute(XmlNode ditaNode, XmlNode htmlnode)
		{
			// See if we have a conref attribute
			string conref = XmlNodeWrapper.GetAttributeString(ditaNode, "conref", null, true);
			string conkeyref = XmlNodeWrapper.GetAttributeString(ditaNode, "conkeyref", null, true);
			string addAttribute = conref;

			bool fromKeyRef = false;
			if (conkeyref != null)
			{
				// Key "k" with link "dir/a.dita" and conkeyref "k/p1" gives "dir/a.dita/p1", then
				// "dir/a.dita#p1". A key link with a fragment first loses that fragment when an
				// element part follows.
				string[] keyparts = conkeyref.Split(new char[] { '/' });
				DitaKeyReference key = mKeyManager.GetKey(keyparts[0]);
				if (key != null)
				{
					string keysLink = key.Link;
					if (key.Link.Contains("#") && keyparts.Length > 1)
					{
						keysLink = key.Link.Split(new char[] { '#' })[0];
					}
					StringList keylist = new StringList('/');
					keylist.Add(keysLink);
					for (int i = 1; i < keyparts.Length; i++)
					{
						keylist.Add(keyparts[i]);
					}
					addAttribute = keylist.ToString();
					// Without a '#', the last '/' becomes the fragment separator. A single-part
					// conkeyref uses the key's link as it is.
					if(keyparts.Length > 1 && !addAttribute.Contains("#"))
					{
						StringBuilder sb = new StringBuilder(addAttribute);
						int index = addAttribute.LastIndexOf('/');
						sb.Replace('/', '#', index, 1);
						addAttribute = sb.ToString();
					}
					fromKeyRef = true;
				}
			}

			if (addAttribute == null)
				return null;

			string conaction = XmlNodeWrapper.GetAttributeString(ditaNode, "conaction", null, true);
			if (conaction != null)
			{
				return this.ProcessConactionAttribute(addAttribute, conaction, ditaNode, htmlnode);
			}
			string conrefend = XmlNodeWrapper.GetAttributeString(ditaNode, "conrefend", null, true);
			if (conrefend != null)
			{
				return this.ProcessConrefendAttribute(addAttribute, conrefend, ditaNode, htmlnode);
			}

			// See if the referenced file exists
			Url url = GetAbsolutePathForLink(addAttribute);
			// A missing local target leaves the node as it is, after a single warning per file.
			if (url.IsLocalFile && !url.DoesFileExist())
			{
				if (!mMissingLinkUrls.ContainsKey(url))
				{
					LogCurrentFileWarning(SharedStrings.MissingLinkedFile, 150042, ditaNode.Name, fromKeyRef ? "conkeyref" : "conref", addAttribute);
					mMissingLinkUrls[url] = url;
				}

				return null;
			}

			// The recorded id is the fragment's last path step; PostProcessTopics creates the
			// snippet from it.
			string id = GetIdFromFragment(url.Fragment);
			url.Fragment = null;
            
			List<string> snippets = null;
			// Keyed by the referenced topic's output url, the file whose elements
			// PostProcessTopics turns into snippets.
			Url key2 = GetOutputUrl(url).ToUrl();
			if (!mTopicSnippets.TryGetValue(key2, out snippets))
				snippets = new List<string>();

			if (!snippets.Contains(id))
				snippets.Add(id);

			mTopicSnippets[key2] = snippets;
			url.Fragment = id;
			
			XmlNode newnode = null;
			if (mComputedCss.GetCachedDisplayType(htmlnode.Name) == CssDisplayType.block ||
				mComputedCss.GetCachedDisplayType(htmlnode.Name) == CssDisplayType.listItem ||
				mComputedCss.GetCachedDisplayType(htmlnode.Name) == CssDisplayType.tableCell)
			{
				newnode = XmlDocumentWrapper.CreateElement(htmlnode.OwnerDocument, "TorbeTra:snippetBlock");
			}
			else
			{
				newnode = XmlDocumentWrapper.CreateElement(htmlnode.OwnerDocument, "TorbeTra:snippetText");
			}

			// Copy the child content of the conref object over to it
			htmlnode.ParentNode.ReplaceChild(newnode, htmlnode);

			// check for link copying
			if (url.IsLocalFile)
			{
				if (url.HasExtensionIn("xml;dita"))
				{
					// DITA targets keep their source path with the id, which PatchSnippet later
					// swaps for the snippet file; other local files are copied and linked relative
					// to the current output.
					XmlNodeWrapper.SetAttribute(newnode, "src", url.ToString());
				}
				else
				{
					CopyFileToOutput(url);

					string newpath = GetRelativeOutputLink(url);
					XmlNodeWrapper.SetAttribute(newnode, "src", newpath);
				}
			}
			else
			{
				XmlNodeWrapper.SetAttribute(newnode, "src", addAttribute);
			}

			if (ditaNode.Name == "keyword")
			{
				// A keyword reference keeps the referenced id on the snippet reference.
				XmlNodeWrapper.SetAttribute(newnode, "id", id);
			}

			return newnode;
		}

		/// <summary>
		/// Inlines conrefs on the table and keyword elements listed in smNonSnippetTags, working on
		/// the source tree before conversion. The referenced element is copied in place of the
		/// referencing one with its id removed and its links rebased from the referenced file to
		/// this topic. Conrefs inside the copy are resolved the same way.
		/// </summary>
		protected void ReplaceConrefNodes(XmlNode ditaroot, IUrl topic)
		{
			XmlNodeList conrefs = XmlNodeWrapper.LookupDescendantsWithAttribute(ditaroot, null, "conref", null);
			// Walks the conref list from the end so that replacing a node never disturbs an entry
			// still waiting in the list. An element whose referenced file is missing is skipped.
			for(int idx = conrefs.Count; idx > 0; idx--)
			{
				XmlNode conrefChild = conrefs[idx - 1];
				if(smNonSnippetTags.Contains(conrefChild.Name))
				{
					string conref = XmlNodeWrapper.GetAttributeString(conrefChild, "conref", null, true);
					// See if the referenced file exists
					Url url = GetAbsolutePathForLink(conref);
					if (url.IsLocalFile && !url.DoesFileExist())
					{
						if (!mMissingLinkUrls.ContainsKey(url))
						{
							LogCurrentFileWarning(SharedStrings.MissingLinkedFile, 150042, conrefChild.Name, "conref", url.ToFileSystemPath());
							mMissingLinkUrls[url] = url;
						}

						continue;
					}
					
					// The element is looked up anywhere in the referenced document by the last
					// path step of the fragment.
					string id = GetIdFromFragment(url.Fragment);
					XmlDocument refdoc = new XmlDocument();
					XmlDocumentWrapper.LoadWithoutDocTypeDita(refdoc, url, false);
					XmlNode matchingchild = refdoc.DocumentElement.LookupDescendantWithAttribute(null, "id", id);

					// Found and replaced the content correctly, next need to see if 
					// any topics needs a patch for us...
					if(matchingchild != null)
					{
						XmlNode newNode = XmlNodeWrapper.ReplaceChildWithClone(conrefChild, matchingchild);
						XmlNodeWrapper.SetAttribute(newNode, "id", null);

						PatchNodeLinks(newNode, url, topic);
						ReplaceConrefNodes(newNode, topic);
					}
				}
			}
		}

		/// <summary>
		/// Handles conaction by editing the already converted referenced topic so it carries
		/// snippet references back into the current topic. With "mark", a preceding pushbefore
		/// element is inserted before the target, a following pushafter element after it, and the
		/// mark itself is flagged for removal. Any other value replaces the target. The ids are
		/// recorded under the current topic's output.
		/// </summary>
		protected XmlNode ProcessConactionAttribute(string refAttribute, string conactionAttribute, XmlNode ditaNode, XmlNode htmlNode)
		{
			Url url = GetAbsolutePathForLink(refAttribute);
			if (url.IsLocalFile && !url.DoesFileExist())
			{
				if (!mMissingLinkUrls.ContainsKey(url))
				{
					LogCurrentFileWarning(SharedStrings.MissingLinkedFile, 150042, ditaNode.Name, "conref", refAttribute);
					mMissingLinkUrls[url] = url;
				}
				return null;
			}

			string id = GetIdFromFragment(url.Fragment);
			url.Fragment = null;
            Url outUrl = GetOutputUrl(url).ToUrl();
            Url currentUrl = CurrentInFile.ToUrl();

			List<string> snippets = null;

            Url currentOutUrl = GetOutputUrl(currentUrl).ToUrl();
			if (!mTopicSnippets.TryGetValue(currentOutUrl, out snippets))
				snippets = new List<string>();

			XmlDocument refdoc = new XmlDocument();
			// The referenced topic is read from its converted output and saved back to it.
			XmlDocumentWrapper.LoadWithoutDocTypeDita(refdoc, outUrl, true);
			XmlNode matchingchild = refdoc.DocumentElement.LookupDecendantWithId(id);

			if (conactionAttribute == "mark")
			{
				XmlNode pushBefore = ditaNode.PreviousSibling;
				XmlNode pushAfter = ditaNode.NextSibling;
				// process the push items...
				if (pushBefore != null && XmlNodeWrapper.GetAttributeString(pushBefore, "conaction", null, true) == "pushbefore")
				{
					string elementname = string.Format("{0}_{1}", id, "pushbefore");
					// The pushed-before element's converted node is the node right before the
					// mark's output node, and it receives the id the reference points to.
					XmlNodeWrapper.SetAttribute(htmlNode.PreviousSibling, "id", elementname);
					this.ProcessConaction(pushBefore, matchingchild, currentUrl, elementname, snippets, InsertWhere.BeforeNode);
				}
				if (pushAfter != null && XmlNodeWrapper.GetAttributeString(pushAfter, "conaction", null, true) == "pushafter") 
				{
					string elementname = string.Format("{0}_{1}", id, "pushafter");
					this.ProcessConaction(pushAfter, matchingchild, currentUrl, elementname, snippets, InsertWhere.AfterNode);
				}

				// remove the mark
				XmlNodeWrapper.SetAttribute(htmlNode, "id", "conref_remove_mark");
				if (!snippets.Contains("conref_remove_mark"))
					snippets.Add("conref_remove_mark");
			}
			else
			{
				this.ProcessConaction(ditaNode, matchingchild, currentUrl, id , snippets, InsertWhere.ReplaceNode);
			}

			XmlDocumentWrapper.Save(refdoc, outUrl);
			mTopicSnippets[currentOutUrl] = snippets;

			return ditaNode;
		}

		/// <summary>
		/// Gives the DITA node the snippet id and drops its conaction, then places a snippet
		/// reference to it before, after or instead of the target in the referenced document.
		/// </summary>
		protected XmlNode ProcessConaction(XmlNode ditaNode, XmlNode markTarget, Url currentUrl, string elementID, List<string> anchorList, InsertWhere where)
		{
			// Converted fine, set the values
			XmlNodeWrapper.SetAttribute(ditaNode, "id", elementID);
			XmlNodeWrapper.RemoveAttribute(ditaNode, "conaction", true);
			
			XmlNode newnode = this.CreateConactionSnippet(markTarget, currentUrl, elementID, anchorList);
			if (where == InsertWhere.BeforeNode)
			{
				markTarget.ParentNode.InsertBefore(newnode, markTarget);
			}
			else if (where == InsertWhere.AfterNode)
			{
				markTarget.ParentNode.InsertAfter(newnode, markTarget);
			}
			else
			{
				markTarget.ParentNode.ReplaceChild(newnode, markTarget);
			}

			return newnode;
		}

		/// <summary>
		/// Records the id for the current topic and builds a block or inline snippet reference
		/// pointing to the current file, with the id as fragment; the fragment is set on the url
		/// passed in.
		/// </summary>
		protected XmlNode CreateConactionSnippet(XmlNode htmlnode, Url currentUrl, string elementID, List<string> anchorList)
		{
			if (!anchorList.Contains(elementID))
				anchorList.Add(elementID);
			
			currentUrl.Fragment = elementID;
			XmlNode newnode = null;
			if (mComputedCss.GetCachedDisplayType(htmlnode.Name) == CssDisplayType.block ||
				mComputedCss.GetCachedDisplayType(htmlnode.Name) == CssDisplayType.listItem ||
				mComputedCss.GetCachedDisplayType(htmlnode.Name) == CssDisplayType.tableCell)
			{
				newnode = XmlDocumentWrapper.CreateElement(htmlnode.OwnerDocument, "TorbeTra:snippetBlock");
			}
			else
			{
				newnode = XmlDocumentWrapper.CreateElement(htmlnode.OwnerDocument, "TorbeTra:snippetText");
			}
			XmlNodeWrapper.SetAttribute(newnode, "src", currentUrl.ToString());

			return newnode;
		}

		/// <summary>
		/// Handles a conref range ending at conrefend. Both ends must exist, the first must have
		/// the referencing element's name, both must share a parent, and every sibling from the
		/// first to the end must have that same name. Any failure logs a warning and returns null.
		/// On success, "conrefrange|begin|end" is recorded for the referenced topic and the node
		/// becomes a snippet reference.
		/// </summary>
		protected XmlNode ProcessConrefendAttribute(string refAttribute, string conrefEndAttribute, XmlNode ditaNode, XmlNode htmlNode)
		{
			Url urlSource = GetAbsolutePathForLink(refAttribute);
			if (urlSource.IsLocalFile && !urlSource.DoesFileExist())
			{
				if (!mMissingLinkUrls.ContainsKey(urlSource))
				{
					LogCurrentFileWarning(SharedStrings.MissingLinkedFile, 150042, ditaNode.Name, "conref", refAttribute);
					mMissingLinkUrls[urlSource] = urlSource;
				}
				return null;
			}
			string sourceID = GetIdFromFragment(urlSource.Fragment);
			urlSource.Fragment = null;

			Url urlEnd = GetAbsolutePathForLink(conrefEndAttribute);
			if (urlEnd.IsLocalFile && !urlEnd.DoesFileExist())
			{
				if (!mMissingLinkUrls.ContainsKey(urlEnd))
				{
					LogCurrentFileWarning(SharedStrings.MissingLinkedFile, 150042, ditaNode.Name, "conrefend", conrefEndAttribute);
					mMissingLinkUrls[urlEnd] = urlEnd;
				}

				return null;
			}

			string endID = GetIdFromFragment(urlEnd.Fragment);
			urlEnd.Fragment = null;

			List<string> snippets = null;
			Url urlOut = GetOutputUrl(urlSource).ToUrl();
			if (!mTopicSnippets.TryGetValue(urlOut, out snippets))
				snippets = new List<string>();

			// The converted output is read when it already exists; otherwise the source file is
			// read.
			XmlDocument doc1 = new XmlDocument(); 
			if(urlOut.DoesFileExist())
				XmlDocumentWrapper.LoadWithoutDocTypeDita(doc1, urlOut, true);
			else
				XmlDocumentWrapper.LoadWithoutDocTypeDita(doc1, urlSource, true);
			XmlNode sourceNode = doc1.DocumentElement.LookupDecendantWithId(sourceID);
			XmlNode endNode = doc1.DocumentElement.LookupDecendantWithId(endID);

			if (sourceNode == null)
			{
				LogCurrentFileWarning(ResourceStrings.Get(6, "Missing Element"), 150048, "conref", sourceID);
				return null;
			}

			if (endNode == null)
			{
				LogCurrentFileWarning(ResourceStrings.Get(6, "Missing Element"), 150047, "conrefend", endID);
				return null;
			}

			if (sourceNode.Name != ditaNode.Name)
			{
				LogCurrentFileWarning(ResourceStrings.Get(16, "Invalid conref range: Reference must match target"), 150046, "conref element", ditaNode.Name, "target element", sourceNode.Name);
				return null;
			}

			if (sourceNode.ParentNode != endNode.ParentNode)
			{
				LogCurrentFileWarning(ResourceStrings.Get(33, "Invalid conrefend: Parent elements must be the same"), 150045, "conref", sourceNode.Name, "conrefend", endNode.Name);
				return null;
			}

			XmlNode checkNode = sourceNode;
			// With begin li s1 and end li s3 under the same list and li s2 between them, the range
			// passes; a p between them fails.
			while (checkNode != null)
			{
				if (checkNode.Name != ditaNode.Name)
				{
					LogCurrentFileWarning(ResourceStrings.Get(34, "Invalid conref range: Elements must all be the same"), 150044, "conref element", sourceNode.Name, "current element", checkNode.Name);
					return null;
				}

				string s = XmlNodeWrapper.GetAttributeString(checkNode, "id", null, true);
				if (s == endID)
					checkNode = null;
				else
					checkNode = checkNode.NextSibling;
			}

			XmlNode newnode = null;
	
			string upperID = string.Format("conrefrange|{0}|{1}", sourceID, endID); 
			if (!snippets.Contains(upperID))
				snippets.Add(upperID);

			mTopicSnippets[urlOut] = snippets;
			urlSource.Fragment = upperID;

			if (mComputedCss.GetCachedDisplayType(htmlNode.Name) == CssDisplayType.block ||
				mComputedCss.GetCachedDisplayType(htmlNode.Name) == CssDisplayType.listItem ||
				mComputedCss.GetCachedDisplayType(htmlNode.Name) == CssDisplayType.tableCell)
			{
				newnode = XmlDocumentWrapper.CreateElement(htmlNode.OwnerDocument, "TorbeTra:snippetBlock");
			}
			else
			{
				newnode = XmlDocumentWrapper.CreateElement(htmlNode.OwnerDocument, "TorbeTra:snippetText");
			}

			// Copy the child content of the conref object over to it
			htmlNode.ParentNode.ReplaceChild(newnode, htmlNode);

			// check for copying link
			if (urlSource.IsLocalFile)
			{
				if (urlSource.HasExtensionIn("xml;dita"))
				{
					XmlNodeWrapper.SetAttribute(newnode, "src", urlSource.ToString());
				}
				else
				{
					CopyFileToOutput(urlSource);

					string newpath = GetRelativeOutputLink(urlSource);
					XmlNodeWrapper.SetAttribute(newnode, "src", newpath);
				}
			}
			else
			{
				XmlNodeWrapper.SetAttribute(newnode, "src", urlSource);
			}

			return newnode;
		}

		/// <summary>
		/// Adds a snippet file to the list kept for its source topic, creating the list on first
		/// use.
		/// </summary>
		private void AddSnippetConversionUrl(IUrl sourceUrl, Url snippetUrl)
		{
			UrlList snippetFiles = null;
			mSnippetConversionMap.TryGetValue(sourceUrl, out snippetFiles);
			if (snippetFiles == null)
			{
				snippetFiles = new UrlList();
				mSnippetConversionMap.Add(sourceUrl, snippetFiles);
			}
			snippetFiles.Add(snippetUrl);
		}

		/// <summary>
		/// Builds a CSS rule for one tag and class from the DITA tag's computed style. Each listed
		/// property is copied, and only the first of Underline, Overline and LineThrough set to
		/// "true" becomes text-decoration. The rule is added when it has declarations or a class,
		/// so classed output elements always get a rule.
		/// </summary>
		protected void GenerateCssForDitaTag(string tag, string cls, string ditaTag)
		{
			CssRulesetItem ruleset = new CssRulesetItem(tag, cls);

			// map the "DitaTag" to the right class to use
			XmlStyleSelector selector = mComputedStyles.LookupStyleForClass(ditaTag);
			if (selector != null)
			{
				foreach (string prop in smStyleProps)
				{
					string value = mComputedStyles.LookupString(selector, prop, null);
					ruleset.Set(StringHelpers.CamelToCssProperty(prop), value, null);
				}
				if (mComputedStyles.LookupString(selector, "Underline", null) == "true")
					ruleset.Set("text-decoration", "underline", null);
				else if (mComputedStyles.LookupString(selector, "Overline", null) == "true")
					ruleset.Set("text-decoration", "overline", null);
				else if (mComputedStyles.LookupString(selector, "LineThrough", null) == "true")
					ruleset.Set("text-decoration", "line-through", null);
			}

			if (ruleset.Declarations.Count > 0 || !string.IsNullOrEmpty(cls))
				mPrimaryCss.Add(ruleset);
		}

		/// <summary>
		/// Generates a rule for each converted tag. An "$auto$" substeps mapping gets both ol and
		/// ul rules because MapToHtmlNode can write either.
		/// </summary>
		protected void GenerateCssRules()
		{
			foreach (KeyValuePair<string, string> item in mConvertedTagList)
			{
				string converted = CssSimpleSelectorItem.ToXmlToCssLongName(item.Value);
				string tag = GetTag(converted);
				string cls = GetTagClass(converted);

				if (tag == "$auto$" && item.Key == "substeps")
				{
					GenerateCssForDitaTag("ol", cls, item.Key);
					GenerateCssForDitaTag("ul", cls, item.Key);
				}
				else
				{
					GenerateCssForDitaTag(tag, cls, item.Key);
				}
			} // end gen mCSS rules
		}

		/// <summary>
		/// Adds a stylesheet link to the document head unless one for the same stylesheet, relative
		/// to the target folder, is already there.
		/// </summary>
		protected void LinkToStylesheet(IUrl cssUrl, XmlDocument doc, IUrl targetUrl, StylesheetType type)
		{
			IUrl targetFolder = targetUrl.ToFolder();

			XmlNode head = doc.DocumentElement.LookupDecendant("head");

			CssStylesheetLink link = CssStylesheetLinkList.FindHtmlStylesheetLink(cssUrl, targetFolder, head, null, type);
			if (link == null)
			{
				CssStylesheetLinkList.InsertHtmlStylesheets(targetFolder, head, null, type, new UrlList(cssUrl));
			}
		}

		/// <summary>
		/// Rules are generated from the converted tag list right before saving, so they cover every
		/// tag mapped up to this point.
		/// </summary>
		private void SavePrimaryStylesheet()
		{
			ExecContext.LogStandard(string.Format(ResourceStrings.Get(8, "Saving stylesheet: {0}..."), mPrimaryCss.SourceUrl.Name));
			GenerateCssRules();
			mPrimaryCss.Save(false);
			mOutputUrls.AddUnique(mPrimaryCss.SourceUrl.ToUrl());
		}

		/// <summary>
		/// Chooses the primary stylesheet location. Without a stylesheet, a new one named after the
		/// import goes into the stylesheet folder, or into the import's content folder when all
		/// content is saved to one folder; the name is made unique unless this is a new project.
		/// For a new project an existing stylesheet is only relocated. Otherwise the import's
		/// stylesheet is copied there under a unique name, unless it already lies inside the
		/// content folder.
		/// </summary>
		protected void SetPrimaryStylesheet()
		{
			Url url = null;

			IUrl outputFolder = mTemporaryProject.StylesheetFolder;
			if (this.ImportDocument.SaveContentToOneFolder)
			{
				outputFolder = this.mTemporaryProject.ContentFolder.AddFolder(this.mImportName);
			}
			if (mPrimaryCss == null)
			{
				url = new Url(outputFolder, mImportName, CatapultCssFile.Extension);
				mPrimaryCss = new CssStylesheet();
				mPrimaryCss.SourceUrl = url;

				if (!NewProjectImport)
				{
					mPrimaryCss.SourceUrl = GetUniqueFilename(url);
				}
			}
			else
			{
				if (NewProjectImport)
				{
					url = new Url(outputFolder, mPrimaryCss.SourceUrl.GetFileNameAndExtension());
					url.Extension = CatapultCssFile.Extension;
					mPrimaryCss.SourceUrl = url;
					return; // no need to bother with more, the stylesheet wasn't fully loaded...
				}

				IUrl u2 = outputFolder.AddFile(ImportDocument.Stylesheet.Name);
				u2 = GetUniqueFilename(u2);
				if (!TemporaryProject.ContentFolder.IsPrefixOf(ImportDocument.Stylesheet))
				{
					FileSystem.Shared.CopyFile(ImportDocument.Stylesheet, u2);
				}
				mPrimaryCss.SourceUrl = u2;
			}
		}

		/// <summary>
		/// Converts related-links into a paragraph holding the mapped links element, with one
		/// related-topic element per link. Links that end up without a src are removed, and
		/// linktext replaces the link text. An empty links element or paragraph is removed again.
		/// </summary>
		protected void CopyRelatedLinks(XmlNode ditaroot, string linkstag, XmlNode htmlbody)
		{
			// lookup the node, if there are none, don't bother with related links
			XmlNode related = XmlNodeWrapper.LookupChild(ditaroot, linkstag);
			if (related == null)
				return;

			// make sure we have the right parent - use a paragraph as a container
			XmlNode container = XmlNodeWrapper.AddChild(htmlbody, "p", false);
			XmlNode htmlnode = MapToHtmlNode(related, container);

			if (htmlnode != null)
			{
				CopyStyleAttribute(related, "type", htmlnode, "mc-type");

				foreach (XmlNode link in XmlNodeWrapper.LookupDecendants(related, "link"))
				{
					XmlNode related_link = XmlNodeWrapper.AddChild(htmlnode, "TorbeTra:relatedTopic", false);

					related_link = CopyAttributes(link, related_link);
					CopyStyleAttribute(link, "type", related_link, "mc-type");

					if (XmlNodeWrapper.GetAttributeString(related_link, "src", null, true) == null)
						related_link.ParentNode.RemoveChild(related_link);

					XmlNode linktext = XmlNodeWrapper.LookupChild(link, "linktext");
					if (linktext != null && !string.IsNullOrEmpty(linktext.InnerText))
						related_link.InnerText = linktext.InnerText;
				}

				if (htmlnode.ChildNodes.Count == 0)
				{
					container.RemoveChild(htmlnode);
				}
			}

			if (container.ChildNodes.Count == 0)
				container.ParentNode.RemoveChild(container);
		}

		/// <summary>
		/// Style name of a titled element: parent name, '-', own name, camel-cased; a title inside
		/// section looks up the style for "section-title".
		/// </summary>
		protected string ConvertDitaNameToXmlStyleName(XmlNode ditaroot)
		{
			string xsn = ditaroot.ParentNode.Name + "-" + ditaroot.Name;

			return StringHelpers.CssToCamelProperty(xsn);

		}
		
		protected void ConvertScaleForImage(XmlNode htmlroot, XmlNode ditaroot)
		{
			// Convert "scaled" Images if any, *must* be copied after image conversion
			string width = XmlNodeWrapper.GetAttributeString(ditaroot, "width", null, true);
			string height = XmlNodeWrapper.GetAttributeString(ditaroot, "height", null, true);
			// Scaling applies only with a positive scale, no explicit width or height, and an
			// existing image file resolved from the current input file's folder.
			int scale = XmlNodeWrapper.GetAttributeInt(ditaroot, "scale", -1);
			if (scale > 0 && width == null && height == null)
			{
				IUrl imageFile = XmlNodeWrapper.GetAttributeUrlResolved(ditaroot, "href", CurrentInFile.ToFolder());
				if (imageFile.DoesFileExist())
				{
					ScaleImage(htmlroot, imageFile, scale);
				}
			}
		}

		/// <summary>
		/// Scales the output image by scale/100. SVG files scale the width and height of their
		/// first svg element, keeping units. Other images use their pixel size, so scale 50 on a
		/// 400x300 image gives 200 and 150.
		/// </summary>
		private void ScaleImage(XmlNode htmlroot, IUrl srcImage, int scale)
		{
			float factor = scale / 100f;

			if (srcImage.Extension == "svg")
			{
				XmlDocument doc = new XmlDocument();
				XmlDocumentWrapper.Load(doc, srcImage);
				XmlNodeList xmlList = doc.GetElementsByTagName("svg");
				if(xmlList.Count == 0)
					return;

				CssRulesetItem.SetStyleProperty(htmlroot, "width", this.GetSvgScaledDimension(xmlList[0], "width", factor));
				CssRulesetItem.SetStyleProperty(htmlroot, "height", this.GetSvgScaledDimension(xmlList[0], "height", factor));
				return;
			}

			Size s = ImageHelper.GetPixelSize(srcImage);

			CssRulesetItem.SetStyleProperty(htmlroot, "width", s.Width * factor);
			CssRulesetItem.SetStyleProperty(htmlroot, "height", s.Height * factor);
		}

		/// <summary>
		/// Multiplies the leading number of an SVG dimension and keeps the rest as its unit;
		/// "120px" with factor 0.5 gives "60px". A missing attribute, or a value not starting with
		/// a digit, gives null. Invariant culture keeps '.' as the decimal separator.
		/// </summary>
		private string GetSvgScaledDimension(XmlNode root, string attr, float factor)
		{
			string dim = XmlNodeWrapper.GetAttributeString(root, attr, null, true);
			if (dim == null)
				return null;

			Match m = Regex.Match(dim, "^([0-9]+(.[0-9]+)?)(.*)");
			if (!m.Success)
				return null;

			float num = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * factor;
			string suffix = m.Groups[3].Value;

			return num.ToString(CultureInfo.InvariantCulture) + suffix;
		}

		/// <summary>
		/// Same naming as ConvertDitaNameToXmlStyleName: parent name, '-', title, camel-cased.
		/// </summary>
		protected string GetTitleXmlStyleName(XmlNode ditaroot)
		{
			string xsn = ditaroot.ParentNode.Name + "-" + ditaroot.Name;

			return StringHelpers.CssToCamelProperty(xsn);
		}

		/// <summary>
		/// Note style name: "note" alone, or "note-" plus the type; type="tip" gives the
		/// camel-cased "note-tip".
		/// </summary>
		protected string GetNoteXmlStyleName(XmlNode ditaroot)
		{
			string xsn = ditaroot.Name;
			string noteType = XmlNodeWrapper.GetAttributeString(ditaroot, "type", null, true);
			if (noteType != null)
			{
				xsn = ditaroot.Name + "-" + noteType;
			}

			return StringHelpers.CssToCamelProperty(xsn);
		}

		/// <summary>
		/// Resolves a link against the folder of the current input file, or against the file itself
		/// for "#id" links. It needs a non-empty input file stack.
		/// </summary>
		protected Url GetAbsolutePathForLink(string href)
		{
            IUrl folderUrl = mCurrentInFileStack.Peek().ToFolder();
			if (href.StartsWith("#"))
				folderUrl = mCurrentInFileStack.Peek();

			return new Url(folderUrl, href);
		}

		/// <summary>
		/// Loads a map and returns the element whose id is the map url's fragment without its '#'.
		/// </summary>
		protected XmlNode GetConrefMapNode(IUrl map, string conref)
		{
			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.LoadWithoutDocTypeDita(doc, map, false);
			return doc.DocumentElement.LookupDecendantWithId(map.Fragment.Substring(1));
		}

		/// <summary>
		/// Takes the last path step of a fragment as the element id: "#t1/p2" gives "p2" and "#p2"
		/// gives "p2". The fragment must be non-null, and its first character ('#') is dropped;
		/// an empty fragment gives an empty id.
		/// </summary>
		protected string GetIdFromFragment(string fragment)
		{
			int i = fragment.IndexOf('/');
			if (i != -1)
				fragment = string.Format("#{0}", fragment.Substring(i + 1));
          
			return fragment.Length > 0 ? fragment.Substring(1) : fragment;
		}

		/// <summary>
		/// Tag part of a "tag.class" string, as split by SplitTagAndClass.
		/// </summary>
		protected string GetTag(string longname)
		{
			string cls = null;
			return StringHelpers.SplitTagAndClass(longname, out cls);
		}

		/// <summary>
		/// Class part of a "tag.class" string with spaces replaced by underscores, so a class "note
		/// tip" becomes "note_tip".
		/// </summary>
		protected string GetTagClass(string longname)
		{
			string cls = null;
			StringHelpers.SplitTagAndClass(longname, out cls);
			if (cls != null)
				cls = cls.Replace(' ', '_');

			return cls;
		}

		/// <summary>
		/// Title for a topic: the first navtitle element, then the first title element. The file
		/// name is used when the file is missing or has neither.
		/// </summary>
		protected string GetTopicNavTitle(IUrl url)
		{
			if (url.DoesFileExist())
			{
				XmlDocument doc = new XmlDocument();
				XmlDocumentWrapper.LoadWithoutDocTypeDita(doc, url, false);
				XmlNode node = doc.DocumentElement.LookupDecendant("navtitle");
				if (node != null)
					return node.InnerText;
				XmlNode node2 = doc.DocumentElement.LookupDecendant("title");
				if (node2 != null)
					return node2.InnerText;				
			}

			return url.GetFileName();
		}

		/// <summary>
		/// Reads one property of a DITA tag's computed style, returning defValue when the tag has
		/// no style.
		/// </summary>
		protected string LookupStyleString(string ditaTag, string prop, string defValue)
		{
			XmlStyleSelector selector = mComputedStyles.LookupStyleForClass(ditaTag);
			if (selector == null)
				return defValue;

			return mComputedStyles.LookupString(selector, prop, defValue);
		}

		/// <summary>
		/// Rebases the href and conref attributes of a copied subtree from the folder of source to
		/// the folder of target.
		/// </summary>
		protected void PatchNodeLinks(XmlNode root, IUrl source, IUrl target)
		{
			PatchNodeLinks(root, source, target, "href");
			PatchNodeLinks(root, source, target, "conref");
		}

		/// <summary>
		/// Each link is made absolute against the source folder, then relative to the target
		/// folder. "p.png" copied from "a/sub/x.dita" into "b/y.dita" becomes "../a/sub/p.png".
		/// </summary>
		protected void PatchNodeLinks(XmlNode root, IUrl source, IUrl target, string attr)
		{
			foreach (XmlNode node in XmlNodeWrapper.LookupDescendantsWithAttribute(root, null, attr, null))
			{
				string link = XmlNodeWrapper.GetAttributeString(node, attr, null, true);
				if (!string.IsNullOrEmpty(link))
				{
					Url newUrl = new Url(source.ToFolder(), link);
					newUrl = newUrl.ToRelative(target.ToFolder());
					XmlNodeWrapper.SetAttribute(node, attr, newUrl.ToString());
				}
			}
		}

		/// <summary>
		/// Must be paired with PushCurrentInFile.
		/// </summary>
		protected void PopCurrentInFile()
		{
			mCurrentInFileStack.Pop();
		}

		protected void PushCurrentInFile(IUrl url)
		{
			mCurrentInFileStack.Push(url);
		}
		/// <summary>
		/// Wraps a node in a new element of the given tag at the node's position and returns the
		/// wrapper.
		/// </summary>
		protected XmlNode InjectParentNode(XmlNode htmlnode, string tag)
		{
			// move the child and inject it into a new node.
			XmlNode newNode = htmlnode.OwnerDocument.CreateElement(tag);
			int index = htmlnode.GetChildIndex();
			XmlNodeWrapper.InsertChildAt(htmlnode.ParentNode, index, newNode);
			XmlNode child = htmlnode.ParentNode.RemoveChild(htmlnode);
			newNode.AppendChild(child);
			return newNode;
		}

		/// <summary>
		/// Maps a source file to its output location: its path relative to CurrentBase is placed
		/// under the import content folder, and .xml and .dita become .htm. With base "src/", the
		/// file "src/tasks/install.dita" goes to "&lt;import folder&gt;/tasks/install.htm". The
		/// result is cached, so later calls under another base return the first location.
		/// </summary>
		protected IUrl GetOutputUrl(IUrl ditaurl)
		{
			if (this.mOutputUrlMap.ContainsKey(ditaurl))
				return mOutputUrlMap[ditaurl];

			string ext = ditaurl.Extension;
			if (ditaurl.HasExtensionIn("xml;dita"))
				ext = "htm";
			IUrl rel = ditaurl.ToRelative(CurrentBase);
			Url newUrl = (Url) new Url(mTemporaryContentFolder, rel).ToExtension(ext);

			mOutputUrlMap.Add(ditaurl, newUrl);
			return newUrl;
		}

		/// <summary>
		/// Reverse direction: an output path relative to the import content folder is placed under
		/// CurrentBase, keeping the output extension.
		/// </summary>
		protected IUrl GetOutputSourceUrl(IUrl outurl)
		{
			IUrl rel = outurl.ToRelative(mTemporaryContentFolder);
			return new Url(CurrentBase, rel);
		}

		/// <summary>
		/// Path from the current output file's folder to the output of a source file; it needs
		/// mCurrentOutputFile to be set.
		/// </summary>
		protected string GetRelativeOutputLink(IUrl ditaurl)
		{
			return GetOutputUrl(ditaurl).ToRelative(mCurrentOutputFile.ToFolder()).ToString();
		}
		
		/// <summary>
		/// Finishes the import in stages: unconverted reachable files, bookmark anchors, snippets,
		/// patching of all written topics, then deletion of resource-only files. Each stage resets
		/// the secondary progress bar and checks for abort.
		/// </summary>
		protected void PostProcessTopics()
		{
			// A topic that a TOC entry references is not resource-only, even when a keydef points at it.
			foreach (Url topic in mTopicUrls)
				mResourceOnlyTopics.Remove(GetOutputUrl(topic).ToUrl());

			ExecContext.LogStandard(ResourceStrings.Get(9, "Converting referenced DITA files..."));
			SetProgress2(0, mFilesToConvert.Count);

			// make sure every referenced DITA file has been converted, not only the ones reached from the tocs
			for (int i = (mFilesToConvert.Count) - 1; i >= 0; i--)
			{
				// Walked backwards so RemoveAt does not skip entries. Only existing .xml and .dita
				// files stay, and only those without output are converted.
				Url u = mFilesToConvert[i];
				ThrowOnAborted();
				IncProgress2();
				if (!u.HasExtensionIn("xml;dita"))
				{
					mFilesToConvert.RemoveAt(i);
					continue;
				}

				if (!u.DoesFileExist())
				{
					mFilesToConvert.RemoveAt(i);
					continue;
				}

				// Files already converted during the map walk have output and are not converted
				// again.
				if (!GetOutputUrl(u).DoesFileExist())
				{
					PushCurrentInFile(u);
					this.ProcessTopic(u, false);
					PopCurrentInFile();
				}
			}

			// Move on to anchoring/bookmarking topics
			ExecContext.LogStandard(ResourceStrings.Get(10, "Injecting topic anchors..."));
			SetProgress2(0, mTopicBookmarks.Count);

			foreach (KeyValuePair<IUrl, List<string>> kvp in mTopicBookmarks)
			{
				// Load the file and build our mapping of ids to xpaths
				if (kvp.Key.DoesFileExist() && !kvp.Key.IsHttp)
				{
					// Each recorded id gets an a element named after it as the first child of the
					// element with that id. Missing files and http targets are skipped.
					XmlDocument doc = new XmlDocument();
					XmlDocumentWrapper.LoadWithoutDocTypeDita(doc, kvp.Key, false);

					foreach (string s in kvp.Value)
					{
						XmlNode match = doc.DocumentElement.LookupDescendantWithAttribute(null, "id", s);
						if (match != null)
						{
							XmlNode newnode = match.OwnerDocument.CreateElement("a");
							XmlNodeWrapper.SetAttribute(newnode, "name", s);
							match.PrependChild(newnode);
						}
					}

					SaveConvertedTopic(doc, kvp.Key);
					ThrowOnAborted();
					IncProgress2();
				}
			}

			// Create all snippets (refid becomes a snippet block)
			ExecContext.LogStandard(ResourceStrings.Get(11, "Creating snippets for referenced elements..."));
			SetProgress2(0, mTopicSnippets.Count);

			foreach (KeyValuePair<IUrl, List<string>> kvp in mTopicSnippets)
			{
				// Load the file and build our mapping of ids to xpaths
				if (kvp.Key.DoesFileExist())
				{
					// Each recorded id of a topic is made into a snippet; the changed topic is
					// saved unless it is resource-only.
					XmlDocument doc = new XmlDocument();
					XmlDocumentWrapper.LoadWithoutDocTypeDita(doc, kvp.Key, true);

					foreach (string snippetID in kvp.Value)
					{
						ConvertElementToSnippet(doc, snippetID, kvp.Key);
					}

					if(!mResourceOnlyTopics.ContainsNormalized(kvp.Key))
						SaveConvertedTopic(doc, kvp.Key);
				}
				else // Log an exception
				{
					LogEntry e = new LogEntry();
					e.ErrorID = 150036;
					e.File = kvp.Key.ToFileSystemPath();
					e.Subsystem = smSubsystem;
					e.Message = ResourceStrings.Get(30, "Referenced DITA file does not exist. Snippet cannot be created.");

					ExecContext.LogException(e);
				}

				ThrowOnAborted();
				IncProgress2();
			}

			// Go through the generated topics and topics which need patching and patch them up
			SetProgress2(0, mOutputTopicsToPatch.Count);
			foreach (KeyValuePair<IUrl, IUrl> kvp in mOutputTopicsToPatch)
			{
				string displayUrl = kvp.Key.ToRelative(mTemporaryProject.ContentFolder).ToFileSystemPath();
				ExecContext.LogStandard(ResourceStrings.Get(12, "Patching topic: {0}"), displayUrl);

				XmlDocument doc = new XmlDocument();
				
				XmlDocumentWrapper.LoadWithoutDocTypeDita(doc, kvp.Key, false);

				// Ids are dropped from every element except map elements, whose ids the usemap
				// attributes point at.
				if (!mImportDocument.KeepElementIDs)
				{
					// Remove Bookmark ids not in use
					XmlNodeWrapper.SetAttribute(doc.DocumentElement, "id", null);
					foreach (XmlNode node in XmlNodeWrapper.LookupDescendantsWithAttribute(doc.DocumentElement, null, "id", null))
					{
						if (node.Name != "map")
							XmlNodeWrapper.SetAttribute(node, "id", null);
					}
				}

				// Patch up snippets
				foreach (XmlNode child in XmlNodeWrapper.LookupDecendants(doc.DocumentElement, "TorbeTra:snippetBlock"))
				{
					// Block and inline snippet references are both pointed at their snippet files.
					PatchSnippet(child, kvp.Key);
				}
				foreach (XmlNode child in XmlNodeWrapper.LookupDecendants(doc.DocumentElement, "TorbeTra:snippetText"))
				{
					PatchSnippet(child, kvp.Key);
				}

				SaveConvertedTopic(doc, kvp.Key);

				// Snippet files made absolute at creation now get links relative to their own
				// location.
				if (kvp.Key.HasExtensionIn(CatapultSnippetFile.ExtensionList))
				{
					IUrl sourceLink = kvp.Key;
					CatapultSnippetFile snippet = new CatapultSnippetFile(Project);
					snippet.Load(sourceLink);
					snippet.ResolveUrl = sourceLink;
					snippet.CacheLinkSet();
					snippet.MakeRelativeLinks(sourceLink);
					snippet.Save();
				}

				ThrowOnAborted();
				IncProgress2();
			}

			// Remove the resource only files
			ExecContext.LogStandard(ResourceStrings.Get(38, "Removing resource only files"));
			SetProgress2(0, mResourceOnlyTopics.Count);

			foreach (IUrl u in mResourceOnlyTopics)
			{
				// Deleted resource-only files are also dropped from the output url list.
				if (mOutputUrls.ContainsNormalized(u))
					mOutputUrls.Remove(u.ToUrl());

				if (u.DoesFileExist())
					FileSystem.Shared.TryDeleteFile(u);

				ThrowOnAborted();
				IncProgress2();
			}
		}

		/// <summary>
		/// Converts a &lt;dita&gt; root holding several topics into the single body, whose class
		/// comes from the root's mapping; a mapping other than body only logs a warning. Composite
		/// mode is on while the child topics are mapped and copied.
		/// </summary>
		protected void ProcessCompositeTopic(XmlNode ditaroot, XmlNode htmlroot)
		{
			string concept = MapDitaTagToXhtmlTag(ditaroot.Name);
			if (GetTag(concept) != "body")
			{
				LogCurrentFileWarning(ResourceStrings.Get(13, "<dita> tag can only be mapped to <body> as an XML Tag. <body> will be used."), 150039);
			}
			XmlNode node = htmlroot.LookupChild("body");
			XmlNodeWrapper.SetAttribute(node, "class", GetTagClass(concept));

			mCompositeMode = true;
			foreach (XmlNode child in ditaroot.ChildNodes)
			{
				if (child.Name == "topic" || child.Name == "task" || child.Name == "reference" || child.Name == "concept" || child.Name == "glossentry")
				{
					XmlNode newnode = this.MapToHtmlNode(child, node);
					if (newnode != null)
					{
						this.CopyContent(child, newnode);
					}
				}
			}
			mCompositeMode = false;
		}

		/// <summary>
		/// Converts a menucascade: each child is mapped and converted, and the style's SeparatorXml
		/// is appended to every child except the last, so three menu items get two separators.
		/// </summary>
		protected void ProcessMenucascade(XmlNode ditanode, XmlNode htmlroot)
		{
			XmlNode newnode = MapToHtmlNode(ditanode, htmlroot);
			if (newnode == null)
				return;

			newnode = CopyAttributes(ditanode, newnode);

			// build the string of option text
			string sep = LookupStyleString(ditanode.Name, "SeparatorXml", null);

			for (int i = 0; i < ditanode.ChildNodes.Count; ++i)
			{
				XmlNode child = ditanode.ChildNodes[i];
				XmlNode childNode = MapToHtmlNode(child, newnode);
				this.CopyContent(child, childNode);
        
				if (i < ditanode.ChildNodes.Count - 1)
				{
					childNode.InnerXml += sep;
				}
			}

			AddSurroundingXml(ditanode, newnode);
		}

		/// <summary>
		/// Converts shortdesc, when present, through its mapping and surrounding markup.
		/// </summary>
		protected void ProcessShortDesc(XmlNode ditaroot, XmlNode htmlbody)
		{
			XmlNode shortDescNode = XmlNodeWrapper.LookupChild(ditaroot, "shortdesc");
			if (shortDescNode == null)
				return;

			XmlNode convertedNode = MapToHtmlNode(shortDescNode, htmlbody);

			CopyContent(shortDescNode, convertedNode);
			AddSurroundingXml(shortDescNode, convertedNode);
		}

		/// <summary>
		/// A boolean's output text is its state attribute.
		/// </summary>
		protected void ProcessBoolean(XmlNode ditaroot, XmlNode htmlroot)
		{
			XmlNode convertedNode = MapToHtmlNode(ditaroot, htmlroot);
			convertedNode.InnerText = XmlNodeWrapper.GetAttributeString(ditaroot, "state", null, true);
		}

		/// <summary>
		/// A state keeps its name attribute and shows its value attribute as text.
		/// </summary>
		protected void ProcessState(XmlNode ditaroot, XmlNode htmlroot)
		{
			XmlNode convertedNode = MapToHtmlNode(ditaroot, htmlroot);
			CopySimpleAttribute(ditaroot, convertedNode, "name");
			convertedNode.InnerText = XmlNodeWrapper.GetAttributeString(ditaroot, "value", null, true);
		}

		/// <summary>
		/// Converts a note with a bold label in front. type="warning" gives "Warning: " and class
		/// "noteWarning", type="other" uses othertype when given, and no type gives "Note: " and
		/// class "note". The class is registered so the stylesheet gets a rule for it.
		/// </summary>
		protected void ProcessNoteType(XmlNode ditanode, XmlNode htmlnode, string type)
		{
			string noteType = "Note";
			if (type != null)
				noteType = StringHelpers.Capitalize(type);
			if (type == "other")
			{
				string s = XmlNodeWrapper.GetAttributeString(ditanode, "othertype", null, true);
				if (s != null)
					noteType = StringHelpers.Capitalize(s);
			}

			XmlNode newnode = MapToHtmlNode(ditanode, htmlnode);

			XmlNode alert = newnode.OwnerDocument.CreateElement("b");
			alert.InnerText = noteType + ": ";

			if (type == null)
				noteType = null;	// no class on generic note tag
			
			CopyContent(ditanode, newnode);
			// The label is inserted after the content is copied, so it ends up first.
			XmlNodeWrapper.InsertChildAt(newnode, 0, alert);
			string converted = "note" + noteType;
			XmlNodeWrapper.SetAttribute(newnode, "class", converted);
			mConvertedTagList[converted] = string.Format("{0}.{1}", newnode.Name, converted);
		}

		/// <summary>
		/// Converts topics nested in a topic, after its body, into the same output body: prolog,
		/// title and body in turn, with composite mode on.
		/// </summary>
		protected void ProcessSubTopics(XmlNode ditaroot, XmlNode ditabody, XmlNode htmlbody)
		{
			mCompositeMode = true;
			foreach (XmlNode child in ditaroot.ChildNodes)
			{
				// Dita topic - probably nested in our dita file here
				if (child.Name == "topic" || child.Name == "task" || child.Name == "reference" || child.Name == "concept" || child.Name == "glossentry" || child.Name == "dita" || child.Name == "learningOverview"
					|| child.Name == "learningContent" || child.Name == "learningSummary" || child.Name == "learningAssessment" || child.Name == "learningPlan" || child.Name == "learningBase")
				{
					ProcessProlog(child);
					ProcessTopicTitle(child, htmlbody);
					if (child.Name == "task")
						ProcessTopic(child, "taskbody", htmlbody);
					else if (child.Name == "concept")
						ProcessTopic(child, "conbody", htmlbody);
					else if (child.Name == "reference")
						ProcessTopic(child, "refbody", htmlbody);
					else if (child.Name == "topic")
						ProcessTopic(child, "body", htmlbody);
					else if (child.Name == "dita")
						ProcessCompositeTopic(child, htmlbody);
					else if (child.Name == "learningOverview")
						ProcessTopic(child, "learningOverviewbody", htmlbody);
					else if (child.Name == "learningContent")
						ProcessTopic(child, "learningContentbody", htmlbody);
					else if (child.Name == "learningSummary")
						ProcessTopic(child, "learningSummarybody", htmlbody);
					else if (child.Name == "learningAssessment")
						ProcessTopic(child, "learningAssessmentbody", htmlbody);
					else if (child.Name == "learningPlan")
						ProcessTopic(child, "learningPlanbody", htmlbody);
					else if (child.Name == "learningBase")
						ProcessTopic(child, "learningBasebody", htmlbody);
					else
					{
						LogEntry e = new LogEntry();
						e.ErrorID = 150035;
						e.Subsystem = smSubsystem;
						e.Message = string.Format(ResourceStrings.Get(14, "Unsupported DITA topic type: {0}"), child.Name);

						mFailed = true;
						throw new DitaImportException(e);
					}
				}
			}
			mCompositeMode = false;
		}

		/// <summary>
		/// alt text is applied only when the current output node is an img.
		/// </summary>
		protected void ProcessAlt(XmlNode ditanode, XmlNode htmlroot)
		{
			if (htmlroot.Name != "img")
				return;

			XmlNodeWrapper.SetAttribute(htmlroot, "alt", ditanode.InnerText);
		}

		/// <summary>
		/// Converts the named body element of a topic into htmlroot's body, or into htmlroot itself
		/// when it has no body child, then related links and nested topics. A topic without that
		/// body element adds nothing.
		/// </summary>
		protected void ProcessTopic(XmlNode ditaroot, string ditabodytag, XmlNode htmlroot)
		{
			XmlNode ditabody = XmlNodeWrapper.LookupChild(ditaroot, ditabodytag);

			if (ditabody == null)
				return;

			XmlNode htmlbody = XmlNodeWrapper.LookupChild(htmlroot, "body");
			if (htmlbody == null)
				htmlbody = htmlroot;
			
			string converted = MapDitaTagToXhtmlTag(ditabodytag);
			XmlNodeWrapper.SetAttribute(htmlbody, "class", GetTagClass(converted));

			CopyContent(ditabody, htmlbody);
			CopyRelatedLinks(ditaroot, "related-links", htmlbody);
			ProcessSubTopics(ditaroot, ditabody, htmlbody);
		}

		/// <summary>
		/// Converts one topic file and saves it, skipping files already written. Optionally appends
		/// a TocEntry to the current TOC with the output title.
		/// </summary>
		protected void ProcessTopic(IUrl topic, bool addTOCEntry)
		{
			IUrl outputFile = GetOutputUrl(topic);
			if (mOutputTopicsToPatch.ContainsKey(outputFile))
				return;

			// Set before conversion because relative links inside the topic are measured from this
			// file.
			mCurrentOutputFile = outputFile;

			ExecContext.LogStandard(ResourceStrings.Get(15, "Converting DITA file: ") + topic.ToRelative(CurrentBase).ToFileSystemPath());

			// Get the root of the document
			XmlDocument srcdoc = new XmlDocument();
			XmlDocumentWrapper.LoadWithoutDocTypeDita(srcdoc, topic, true);
			XmlNode ditaroot = srcdoc.DocumentElement;
            
			// A fragment selects the topic with that id inside the file when it is not the root.
			if (!string.IsNullOrEmpty(topic.Fragment))
			{
				string sWorkingId = XmlNodeWrapper.GetAttributeString(ditaroot, "id", null, true);
				string sTopicId = topic.Fragment.Substring(1);
				if (sWorkingId != sTopicId)
				{
					// Topic ID is different from current id, find the node with the URLs id
					ditaroot = srcdoc.DocumentElement.LookupDecendantWithId(sTopicId);
				}
			}

			string ditaType = ditaroot.Name;

			// Create New Doc & Copy Attributes
			XmlDocument htmldoc = XmlDocumentWrapper.CreateEmptyTorbeTraXhtmlTopic(true);
			XmlNode htmlroot = htmldoc.DocumentElement;
			this.CopyAttributes(ditaroot, htmlroot);

			// get head, body here
			XmlNode htmlhead = htmlroot.LookupChild("head");
			XmlNode htmlbody = htmlroot.LookupChild("body");

			// The title goes into the head here and, further down, into the body as well.
			CopyContentChild(ditaroot, "title", htmlhead, "title");

			// Get the prolog and add keywords
			ProcessProlog(ditaroot);

			// Copy title, shortdesc before topicBody (body;abbrevbody?)
			ProcessTopicTitle(ditaroot, htmlbody);
			ProcessShortDesc(ditaroot, htmlbody);
			// Conrefs are inlined and keyrefs turned into hrefs on the source tree before the body
			// is converted, so the body conversion sees the results.
			ReplaceConrefNodes(ditaroot, topic);
			this.ProcessTopicKeyDefLinks(ditaroot);

			// Copy body first then related links, and sub-topics last
			XmlNodeWrapper.SetAttribute(htmlroot, "class", ditaType);
			mConvertedTagList[ditaType] = string.Format("{0}.{1}", htmlroot.Name, ditaType);

			if (ditaType == "task")
				ProcessTopic(ditaroot, "taskbody", htmlroot);
			else if (ditaType == "concept")
				ProcessTopic(ditaroot, "conbody", htmlroot);
			else if (ditaType == "reference")
				ProcessTopic(ditaroot, "refbody", htmlroot);
			else if (ditaType == "topic")
				ProcessTopic(ditaroot, "body", htmlroot);
			else if (ditaType == "dita")
				ProcessCompositeTopic(ditaroot, htmlroot);
			else if (ditaType == "learningOverview")
				ProcessTopic(ditaroot, "learningOverviewbody", htmlroot);
			else if (ditaType == "learningContent")
				ProcessTopic(ditaroot, "learningContentbody", htmlroot);
			else if (ditaType == "learningSummary")
				ProcessTopic(ditaroot, "learningSummarybody", htmlroot);
			else if (ditaType == "learningAssessment")
				ProcessTopic(ditaroot, "learningAssessmentbody", htmlroot);
			else if (ditaType == "learningPlan")
				ProcessTopic(ditaroot, "learningPlanbody", htmlroot);
			else if (ditaType == "learningBase")
				ProcessTopic(ditaroot, "learningBasebody", htmlroot);
			else
			{
				LogEntry e = new LogEntry();
				e.ErrorID = 150035;
				e.Subsystem = smSubsystem;
				e.Message = string.Format(ResourceStrings.Get(14, "Unsupported DITA topic type: {0}"), ditaType);
					
				// An unsupported root type is logged, and nothing is saved for the file.
				ExecContext.LogException(e);
				return;
			}

			// Save the converted dita
			SaveConvertedTopic(htmldoc, outputFile);
			mOutputUrls.AddUnique(outputFile.ToUrl());
			mOutputTopicsToPatch.Add(outputFile, outputFile);

			if (addTOCEntry)
			{
                IUrl urFLEntry = outputFile.ToRootFrom(mTemporaryProject.BaseUrl);

				// Create a FLTocEntry subnode
				XmlNode flnode = mCurrentTocFile.XmlRoot.AddChild("TocEntry");
				// The TOC title comes from the first title element in the output, which is the
				// head title.
				XmlNode tasktitle = XmlNodeWrapper.LookupDecendant(htmlroot, "title");
				if (tasktitle != null)
					flnode.SetAttribute("Title", tasktitle.InnerText);
				flnode.SetAttribute("Link", urFLEntry);
			}
		}

		/// <summary>
		/// Converts a topic title into the output body; pending prolog keywords become an index
		/// marker at the start of the title.
		/// </summary>
		protected void ProcessTopicTitle(XmlNode ditaroot, XmlNode htmlbody)
		{
			XmlNode titleNode = XmlNodeWrapper.LookupChild(ditaroot, "title");
			if (titleNode == null)
				return;

			XmlNode convertedNode = MapToHtmlNode(titleNode, htmlbody);
			if (convertedNode == null)
				return;

			string xmlstyleName = ConvertDitaNameToXmlStyleName(titleNode);

			if (!string.IsNullOrEmpty(mPendingKeywordToAdd))
			{
				string converted = MapDitaTagToXhtmlTag("keyword");
				XmlNode kwdnode = XmlNodeWrapper.AddChild(convertedNode, GetTag(converted));
				XmlNodeWrapper.SetAttribute(kwdnode, "class", GetTagClass(converted));
				XmlNodeWrapper.SetAttribute(kwdnode, "term", mPendingKeywordToAdd);
				mPendingKeywordToAdd = null;
			}

			CopyContent(titleNode, convertedNode);
			AddSurroundingXml(titleNode, convertedNode);
		}

		/// <summary>
		/// Gives elements with a resolvable link key an href and removes their keyref, so the
		/// normal link handling converts them. Keys that also carry text do so only when the
		/// element is empty, and elements that already have an href are left alone.
		/// </summary>
		protected void ProcessTopicKeyDefLinks(XmlNode ditaroot)
		{
			// now patch up the links...
			foreach (XmlNode child in XmlNodeWrapper.LookupDescendantsWithAttribute(ditaroot, null, "keyref", null))
			{
				string key = XmlNodeWrapper.GetAttributeString(child, "keyref", null, true);
				if (!string.IsNullOrEmpty(key))
				{
					DitaKeyReference keyref = mKeyManager.GetKey(key);
					if (keyref != null)
					{
						if (keyref.KeyType == DitaKeyType.Link || keyref.KeyType == DitaKeyType.Both)
						{
							if (keyref.KeyType != DitaKeyType.Both || string.IsNullOrEmpty(child.InnerXml))
							{
								if (XmlNodeWrapper.GetAttributeString(child, "href", null, true) == null)
								{
									XmlNodeWrapper.SetAttribute(child, "href", keyref.Link);
									XmlNodeWrapper.RemoveAttribute(child, "keyref", true);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Resolves conkeyref values of the form key/step/.../id by following keys through maps.
		/// Starting from the key's link, each ditamap step finds the element whose keys attribute
		/// matches the next part and follows its href. The first non-map file is searched for an
		/// element with the next part as id, whose content replaces the element's content.
		/// "k/sub/p1", with k pointing at a map whose "sub" key points at a topic, copies the
		/// content of p1.
		/// </summary>
		protected void ProcessTopicConKeyRefLinks(XmlNode ditaroot)
		{
			// now patch up the links...
			foreach (XmlNode child in XmlNodeWrapper.LookupDescendantsWithAttribute(ditaroot, null, "conkeyref", null))
			{
				string key = XmlNodeWrapper.GetAttributeString(child, "conkeyref", null, true);
				string conref = XmlNodeWrapper.GetAttributeString(child, "conref", null, true);
				if (key != null || conref != null)
				{
					// first step, split into key base and identifier
					string[] keyParts = key.Split(new char[] { '/' });
					if (keyParts.Length >= 2)
					{
						DitaKeyReference targetKey = mKeyManager.GetKey(keyParts[0]);
						if (targetKey != null)
						{
							// Only deal with keys with values
							if (targetKey.KeyType != DitaKeyType.Variable)
							{
								int index = 1;
								bool keepGoing = true;
								string link = targetKey.Link;
								string identifier = keyParts[index];
								IUrl workingLink = CurrentBase;
								do
								{
									Url url = new Url(workingLink, link);
									XmlDocument doc = new XmlDocument();
									XmlDocumentWrapper.LoadWithoutDocTypeDita(doc, url, false);
									if (url.HasExtensionIn("ditamap"))
									{
										XmlNode keyNode = doc.DocumentElement.LookupDescendantWithAttribute(null, "keys", keyParts[index]);
										if (keyNode != null)
										{
											string newLink = XmlNodeWrapper.GetAttributeString(keyNode, "href", null, true);
											if (!string.IsNullOrEmpty(newLink))
											{
												link = newLink;
												workingLink = url;
												index++;
											}
											else
											{
												keepGoing = false;
											}
										}
										else // issue warning because the map has issues...
										{
											LogCurrentFileWarning(ResourceStrings.Get(39, "conkeyref - Unable to find referenced ditamap"), 150041);
											keepGoing = false;
										}

										if (index >= keyParts.Length) // make sure we're not out of bounds before we do anything...
										{
											keepGoing = false;
										}
									}
									else
									{
										XmlNode idNode = doc.DocumentElement.LookupDescendantWithAttribute(null, "id", keyParts[index]);
										if (idNode != null)
										{
											child.InnerXml = idNode.InnerXml;
											XmlNodeWrapper.RemoveAttribute(child, "conkeyref", true);
										}
										else if (string.IsNullOrEmpty(conref)) // issue warning because we found no conref and the node couldn't be found.
										{
											LogCurrentFileWarning(ResourceStrings.Get(40, "conkeyref - Unable to find referenced link and no conref value set"), 150040);
										}

										keepGoing = false;
									}
								} while (keepGoing);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Collects files to convert: everything reachable from each source map, each source topic,
		/// then the href and conref targets found in those files, without fragments and resolved
		/// against each file's folder. Only one level of targets is added. Missing files are logged
		/// and skipped, and a file that fails to load stops the import with an exception.
		/// </summary>
		protected void BuildFilesList()
		{
			// build url list...
			foreach (Url u in mSourceUrls)
			{
				if (u.HasExtensionIn("ditamap"))
				{
					DitamapDitaXmlFile file = new DitamapDitaXmlFile();
					file.Load(u);

					foreach (Url u2 in file.ReachableFiles)
					{
						mFilesToConvert.AddUnique(u2);
					}
				}
				else if (u.HasExtensionIn("xml;dita"))
				{
					mFilesToConvert.AddUnique(u.ToUrl());
				}
			}

			// load all those files and see what has a link...
			UrlList moreFilesToProcess = new UrlList();
			foreach (Url filePath in mFilesToConvert)
			{
				if (!filePath.DoesFileExist())
				{
					ExecContext.LogException(ResourceStrings.Get(17, "File does not exist. Skipping file: ") +
																filePath.ToFileSystemPath());
					continue;
				}

				XmlDocument doc = new XmlDocument();
				try
				{
					XmlDocumentWrapper.LoadWithoutDocTypeDita(doc, filePath, false);
				}
				catch (Exception e)
				{
					LogEntry l = new LogEntry();
					l.ErrorID = 150038;
					l.Subsystem = smSubsystem;
					l.Message = e.Message;
					l.File = filePath.ToFileSystemPath();
					throw new DitaImportException(l);
				}

				// Locate all the 'href' attributes and add the appropriate urls
				XmlNodeList links = XmlNodeWrapper.LookupDescendantsWithAttribute(doc.DocumentElement, null, "href", null);
				foreach (XmlNode ptr in links)
				{
					Url u = new Url(XmlNodeWrapper.GetAttributeString(ptr, "href", null, true), UrlParseOptions.KnownItemType);
					u.Fragment = null;
					u = u.ToAbsolute(filePath.ToFolder());
					moreFilesToProcess.AddUnique(u);
				}

				// Locate all the 'conref' attributes as well...
				XmlNodeList snippets = XmlNodeWrapper.LookupDescendantsWithAttribute(doc.DocumentElement, null, "conref", null);
				foreach (XmlNode ptr in snippets)
				{
					Url u = new Url(XmlNodeWrapper.GetAttributeString(ptr, "conref", null, true), UrlParseOptions.KnownItemType);
					u.Fragment = null;
					u = u.ToAbsolute(filePath.ToFolder());
					moreFilesToProcess.AddUnique(u);
				}
			}

			// Add the new files to process back into the original list
			mFilesToConvert.AppendUnique(moreFilesToProcess);
		}

		/// <summary>
		/// Walks one map file into a new TOC file named after the map (made unique) and records
		/// that TOC for later links. Maps already walked are skipped, and the map stays on the
		/// current map stack during the walk.
		/// </summary>
		protected void ProcessDitaMap(IUrl map)
		{
			// Make sure we haven't done this map before...
			if (mProcessedDitamaps.IndexOf(map) >= 0)
				return;

			mCurrentDitaMap.Push(map);
			mCurrentTocFile = new CatapultTocFile(mTemporaryProject);
			mCurrentTocFile.SourceUrl = mCurrentTocFile.Project.TocFolder.AddFile(map.GetFileName(), CatapultTocFile.Extension);
			mCurrentTocFile.SourceUrl = GetUniqueFilename(mCurrentTocFile.SourceUrl);
			mTocFiles.Add(mCurrentTocFile);
			// Stored by normalized path, the key ProcessMapRef and ProcessAnchorRefNode use to
			// find this TOC.
			mMapTocUrls[map.NormalizedPlainPath] = mCurrentTocFile.SourceUrl;
			
			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.LoadWithoutDocTypeDita(doc, map, true);
			ExecContext.LogStandard(ResourceStrings.Get(18, "Parsing DITA map: ") + map.GetFileNameAndExtension());
			XmlNodeList xnlNodes = XmlNodeWrapper.LookupDescendantsWithAttribute(doc.DocumentElement, null, "href", null);
			SetProgress2(0, xnlNodes.Count);

			// Relationship tables are written before the TOC is walked, and their hrefs come from
			// GetOutputUrl. That call also fixes the output location of every topic a reltable
			// references. The map's keys are collected first, so that keyrefs in them resolve.
			ProcessKeyNodes(doc.DocumentElement);
			ProcessRelationshipTables(doc.DocumentElement, map);

			// The language of the first map that has one becomes the project language.
			if (mLanguage == null)
				mLanguage = XmlNodeWrapper.GetAttributeString(doc.DocumentElement, "xml:lang");
			
			// A root named map is walked as a map; any other root is walked as a bookmap.
			if (doc.DocumentElement.Name == "map")
			{
				ProcessDitaMap(doc.DocumentElement, mCurrentTocFile.XmlRoot);
			}
			else
			{
				ProcessDitaBookmap(doc.DocumentElement, mCurrentTocFile.XmlRoot);
			}
			mProcessedDitamaps.AddUnique(map.ToUrl());
			mCurrentDitaMap.Pop();
		}

		/// <summary>
		/// Walks a map element like ProcessDitaBookmap, without the book-only elements, and skips
		/// topicmeta. A nested ditamap reference is checked before the format test, and no TitleRef
		/// or chapter marks are written.
		/// </summary>
		protected void ProcessDitaMap(XmlNode ditaroot, XmlNode flroot)
		{
			string conref = XmlNodeWrapper.GetAttributeString(ditaroot, "conref", null, true);
			if (conref != null)
			{
				IUrl srcMap = GetAbsolutePathForLink(conref);
				XmlNode refnode = GetConrefMapNode(srcMap, conref);
				if (refnode != null && ditaroot.Name == refnode.Name)
				{
					PushCurrentInFile(srcMap);
					ProcessDitaMap(refnode, flroot);
					PopCurrentInFile();
					return;
				}
			}

			ProcessKeyNodes(ditaroot);

			foreach (XmlNode child in ditaroot.ChildNodes)
			{
				string sName = child.Name;
				string condition = ParseCondition(child);
				switch(sName)
				{
					case "topicgroup":
						mConditionStack.Push(condition);
						ProcessDitaMap(child, flroot);
						mConditionStack.Pop();
						break;
					case "topicmeta":
						break;
					// child-level elements
					case "navref":
						string sNavRef = XmlNodeWrapper.GetAttributeString(child, "mapref", null, true);
						if (sNavRef != null)
						{
							XmlNode newNode = XmlNodeWrapper.AddChild(flroot, "TocEntry", false);
							XmlNodeWrapper.SetAttribute(newNode, "conditions", GetCurrentStackConditions(condition));
							Url url = new Url(CurrentBase, sNavRef);
							url.OpenAs = url.Extension;
							url.Fragment = null;
							ProcessMapRef(url, newNode);
						}
						break;
					case "mapref":
						ProcessMapRefNode(flroot, child);
						break;
					case "topicsetref":
						ProcessTopicSetRefNode(flroot, child);
						break;
					case "anchor":
						ProcessAnchorNode(flroot, child);
						break;
					case "anchorref":
						ProcessAnchorRefNode(flroot, child);
						break;
					// sub-map level, front/backmatter, or topicgroup sub-element: more TOCs of some variety or another
					case "topichead":
					case "topicref":
					case "keydef":
					case "topicset":
					case "learningGroup":
					case "learningObject":
					case "learningPlanRef":
					case "learningPreAssessmentRef":
					case "learningOverviewRef":
					case "learningContentRef":
					case "learningContentComponentRef":
					case "learningSummaryRef":
					case "learningPostAssessmentRef":
						string sProcessingRole = XmlNodeWrapper.GetAttributeString(child, "processing-role", sName == "keydef" ? "resource-only" : null, true);
						string navtitle = null;
						string href = GetReferenceLink(child);
						string format = XmlNodeWrapper.GetAttributeString(child, "format", "dita", true);
						if (sProcessingRole == "resource-only")
						{
							if (!string.IsNullOrEmpty(href))
							{
								Url url = new Url(CurrentBase, href);
								url.Fragment = null;
								IUrl outUrl = null;
								if (sName == "keydef")
								{
									outUrl = CopyFileToOutput(url);
								}
								else
								{
									outUrl = GetOutputUrl(url);
								}
								if (url.HasExtensionIn("xml;dita"))
									mResourceOnlyTopics.AddUnique(outUrl.ToUrl());
							}
						}
						else
						{
							XmlNode newNode = XmlNodeWrapper.AddChild(flroot, "TocEntry", false);
							XmlNodeWrapper.SetAttribute(newNode, "conditions", GetCurrentStackConditions(condition));
							XmlNode navtitle_node = child.SelectSingleNode("topicmeta/navtitle");
							if (navtitle_node != null)
							{
								navtitle = navtitle_node.InnerText;
							}
							else
							{
								navtitle = XmlNodeWrapper.GetAttributeString(child, "navtitle", null, true);
							}

							if (sName == "topichead" || href == null)
							{
								XmlNodeWrapper.SetAttribute(newNode, "Title", navtitle);
								ProcessDitaMap(child, newNode);
							}
							else
							{
								Url url = new Url(CurrentBase, href);
								url.OpenAs = format;
								url.Fragment = null;
								// The fragment is dropped before this branch, so TOC entries here
								// get no TitleRef.
								if (format == "ditamap" && url.Extension == "ditamap")
								{
									ProcessMapRef(url, newNode);
								}
								else if (!Url.IsDitaFileExtension(format))
								{
									CopyFileToOutput(url);
								}
								else
								{
									if (string.Compare(XmlNodeWrapper.GetAttributeString(child, "locktitle", null, true), "yes", true) != 0)
									{
										navtitle = null;
									}

									if (string.IsNullOrEmpty(navtitle))
									{
										navtitle = GetTopicNavTitle(url);
									}
									XmlNodeWrapper.SetAttribute(newNode, "Title", navtitle);

									IUrl urlLink = GetOutputUrl(url).ToRootFrom(mTemporaryProject.BaseUrl);
									XmlNodeWrapper.SetAttribute(newNode, "Link", urlLink.ToString());
									if (href != null && !url.DoesFileExist())
									{
										LogCurrentFileWarning(ResourceStrings.Get(19, "Linked DITA file does not exist: {0}"), 150042, href);
									}
									else
									{
										mTopicUrls.AddUnique(url);
										PushCurrentInFile(url);
										ProcessTopic(url, false);
										PopCurrentInFile();
									}
									ProcessDitaMap(child, newNode);
									if (sName == "learningObject" || sName == "learningGroup")
									{
										ProcessLearningSequence(child, href);
									}
									ThrowOnAborted();
									IncProgress2();
									if (newNode.FirstChild == null && href == null)
									{
										newNode.ParentNode.RemoveChild(newNode);
									}
								}
							}
						}
						break;
				}// end switch
            
			}// end foreach child
		}

		/// <summary>
		/// Links an entry to the TOC of a referenced map. The map is walked with itself as input
		/// file, building its TOC on first use. The entry gets the map's file name as title and the
		/// TOC's project-root path as link, and ReplaceMergeNode marks it to be merged in place.
		/// The previous TOC is restored afterwards.
		/// </summary>
		protected void ProcessMapRef(IUrl srcmap, XmlNode flnode)
		{
			CatapultTocFile oldFile = mCurrentTocFile;
			// Add our generated table of contents entry to the flare toc

			// Create sub-toc, set Title and Link to Self
			string originalTitle = srcmap.GetFileName();
			PushCurrentInFile(srcmap);
			ProcessDitaMap(srcmap);
			PopCurrentInFile();
			flnode.SetAttribute("Title",originalTitle);

            IUrl urFLEntry = mMapTocUrls[srcmap.NormalizedPlainPath].ToRootFrom(mTemporaryProject.BaseUrl);

			flnode.SetAttribute("Link", urFLEntry.ToString());
			flnode.SetAttribute("ReplaceMergeNode", "True");
			mCurrentTocFile = oldFile;
		}

		/// <summary>
		/// Registers the key of one key-defining element. The first descendant of each of linktext,
		/// shortdesc, keyword, term and navtitle becomes metadata. Without an href but with
		/// metadata, the key is a variable; with an href it is a link key, or both when metadata
		/// exists. Returns true for variable keys and resource-only link keys.
		/// </summary>
		protected bool ProcessNodeKeys(string key, XmlNode child)
		{
			string sHref = XmlNodeWrapper.GetAttributeString(child, "href", null, true);
			Dictionary<string, string> metaData = new Dictionary<string, string>();

			if (child.ChildNodes.Count > 0)
			{
				string[] aKeys = { "linktext", "shortdesc", "keyword", "term", "navtitle" };
				foreach (string k in aKeys)
				{
					XmlNode metadata = XmlNodeWrapper.LookupDecendant(child, k);
					if (metadata != null)
					{
						metaData.Add(k, metadata.InnerText);
					}
				}
			}

			// An element with neither href nor metadata registers nothing.
			if (string.IsNullOrEmpty(sHref) && metaData.Count > 0)
			{
				// we have metadata, but no keys so add a variable only key
				mKeyManager.AddKey(key, string.Empty, metaData, DitaKeyType.Variable);
				return true;
			}
			else if (!string.IsNullOrEmpty(sHref))
			{
				// link type key
				// The link is stored resolved against the defining map, since topics use it from
				// their own folders.
				mKeyManager.AddKey(key, new Url(CurrentBase, sHref).ToString(), metaData, metaData.Count > 0 ? DitaKeyType.Both : DitaKeyType.Link);
				string processingRole = XmlNodeWrapper.GetAttributeString(child, "processing-role", null, true);
				if (!string.IsNullOrEmpty(processingRole))
				{
					if (processingRole == "resource-only")
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Link of a reference: with a keyref attribute only the key's link is used, null when the
		/// key is unknown; without one, the href.
		/// </summary>
		private string GetReferenceLink(XmlNode child)
		{
			string keyRef = XmlNodeWrapper.GetAttributeString(child, "keyref", null ,true);
			string hRef = XmlNodeWrapper.GetAttributeString(child, "href", null, true);
			string link = null;
			if (keyRef != null)
			{
				DitaKeyReference key = mKeyManager.GetKey(keyRef);
				if (key != null)
				{
					link = key.Link;
				}
			}
			else
			{
				link = hRef;
			}
			return link;
		}

		/// <summary>
		/// Adds a list of links to the child topics at the end of a learning object's or group's
		/// converted topic, and family links into each child's converted topic: parent, and for
		/// some objects previous and next. It reads and rewrites converted outputs, so the children
		/// must already be converted.
		/// </summary>
		protected void ProcessLearningSequence(XmlNode ditanode, string href)
		{
			Url url = new Url(CurrentBase, href);
			url.Fragment = null;
			// A missing parent file logs a warning and builds nothing; the same holds for an
			// element without children or a topic already handled.
			if (href != null && !url.DoesFileExist())
			{
				LogCurrentFileWarning(ResourceStrings.Get(19, "Linked DITA file does not exist: {0}"), 150042, href);
				return;
			}

			if (ditanode.ChildNodes.Count == 0)
			{
				return;
			}

			IUrl outputUrl = GetOutputUrl(url);
			if (mProcessedLearningTopics.ContainsNormalized(outputUrl))
			{
				return;
			}

			XmlDocument srcdoc = new XmlDocument();
			XmlDocumentWrapper.LoadWithoutDocTypeDita(srcdoc, outputUrl, true);
			string title = GetTopicNavTitle(outputUrl);

			XmlNode div = XmlNodeWrapper.LookupDecendant(srcdoc.DocumentElement, "body").AddChild("div");
			XmlNode list_type = null;
			bool first_learning_object = false;
			bool any_children = false;
			foreach (XmlNode child in ditanode)
			{
				if (child.Name == "topicmeta")
				{
					continue;
				}

				// The first child that is not topicmeta picks the list: learningPlanRef gives ol,
				// learningOverviewRef gives ol and turns on previous and next links, and anything
				// else gives ul.
				if (child.Name != "learningPlanRef" && list_type == null)
				{
					if(child.Name != "learningOverviewRef")
						list_type = XmlNodeWrapper.AddChild(div, "ul");
					else
					{
						list_type = XmlNodeWrapper.AddChild(div, "ol");
						first_learning_object = true;
					}
				}
				else if (list_type == null)
				{
					list_type = XmlNodeWrapper.AddChild(div, "ol");
				}

				string child_href = XmlNodeWrapper.GetAttributeString(child, "href", string.Empty, true);
				Url child_url = new Url(CurrentBase, child_href);
				child_url.Fragment = null;
				if (child_href != null && !child_url.DoesFileExist())
				{
					LogCurrentFileWarning(ResourceStrings.Get(19, "Linked DITA file does not exist: {0}"), 150042, child_href);
					// Only the missing child is skipped.
					continue;
				}
				
				IUrl learning_output_url = GetOutputUrl(child_url);

				XmlDocument learning_doc = new XmlDocument();
				XmlDocumentWrapper.LoadWithoutDocTypeDita(learning_doc, learning_output_url, true);

				XmlNode learning_body = XmlNodeWrapper.LookupDecendant(learning_doc.DocumentElement, "body");

				string learning_my_title = GetTopicNavTitle(learning_output_url);
				XmlNode learning_short_desc = XmlNodeWrapper.LookupDescendantWithAttribute(learning_body, null, "class", "shortdesc");

				XmlNodeWrapper.SetAttribute(div, "class", "related-links");
				XmlNode container_node = XmlNodeWrapper.AddChild(list_type, "li");
				XmlNode href_node = XmlNodeWrapper.AddChild(XmlNodeWrapper.AddChild(container_node, "strong"), "a");

				// The link to the child is measured from the parent's output; below, the current
				// output switches to the child so its family links are measured from there.
				mCurrentOutputFile = outputUrl;
				string href_link = GetRelativeOutputLink(new Url(child_url));

				XmlNodeWrapper.SetAttributeString(href_node, "href", href_link, true);
				href_node.InnerText = learning_my_title;
				if (learning_short_desc != null)
				{
					XmlNodeWrapper.AddChild(container_node, "br");
					container_node.AppendChild(container_node.OwnerDocument.CreateTextNode(learning_short_desc.InnerText));
				}
				any_children = true;
				
				XmlNode learning_parent_node = XmlNodeWrapper.AddChild(learning_body, "div");
				XmlNode related_links_node = XmlNodeWrapper.LookupDecendant(learning_body, "TorbeTra:relatedTopics");
				if (related_links_node != null)
				{
					// When the child has related topics, the family links container is moved in
					// front of them.
					XmlNode newNode = XmlNodeWrapper.InsertWithClone(related_links_node.ParentNode, InsertWhere.BeforeNode, learning_parent_node);
					XmlNodeWrapper.RemoveNode(learning_parent_node);
					learning_parent_node = newNode;
				}
				XmlNodeWrapper.SetAttributeString(learning_parent_node, "class", "related-links", true);
				mConvertedTagList["related-links"] = string.Format("{0}.related-links", learning_parent_node.Name);

				XmlNode familylinks_node = XmlNodeWrapper.AddChild(learning_parent_node, "div");
				XmlNodeWrapper.SetAttributeString(familylinks_node, "class", "familylinks", true);
				mConvertedTagList["familylinks"] = string.Format("{0}.familylinks", familylinks_node.Name);

				mCurrentOutputFile = learning_output_url;
				AddLearningRelatedLink(familylinks_node, "parentlink", ResourceStrings.Get(35, "Parent topic:"), url);
				if (ditanode.Name == "learningObject" & first_learning_object)
				{
					// Previous and next links use the neighbouring siblings' hrefs; topicmeta is
					// not treated as a previous topic.
					if (child.PreviousSibling != null && child.PreviousSibling.Name != "topicmeta")
					{
						string pref_child_href = XmlNodeWrapper.GetAttributeString(child.PreviousSibling, "href", string.Empty, true);
						if (!string.IsNullOrEmpty(pref_child_href))
						{
							Url prev_child_url = new Url(CurrentBase, pref_child_href);
							AddLearningRelatedLink(familylinks_node, "previouslink", ResourceStrings.Get(36, "Previous topic:"), prev_child_url);
						}
					}
					if (child.NextSibling != null)
					{
						string next_child_href = XmlNodeWrapper.GetAttributeString(child.NextSibling, "href", string.Empty, true);
						if (!string.IsNullOrEmpty(next_child_href))
						{
							Url next_child_url = new Url(CurrentBase, next_child_href);
							AddLearningRelatedLink(familylinks_node, "nextlink", ResourceStrings.Get(37, "Next topic:"), next_child_url);
						}
					}
				}

				XmlDocumentWrapper.Save(learning_doc, learning_output_url);
			}

			if (any_children)
			{
				// The parent is saved and marked only when at least one child was listed.
				XmlDocumentWrapper.Save(srcdoc, outputUrl);
				mProcessedLearningTopics.AddUnique(outputUrl.ToUrl());
			}
		}

		/// <summary>
		/// Adds a div with the link name as class, holding a bold label and a non-breaking space.
		/// It then adds an a element with class link, pointing to the target's output relative to
		/// the current output file and titled with the target's title. Both classes are registered
		/// for the stylesheet.
		/// </summary>
		protected void AddLearningRelatedLink(XmlNode htmlnode, string linkName, string linkText, Url urSrc)
		{
			string my_title = GetTopicNavTitle(urSrc);

			XmlNode link_name_node = XmlNodeWrapper.AddChild(htmlnode, "div");
			XmlNodeWrapper.SetAttributeString(link_name_node, "class", linkName, true);
			XmlNodeWrapper.AddChild(link_name_node, "strong").InnerText = linkText;
			link_name_node.InnerXml += "&#160;";
			mConvertedTagList[linkName] = string.Format("{0}.{1}", link_name_node.Name, linkName);

			XmlNode specific_link_node = XmlNodeWrapper.AddChild(link_name_node, "a");
			XmlNodeWrapper.SetAttributeString(specific_link_node, "class", "link", true);
			XmlNodeWrapper.SetAttributeString(specific_link_node, "href", GetRelativeOutputLink(urSrc), true);
			XmlNodeWrapper.SetAttributeString(specific_link_node, "title", my_title, true);
			specific_link_node.InnerText = my_title;
			mConvertedTagList["link"] = string.Format("{0}.{1}", specific_link_node.Name, "link");
		}

		/// <summary>
		/// Registers keys from every descendant with a keys attribute, not only direct children, so
		/// keys defined deep in the map resolve before the walk.
		/// </summary>
		protected void ProcessKeyNodes(XmlNode ditaroot)
		{
			foreach (XmlNode child in XmlNodeWrapper.LookupDescendantsWithAttribute(ditaroot, null, "keys", null))
			{
				string key = XmlNodeWrapper.GetAttributeString(child, "keys", null, true);
				if (!string.IsNullOrEmpty(key))
				{
					ProcessNodeKeys(key, child);
				}

			}
		}

		/// <summary>
		/// Processes an anchorref's children into the current TOC unless toc="no", then records the
		/// markup of the added entries for the anchor it targets. Entries after the last one
		/// present before the call are captured, or all entries when flroot was empty. With two
		/// existing entries and three new ones, the three new ones are recorded.
		/// </summary>
		protected void ProcessAnchorRefNode(XmlNode flroot, XmlNode child)
		{
			string tocValue = XmlNodeWrapper.GetAttributeString(child, "toc", "yes", true);
			XmlNode entryStartRef = flroot.LastChild;
			if (tocValue != "no")
			{
				ProcessDitaMap(child, flroot);
			}
			string link = this.GetReferenceLink(child);
			if(!string.IsNullOrEmpty(link))
			{
				XmlNode childNode = entryStartRef;
				StringBuilder sb = new StringBuilder();
				if(childNode != null)
				{
					childNode = childNode.NextSibling;
					while(childNode != null)
					{
						sb.Append(childNode.OuterXml);
						childNode = childNode.NextSibling;
					}
				}
				else
				{
					foreach(XmlNode child3 in flroot.ChildNodes)
					{
						sb.Append(child3.OuterXml);
					}
				}

				Url url = null;
				if(!link.StartsWith("#"))
				{
					// Recorded under the TOC of the map that the href names.
					url = new Url(CurrentBase, link);
					IUrl tocUrl;
					if (mMapTocUrls.TryGetValue(url.NormalizedPlainPath, out tocUrl))
						url = new Url(tocUrl, url.Fragment);
				}
				else
				{
					// A "#id" target names an anchor in the current TOC.
					url = new Url(this.CurrentTocFile.SourceUrl, link);
				}

				this.mAnchorManager.AddReference(url, url.PlainFragment, sb.ToString());
			}
		}

		/// <summary>
		/// Adds a placeholder entry carrying the anchor id; ProcessTOCAnchorReferences later
		/// replaces it with recorded content or removes it.
		/// </summary>
		protected void ProcessAnchorNode(XmlNode flroot, XmlNode child)
		{
			string id = XmlNodeWrapper.GetAttributeString(child, "id", string.Empty, true);
			XmlNode flChild = XmlNodeWrapper.AddChild(flroot, "TocEntry", false);
			XmlNodeWrapper.SetAttributeString(flChild, "anchorid", id, true);
		}

		/// <summary>
		/// Loads the file named by a topicsetref, copies the element with the fragment's id into a
		/// temporary map element, and walks it as map content with that file as current input.
		/// </summary>
		protected void ProcessTopicSetRefNode(XmlNode flroot, XmlNode child)
		{
			string href = XmlNodeWrapper.GetAttributeString(child, "href", null, true);
			if (!string.IsNullOrEmpty(href))
			{
				Url url = null;
				if(!href.StartsWith("#"))
				{
					url = new Url(CurrentBase, href);
				}
				else
				{
					url = new Url(this.CurrentInFile, href);
				}

				XmlDocument doc = new XmlDocument();
				XmlDocumentWrapper.Load(doc, url);
				XmlNode matchingNode = doc.DocumentElement.LookupDescendantWithAttribute(null, "id", url.PlainFragment);
				XmlNodeCreator translated = XmlNodeCreator.SafeCreate("map");
				translated.AppendInnerXml(matchingNode.OuterXml);

				PushCurrentInFile(url);
				ProcessDitaMap(translated.Node, flroot);
				PopCurrentInFile();
			}
		}

		/// <summary>
		/// Adds an entry with the mapref's conditions and links it to the referenced map's TOC; a
		/// mapref without a resolvable link adds nothing.
		/// </summary>
		protected void ProcessMapRefNode(XmlNode flroot, XmlNode child)
		{
			string link = this.GetReferenceLink(child);
			if (!string.IsNullOrEmpty(link))
			{
				Url url = new Url(CurrentBase, link);
				url.OpenAs = url.Extension;
				url.Fragment = null;
				XmlNode newNode = XmlNodeWrapper.AddChild(flroot, "TocEntry", false);
				XmlNodeWrapper.SetAttribute(newNode, "conditions", GetCurrentStackConditions(ParseCondition(child)));
				ProcessMapRef(url, newNode);
			}
		}

		/// <summary>
		/// Null when no input file is on the stack.
		/// </summary>
		public IUrl CurrentInFile
		{
			get
			{
				if (mCurrentInFileStack.Count == 0)
					return null;

				return mCurrentInFileStack.Peek();
			}
		}

		/// <summary>
		/// Base folder for output paths and map references. For a topic file it is the folder of
		/// the map being walked, or of the first source when none is. For any other current file it
		/// is that file's own folder, and without a current file the first source's folder. A topic
		/// "doc/t/a.dita" reached from "doc/main.ditamap" uses "doc/".
		/// </summary>
		public IUrl CurrentBase
		{
			get
			{
				IUrl curInFile = CurrentInFile;

				if (curInFile == null)
					return mSourceUrls[0].ToFolder();

				if (curInFile.Extension == "dita" || curInFile.Extension == "xml")
				{
					if (mCurrentDitaMap.Count > 0)
						return mCurrentDitaMap.Peek().ToFolder();
					else
                        return mSourceUrls[0].ToFolder();
				}

				return curInFile.ToFolder();
			}
		}

		public CatapultImportDitaFile ImportDocument
		{
			get { return mImportDocument; }
			set { mImportDocument = value; }
		}

		public string ImportName
		{
			get { return mImportName; }
			set { mImportName = value; }
		}

		public bool CreateSeparateTocs
		{
			get { return mCreateSeparateTocs; }
			set { mCreateSeparateTocs = value; }
		}

		public bool NewProjectImport
		{
			get { return mNewProjectImport; }
			set { mNewProjectImport = value; }
		}

		public override IUrlList SourceUrls
		{
			get { return mSourceUrls; }
			set { mSourceUrls = value; }
		}
		
		public UrlList FilesToConvert
		{
			get { return mFilesToConvert; }
			set { mFilesToConvert = value; }
		}

		public CatapultTocFile CurrentTocFile
		{
			get {return mCurrentTocFile;}
			set {mCurrentTocFile = value;}
		}

		public DitaImporter()
		{
		}

		public override void CleanUp()
		{
		}

		/// <summary>
		/// Runs the import. It checks the project, names the import, loads styles and the
		/// stylesheet, gathers files, and walks every source map or topic. It then saves TOCs,
		/// stylesheet, project settings, condition sets and alias files before post-processing.
		/// Throws when no topic was converted, and returns false when a step marked the import
		/// failed.
		/// </summary>
		public async override System.Threading.Tasks.Task<bool> ImportAsync()
		{
			if (mTemporaryProject == null)
			{
				LogEntry e = new LogEntry();
				e.ErrorID = 150037;
				e.Subsystem = smSubsystem;
				e.Message = ResourceStrings.Get(20, "Project was not initialized for import");
				mFailed = true;
				throw new DitaImportException(e);
			}

			if (mImportName == null)
			{
				if(ImportDocument != null)
					mImportName = ImportDocument.SourceUrl.NameWithoutExtension;
				else
					mImportName = mSourceUrls[0].NameWithoutExtension;
			}

			mTemporaryContentFolder = mTemporaryProject.ContentFolder.AddFolder(mImportName);

			// Copied before any topic is saved, since SaveConvertedTopic reads it.
			base.KeepSourceLinks = ImportDocument.KeepSourceLinks;

			Url u = new Url("resources:DitaImport/MasterDitaStyles.xmlstylesdef", UrlParseOptions.KnownItemType);
			XmlStylesDocument xmls = new XmlStylesDocument();
			xmls.Load(u);
			// The built-in master style definitions are combined with the import document's
			// styles.
			mComputedStyles = new XmlComputedStylesDocument(xmls, mImportDocument.ImportStyles);

			SetPrimaryStylesheet();
			mComputedCss = new CssComputedStylesheet(true);

			bool settingMSFromMap = false;
			// The master stylesheet is set on the project for a new project, or when the existing
			// master stylesheet was itself generated by this import.
			if (mNewProjectImport || ((CatapultImportFile)ImportDocument).GeneratedFiles.ToUrlList().IndexOfNormalized(mProject.GetMasterStylesheetUrl()) >= 0)
			{
				settingMSFromMap = true;
			}

			// One progress step per source, plus fixed steps for TOCs, stylesheet, project
			// settings, condition sets, the alias files outside the PDF-only branding, and
			// post-processing. Two sources give 8 steps, or 7 under that branding.
			int topicProcessingCount = mSourceUrls.Count;
			topicProcessingCount += 1;	// for the tocs
			topicProcessingCount += 1;	// for the stylesheet
			topicProcessingCount += 1;	// for the project settings
			topicProcessingCount += 1;	// for the condition tag sets
			if (Branding.Name != Brand.TorbeTra_Flare_PDF)
				topicProcessingCount += 1;	// for the CSH save
			topicProcessingCount += 1;	// for the PostProcess()

			ExecContext.LogStandard(ResourceStrings.Get(21, "Collecting DITA files for import..."));
			BuildFilesList();
			SetProgress(0, topicProcessingCount);

			foreach (Url file in mSourceUrls)
			{
				// Search for the dita/xml files in the url list
				if (file.HasExtensionIn("ditamap"))
				{
					// Keys are scoped to each top-level map, so keys from one map do not resolve in
					// another. Anchors are kept by TOC file for all maps.
					mKeyManager = new DitaKeyManager();
					PushCurrentInFile(file);
					ProcessDitaMap(file);
					PopCurrentInFile();
				}
				else if (file.HasExtensionIn("xml;dita"))
				{
					// Loose topics share one TOC, created for the first of them and named after
					// it.
					if (mCurrentTocFile == null)
					{
						mCurrentTocFile = new CatapultTocFile(mTemporaryProject);
						mCurrentTocFile.SourceUrl = mCurrentTocFile.Project.TocFolder.AddFile(file.GetFileName(), CatapultTocFile.Extension);
						mCurrentTocFile.SourceUrl = GetUniqueFilename(mCurrentTocFile.SourceUrl);
						mTocFiles.Add(mCurrentTocFile);
					}
					PushCurrentInFile(file);
					ProcessTopic(file, true);
					PopCurrentInFile();
				}
				ThrowOnAborted();
				IncProgress();
			}

			// Nothing converted? Source? Other?
			if (mOutputTopicsToPatch.Count == 0)
			{
				throw new DitaImportException(ResourceStrings.Get(22, "No content was converted during import. This could mean that referenced DITA files do not exist."), -1);
			}

			// save the TOCs
			if (mTocFiles.Count > 0)
			{
				ExecContext.LogStandard(ResourceStrings.Get(23, "Saving Table of Contents file(s)..."));
				// Anchor placeholders are filled before any TOC is saved, since anchorrefs in any
				// map may target any TOC.
				ProcessTOCAnchorReferences();
				ProcessTOCTitleReferences();
				foreach (CatapultTocFile toc in mTocFiles)
				{
					toc.Save();
					mOutputUrls.Add(toc.SourceUrl.ToUrl());
				}
			}
			ThrowOnAborted();
			IncProgress();

			if (mPrimaryCss != null)
			{
				SavePrimaryStylesheet();
			}
			ThrowOnAborted();
			IncProgress();

			if (mNewProjectImport)
			{
				SetProjectLanguage();
				SetProjectDefaultTarget();
				SetRelationshipTableDefaults();
			}

			// set the primary stylesheet value
			if (mPrimaryCss != null && settingMSFromMap)
			{
				XmlNodeWrapper.SetAttribute(mProject.Document.DocumentElement, "MasterStylesheet", mPrimaryCss.SourceUrl.ToRootFrom(mTemporaryProject.BaseUrl));
			}
			mProject.Save();

			ThrowOnAborted();
			IncProgress();

			ExecContext.LogStandard(ResourceStrings.Get(24, "Saving Condition Tag Sets..."));
			SaveConditionTagSets();

			ThrowOnAborted();
			IncProgress();

			// save the cshs if we have any
			if (Branding.Name != Brand.TorbeTra_Flare_PDF)
			{
				ExecContext.LogStandard(ResourceStrings.Get(25, "Saving context-sensitive help files..."));
				SaveCSHFiles();
				ThrowOnAborted();
				IncProgress();
			}

			PostProcessTopics();
			ThrowOnAborted();
			IncProgress();

			return !mFailed;
		}


		/// <summary>
		/// Acts only when the project has a target of the kind matching the branding. Each matching
		/// target's path is set as primary, and every other target file is deleted from disk.
		/// </summary>
		protected override void SetProjectDefaultTarget()
		{
			string deftarget = "WebHelp";
			if (Branding.Name == Brand.TorbeTra_Flare_PDF)
				deftarget = "PDF"; 

			// keep the target matching the brand as primary and remove the others
			if (base.Project.FindTargetOfType(deftarget) != null)
			{
				UrlList targets = Project.CollectTargets();
				foreach (Url url in targets)
				{
					CatapultTargetFile target = new CatapultTargetFile(Project);
					target.Load(url);

					if (target.IsWebHelp && Branding.Name != Brand.TorbeTra_Flare_PDF)
					{
						Url rel = url.ToRelative(base.Project.BaseUrl);
						Project.TrySetPrimaryTargetPath(string.Format("/{0}", rel.ToFileSystemPath()));
					}
					else if(target.IsPdf && Branding.Name == Brand.TorbeTra_Flare_PDF)
					{
						Url rel = url.ToRelative(base.Project.BaseUrl);
						Project.TrySetPrimaryTargetPath(string.Format("/{0}", rel.ToFileSystemPath()));
					}
					else
					{
						FileSystem.Shared.DeleteFile(url);
					}
				}
			}
		}

		/// <summary>
		/// Sets the project language from the first map language, lower-cased ("EN-US" becomes
		/// "en-us"), or "en-us" when no map gave one.
		/// </summary>
		protected void SetProjectLanguage()
		{
			if (mLanguage == null)
				mLanguage = "en-us";

			Project.SetProjectProperty("xml:lang", mLanguage.ToLower());
		}

		/// <summary>
		/// Gives the primary target the built-in master page, copied under a unique name, when it
		/// has none and the branding is not PDF-only.
		/// </summary>
		protected void SetRelationshipTableDefaults()
		{
			IUrl targUrl = base.Project.GetPrimaryTargetUrl(null);
			CatapultTargetFile primTarg = new CatapultTargetFile(Project);
			primTarg.Load(targUrl);

			string masterPage = primTarg.MasterPage;

			if (string.IsNullOrEmpty(masterPage) && Branding.Name != Brand.TorbeTra_Flare_PDF)
			{
				// create a new master page.
				Url sour = new Url("resources:DitaImport/MasterPage.flmsp", UrlParseOptions.KnownItemType);
				Url dest = new Url(Project.MasterPageFolder, sour.GetFileNameAndExtension());
				dest = GetUniqueFilename(dest);
				FileSystem.Shared.CopyFile(sour, dest);

				primTarg.MasterPage = dest.ToRootFrom(Project.BaseUrl).ToFileSystemPath();
				primTarg.Save();
			}
		}

		/// <summary>
		/// Replaces each anchor placeholder entry with the entries recorded for that TOC and anchor
		/// id, or removes it when nothing was recorded.
		/// </summary>
		private void ProcessTOCAnchorReferences()
		{
			foreach (CatapultTocFile toc in mTocFiles)
			{
				foreach (XmlNode tocEntry in toc.XmlRoot.LookupDescendantsWithAttribute("TocEntry", "anchorid", null))
				{
					string anchoredid = XmlNodeWrapper.GetAttributeString(tocEntry, "anchorid", string.Empty, true);
					DitaAnchorReference reference = mAnchorManager.GetReference(toc.SourceUrl, anchoredid);
					if (reference != null)
					{
						XmlNodeWrapper.ReplaceChildWithClone(tocEntry, reference.XmlData);
					}
					else
					{
						XmlNodeWrapper.RemoveNode(tocEntry);
					}
				}
			}
		}

		/// <summary>
		/// For entries with a TitleRef, looks up the converted topic and finds the element named by
		/// the fragment. The text of that element's first descendant with class "tasktitle" becomes
		/// the entry title. The TitleRef attribute is removed in every case.
		/// </summary>
		private void ProcessTOCTitleReferences()
		{
			foreach (CatapultTocFile toc in mTocFiles)
			{
				foreach (XmlNode tocEntry in toc.XmlRoot.LookupDescendantsWithAttribute("TocEntry", "TitleRef", null))
				{
					string titleRef = XmlNodeWrapper.GetAttributeString(tocEntry, "TitleRef", null, true);
					if (titleRef != null)
					{
						IUrl ditaTopicPath = new Url(titleRef, UrlParseOptions.KnownItemType);
						string plainFragment = ditaTopicPath.PlainFragment;
						((Url)ditaTopicPath).Fragment = null;
						IUrl xhtmlTopicPath = null;
						// The converted file is found only when the exact source url was mapped
						// during conversion.
						mOutputUrlMap.TryGetValue(ditaTopicPath, out xhtmlTopicPath);
						if (xhtmlTopicPath != null)
						{
							XmlDocument xhtmlTopicDoc = new XmlDocument();
							XmlDocumentWrapper.Load(xhtmlTopicDoc, xhtmlTopicPath);
							XmlNode titleSearch = xhtmlTopicDoc.DocumentElement.LookupDecendantWithId(plainFragment);
							if (titleSearch != null)
							{
								string title = null;
								XmlNode taskTitle = titleSearch.LookupDescendantWithAttribute(null, "class", "tasktitle");
								if (taskTitle != null)
								{
									title = taskTitle.InnerText;
								}
								if (!string.IsNullOrEmpty(title))
								{
									XmlNodeWrapper.SetAttribute(tocEntry, "Title", title);
								}
							}
						}
					}
					XmlNodeWrapper.RemoveAttribute(tocEntry, "TitleRef", true, null);
				}
			}
		}

		/// <summary>
		/// Logs a warning prefixed with the current input file's name and tagged with its path;
		/// args are formatted into the message when given. It needs a current input file.
		/// </summary>
		protected void LogCurrentFileWarning(string format, int errorID, params object[] args)
		{
			string s = format;
			if (args != null)
				s = string.Format(format, args);
			
			string message = string.Format(ResourceStrings.Get(29, "In source file {0}: {1}\n"), CurrentInFile.Name, s);
            LogEntry l = new LogEntry(smSubsystem, message, errorID);
			l.File = CurrentInFile.ToFileSystemPath();
			ExecContext.LogWarning(l);
		}
	}
}
