/*
 * Models one ranked search hit: its summary text, file name, library, URL, a table of column
 * values and a list of AMMatch entries. FormattedHitHighlight turns the summary into HTML with
 * each query occurrence wrapped in bold tags, and ToString dumps every member, nesting the lines
 * of each match. AMSortSearchResult orders these objects by Rank.
 */
namespace OblaRel.WebParts {
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;
    internal class AMSearchResult {
        int rank;
        string hit_highlighted_summary;
        string filename;
        string parent_lib;
        string url;
        Hashtable search_col_vals;
        List<AMMatch> matches;

        public int Rank { get { return rank; } set { rank = value; } }
        public string HitHighlightedSummary { get { return hit_highlighted_summary; } set { hit_highlighted_summary = value; } }
        public string FileName { get { return filename; } set { filename = value; } }
        public string ParentLib { get { return parent_lib; } set { parent_lib = value; } }
        public string Url { get { return url; } set { url = value; } }
        public Hashtable SearchColumnValues { get { return search_col_vals; } set { search_col_vals = value; } }
        public List<AMMatch> Matches { get { return matches; } set { matches = value; } }

        /// <summary>
        /// filename and parent_lib stay null and rank stays 0 until set; ToString concatenates the
        /// nulls as empty text.
        /// </summary>
        public AMSearchResult() {
            url = "";
            hit_highlighted_summary = "";
            search_col_vals = new Hashtable();
            matches = new List<AMMatch>();
        }

        public string FormattedHitHighlight(string query) {
            if (hit_highlighted_summary == "") return "";
            string temp_text = hit_highlighted_summary;
            int s_len = temp_text.Length;
            int query_len = query.Length;
            List<string> bolded = new List<string>();

            // Slides a window of the query's length over the summary and compares
            // case-insensitively, keeping each distinct spelling actually found; if the query is
            // longer than the summary, the loop never runs and the summary comes back unchanged.
            for (int i = 0; i <= (s_len - query_len); i++) {
                string cmp = temp_text.Substring(i, query_len);
                if (cmp.ToLower() == query.ToLower()) {
                    if (!bolded.Contains(cmp)) {
                        bolded.Add(cmp);
                    }
                }
            }

            string bold_string;
            // Replace is case-sensitive, so each collected spelling is bolded separately: summary
            // "Cat cat" with query "cat" gives keys "Cat" and "cat" and the result "<b>Cat</b>
            // <b>cat</b>".
            foreach (string key in bolded) {
                bold_string = "<b>" + key + "</b>";
                temp_text = temp_text.Replace(key, bold_string);
            }

            return temp_text;
        }

        public override string ToString() {
            StringBuilder str = new StringBuilder();
            str.AppendLine("filename: " + filename);
            str.AppendLine("hithighlighted summary: " + hit_highlighted_summary);
            str.AppendLine("rank: " + rank.ToString());
            str.AppendLine("url: " + url);
            str.AppendLine("parent library URL: " + parent_lib);
            str.AppendLine("search column values:- ");
            // The (string) cast requires every column value to be a string or null; any other type
            // throws InvalidCastException.
            foreach (string key in search_col_vals.Keys) {
                str.AppendLine("--> Search Column: " + key + ", value= " + (string)search_col_vals[key]);
            }
            str.AppendLine("matches:-");
            foreach (AMMatch m in matches) {
                str.Append(m.ToString());
            }
            return str.ToString();
        }
    }
}
