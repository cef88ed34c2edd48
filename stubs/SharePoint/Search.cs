// Stand-in for SharePoint's search service, not SharePoint itself: it runs the query text over
// the documents of the site data (App_Data/site.xml) that the current user may view.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.Search.Query
{
	public enum ResultType { RelevantResults }

	public abstract class Query
	{
		readonly SPSite site;

		protected Query(SPSite site)
		{
			this.site = site;
			RowLimit = int.MaxValue;
		}

		public string QueryText { get; set; }
		public ResultType ResultTypes { get; set; }
		public int RowLimit { get; set; }
		/// <summary>
		/// EnableStemming and TrimDuplicates are stored but never read in this stub, whereas
		/// SharePoint's search applies them.
		/// </summary>
		public bool EnableStemming { get; set; }
		public bool TrimDuplicates { get; set; }

		// The columns asked for, the search term, and whether a document's URL passes the query's
		// own URL condition.
		internal abstract void Parse(out IList<string> columns, out string term, out Func<string, string, bool> urlMatches);

		public ResultTableCollection Execute()
		{
			IList<string> columns;
			string term;
			Func<string, string, bool> urlMatches;
			Parse(out columns, out term, out urlMatches);
			string[] words = term.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

			DataTable table = new DataTable();
			// Columns added by name alone are string columns, so Rank comes back as text, unlike
			// SharePoint's typed result columns.
			foreach (string column in columns)
				table.Columns.Add(column.ToUpperInvariant());

			SPWeb web = site.Web;
			var hits = new List<KeyValuePair<int, object[]>>();
			foreach (SPList list in web.Lists)
			{
				if (list.BaseType != SPBaseType.DocumentLibrary || !list.DoesUserHavePermissions(web.CurrentUser, SPBasePermissions.ViewListItems))
					continue;
				foreach (SPListItem item in list.Items)
				{
					string url = web.Url + "/" + item.Url;
					if (words.Length == 0 || !urlMatches(url, web.ServerRelativeUrl.TrimEnd('/') + "/" + item.Url))
						continue;
					string text = item.Text;
					// Each word must occur as a case-insensitive substring of the item's text, and
					// the rank is the count of those occurrences rather than SharePoint's
					// relevance ranking; an empty term matches nothing.
					int[] counts = words.Select(w => Regex.Matches(text, Regex.Escape(w), RegexOptions.IgnoreCase).Count).ToArray();
					if (counts.Contains(0))
						continue;
					int rank = counts.Sum();
					string summary = Summary(text, words[0]);
					object[] row = columns.Select(c => (object)Value(c, url, item, summary, rank)).ToArray();
					hits.Add(new KeyValuePair<int, object[]>(rank, row));
				}
			}
			foreach (var hit in hits.OrderByDescending(h => h.Key).Take(RowLimit))
				table.Rows.Add(hit.Value);
			return new ResultTableCollection(new ResultTable(table));
		}

		static string Value(string column, string url, SPListItem item, string summary, int rank)
		{
			switch (column.ToLowerInvariant())
			{
				case "url":
				case "path":
					return url;
				case "filename":
					return item.Name;
				case "title":
					return item.Fields.ContainsField("Title") ? (string)item["Title"] : item.Name;
				case "hithighlightedsummary":
					return summary;
				case "rank":
					return rank.ToString();
				default:
					return "";
			}
		}

		// The text around the first hit of the first word, HTML-encoded.
		static string Summary(string text, string word)
		{
			int at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
			int start = Math.Max(0, at - 60);
			int end = Math.Min(text.Length, at + word.Length + 60);
			string summary = text.Substring(start, end - start).Trim();
			return (start > 0 ? "... " : "") + HttpUtility.HtmlEncode(summary) + (end < text.Length ? " ..." : "");
		}

		internal static string Unquote(string s)
		{
			return s.Replace("''", "'");
		}
	}

	// SELECT url, filename, ... FROM SCOPE() WHERE ... contains(url, '...') AND FREETEXT('...')
	public class FullTextSqlQuery : Query
	{
		public FullTextSqlQuery(SPSite site) : base(site) { }

		internal override void Parse(out IList<string> columns, out string term, out Func<string, string, bool> urlMatches)
		{
			// Only the SELECT list, FREETEXT and one contains(url, ...) are read, and other
			// conditions of the WHERE clause are ignored, where SharePoint evaluates the whole
			// query.
			columns = Regex.Match(QueryText, @"^\s*SELECT\s+(.*?)\s+FROM\s", RegexOptions.IgnoreCase).Groups[1].Value
				.Split(',').Select(c => c.Trim()).ToList();
			term = Unquote(Regex.Match(QueryText, @"FREETEXT\s*\(\s*'((?:[^']|'')*)'\s*\)", RegexOptions.IgnoreCase).Groups[1].Value);
			Match url = Regex.Match(QueryText, @"contains\s*\(\s*url\s*,\s*'((?:[^']|'')*)'\s*\)", RegexOptions.IgnoreCase);
			string part = url.Success ? Unquote(url.Groups[1].Value) : "";
			urlMatches = (absolute, serverRelative) => absolute.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
		}
	}

	// term AND (Path:"prefix*"), with the columns named in SelectProperties
	public class KeywordQuery : Query
	{
		public KeywordQuery(SPSite site) : base(site)
		{
			SelectProperties = new StringCollection();
		}

		public StringCollection SelectProperties { get; private set; }

		internal override void Parse(out IList<string> columns, out string term, out Func<string, string, bool> urlMatches)
		{
			columns = SelectProperties.Cast<string>().ToList();
			// Only the text before the first " AND " and one Path:"...*" prefix are used, so the
			// rest of the keyword syntax is not interpreted as SharePoint interprets it.
			int and = QueryText.IndexOf(" AND ", StringComparison.Ordinal);
			term = and < 0 ? QueryText : QueryText.Substring(0, and);
			Match path = Regex.Match(QueryText, "Path:\"([^\"]*)\\*\"");
			string prefix = path.Success ? path.Groups[1].Value : "";
			urlMatches = (absolute, serverRelative) => serverRelative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
		}
	}

	public class ResultTableCollection
	{
		readonly ResultTable relevantResults;
		internal ResultTableCollection(ResultTable relevantResults) { this.relevantResults = relevantResults; }
		public ResultTable this[ResultType type] { get { return relevantResults; } }
	}

	// Read like a data reader, as the search service's result table is.
	public class ResultTable : IDataReader
	{
		readonly DataTableReader reader;

		internal ResultTable(DataTable table)
		{
			RowCount = table.Rows.Count;
			reader = table.CreateDataReader();
		}

		public int RowCount { get; private set; }

		public bool Read() { return reader.Read(); }
		public string GetString(int i) { return reader.GetString(i); }
		public object this[int i] { get { return reader[i]; } }
		public object this[string name] { get { return reader[name]; } }
		public int Depth { get { return reader.Depth; } }
		public bool IsClosed { get { return reader.IsClosed; } }
		public int RecordsAffected { get { return reader.RecordsAffected; } }
		public int FieldCount { get { return reader.FieldCount; } }
		public void Close() { reader.Close(); }
		public void Dispose() { reader.Dispose(); }
		public DataTable GetSchemaTable() { return reader.GetSchemaTable(); }
		public bool NextResult() { return reader.NextResult(); }
		public bool GetBoolean(int i) { return reader.GetBoolean(i); }
		public byte GetByte(int i) { return reader.GetByte(i); }
		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { return reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length); }
		public char GetChar(int i) { return reader.GetChar(i); }
		public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { return reader.GetChars(i, fieldoffset, buffer, bufferoffset, length); }
		public IDataReader GetData(int i) { return reader.GetData(i); }
		public string GetDataTypeName(int i) { return reader.GetDataTypeName(i); }
		public DateTime GetDateTime(int i) { return reader.GetDateTime(i); }
		public decimal GetDecimal(int i) { return reader.GetDecimal(i); }
		public double GetDouble(int i) { return reader.GetDouble(i); }
		public Type GetFieldType(int i) { return reader.GetFieldType(i); }
		public float GetFloat(int i) { return reader.GetFloat(i); }
		public Guid GetGuid(int i) { return reader.GetGuid(i); }
		public short GetInt16(int i) { return reader.GetInt16(i); }
		public int GetInt32(int i) { return reader.GetInt32(i); }
		public long GetInt64(int i) { return reader.GetInt64(i); }
		public string GetName(int i) { return reader.GetName(i); }
		public int GetOrdinal(string name) { return reader.GetOrdinal(name); }
		public object GetValue(int i) { return reader.GetValue(i); }
		public int GetValues(object[] values) { return reader.GetValues(values); }
		public bool IsDBNull(int i) { return reader.IsDBNull(i); }
	}
}
