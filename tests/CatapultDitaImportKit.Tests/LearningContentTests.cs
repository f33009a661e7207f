/*
 * Checks how learning-specialisation topics, learningContent and learningAssessment with its
 * question types, come out as XHTML, using ImportRun to write sources, import them and read pages
 * back. String builders compose the sources: Quiz wraps questions in an assessment, Q builds one
 * question, and Answers gives a two-option group whose first option is correct. Hash recomputes
 * the ids that feedback and matching header cells are expected to carry when KeepElementIDs is on.
 */
using System;
using System.Threading.Tasks;
using System.Xml;

using Xunit;

namespace TELTATRO.CatapultDitaImportKit.Tests
{
	public class LearningContentTests
	{
		private static string Quiz(string id, string body)
		{
			// The assessment's title is its id, and body is inserted unchanged inside
			// learningAssessmentbody.
			return "<learningAssessment id=\"" + id + "\"><title>" + id + "</title><learningAssessmentbody>" + body + "</learningAssessmentbody></learningAssessment>";
		}

		/// <summary>
		/// The title and the question text both come from id, so a heading such as "Question 1. q1"
		/// takes its q1 from the title; inner follows lcQuestion unchanged.
		/// </summary>
		private static string Q(string tag, string id, string inner)
		{
			return "<" + tag + " id=\"" + id + "\"><title>" + id + "</title><lcQuestion>Ask " + id + "</lcQuestion>" + inner + "</" + tag + ">";
		}

		/// <summary>
		/// "Red car" is marked correct and is followed by the optional feedback markup; "Blue"
		/// carries none. The space in "Red car" is what appears as an underscore in answer feedback
		/// ids.
		/// </summary>
		private static string Answers(string feedback = "")
		{
			return "<lcAnswerOptionGroup><lcAnswerOption><lcAnswerContent>Red car</lcAnswerContent><lcCorrectResponse/>" + feedback
				+ "</lcAnswerOption><lcAnswerOption><lcAnswerContent>Blue</lcAnswerContent></lcAnswerOption></lcAnswerOptionGroup>";
		}

		/// <summary>
		/// Expected id is the question id, an underscore, then the absolute value of
		/// string.GetHashCode of the markup; e.g. Hash("q1", "&lt;b&gt;Same&lt;/b&gt;") gives "q1_"
		/// followed by that number. The import runs in this same process through ImportRun, so the
		/// hash matches even where string hashing differs between processes.
		/// </summary>
		private static string Hash(string id, string xml)
		{
			return id + "_" + Math.Abs(xml.GetHashCode());
		}

