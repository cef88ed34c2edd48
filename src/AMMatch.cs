/*
 * Carries six settable strings describing one match: a field's display name, internal name, plain
 * and HTML values, plus a parent library name and default view URL. AMSearchResult keeps these in
 * its Matches list and appends each one's ToString to its own dump.
 */
namespace OblaRel.WebParts {
    using System.Text;
    internal class AMMatch {
        string field_name;
        string field_value;
        string field_internal_name;
        string field_html_value;
        string parent_library_name;
        string parent_default_view_url;

        public string FieldName { get { return field_name; } set { field_name = value; } }
        public string FieldValue { get { return field_value; } set { field_value = value; } }
        public string FieldInternalName { get { return field_internal_name; } set { field_internal_name = value; } }
        public string FieldHtmlValue { get { return field_html_value; } set { field_html_value = value; } }
        public string ParentLibraryName { get { return parent_library_name; } set { parent_library_name = value; } }
        public string ParentDefaultViewURL { get { return parent_default_view_url; } set { parent_default_view_url = value; } }

        /// <summary>
        /// Every field starts as an empty string, so readers see "" rather than null unless a
        /// setter is handed null.
        /// </summary>
        public AMMatch() {
            field_name = "";
            field_value = "";
            field_internal_name = "";
            field_html_value = "";
            parent_library_name = "";
            parent_default_view_url = "";
        }

        /// <summary>
        /// Writes one "--&gt;"-prefixed line per field, in a different order from the declarations
        /// (internal name before value, view URL before library name); the prefix sets these lines
        /// apart when they appear under AMSearchResult's "matches:-" heading.
        /// </summary>
        public override string ToString() {
            StringBuilder str = new StringBuilder();
            str.AppendLine("--> field_name: " + field_name);
            str.AppendLine("--> field_internal_name : " + field_internal_name);
            str.AppendLine("--> field_value : " + field_value);
            str.AppendLine("--> field_html_value : " + field_html_value);
            str.AppendLine("--> parent_default_view_url : " + parent_default_view_url);
            str.AppendLine("--> parent_library_name : " + parent_library_name);
            return str.ToString();
        }

    }
}
