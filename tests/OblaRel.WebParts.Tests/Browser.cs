using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace OblaRel.WebParts.Tests
{
	// Runs a request in the hosted web application's own domain.
	public class Runner : MarshalByRefObject
	{
		public string Process(string page, string query)
		{
			StringWriter writer = new StringWriter();
			HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, writer));
			return writer.ToString();
		}

		public override object InitializeLifetimeService() { return null; }
	}

	// The example page hosted in-process, used the way a browser uses it: a copy of example/ (with
	// the test's own part attributes or site data when given) and the built assemblies in its bin.
	public sealed class Browser
	{
		readonly Runner runner;
		readonly string dir;
		List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

		public string Html { get; private set; }

		// partAttributes: more attributes of the part declared in the page.
		public Browser(string partAttributes = "", Func<string, string> editSiteXml = null)
		{
			string example = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(example, "example", "Default.aspx")))
				example = Path.GetDirectoryName(example);
			example = Path.Combine(example, "example");
			dir = Path.Combine(Path.GetTempPath(), "amfs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "App_Data"));
			Directory.CreateDirectory(Path.Combine(dir, "bin"));
			string page = File.ReadAllText(Path.Combine(example, "Default.aspx"));
			File.WriteAllText(Path.Combine(dir, "Default.aspx"), page.Replace("ID=\"FilteredSearch\"", "ID=\"FilteredSearch\" " + partAttributes));
			File.Copy(Path.Combine(example, "App_Data", "site.xml"), Path.Combine(dir, "App_Data", "site.xml"));
			if (editSiteXml != null)
				EditSite(editSiteXml);
			// The form's fields travel in the query string of a GET postback.
			File.WriteAllText(Path.Combine(dir, "Web.config"), File.ReadAllText(Path.Combine(example, "Web.config"))
				.Replace("<httpRuntime ", "<httpRuntime maxQueryStringLength=\"1000000\" maxUrlLength=\"1000000\" "));
			foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
				File.Copy(dll, Path.Combine(dir, "bin", Path.GetFileName(dll)));
			// Mono's first look at the default domain fails now and then when test classes run it at once.
			lock (typeof(Browser))
				runner = (Runner)ApplicationHost.CreateApplicationHost(typeof(Runner), "/", dir);
		}

		public void EditSite(Func<string, string> edit)
		{
			string path = Path.Combine(dir, "App_Data", "site.xml");
			File.WriteAllText(path, edit(File.ReadAllText(path)));
		}

		public string Open()
		{
			return Load(runner.Process("Default.aspx", ""));
		}

		// What the part's link does: the page's MSOTlPn_ShowToolPane2Wrapper('Edit',this,'FilteredSearch').
		public string OpenToolPane()
		{
			Field("ToolPaneView", "Edit");
			Field("ToolPaneWebPartID", "FilteredSearch");
			return Submit();
		}

		string Load(string html)
		{
			Html = html;
			fields = new List<KeyValuePair<string, string>>();
			foreach (Match m in Regex.Matches(html, "<input[^>]*>"))
			{
				string type = Attr(m.Value, "type"), name = Attr(m.Value, "name");
				if (name != null && (type == "hidden" || type == "text" || (type == "checkbox" && m.Value.Contains("checked"))))
					fields.Add(new KeyValuePair<string, string>(name, Attr(m.Value, "value") ?? (type == "checkbox" ? "on" : "")));
			}
			foreach (Match m in Regex.Matches(html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
				foreach (Match o in Regex.Matches(m.Groups[2].Value, "<option[^>]*selected[^>]*>"))
					fields.Add(new KeyValuePair<string, string>(m.Groups[1].Value, Attr(o.Value, "value")));
			foreach (Match m in Regex.Matches(html, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
				fields.Add(new KeyValuePair<string, string>(m.Groups[1].Value, HttpUtility.HtmlDecode(m.Groups[2].Value)));
			return html;
		}

		static string Attr(string tag, string name)
		{
			Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
			return m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;
		}

		// The input tag that a label names, or else the one nearest to a caption on the page.
		string InputNear(string text)
		{
			Match label = Regex.Match(Html, "<label for=\"([^\"]*)\">" + Regex.Escape(text) + "</label>");
			if (label.Success)
				return Regex.Match(Html, "<input[^>]*id=\"" + label.Groups[1].Value + "\"[^>]*>").Value;
			int at = Html.IndexOf(">" + text, StringComparison.Ordinal);
			if (at < 0)
				throw new ArgumentException("Not on the page: " + text);
			int before = Html.LastIndexOf("<input", at, StringComparison.Ordinal);
			int after = Html.IndexOf("<input", at, StringComparison.Ordinal);
			int start = before >= 0 && (after < 0 || at - Html.IndexOf('>', before) < after - at - text.Length) ? before : after;
			return Html.Substring(start, Html.IndexOf('>', start) - start + 1);
		}

		public void Tick(string label, bool on = true)
		{
			string tag = InputNear(label);
			fields.RemoveAll(f => f.Key == Attr(tag, "name"));
			if (on)
				fields.Add(new KeyValuePair<string, string>(Attr(tag, "name"), Attr(tag, "value") ?? "on"));
		}

		public void Fill(string label, string value)
		{
			Field(Attr(InputNear(label), "name"), value);
		}

		public void Field(string name, string value)
		{
			fields.RemoveAll(f => f.Key == name);
			fields.Add(new KeyValuePair<string, string>(name, value));
		}

		// A select box, named by the end of its name or by the caption before it.
		Match Select(string select)
		{
			Match m = Regex.Match(Html, "<select[^>]*name=\"([^\"]*" + Regex.Escape(select) + ")\"[^>]*>(.*?)</select>", RegexOptions.Singleline);
			return m.Success ? m : Regex.Match(Html, Regex.Escape(select) + ".*?<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline);
		}

		// Selects the options of a select box by their text.
		public void Choose(string select, params string[] texts)
		{
			Match m = Select(select);
			string name = m.Groups[1].Value;
			fields.RemoveAll(f => f.Key == name);
			foreach (string text in texts)
			{
				Match o = Regex.Match(m.Groups[2].Value, "<option[^>]*value=\"([^\"]*)\"[^>]*>" + Regex.Escape(HttpUtility.HtmlEncode(text)) + "</option>");
				if (!o.Success)
					throw new ArgumentException(text + " is not offered in " + select);
				fields.Add(new KeyValuePair<string, string>(name, HttpUtility.HtmlDecode(o.Groups[1].Value)));
			}
		}

		// The options' texts, or their values, or the selected ones' texts.
		public string[] Options(string select, bool values = false, bool selected = false)
		{
			return Regex.Matches(Select(select).Groups[2].Value, "<option([^>]*)>([^<]*)</option>").Cast<Match>()
				.Where(o => !selected || o.Groups[1].Value.Contains("selected"))
				.Select(o => values ? Attr(o.Value, "value") : HttpUtility.HtmlDecode(o.Groups[2].Value)).ToArray();
		}

		public bool Ticked(string label)
		{
			return InputNear(label).Contains("checked");
		}

		public string Value(string label)
		{
			return Attr(InputNear(label), "value");
		}

		// Submits the form with a button, named by its caption.
		public string Click(string caption)
		{
			string tag = Regex.Match(Html, "<input[^>]*type=\"submit\"[^>]*value=\"" + Regex.Escape(caption) + "\"[^>]*>").Value;
			return Submit(new KeyValuePair<string, string>(Attr(tag, "name"), caption));
		}

		// Submits the form with the add (0) or remove (1) image button of a pick list.
		public string ClickImage(string subject, int which)
		{
			int at = Html.IndexOf("ListBox_" + subject + "_sel\"", StringComparison.Ordinal);
			Match tag = Regex.Matches(Html.Substring(at), "<input type=\"image\"[^>]*>")[which];
			return Submit(new KeyValuePair<string, string>(Attr(tag.Value, "name") + ".x", "5"),
				new KeyValuePair<string, string>(Attr(tag.Value, "name") + ".y", "5"));
		}

		public string Submit(params KeyValuePair<string, string>[] extra)
		{
			string query = string.Join("&", fields.Concat(extra)
				.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value)));
			return Load(runner.Process("Default.aspx", query));
		}

		// Opens the tool pane, chooses libraries and columns, applies them, chooses search columns,
		// sets the options, and closes the pane with OK.
		public string Configure(string[] libraries, string[] columns, string[] searchColumns = null, Action<Browser> options = null)
		{
			Open();
			OpenToolPane();
			foreach (string library in libraries)
			{
				Choose("ListBox_Libraries_avail", library);
				ClickImage("Libraries", 0);
			}
			foreach (string column in columns)
			{
				Choose("ListBox_Columns_avail", column);
				ClickImage("Columns", 0);
			}
			Click("Apply");
			foreach (string column in searchColumns ?? new string[0])
			{
				Choose("ListBox_Search_Columns_avail", column);
				ClickImage("Search_Columns", 0);
			}
			if (options != null)
				options(this);
			return Click("OK");
		}

		public string Search(string term, params string[] ticked)
		{
			foreach (string label in ticked)
				Tick(label);
			Fill(" &larr; Enter search term", term);
			return Click("Search");
		}

		// Text of the page without its tags, white space folded.
		public string Text
		{
			get { return Regex.Replace(HttpUtility.HtmlDecode(Regex.Replace(Html, "<[^>]*>", " ")), "\\s+", " "); }
		}
	}
}