		[Fact]
		public async Task AssessmentAndContentTopicsConvertToXhtml()
		{
			using (ImportRun run = new ImportRun())
			{
				// lesson.dita uses intro, objectives and instruction sections plus a related link
				// to the quiz. quiz.dita has one question of each of seven types, and its hotspot
				// areas use the rect, poly and circle shapes; only the first area has coordinates
				// and a link.
				run.Write("course.ditamap", "<map><title>Course</title><topicref href=\"lesson.dita\"/><topicref href=\"quiz.dita\"/></map>")
					.Write("lesson.dita", "<learningContent id=\"l\"><title>Lesson</title><learningContentbody><lcIntro><p>Hi</p></lcIntro>"
						+ "<lcObjectives><lcObjectivesGroup><lcObjective>Drive</lcObjective></lcObjectivesGroup></lcObjectives>"
						+ "<lcInstruction><p>Turn</p></lcInstruction></learningContentbody>"
						+ "<related-links><link href=\"quiz.dita\"><linktext>Quiz</linktext></link></related-links></learningContent>")
					.Write("quiz.dita", Quiz("a",
						Q("lcTrueFalse", "q1", Answers() + "<lcFeedbackIncorrect>No</lcFeedbackIncorrect>")
						+ Q("lcSingleSelect", "q2", Answers()) + Q("lcMultipleSelect", "q3", Answers())
						+ Q("lcSequencing", "q4", "<lcSequenceOptionGroup><lcSequenceOption><lcAnswerContent>Key</lcAnswerContent><lcSequence>1</lcSequence></lcSequenceOption></lcSequenceOptionGroup>")
						+ Q("lcMatching", "q5", "<lcMatchTable><lcMatchingHeader><lcItem>Sign</lcItem><lcMatchingItem>Meaning</lcMatchingItem></lcMatchingHeader>"
							+ "<lcMatchingPair><lcItem>Octagon</lcItem><lcMatchingItem>Stop</lcMatchingItem></lcMatchingPair></lcMatchTable>")
						+ Q("lcHotspot", "q6", "<lcHotspotMap><image href=\"car.png\"/>"
							+ "<lcArea><lcAreaShape>rect</lcAreaShape><lcAreaCoords>0,0,9,9</lcAreaCoords><xref href=\"lesson.dita\">Wheel</xref></lcArea>"
							+ "<lcArea><lcAreaShape>poly</lcAreaShape></lcArea>"
							+ "<lcArea><lcAreaShape>circle</lcAreaShape></lcArea></lcHotspotMap>")
						+ Q("lcOpenQuestion", "q7", "<lcOpenAnswer><p>Because</p></lcOpenAnswer>")));

				Assert.True(await run.ImportAsync("course.ditamap"));
				// The log must hold no "Unsupported" line for any element used here.
				Assert.DoesNotContain("Unsupported", run.Log);

				XmlDocument lesson = run.Xml("Content/course/lesson.htm");
				Assert.Equal("Hi", lesson.SelectSingleNode("//body/div[@class='lcIntro']/p").InnerText);
				Assert.Equal("Drive", lesson.SelectSingleNode("//body/div[@class='lcObjectives']/ul/li").InnerText);
				Assert.Equal("Turn", lesson.SelectSingleNode("//body/div[@class='lcInstruction']/p").InnerText);
				// The related link becomes a prefixed relatedTopic element, found by local-name,
				// whose src points at the converted quiz.htm.
				Assert.Equal("quiz.htm", lesson.SelectSingleNode("//*[local-name()='relatedTopic']/@src").Value);

				XmlDocument quiz = run.Xml("Content/course/quiz.htm");
				XmlNodeList heads = quiz.SelectNodes("//h3");
				// Each question gets an h3 numbered from 1 in document order and followed by its
				// title, from "Question 1. q1" to "Question 7. q7".
				Assert.Equal(7, heads.Count);
				for (int i = 0; i < 7; i++)
					Assert.Equal("Question " + (i + 1) + ". q" + (i + 1), heads[i].InnerText);
				// True/false options become javascript alert links: the option marked correct
				// gives Correct, and "Blue" gives Incorrect.
				XmlNodeList links = quiz.SelectNodes("//div[@class='lcTrueFalse']//a/@href");
				Assert.Equal("javascript:alert('Correct');", links[0].Value);
				Assert.Equal("javascript:alert('Incorrect');", links[1].Value);
				Assert.Equal("Key", quiz.SelectSingleNode("//ol[@class='lcSequenceOptionGroup']/li").InnerText);

				// The hotspot's image map sits directly under html, just before body, with id
				// "map" plus the question id, and the image points at it with usemap "#mapq6".
				XmlNode map = quiz.DocumentElement.SelectSingleNode("map");
				Assert.Equal("body", map.NextSibling.Name);
				Assert.Equal("mapq6", map.Attributes["id"].Value);
				Assert.Equal("#mapq6", quiz.SelectSingleNode("//div[@class='lcHotspotMap']//img/@usemap").Value);
				XmlNodeList areas = map.SelectNodes("area");
				// DITA shapes map to HTML area shapes: rect to rectangle, poly to polygon, while
				// circle stays the same. The xref gives the area's href, converted to .htm, and
				// its text becomes alt.
				Assert.Equal("rectangle", areas[0].Attributes["shape"].Value);
				Assert.Equal("lesson.htm", areas[0].Attributes["href"].Value);
				Assert.Equal("Wheel", areas[0].Attributes["alt"].Value);
				Assert.Equal("polygon", areas[1].Attributes["shape"].Value);
				Assert.Equal("circle", areas[2].Attributes["shape"].Value);
				Assert.Equal("Because", quiz.SelectSingleNode("//div[@class='lcOpenQuestion']/div[@class='lcOpenAnswer']").InnerText);
			}
		}

		[Fact]
		public async Task QuestionNumbersRunOnThroughOneSourceFileAndRestartInTheNext()
		{
			using (ImportRun run = new ImportRun())
			{
				string open = "<lcOpenAnswer/>";
				// a.dita holds one question, a second inside an lcInteraction, and a nested
				// assessment n with a third; b.dita is a separate source with one question.
				run.Write("a.dita", "<learningAssessment id=\"a\"><title>A</title><learningAssessmentbody>" + Q("lcOpenQuestion", "a1", open)
						+ "<lcInteraction>" + Q("lcOpenQuestion", "a2", open) + "</lcInteraction></learningAssessmentbody>"
						+ Quiz("n", Q("lcOpenQuestion", "n1", open)) + "</learningAssessment>")
					.Write("b.dita", Quiz("b", Q("lcOpenQuestion", "b1", open)));

				Assert.True(await run.ImportAsync("a.dita", "b.dita"));

				// Numbering runs 1 to 3 across all of a.dita, nesting included, and starts again
				// at 1 in b.dita, which still lands in Content/a because a.dita is the first
				// source.
				XmlNodeList a = run.Xml("Content/a/a.htm").SelectNodes("//h3");
				Assert.Equal("Question 1. a1", a[0].InnerText);
				Assert.Equal("Question 2. a2", a[1].InnerText);
				Assert.Equal("Question 3. n1", a[2].InnerText);
				Assert.Equal("Question 1. b1", run.Xml("Content/a/b.htm").SelectSingleNode("//h3").InnerText);
			}
		}

