/*
 * Checks the part as rendered on the page: the notice and tool pane link of an unconfigured part,
 * the style block built from the colour, the filter table of distinct column values, and the
 * layout options. Labels collects every label's text in page order, which the tests read as the
 * filter values shown.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace OblaRel.WebParts.Tests
{
	// AMFilteredSearch as the page shows it.
	public class PartTests
	{
		static string[] Labels(Browser b)
		{
			// Takes each label's inner text in page order; the for attribute is matched but
			// ignored.
			return Regex.Matches(b.Html, "<label for=\"[^\"]*\">([^<]*)</label>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
		}

		[Fact]
		public void AnUnconfiguredPartSaysSoAndLinksToItsToolPane()
		{
			Browser b = new Browser();
			b.Open();
			Assert.Contains("Web Part not yet configured.", b.Html);
			Assert.Contains("<A HREF=javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'FilteredSearch');>here</A>", b.Html);
			Assert.Contains("function MSOTlPn_ShowToolPane2Wrapper(", b.Html);
			b.OpenToolPane();
			Assert.Contains("Filtered Search Web Part", b.Html);
			Assert.Contains("Available Libraries", b.Html);
		}

		[Theory]
		[InlineData("red", "background-color:Red;border-color:#800000", "background-color:#FF8080")]
		[InlineData("#3366CC", "background-color:#3366CC;border-color:#0D2B66", "background-color:#97B6F2")]
		[InlineData("#33GG00", "Error in color format", null)]
		public void TheColourGivesTheStyleBlockInThePageHead(string colour, string main, string light)
		{
			// The colour goes in as a part attribute; each case gives the main and light style
			// strings expected, or null where the colour is rejected.
			Browser b = new Browser("ColorTheme=\"" + colour + "\"");
			b.Open();
			string head = Regex.Match(b.Html, "<head>.*</head>", RegexOptions.Singleline).Value;
			if (light == null)
			{
				// For a rejected colour the error is looked for in the page text from the head's
				// length onward, not in the head.
				Assert.Contains(main, b.Html.Substring(head.Length));
				return;
			}
			Assert.Contains(main, head);
			Assert.Contains(light, head);
		}

		[Fact]
		public void AConfiguredPartShowsEachColumnsDistinctValuesByName()
		{
			// HR becomes R&amp;D in the site data, checking that a value holding an ampersand
			// stays encoded in its label and still matches when ticked.
			Browser b = new Browser("", site => site.Replace("Category=\"HR\"", "Category=\"R&amp;D\""));
			b.Configure(new[] { "Shared Documents", "Policies" }, new[] { "Owner", "Category", "Department" });
			// Column headings are sorted by name, not kept in the order given to Configure.
			Assert.Matches("<TH>&nbspCategory&nbsp</TH>\\s*<TH>&nbspDepartment&nbsp</TH>\\s*<TH>&nbspOwner&nbsp</TH>", b.Html);
			// Finance, finance and FINANCE once; lookup and user values by name; each as text.
			Assert.Equal(new[] { "Finance", "Policy", "R&amp;D", "Finance", "Operations", "People", "Alex Admin", "Jane Doe", "Sam Reader" }, Labels(b));
			Assert.True(b.Html.IndexOf("<TABLE class=\"amstyle1\">") < b.Html.IndexOf("value=\"Search\""));
			b.Search("", "R&amp;D");
			Assert.Contains("leave.doc", b.Html);
			Assert.Contains("onboarding.doc", b.Html);
		}

		[Fact]
		public void TheOptionsGiveListBoxesReverseOrderAtMostTheMaximumAndTheSearchBoxAbove()
		{
			Browser b = new Browser();
			b.Configure(new[] { "Shared Documents" }, new[] { "Category" }, null, o =>
			{
				o.Tick("Use ListBoxes instead of Checkboxes<br>");
				o.Tick("Reverse Column Value Sort Order<br>");
				o.Tick("Show search box above column choices<br>");
				o.Fill("values for each column<br>", "2");
			});
			// With reverse order and a maximum of two, Category's list box holds Policy then HR.
			Assert.Equal(new[] { "Policy", "HR" }, b.Options("<TH>&nbspCategory&nbsp</TH>"));
			Assert.Contains("multiple=\"multiple\"", b.Html);
			Assert.True(b.Html.IndexOf("value=\"Search\"") < b.Html.IndexOf("<TABLE class=\"amstyle1\">"));
		}
	}
}
