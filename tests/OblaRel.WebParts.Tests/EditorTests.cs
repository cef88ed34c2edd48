/*
 * Drives the filtered search part's tool pane through a Browser and checks the editor's list
 * boxes, options and the settings it hands back to the part. Each test builds its own Browser and
 * sets it up in one of two ways: it opens the bare page, or it configures the part with libraries,
 * filter columns, search columns and an options callback. It then opens the tool pane before
 * reading or changing controls. ClickImage with index 0 moves the chosen option from a group's
 * available box to its selected box, and index 1 moves it back, as the assertions after each click
 * show. Controls are found by list box id or by the label text beside them.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace OblaRel.WebParts.Tests
{
	// The tool pane: AMFilteredSearchEditor as the page's tool pane runs it.
	public class EditorTests
	{
		[Fact]
		public void OpeningThePaneFillsTheEditorFromTheStoredSettingsAndTheSite()
		{
			Browser b = new Browser();
			// Configure takes the libraries, the filter columns, the search columns (null here)
			// and a callback that sets further pane options by label text.
			b.Configure(new[] { "Shared Documents" }, new[] { "Category" }, null, o =>
			{
				o.Choose("Table Grid Style", "Plain");
				o.Tick("Show link to parent library<br>");
			});
			// Every assertion below reads the pane after it is reopened, so each value must come
			// from the stored settings and the site.
			b.OpenToolPane();
			Assert.Equal(new[] { "Shared Documents" }, b.Options("ListBox_Libraries_sel"));
			// Not the library the user may not view, the hidden one, the empty one, nor the list.
			Assert.Equal(new[] { "Policies" }, b.Options("ListBox_Libraries_avail"));
			Assert.Equal(new[] { "Category" }, b.Options("ListBox_Columns_sel"));
			// The default view's text, choice, lookup and multi-choice fields, not its user field.
			Assert.Equal(new[] { "Category", "Department", "Keywords", "Title", "Topics" }, b.Options("ListBox_Search_Columns_avail"));
			// All four grid styles are offered in this fixed order, while only the stored Plain is
			// selected.
			Assert.Equal(new[] { "Style1", "Style2", "Style3", "Plain" }, b.Options("Table Grid Style"));
			Assert.Equal(new[] { "Plain" }, b.Options("Table Grid Style", selected: true));
			Assert.True(b.Ticked("Show link to parent library<br>"));
		}

		[Fact]
		public void AddingAndRemovingLibrariesRefillsTheAvailableColumns()
		{
			Browser b = new Browser();
			b.Open();
			b.OpenToolPane();
			// Choosing an available library and clicking image 0 moves it to the selected box and
			// fills the available columns from that library.
			b.Choose("ListBox_Libraries_avail", "Shared Documents");
			b.ClickImage("Libraries", 0);
			Assert.Equal(new[] { "Shared Documents" }, b.Options("ListBox_Libraries_sel"));
			// User-created text, choice, user, date and lookup columns only.
			Assert.Equal(new[] { "Category", "Department", "Owner", "Review Date", "Keywords" }, b.Options("ListBox_Columns_avail"));

			b.Choose("ListBox_Libraries_avail", "Policies");
			b.ClickImage("Libraries", 0);
			b.Choose("ListBox_Columns_avail", "Keywords");
			b.ClickImage("Columns", 0);
			// Removing Shared Documents with image 1 also drops Keywords from the chosen columns,
			// although it was chosen while both libraries were selected, and leaves only Category,
			// Department and Owner on offer.
			b.Choose("ListBox_Libraries_sel", "Shared Documents");
			b.ClickImage("Libraries", 1);
			Assert.Equal(new[] { "Policies" }, b.Options("ListBox_Libraries_sel"));
			Assert.Equal(new[] { "Shared Documents" }, b.Options("ListBox_Libraries_avail"));
			Assert.Empty(b.Options("ListBox_Columns_sel"));
			Assert.Equal(new[] { "Category", "Department", "Owner" }, b.Options("ListBox_Columns_avail"));
		}

		[Fact]
		public void AColumnIsChosenOnlyWithinTheMaximumAndTheChosenStaySortedAndNumbered()
		{
			// The part attribute caps a column's distinct values at three, so a column with more
			// is refused when added.
			Browser b = new Browser("MaxVals=\"3\"");
			b.Open();
			b.OpenToolPane();
			b.Choose("ListBox_Libraries_avail", "Shared Documents");
			b.ClickImage("Libraries", 0);
			// Keywords is added before Department, yet Department lists first, so the selected box
			// is kept sorted by name.
			foreach (string column in new[] { "Keywords", "Department", "Category" })
			{
				b.Choose("ListBox_Columns_avail", column);
				b.ClickImage("Columns", 0);
			}
			// Category has four distinct values, one more than the maximum.
			Assert.Equal(new[] { "Department", "Keywords" }, b.Options("ListBox_Columns_sel"));
			// Option values pair the column name with its position from 0; after Department is
			// removed below, Keywords_1 is renumbered Keywords_0.
			Assert.Equal(new[] { "Department_0", "Keywords_1" }, b.Options("ListBox_Columns_sel", values: true));
			Assert.Contains("Category", b.Options("ListBox_Columns_avail"));

			b.Choose("ListBox_Columns_sel", "Department");
			b.ClickImage("Columns", 1);
			Assert.Equal(new[] { "Keywords_0" }, b.Options("ListBox_Columns_sel", values: true));
			Assert.Contains("Department", b.Options("ListBox_Columns_avail"));
		}

		[Fact]
		public void SearchColumnsMoveBothWaysAndStaySorted()
		{
			// Topics stands in the default view of Shared Documents only, Category in that of Policies only.
			Browser b = new Browser("", site => site.Replace("ViewFields=\"Title,Category,Dept,Owner", "ViewFields=\"Title,Dept,Owner"));
			// Both libraries are chosen, so search columns from either default view are allowed;
			// Topics is given first but shows after Category.
			b.Configure(new[] { "Shared Documents", "Policies" }, new[] { "Category" }, new[] { "Topics", "Category" });
			b.OpenToolPane();
			Assert.Equal(new[] { "Category", "Topics" }, b.Options("ListBox_Search_Columns_sel"));
			b.Choose("ListBox_Search_Columns_sel", "Category");
			// Image 1 of Search_Columns returns Category to the available box even though only
			// Policies' view holds it.
			b.ClickImage("Search_Columns", 1);
			Assert.Equal(new[] { "Topics" }, b.Options("ListBox_Search_Columns_sel"));
			Assert.Contains("Category", b.Options("ListBox_Search_Columns_avail"));
		}

		[Fact]
		public void ApplyHandsTheSettingsToThePartAndUnparsedNumbersFallBack()
		{
			Browser b = new Browser();
			// The callback sets the colour, style and control type, clears one tick, and puts text
			// that is no number in one field and an empty string in another.
			b.Configure(new[] { "Shared Documents" }, new[] { "Category" }, new[] { "Keywords" }, o =>
			{
				o.Fill("string or #FFFFFF format)<br>", "Red");
				o.Choose("Table Grid Style", "Style2");
				o.Tick("Use ListBoxes instead of Checkboxes<br>");
				o.Tick("Display matched column filter values<br>", false);
				o.Fill("values for each column<br>", "many");
				o.Fill("<br>Limit on search items to return", "");
			});
			// The part shows the gathered values at once, in the chosen style and controls.
			Assert.Matches("<select[^>]*class=\"amlbstyle2\"[^>]*>\\s*<option value=\"0_Finance\">Finance</option>", b.Html);
			Assert.Contains("background-color:Red", b.Html);

			b.OpenToolPane();
			Assert.Equal(new[] { "Keywords" }, b.Options("ListBox_Search_Columns_sel"));
			Assert.Equal("Red", b.Value("string or #FFFFFF format)<br>"));
			Assert.Equal(new[] { "Style2" }, b.Options("Table Grid Style", selected: true));
			Assert.True(b.Ticked("Use ListBoxes instead of Checkboxes<br>"));
			Assert.False(b.Ticked("Display matched column filter values<br>"));
			// The unparsed "many" comes back as 10 and the empty limit as 200, the numbers the
			// part falls back to.
			Assert.Equal("10", b.Value("values for each column<br>"));
			Assert.Equal("200", b.Value("<br>Limit on search items to return"));
		}

		[Fact]
		public void AColourThatIsNotValidCanBeCorrectedWhenThePaneIsReopened()
		{
			Browser b = new Browser();
			// "#12XY56" has characters outside hexadecimal, so the part reports a colour error.
			b.Configure(new[] { "Shared Documents" }, new[] { "Category" }, null, o => o.Fill("string or #FFFFFF format)<br>", "#12XY56"));
			Assert.Contains("Error in color format", b.Html);

			b.OpenToolPane();
			// The bad colour stays in the pane along with the stored libraries, so only the colour
			// needs correcting.
			Assert.Equal("#12XY56", b.Value("string or #FFFFFF format)<br>"));
			Assert.Equal(new[] { "Shared Documents" }, b.Options("ListBox_Libraries_sel"));
			b.Fill("string or #FFFFFF format)<br>", "#336699");
			b.Click("OK");
			Assert.Contains("<TH>&nbspCategory&nbsp</TH>", b.Html);
			// After OK the corrected colour lands inside the page head, where the style block is
			// written.
			Assert.Matches(new Regex("<head>.*background-color:#336699.*</head>", RegexOptions.Singleline), b.Html);
		}

		[Fact]
		public void AddingALibraryDoesNotOfferTheSelectedColumnsAgain()
		{
			Browser b = new Browser();
			b.Open();
			b.OpenToolPane();
			b.Choose("ListBox_Libraries_avail", "Shared Documents");
			b.ClickImage("Libraries", 0);
			// With Category, Department and Owner already selected, adding Policies must offer
			// only the remaining columns.
			foreach (string column in new[] { "Category", "Department", "Owner" })
			{
				b.Choose("ListBox_Columns_avail", column);
				b.ClickImage("Columns", 0);
			}
			b.Choose("ListBox_Libraries_avail", "Policies");
			b.ClickImage("Libraries", 0);
			Assert.Equal(new[] { "Review Date", "Keywords" }, b.Options("ListBox_Columns_avail"));
		}
	}
}
