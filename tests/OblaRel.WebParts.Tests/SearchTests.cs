/*
 * Runs searches against the configured part and checks the result messages, links, counts and
 * order. Configured selects both libraries, Category and Department as filter columns, Keywords as
 * the search column and the parent library link, and can take extra part attributes or a site
 * edit. Found and Grid pull the linked file names and the result grid out of the page. Search
 * takes a term followed by the values to tick.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace OblaRel.WebParts.Tests
{
	// AMFilteredSearch's Search button, with ticked values, a search term, or both.
	public class SearchTests
	{
		static Browser Configured(string partAttributes = "", System.Func<string, string> editSiteXml = null)
		{
			Browser b = new Browser(partAttributes, editSiteXml);
			b.Configure(new[] { "Shared Documents", "Policies" }, new[] { "Category", "Department" }, new[] { "Keywords" },
				o => o.Tick("Show link to parent library<br>"));
			return b;
		}

		// The result links' file names, in the order shown.
		static string Found(Browser b)
		{
			// File names come from result anchors in page order, joined by spaces, so an empty
			// string means no results.
			return string.Join(" ", Regex.Matches(b.Html, "<A href='[^']*' />([^<]*)</A>").Cast<Match>().Select(m => m.Groups[1].Value));
		}

		[Fact]
		public void TickedValuesWithoutATermListTheDocumentsMatchingEveryTickedColumn()
		{
			Browser b = Configured();
			// Ticking HR and People with an empty term lists only documents that match both
			// columns.
			b.Search("", "HR", "People");
			Assert.Contains("No search string entered - returning all matching documents", b.Html);
			Assert.Equal("leave.doc onboarding.doc", Found(b));
			// File links carry the site host, while the library link filters its view by each
			// ticked column's internal name and lower-cased value.
			Assert.Contains("<A href='http://127.0.0.1/sites/docs/shared documents/onboarding.doc' />", b.Html);
			Assert.Contains("In library <A href='/sites/docs/Policies/Forms/AllItems.aspx?FilterField1=Category&FilterValue1=hr&FilterField2=Dept&FilterValue2=people'>Policies</A>", b.Html);
			Assert.Contains("<b>Category</b> : hr<br><b>Department</b> : people<br>Keywords: new staff<br>", b.Html);

			// With People unticked, a search ticking Operations finds nothing.
			b.Tick("People", false);
			b.Search("", "Operations");
			Assert.Equal("", Found(b));
		}

		[Fact]
		public void ATermRanksTheTickedDocumentsAmongTheSearchHits()
		{
			Browser b = Configured();
			b.Search("budget", "Finance");
			// Five hits on the site, three of them ticked Finance; the one with the term in its
			// search column first.
			Assert.Contains("5 Documents found on this site (2 in libraries other than those specified in settings), of which 3 matched your selections", b.Html);
			Assert.Equal("budget-2026.doc expenses.doc q1-report.xls", Found(b));
			// The term is set in bold both in the summary and in the search column line.
			Assert.Contains("<BR>The annual <b>budget</b> sets out spending", b.Html);
			Assert.Contains("Keywords: annual <b>budget</b><br>", b.Html);

			// A term with no hit anywhere on the site gives the no-documents message.
			b.Search("zebra");
			Assert.Contains("No documents found", b.Html);
		}

		[Fact]
		public void TheKeywordQueryOfLaterFarmsFindsTheSameDocuments()
		{
			// Only the build version in the site data changes, and the counts and order must stay
			// as in the test above.
			Browser b = Configured("", site => site.Replace("BuildVersion=\"12.0.0.6421\"", "BuildVersion=\"14.0.0.4762\""));
			b.Search("budget", "Finance");
			Assert.Contains("5 Documents found on this site (2 in libraries other than those specified in settings), of which 3 matched your selections", b.Html);
			Assert.Equal("budget-2026.doc expenses.doc q1-report.xls", Found(b));
		}

		[Fact]
		public void ReachingTheSearchLimitSaysSo()
		{
			// A limit of two cuts the budget hits to two and adds the limit note.
			Browser b = Configured("SearchReturnLimit=\"2\"");
			b.Search("budget");
			Assert.Contains("Note: Search Return limit reached", b.Html);
			Assert.Contains("2 Documents found on this site", b.Html);
		}

		[Fact]
		public void NoTicksAndNoTermIsNothingToDo()
		{
			Browser b = Configured();
			b.Search("");
			Assert.Contains("No columns selected and no search term given - nothing to do", b.Html);
		}

		static string Grid(Browser b)
		{
			// Matches lazily up to the first closing tag, so it returns the first such table, or
			// an empty string when none is shown.
			return Regex.Match(b.Html, "<table cellspacing=\"0\".*?</table>", RegexOptions.Singleline).Value;
		}

		[Fact]
		public void TheResultGridShowsARowForEachHitOfEachSearch()
		{
			Browser b = Configured("ResultGrid=\"true\"");
			b.Search("budget", "Finance");
			string grid = Grid(b);
			Assert.Contains(">FILENAME</th>", grid);
			// Six rows: one header and one for each of the five hits, ticked or not.
			Assert.Equal(6, Regex.Matches(grid, "<tr").Count);
			foreach (string file in new[] { "budget-2026.doc", "q1-report.xls", "untagged.txt", "expenses.doc", "old.doc" })
				Assert.Contains("<td>" + file + "</td>", grid);

			b.Search("zebra");
			Assert.Contains("No documents found", b.Html);
			Assert.Equal("", Grid(b));

			// A later search: its own hits, one column a result column.
			b.Search("travel");
			grid = Grid(b);
			Assert.DoesNotContain("No documents found", b.Html);
			// Four headings and four rows, one header and three files each shown once, so hits
			// from earlier searches are not carried over.
			Assert.Equal(4, Regex.Matches(grid, "<th").Count);
			Assert.Equal(4, Regex.Matches(grid, "<tr").Count);
			foreach (string file in new[] { "budget-2026.doc", "travel-policy.doc", "expenses.doc" })
				Assert.Single(Regex.Matches(grid, "<td>" + file + "</td>"));
		}

		[Fact]
		public void TheDiagnosticsBoxShowsTheFieldSchemaThenEachResult()
		{
			Browser b = Configured("ShowDebug=\"true\"");
			// Before any search the box holds the field schema, with attribute quotes
			// HTML-encoded.
			string box = Regex.Match(b.Html, "<textarea.*?</textarea>", RegexOptions.Singleline).Value;
			Assert.Contains("DisplayName=&quot;Category&quot;", box);
			b.Search("budget", "Finance");
			box = Regex.Match(b.Html, "<textarea.*?</textarea>", RegexOptions.Singleline).Value;
			Assert.Contains("filename: budget-2026.doc", box);
			Assert.Contains("--&gt; field_name: Category", box);
		}

		[Fact]
		public void AChosenLibraryTheUserMayNotViewIsLeftOutWithoutAnError()
		{
			// Jane Doe may view Board Papers and chooses it; Sam Reader may not.
			Browser b = new Browser("", site => site.Replace("CurrentUser=\"2\"", "CurrentUser=\"1\""));
			b.Configure(new[] { "Shared Documents", "Board Papers" }, new[] { "Category" });
			Assert.Contains(">Board</label>", b.Html);

			// After switching to Sam Reader, OK in the pane drops Board Papers, so its values and
			// documents disappear without an error or permission message.
			b.EditSite(site => site.Replace("CurrentUser=\"1\"", "CurrentUser=\"2\""));
			b.OpenToolPane();
			b.Click("OK");
			Assert.DoesNotContain(">Board</label>", b.Html);
			b.Search("minutes");
			Assert.Contains("No documents found", b.Html);
			Assert.DoesNotContain("Error", b.Html);
			Assert.DoesNotContain("permission", b.Html);

			// Where the user may view none of the chosen libraries, OK leaves all of them out.
			b = new Browser("", site => site.Replace("CurrentUser=\"2\"", "CurrentUser=\"1\""));
			b.Configure(new[] { "Board Papers" }, new[] { "Category" });
			b.EditSite(site => site.Replace("CurrentUser=\"1\"", "CurrentUser=\"2\""));
			b.OpenToolPane();
			b.Click("OK");
			// The filter table still renders its Category heading though no chosen library
			// remains.
			Assert.Contains("<TH>&nbspCategory&nbsp</TH>", b.Html);
			Assert.DoesNotContain(">Board</label>", b.Html);
			Assert.DoesNotContain("Error", b.Html);
		}
	}
}