		[Fact]
		public async Task FeedbackIdsComeFromQuestionIdAndAnswerTextOrFeedbackMarkup()
		{
			// q1 has feedback on its correct answer, plus incorrect and correct feedback with
			// identical markup. q2, a hotspot, repeats that correct feedback markup, so its hash
			// differs from q1's only by the question id.
			string quiz = Quiz("f", Q("lcSingleSelect", "q1", Answers("<lcFeedback>Nice</lcFeedback>")
					+ "<lcFeedbackIncorrect><b>Same</b></lcFeedbackIncorrect><lcFeedbackCorrect><b>Same</b></lcFeedbackCorrect>")
				+ Q("lcHotspot", "q2", "<lcHotspotMap><image href=\"i.png\"/><lcArea><lcAreaShape>rect</lcAreaShape></lcArea></lcHotspotMap><lcFeedbackCorrect><b>Same</b></lcFeedbackCorrect>"));
			using (ImportRun run = new ImportRun())
			{
				// KeepElementIDs is set through the settings file named after the first source;
				// the second run below leaves it out.
				run.Settings("f.dita", "KeepElementIDs=\"true\"").Write("f.dita", quiz);
				Assert.True(await run.ImportAsync("f.dita"));

				XmlDocument doc = run.Xml("Content/f/f.htm");
				XmlNode answer = doc.SelectSingleNode("//div[@class='lcFeedback']");
				// Answer feedback takes its id from the question id plus the answer text with
				// spaces turned into underscores, q1 + "Red car" = q1Red_car, and it starts hidden
				// with display:none.
				Assert.Equal("q1Red_car", answer.Attributes["id"].Value);
				Assert.Equal("display:none", answer.Attributes["style"].Value);
				// Incorrect and correct feedback ids hash their inner markup, so identical markup
				// under the same question gives the same id.
				Assert.Equal(Hash("q1", "<b>Same</b>"), doc.SelectSingleNode("//div[@class='lcFeedbackIncorrect']/@id").Value);
				XmlNodeList correct = doc.SelectNodes("//div[@class='lcFeedbackCorrect']/@id");
				Assert.Equal(Hash("q1", "<b>Same</b>"), correct[0].Value);
				Assert.Equal(Hash("q2", "<b>Same</b>"), correct[1].Value);
			}
			using (ImportRun run = new ImportRun())
			{
				run.Write("f.dita", quiz);
				Assert.True(await run.ImportAsync("f.dita"));

				XmlDocument doc = run.Xml("Content/f/f.htm");
				// Without KeepElementIDs no element inside body keeps an id, yet the map outside
				// body still gets mapq2, the id the image's usemap points at.
				Assert.Null(doc.SelectSingleNode("//body//*[@id]"));
				Assert.Equal("mapq2", doc.SelectSingleNode("/html/map/@id").Value);
			}
		}

		[Fact]
		public async Task MatchingBodyCellsPointAtHeaderIdsByPositionAndSkipItemFeedback()
		{
			using (ImportRun run = new ImportRun())
			{
				// The first header cell holds markup, <b>Sign</b>. The first pair has an
				// lcMatchingItemFeedback between its item and matching item, and the second pair
				// has none.
				run.Settings("m.dita", "KeepElementIDs=\"true\"")
					.Write("m.dita", Quiz("m", Q("lcMatching", "q1", "<lcMatchTable><lcMatchingHeader><lcItem><b>Sign</b></lcItem><lcMatchingItem>Meaning</lcMatchingItem></lcMatchingHeader>"
						+ "<lcMatchingPair><lcItem>Octagon</lcItem><lcMatchingItemFeedback>Yes</lcMatchingItemFeedback><lcMatchingItem>Stop</lcMatchingItem></lcMatchingPair>"
						+ "<lcMatchingPair><lcItem>Triangle</lcItem><lcMatchingItem>Yield</lcMatchingItem></lcMatchingPair></lcMatchTable>")));
				Assert.True(await run.ImportAsync("m.dita"));

				XmlNode table = run.Xml("Content/m/m.htm").SelectSingleNode("//table[@class='lcMatchTable']");
				XmlNodeList th = table.SelectNodes("thead/tr/th");
				// Header cell ids hash each cell's inner markup under the question id, bold tags
				// included for the first.
				Assert.Equal(Hash("q1", "<b>Sign</b>"), th[0].Attributes["id"].Value);
				Assert.Equal(Hash("q1", "Meaning"), th[1].Attributes["id"].Value);
				// Both pairs share one tbody. Each row has exactly two cells, so the item feedback
				// adds no cell, and each cell's header attribute names the header cell in the same
				// position.
				Assert.Single(table.SelectNodes("tbody"));
				XmlNodeList rows = table.SelectNodes("tbody/tr");
				Assert.Equal(2, rows.Count);
				foreach (XmlNode row in rows)
				{
					XmlNodeList cells = row.SelectNodes("td/@header");
					Assert.Equal(2, cells.Count);
					Assert.Equal(th[0].Attributes["id"].Value, cells[0].Value);
					Assert.Equal(th[1].Attributes["id"].Value, cells[1].Value);
				}
			}
		}
	}
}
