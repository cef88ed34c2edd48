/*
 * Builds and runs the property editor for the AMFilteredSearch web part. It holds three pairs of
 * available and selected list boxes (document libraries, filter columns and search columns), plus
 * check boxes and text boxes for search and display settings. SyncChanges loads the web part's
 * stored hashtables and flags into these controls and scans the site for readable libraries and
 * their default-view fields. The image-button handlers move items between each pair, and a change
 * to the libraries rebuilds the column choices. ApplyChanges writes everything back. Every method
 * catches its own exceptions and appends the text to amfs.Message rather than letting them escape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.UI; 
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.XPath;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;

namespace OblaRel.WebParts
{
	/// <summary>
	/// Editor part tied to one AMFilteredSearch instance. It keeps its own copy of each setting in
	/// private fields between the controls and the web part, and it finds its list boxes again in
	/// this.Controls by ID when a button is clicked.
	/// </summary>
	internal class AMFilteredSearchEditor : EditorPart
	{
		/// <summary>
		/// Library pair: the text of each item is the library title, and its value is the list ID
		/// as a string, which later code parses back with new Guid.
		/// </summary>
		AMSelectItems libraries;
		/// <summary>
		/// Filter-column pair: the text is the column title, and the value is the title plus "_"
		/// and a number. In the selected box that number is the item's position.
		/// </summary>
		AMSelectItems columns;
		/// <summary>
		/// Search-column pair: the text is the field title, and the value is the field's internal
		/// name, which pruneInvalidFields checks against the default-view fields.
		/// </summary>
		AMSelectItems searchFields;
		Hashtable colValues;
		TextBox textBox_Color;
		DropDownList ddl_SelectStyle;
		CheckBox checkBox_ShowLibraries;
		CheckBox checkBox_FilterLibraries;
        CheckBox checkBox_ReverseAlpha;
        CheckBox checkBox_ShowMatchingColumns;
        CheckBox checkBox_ShowSearchColumns;
        CheckBox checkBox_ShowHitsInColumns;
        CheckBox checkBox_SearchBoxAbove;
        CheckBox checkBox_UseListBoxes;
        CheckBox checkBox_ShowDebug;
        CheckBox checkbox_ResultGrid;
        TextBox textBox_MaxValues;
        TextBox textBox_SearchLimit;
        Label label_color;
        Label label_style;
        Label label_showlibs;
        Label label_filterlibs;
        Label label_showHitsInColumns;
        Label label_showSearchColumns;
        Label label_showMatches;
        Label label_searchBoxAbove;
        Label label_reversealpha;
        Label label_uselistboxes;
        Label label_showDebug;
        Label label_maxvals;
        Label label_searchlimit;
        System.Web.UI.WebControls.Panel aPanel;
        System.Web.UI.HtmlControls.HtmlHead head;              
        System.Web.UI.WebControls.Literal l_styleBlock;
        System.Web.UI.WebControls.Literal endGap;
		/// <summary>
		/// The web part being edited, set from WebPartToEdit in several methods. Every catch block
		/// in the class appends its message to this object.
		/// </summary>
		AMFilteredSearch amfs;
		System.Drawing.Color myColor;
		AMStyle myStyle;
		System.Web.UI.ControlCollection ctrls;
		/// <summary>
		/// Reassigned by AddSearchOptions and again by AddDisplayOptions, so after
		/// CreateChildControls it holds only the display-option panels.
		/// </summary>
		private Panel[] panels;
        /// <summary>
        /// These flags stage each setting: SyncChanges copies them from amfs into the check boxes,
        /// and ApplyChanges copies them from the check boxes back into amfs.
        /// </summary>
        private bool show_library_links = false;
        private bool filter_library_links = false;
        private bool reverse_alpha = false;
        private bool show_matching_columns = false;
        private bool show_hits_in_columns = false;
        private bool show_search_columns = false;
        private bool search_box_above = false;
        private bool use_listboxes = false;
        private bool show_debug = false;
        /// <summary>
        /// Default colour text. After a sync or apply it holds whatever text the web part or the
        /// colour box held, unvalidated.
        /// </summary>
        private string table_color = "#F2F3F4";
        /// <summary>
        /// Default and fallback limit on distinct values per filter column. upDateValues reloads it
        /// from amfs.MaxVals before counting.
        /// </summary>
        private int max_vals = 10;
        /// <summary>
        /// Default and fallback limit on returned search items, used when the limit box does not
        /// parse as an integer.
        /// </summary>
        private int search_rtn_lim = 200;
        
        /// <summary>
        /// Selected grid style. It is read from amfs in SyncChanges and parsed from the drop-down
        /// text in ApplyChanges.
        /// </summary>
        private tableStyles table_styles;

		/// <summary>
		/// Appending the web part's ID gives each editor its own control ID, so two filtered-search
		/// parts on one page do not clash.
		/// </summary>
		public AMFilteredSearchEditor(string webPartID) {
			// Set the display title for the property editor zone.
			this.Title = "Filtered Search Property Editor";
			this.ID = "AMFilteredSearchEditor" + webPartID;
		}

		protected override void CreateChildControls() 
		{
			// Set here so the catch block below can record errors on the web part.
			if (WebPartToEdit is AMFilteredSearch) {
				amfs = WebPartToEdit as AMFilteredSearch;
			}
			// An exception anywhere in this block is recorded in amfs.Message, and building stops
			// at that point, so any controls not yet added are simply missing from the editor.
			try{
				libraries=new AMSelectItems("Libraries");
				columns=new AMSelectItems("Columns");
                searchFields=new AMSelectItems("Search Columns",
                    "Select any columns from the default library view(s) whose values should be searched before searching the body text");
				colValues=new Hashtable();
				textBox_Color= new TextBox();
				ddl_SelectStyle=new DropDownList();
				checkBox_ShowLibraries = new CheckBox();
				checkBox_FilterLibraries = new CheckBox();
                checkBox_ShowMatchingColumns = new CheckBox();
                checkBox_ShowSearchColumns = new CheckBox();
                checkBox_SearchBoxAbove = new CheckBox();
                checkBox_ShowHitsInColumns = new CheckBox();
                checkBox_ReverseAlpha = new CheckBox();
                checkBox_UseListBoxes = new CheckBox();
                checkBox_ShowDebug = new CheckBox();
                checkbox_ResultGrid = new CheckBox();
                textBox_MaxValues = new TextBox();
                textBox_SearchLimit = new TextBox();
				// Each AMSelectItems exposes an add and a remove image button. All six are wired
				// here so a postback click reaches the handlers below.
				libraries.addLib.Click +=new System.Web.UI.ImageClickEventHandler(addLib_Click);
				libraries.remLib.Click +=new System.Web.UI.ImageClickEventHandler(remLib_Click);
				columns.addLib.Click +=new System.Web.UI.ImageClickEventHandler(addCol_Click);
				columns.remLib.Click +=new System.Web.UI.ImageClickEventHandler(remCol_Click);
                searchFields.addLib.Click += new System.Web.UI.ImageClickEventHandler(addSearchField_Click);
                searchFields.remLib.Click += new System.Web.UI.ImageClickEventHandler(remField_Click);
                // The order of these calls fixes the order of this.Controls. The click handlers
                // search that collection by ID and depend on each "_sel" box coming before its
                // "_avail" box. They stand before the style block, so a colour that fails to
                // parse there still leaves them in place, to be corrected.
                ctrls=this.Controls;
				// Each call adds that pair's boxes and buttons to this.Controls. The handlers
				// later depend on the IDs and the order these calls produce.
				libraries.addToControls(ref ctrls,false);
				columns.addToControls(ref ctrls,false);
                searchFields.addToControls(ref ctrls, false);
                this.AddSearchOptions();
                this.AddDisplayOptions();
                // Any earlier style block in the page head is removed first, so rebuilding the
                // editor leaves one "amStyleBlock" rather than one per build.
                head = this.Page.Header;
                l_styleBlock = new Literal();
                if (head.HasControls()) {
                    foreach (System.Web.UI.Control c in head.Controls) {
                        if (c.ID == "amStyleBlock") {
                            // The loop breaks right after Remove because changing head.Controls
                            // while enumerating it would make the foreach throw.
                            head.Controls.Remove(c);
                            break;
                        }
                    }
                }
                if (WebPartToEdit is AMFilteredSearch) {
                    amfs = WebPartToEdit as AMFilteredSearch;
                    // The colour comes from the web part's stored ColorTheme, not from the text
                    // box, so a newly typed colour takes effect in the styles only after it has
                    // been applied and the editor is rebuilt.
                    myColor = amfs.parseColor(amfs.ColorTheme);
                    myStyle = new AMStyle(myColor);
                    l_styleBlock.Text = myStyle.getStyles();
                    l_styleBlock.ID = "amStyleBlock";
                    head.Controls.Add(l_styleBlock);
                }
			}catch(Exception e){
                // Errors are logged as HTML fragments, "<br>" plus the method name and message, so
                // amfs.Message grows with each failure on the request.
                amfs.Message = amfs.Message+"<br>CreateChildControls: " + e.Message;
                if (e.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e.InnerException.Message;
                }
			}
		}
		
		/// <summary>
		/// Writes the editor's state into the web part. EnsureChildControls comes first so every
		/// control exists and holds its posted value before it is read.
		/// </summary>
		public override bool ApplyChanges() {
			this.EnsureChildControls();
			amfs = WebPartToEdit as AMFilteredSearch;
            try
            {
                if (amfs != null)
                {
                    // Each box is copied into the matching hashtable keyed by item text. Both
                    // halves of every pair are saved, so SyncChanges can restore the split
                    // exactly.
                    Box2Hash(amfs.AMLibsAvail, libraries.ListBoxAvailable);
                    Box2Hash(amfs.AMLibsSel, libraries.ListBoxSelected);
                    Box2Hash(amfs.AMColsAvail, columns.ListBoxAvailable);
                    Box2Hash(amfs.AMColsSel, columns.ListBoxSelected);
                    Box2Hash(amfs.AMSearchColsSel, searchFields.ListBoxSelected);
                    Box2Hash(amfs.AMSearchColsAvail, searchFields.ListBoxAvailable);
                    // The colour text is stored as typed. CreateChildControls parses it later
                    // through amfs.parseColor.
                    this.table_color = this.textBox_Color.Text;
                    amfs.ColorTheme = this.table_color;
                    // The drop-down items are the enum names added in SyncChanges, so the selected
                    // text parses back to a tableStyles value. If it throws, for example with no
                    // item selected, the catch runs and no setting below this line is saved. The
                    // hashtables and colour above stay saved.
                    table_styles = (tableStyles)System.Enum.Parse(typeof(tableStyles), ddl_SelectStyle.SelectedItem.Text);
                    amfs.Table_Style = table_styles;
                    this.show_library_links = checkBox_ShowLibraries.Checked;
                    this.filter_library_links = checkBox_FilterLibraries.Checked;

                    this.show_matching_columns = checkBox_ShowMatchingColumns.Checked;
                    this.show_hits_in_columns = checkBox_ShowHitsInColumns.Checked;
                    this.show_search_columns = checkBox_ShowSearchColumns.Checked;
                    this.search_box_above = checkBox_SearchBoxAbove.Checked;

                    this.reverse_alpha = checkBox_ReverseAlpha.Checked;
                    this.use_listboxes = checkBox_UseListBoxes.Checked;
                    this.show_debug = checkBox_ShowDebug.Checked;
                    amfs.ShowLibraryLink = this.show_library_links;
                    amfs.FilterLibraryLink = this.filter_library_links;
                    amfs.SearchBoxAbove = this.search_box_above;
                    amfs.ShowHitsInColumns = show_hits_in_columns;
                    amfs.ShowMatchingColumns = this.show_matching_columns;
                    amfs.ShowSearchColumns = this.show_search_columns;
                    amfs.ReverseAlpha = this.reverse_alpha;
                    amfs.UseListBoxes = this.use_listboxes;
                    amfs.ShowDebug = this.show_debug;
                    // On failure TryParse sets max_vals to 0, so the default is restored here. For
                    // example, "abc" becomes 10, while "-5" parses and is stored as -5, because no
                    // range is checked.
                    if (!int.TryParse(this.textBox_MaxValues.Text, out this.max_vals))
                    {
                        max_vals = 10;
                    }
                    
                    amfs.MaxVals = this.max_vals;
                    // This uses the same pattern as above. Text that does not parse falls back to
                    // 200.
                    if (!int.TryParse(this.textBox_SearchLimit.Text, out this.search_rtn_lim))
                    {
                        search_rtn_lim = 200;
                    }
                    amfs.SearchReturnLimit = this.search_rtn_lim;
                    // This runs after every setting above has been written to amfs, so it sees the
                    // new libraries, columns and limits.
                    amfs.UpdateColumnValues();
                }
            }
            catch (Exception e)
            {
                amfs.Message = amfs.Message + "<br>ApplyChanges: " + e.Message;
                if (e.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e.InnerException.Message;
                }
            }
			// Returns true even when the catch block ran, so the editor zone treats a failed apply
			// as a success. The only sign of failure is the text added to amfs.Message.
			return true;
		}

		/// <summary>
		/// Loads the web part's state into the controls, then adds libraries and search columns
		/// found on the current site that are not already listed.
		/// </summary>
		public override void SyncChanges(){
			this.EnsureChildControls();
			amfs = WebPartToEdit as AMFilteredSearch;
            
            try
            {
                if (amfs != null)
                {
                    // Hash2Box clears each box before filling it. Hashtable enumeration order is
                    // not defined, so items come back in no fixed order unless sorted below.
                    Hash2Box(amfs.AMLibsAvail, libraries.ListBoxAvailable);
                    Hash2Box(amfs.AMLibsSel, libraries.ListBoxSelected);
                    Hash2Box(amfs.AMColsAvail, columns.ListBoxAvailable);
                    Hash2Box(amfs.AMColsSel, columns.ListBoxSelected);
                    Hash2Box(amfs.AMSearchColsSel, searchFields.ListBoxSelected);
                    Hash2Box(amfs.AMSearchColsAvail, searchFields.ListBoxAvailable);
                    table_color = amfs.ColorTheme;
                    table_styles = amfs.Table_Style;

                    show_library_links = amfs.ShowLibraryLink;
                    filter_library_links = amfs.FilterLibraryLink;
                    search_box_above = amfs.SearchBoxAbove;
                    show_hits_in_columns = amfs.ShowHitsInColumns;
                    show_matching_columns = amfs.ShowMatchingColumns;
                    show_search_columns = amfs.ShowSearchColumns;
                    reverse_alpha = amfs.ReverseAlpha;
                    use_listboxes = amfs.UseListBoxes;
                    show_debug = amfs.ShowDebug;
                    max_vals = amfs.MaxVals;
                    search_rtn_lim = amfs.SearchReturnLimit;
                    //Set editor objects
                    textBox_Color.Text = table_color;
                    // The style list is rebuilt from the enum on every sync. Clearing it first
                    // keeps repeated syncs from duplicating names.
                    ddl_SelectStyle.Items.Clear();
                    string[] names = Enum.GetNames(typeof(tableStyles));
                    int selectedIndex = -1;
                    for (int i = 0; i < names.Length; i++)
                    {
                        ListItem li = new ListItem(names[i], names[i]);
                        ddl_SelectStyle.Items.Add(li);
                        // Matches by enum name. If no name matches, selectedIndex stays -1 and the
                        // guard below leaves the drop-down's default selection.
                        if(names[i]==Enum.GetName(typeof(tableStyles), table_styles)){
                            selectedIndex = i;
                        }
                    }
                    if(selectedIndex<ddl_SelectStyle.Items.Count && selectedIndex>-1)
                    ddl_SelectStyle.SelectedIndex=selectedIndex;
                    this.textBox_MaxValues.Text = max_vals.ToString();
                    this.textBox_SearchLimit.Text = search_rtn_lim.ToString();
                    checkBox_ShowLibraries.Checked = show_library_links;
                    checkBox_FilterLibraries.Checked = filter_library_links;
                    checkBox_ShowMatchingColumns.Checked = show_matching_columns;
                    checkBox_ShowHitsInColumns.Checked = show_hits_in_columns;
                    checkBox_ShowSearchColumns.Checked = show_search_columns;
                    checkBox_SearchBoxAbove.Checked = search_box_above;
                    checkBox_ReverseAlpha.Checked = reverse_alpha;
                    checkBox_UseListBoxes.Checked = use_listboxes;
                    checkBox_ShowDebug.Checked = show_debug;
                }
                // The site scan runs outside the amfs check, so the library list is filled even
                // when the edited part is not an AMFilteredSearch.
                SPWeb web = SPContext.Current.Web;
                foreach (SPList myList in web.Lists)
                {
                    // Only visible document libraries that hold at least one item are offered.
                    // Empty or hidden libraries never appear as new choices.
                    if (myList.Hidden == false && myList.BaseType == SPBaseType.DocumentLibrary)
                    {
                        if (myList.ItemCount > 0)
                        {
                            SPUser CurrentUser = SPContext.Current.Web.CurrentUser;

                            // A library is offered only if the current user may view its items, so
                            // different users can see different choices.
                            if (myList.DoesUserHavePermissions(CurrentUser, SPBasePermissions.ViewListItems))
                            {
                                ListItem li = new ListItem(myList.Title, myList.ID.ToString());
                                // ListItem equality compares both text and value, so a library is
                                // skipped only when an item with the same title and ID is already
                                // in either box.
                                if ((!libraries.ListBoxAvailable.Items.Contains(li)) && (!libraries.ListBoxSelected.Items.Contains(li))) 
                                {

                                    libraries.ListBoxAvailable.Items.Add(li);
                                }
                            }
                        }
                    }
                }
                List<string> viewFields = new List<string>();
                foreach (ListItem li in libraries.ListBoxSelected.Items)
                {
                    // Selected library values are list IDs as strings, set where each library item
                    // was created above.
                    Guid lid = new Guid(li.Value);
                    SPList myList = web.Lists.GetList(lid, true);
                    // The candidate search columns come only from the default view's fields. Any
                    // internal name seen in any selected library is collected in viewFields.
                    foreach (string scol in myList.DefaultView.ViewFields)
                    {
                        if (!viewFields.Contains(scol))
                        {
                            viewFields.Add(scol);
                        }
                        // View fields are internal names, so the field is looked up by internal
                        // name rather than by title.
                        SPField the_Col = myList.Fields.GetFieldByInternalName(scol);

                        // Only text, choice, lookup, multi-choice and URL fields can become search
                        // columns. This set differs from the filter-column types in
                        // FillAvailableColumns.
                        if (the_Col.Type == SPFieldType.Text | the_Col.Type == SPFieldType.Choice
                            | the_Col.Type == SPFieldType.Lookup | the_Col.Type == SPFieldType.MultiChoice
                            | the_Col.Type == SPFieldType.URL)
                        {
                            ListItem lii = new ListItem(the_Col.Title, the_Col.InternalName);
                            if ((!searchFields.ListBoxAvailable.Items.Contains(lii)) &&
                                (!searchFields.ListBoxSelected.Items.Contains(lii)))
                            {

                                searchFields.ListBoxAvailable.Items.Add(lii);
                            }
                        }
                    }
                }
                // These calls run once, after the per-library loop, so they prune against the
                // union of all selected libraries' view fields. When no library is selected
                // nothing is pruned.
                if (libraries.ListBoxSelected.Items.Count > 0)
                {
                    // Removes any search column, available or selected, whose internal name is no
                    // longer in a default view of a selected library. Sorting follows so the list
                    // survives the unordered reload from the hashtables.
                    pruneInvalidFields(searchFields.ListBoxAvailable, viewFields);
                    pruneInvalidFields(searchFields.ListBoxSelected, viewFields);
                    SortListBox(searchFields.ListBoxAvailable);
                    SortListBox(searchFields.ListBoxSelected);
                }

            }
            catch (Exception e)
            {
                // This catches failures from the site scan as well, such as an ID that does not
                // parse as a Guid. Those end the scan early and leave the boxes partly filled.
                amfs.Message = amfs.Message + "<br>SyncChanges: " + e.Message;
                if (e.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e.InnerException.Message;
                }
               
            }
        }

		/// <summary>
		/// Moves the highlighted library from available to selected, then adds the filter columns
		/// of every selected library to the available column box.
		/// </summary>
		private void addLib_Click(object sender, ImageClickEventArgs e) {
            try
            {
                ListBox ListBox_Libs_avail = new ListBox();
                ListBox ListBox_Libs_sel = new ListBox();
                // The search stops at the "_avail" box, so the "_sel" box must come earlier in
                // this.Controls. If an ID is not found, the ListBox created above is used instead,
                // and it is not on the page.
                for (int i = 0; i < this.Controls.Count; i++)
                {
                    System.Web.UI.Control c = this.Controls[i];
                    if (c is ListBox && c.ID == "ListBox_Libraries_sel")
                    {
                        ListBox_Libs_sel = (ListBox)c;
                    }
                    else if (c is ListBox && c.ID == "ListBox_Libraries_avail")
                    {
                        ListBox_Libs_avail = (ListBox)c;
                        break;
                    }
                }
                //retrieve the ListItem we clicked.
                if (ListBox_Libs_avail.Items.Count > 0)
                {
                    if (ListBox_Libs_avail.SelectedItem != null)
                    {
                        ListItem item = ListBox_Libs_avail.SelectedItem;
                        ListBox_Libs_avail.Items.Remove(item);
                        ListBox_Libs_sel.Items.Add(item);
                        ListBox_Libs_avail.ClearSelection();
                        ListBox_Libs_sel.ClearSelection();
                    }
                }
                // This runs even when nothing moved. FillAvailableColumns skips titles already
                // listed, so repeated calls add only new columns.
                FillAvailableColumns(ListBox_Libs_sel);
            }
            catch (Exception e2)
            {
                amfs.Message = amfs.Message + "<br>addLib_Click: " + e2.Message;
                if (e2.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e2.InnerException.Message;
                }
            }
		}
        /// <summary>
        /// Moves a highlighted column to the selected box, but only if upDateValues finds it has no
        /// more distinct values than the saved limit. The selected box is then re-sorted and
        /// renumbered.
        /// </summary>
        private void addCol_Click(object sender, ImageClickEventArgs e)
        {
            try
            {
                ListBox ListBox_Cols_avail = new ListBox();
                ListBox ListBox_Cols_sel = new ListBox();
                for (int i = 0; i < this.Controls.Count; i++)
                {
                    System.Web.UI.Control c = this.Controls[i];
                    if (c is ListBox && c.ID == "ListBox_Columns_sel")
                    {
                        ListBox_Cols_sel = (ListBox)c;
                    }
                    else if (c is ListBox && c.ID == "ListBox_Columns_avail")
                    {
                        ListBox_Cols_avail = (ListBox)c;
                        break;
                    }
                }
                //retrieve the ListItem we clicked.
                if (ListBox_Cols_sel != null && ListBox_Cols_avail != null)
                {
                    if (ListBox_Cols_avail.Items.Count > 0)
                    {
                        ListBox_Cols_avail.GetSelectedIndices();

                        if (ListBox_Cols_avail.SelectedItem != null)
                        {
                            ListItem item = ListBox_Cols_avail.SelectedItem;
                            // If the column has too many distinct values, or the check fails, the
                            // item stays in the available box and only the selections are cleared.
                            if (upDateValues(item))
                            {
                                ListBox_Cols_avail.Items.Remove(item);
                                // This keeps everything before the last underscore and appends the
                                // current selected count. For example, "Region_1" added when two
                                // items are selected becomes "Region_2". A value with no
                                // underscore makes Substring throw, which the catch records.
                                string ppre = item.Value.Substring(0, item.Value.LastIndexOf('_'));
                                item.Value = ppre + "_" + ListBox_Cols_sel.Items.Count;
                                ListBox_Cols_sel.Items.Add(item);
                                {
                                    string tmp;
                                    // An exchange sort that looks only at the first character,
                                    // lowercased. For example, ["status","Dept","apple"] becomes
                                    // ["Dept","status","apple"], then ["apple","status","Dept"],
                                    // then ["apple","Dept","status"]. Titles sharing a first
                                    // letter, such as "Date" and "Dept", count as equal.
                                    for (int j = 0; j < ListBox_Cols_sel.Items.Count - 1; j++)
                                    {
                                        for (int m = j; m < ListBox_Cols_sel.Items.Count; m++)
                                        {
                                            char ch1 = ListBox_Cols_sel.Items[j].Text.ToLower().ToCharArray()[0];
                                            char ch2 = ListBox_Cols_sel.Items[m].Text.ToLower().ToCharArray()[0];
                                            if (ch1 > ch2)
                                            {
                                                // The text and value are swapped rather than the
                                                // ListItem objects, so each position keeps its
                                                // object while the pair moves with the title.
                                                tmp = ListBox_Cols_sel.Items[j].Text;
                                                ListBox_Cols_sel.Items[j].Text =
                                                    ListBox_Cols_sel.Items[m].Text;
                                                ListBox_Cols_sel.Items[m].Text = tmp;
                                                tmp = ListBox_Cols_sel.Items[j].Value;
                                                ListBox_Cols_sel.Items[j].Value =
                                                    ListBox_Cols_sel.Items[m].Value;
                                                ListBox_Cols_sel.Items[m].Value = tmp;
                                            }
                                        }
                                    }
                                }
                                // Renumbering after the sort makes each suffix equal the item's
                                // final position.
                                columnListBoxRenumber(ListBox_Cols_sel);
                            }
                            ListBox_Cols_avail.ClearSelection();
                            ListBox_Cols_sel.ClearSelection();
                        }
                    }
                }
            }
            catch (Exception e2)
            {
                amfs.Message = amfs.Message + "<br>addCol_Click: " + e2.Message;
                if (e2.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e2.InnerException.Message;
                }
            }
        }
        /// <summary>
        /// Moves a highlighted search column to the selected box and sorts that box by title,
        /// ignoring case. Unlike columns, no value-count limit applies.
        /// </summary>
        private void addSearchField_Click(object sender, ImageClickEventArgs e)
        {
            try
            {
                ListBox ListBox_Search_Cols_avail = new ListBox();
                ListBox ListBox_Search_Cols_sel = new ListBox();
                for (int i = 0; i < this.Controls.Count; i++)
                {
                    System.Web.UI.Control c = this.Controls[i];
                    if (c is ListBox && c.ID == "ListBox_Search_Columns_sel")
                    {
                        ListBox_Search_Cols_sel = (ListBox)c;
                    }
                    else if (c is ListBox && c.ID == "ListBox_Search_Columns_avail")
                    {
                        ListBox_Search_Cols_avail = (ListBox)c;
                        break;
                    }
                }
                //retrieve the ListItem we clicked.
                if (ListBox_Search_Cols_avail != null && ListBox_Search_Cols_sel != null)
                {
                    if (ListBox_Search_Cols_avail.Items.Count > 0)
                    {
                        ListBox_Search_Cols_avail.GetSelectedIndices();

                        if (ListBox_Search_Cols_avail.SelectedItem != null)
                        {
                            ListItem item = ListBox_Search_Cols_avail.SelectedItem;
                            ListBox_Search_Cols_avail.Items.Remove(item);
                            ListBox_Search_Cols_sel.Items.Add(item);
                            SortListBox(ListBox_Search_Cols_sel);
                            ListBox_Search_Cols_avail.ClearSelection();
                            ListBox_Search_Cols_sel.ClearSelection();
                        }
                    }
                }
            }
            catch (Exception e2)
            {
                amfs.Message = amfs.Message + "<br>addSearchField_Click: " + e2.Message;
                if (e2.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e2.InnerException.Message;
                }
            }
        }
		/// <summary>
		/// Moves a highlighted library back to available, then rebuilds the filter-column boxes
		/// from the libraries still selected.
		/// </summary>
		private void remLib_Click(object sender, ImageClickEventArgs e) {
            try
            {
                ListBox ListBox_Libs_avail = new ListBox();
                ListBox ListBox_Libs_sel = new ListBox();
                for (int i = 0; i < this.Controls.Count; i++)
                {
                    System.Web.UI.Control c = this.Controls[i];
                    if (c is ListBox && c.ID == "ListBox_Libraries_sel")
                    {
                        ListBox_Libs_sel = (ListBox)c;
                    }
                    else if (c is ListBox && c.ID == "ListBox_Libraries_avail")
                    {
                        ListBox_Libs_avail = (ListBox)c;
                        break;
                    }
                }
                //retrieve the ListItem we clicked.
                if (ListBox_Libs_sel.Items.Count > 0)
                {
                    if (ListBox_Libs_sel.SelectedItem != null)
                    {
                        ListItem item = ListBox_Libs_sel.SelectedItem;
                        ListBox_Libs_sel.Items.Remove(item);
                        ListBox_Libs_avail.Items.Add(item);
                        ListBox_Libs_sel.ClearSelection();
                        ListBox_Libs_avail.ClearSelection();
                    }
                }
                // Both column boxes are emptied before the refill, so removing any library drops
                // every selected filter column. Refilled columns land only in the available box.
                columns.ListBoxSelected.Items.Clear();
                columns.ListBoxAvailable.Items.Clear();
                FillAvailableColumns(ListBox_Libs_sel);
            }
            catch (Exception e2)
            {
                amfs.Message = amfs.Message + "<br>remLib_Click" + e2.Message;
                if (e2.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e2.InnerException.Message;
                }
            }
		}
        /// <summary>
        /// Moves a highlighted column back to available and closes the gap in the numbering of the
        /// selected box.
        /// </summary>
        private void remCol_Click(object sender, ImageClickEventArgs e)
        {
            try
            {
                ListBox ListBox_Cols_avail = new ListBox();
                ListBox ListBox_Cols_sel = new ListBox();
                for (int i = 0; i < this.Controls.Count; i++)
                {
                    System.Web.UI.Control c = this.Controls[i];
                    if (c is ListBox && c.ID == "ListBox_Columns_sel")
                    {
                        ListBox_Cols_sel = (ListBox)c;
                    }
                    else if (c is ListBox && c.ID == "ListBox_Columns_avail")
                    {
                        ListBox_Cols_avail = (ListBox)c;
                        break;
                    }
                }
                //retrieve the ListItem we clicked.
                if (ListBox_Cols_sel.Items.Count > 0)
                {
                    if (ListBox_Cols_sel.SelectedItem != null)
                    {
                        ListItem item = ListBox_Cols_sel.SelectedItem;
                        ListBox_Cols_sel.Items.Remove(item);
                        ListBox_Cols_avail.Items.Add(item);
                        ListBox_Cols_sel.ClearSelection();
                        ListBox_Cols_avail.ClearSelection();
                        // For example, selected [A_0, B_1, C_2] with B removed becomes [A_0, C_1].
                        // B goes to the available box still carrying "B_1".
                        columnListBoxRenumber(ListBox_Cols_sel);
                    }
                }
            }
            catch (Exception e2)
            {
                amfs.Message = amfs.Message + "<br>remCol_Click: " + e2.Message;
                if (e2.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e2.InnerException.Message;
                }
            }
        }
        /// <summary>
        /// Rewrites each value's suffix after the last underscore to the item's index. Each value
        /// must contain an underscore, or Substring throws. There is no catch here, so the
        /// exception goes to the caller's handler.
        /// </summary>
        private void columnListBoxRenumber(ListBox lbs)
        {
            int lcount = lbs.Items.Count;
            for (int i = 0; i < lcount; i++)
            {
                ListItem li = lbs.Items[i];
                string ppre = li.Value.Substring(0, li.Value.LastIndexOf('_'));
                li.Value = ppre + "_" + i.ToString();
            }
        }
        /// <summary>
        /// Moves a highlighted search column back to available. The available box is not re-sorted,
        /// so the item lands at the end until the next sync sorts it.
        /// </summary>
        private void remField_Click(object sender, ImageClickEventArgs e)
        {
            try
            {
                ListBox ListBox_Search_Cols_avail = new ListBox();
                ListBox ListBox_Search_Cols_sel = new ListBox();
                for (int i = 0; i < this.Controls.Count; i++)
                {
                    System.Web.UI.Control c = this.Controls[i];
                    if (c is ListBox && c.ID == "ListBox_Search_Columns_sel")
                    {
                        ListBox_Search_Cols_sel = (ListBox)c;
                    }
                    else if (c is ListBox && c.ID == "ListBox_Search_Columns_avail")
                    {
                        ListBox_Search_Cols_avail = (ListBox)c;
                        break;
                    }
                }
                //retrieve the ListItem we clicked.
                if (ListBox_Search_Cols_sel.Items.Count > 0)
                {
                    if (ListBox_Search_Cols_sel.SelectedItem != null)
                    {
                        ListItem item = ListBox_Search_Cols_sel.SelectedItem;
                        ListBox_Search_Cols_sel.Items.Remove(item);
                        ListBox_Search_Cols_avail.Items.Add(item);
                        ListBox_Search_Cols_sel.ClearSelection();
                        ListBox_Search_Cols_avail.ClearSelection();
                    }
                }
            }
            catch (Exception e2)
            {
                amfs.Message = amfs.Message + "<br>remField_Click: " + e2.Message;
                if (e2.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e2.InnerException.Message;
                }
            }
        }
		/// <summary>
		/// Builds the "Search Options" group. Seven inner panels each pair a control with its label
		/// and are followed by a "&lt;br&gt;" literal. The group is added to this.Controls after
		/// the three list-box pairs.
		/// </summary>
		private void AddSearchOptions(){
			if (WebPartToEdit is AMFilteredSearch) {
                amfs = WebPartToEdit as AMFilteredSearch;
			}
            try
            {
                aPanel = new Panel();
                aPanel.GroupingText = "Search Options";
                aPanel.BorderStyle = BorderStyle.None;
                aPanel.BorderWidth = Unit.Pixel(1);
                label_showlibs = new Label();
                label_filterlibs = new Label();
                label_searchBoxAbove = new Label();
                label_showHitsInColumns = new Label();
                label_showSearchColumns = new Label();
                label_showMatches = new Label();
                label_searchlimit = new Label();
                // These labels carry "<br>" inside Text. Label does not encode its text, so the
                // breaks render as HTML line breaks.
                label_showlibs.Text = "Show link to parent library<br>";
                label_filterlibs.Text = "Filter library link by matching column values<br>";
                label_showMatches.Text = "Display matched column filter values<br>";
                label_showHitsInColumns.Text = "Display hits in Search Columns<br>";
                label_showSearchColumns.Text = "Display values for search columns, whether they contain hits or not<br>";
                label_searchBoxAbove.Text = "Show search box above column choices<br>";
                label_searchlimit.Text = "<br>Limit on search items to return";
                int npnl = 7;
                panels = new Panel[npnl];
                for (int i = 0; i < npnl; i++)
                {
                    panels[i] = new Panel();
                    panels[i].BorderStyle = BorderStyle.None;
                    panels[i].BorderWidth = Unit.Pixel(1);
                    // Cases 0–5 are check boxes, each followed by its label. Index 6, the default
                    // case, holds the search-limit text box.
                    switch (i)
                    {
                        case 0:
                            panels[i].Controls.Add(checkBox_ShowLibraries);
                            panels[i].Controls.Add(label_showlibs);
                            break;
                        case 1:
                            panels[i].Controls.Add(checkBox_FilterLibraries);
                            panels[i].Controls.Add(label_filterlibs);
                            break;
                        case 2:
                            panels[i].Controls.Add(checkBox_ShowMatchingColumns);
                            panels[i].Controls.Add(label_showMatches);
                            break;
                        case 3:
                            panels[i].Controls.Add(checkBox_ShowHitsInColumns);
                            panels[i].Controls.Add(label_showHitsInColumns);
                            break;
                        case 4:
                            panels[i].Controls.Add(checkBox_ShowSearchColumns);
                            panels[i].Controls.Add(label_showSearchColumns);
                            break;
                        case 5:
                            panels[i].Controls.Add(checkBox_SearchBoxAbove);
                            panels[i].Controls.Add(label_searchBoxAbove);
                            
                            break;
                        default:
                            panels[i].Controls.Add(textBox_SearchLimit);
                            panels[i].Controls.Add(label_searchlimit);
                            break;
                    }
                    aPanel.Controls.Add(panels[i]);
                    // A new Literal is made for each panel, because one control instance can have
                    // only one parent. The field just holds the latest one.
                    this.endGap = new Literal();
                    endGap.Text = "<br>";
                    aPanel.Controls.Add(endGap);
                }
                this.Controls.Add(aPanel);
            }
            catch (Exception e)
            {
                amfs.Message = amfs.Message + "<br>AddSearchOptions: " + e.Message;
                if (e.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e.InnerException.Message;
                }
            }
		}
        /// <summary>
        /// Builds the "Web Part Display Options" group the same way with six panels. It relies on
        /// amfs having been set earlier, since it does not read WebPartToEdit.
        /// </summary>
        private void AddDisplayOptions()
        {
            try
            {
                aPanel = new Panel();
                aPanel.GroupingText = "Web Part Display Options";
                aPanel.BorderStyle = BorderStyle.None;
                aPanel.BorderWidth = Unit.Pixel(1);
                label_color = new Label();
                label_style = new Label();
                label_reversealpha = new Label();
                label_uselistboxes = new Label();
                label_showDebug = new Label();
                label_maxvals = new Label();
                label_color.Text = "<br>Table Color (use known color <br>string or #FFFFFF format)<br>";
                label_style.Text = "<br>Table Grid Style<br> ";
                label_reversealpha.Text = "Reverse Column Value Sort Order<br>";
                label_uselistboxes.Text = "Use ListBoxes instead of Checkboxes<br>";
                label_showDebug.Text = "Show TextBox for Diagnostic messages<br>";
                label_maxvals.Text = "Maximum number of unique<br>values for each column<br>";
                int npnl = 6;  //How many panels we want
                panels = new Panel[npnl];
                for (int i = 0; i < npnl; i++)
                {
                    panels[i] = new Panel();
                    panels[i].BorderStyle = BorderStyle.None;
                    panels[i].BorderWidth = Unit.Pixel(1);
                    // Here the label comes before its control for the style, colour, max-values
                    // and debug rows, so those captions sit to the left or above. Index 5, the
                    // default case, is the debug check box.
                    switch (i)
                    {
                        case 0:
                            panels[i].Controls.Add(label_style);
                            panels[i].Controls.Add(ddl_SelectStyle); 
                            break;
                        case 1:
                            panels[i].Controls.Add(label_color);
                            panels[i].Controls.Add(textBox_Color); 
                            break;
                        case 2:
                            panels[i].Controls.Add(checkBox_UseListBoxes);
                            panels[i].Controls.Add(label_uselistboxes);
                            break;
                        case 3:
                            panels[i].Controls.Add(checkBox_ReverseAlpha);
                            panels[i].Controls.Add(label_reversealpha);
                            break;
                        case 4:
                            panels[i].Controls.Add(label_maxvals);
                            panels[i].Controls.Add(textBox_MaxValues);
                            break;
                        default:
                            panels[i].Controls.Add(label_showDebug);
                            panels[i].Controls.Add(checkBox_ShowDebug);
                            break;
                    }
                    aPanel.Controls.Add(panels[i]);
                    this.endGap = new Literal();
                    this.endGap.Text = "<br>";
                    aPanel.Controls.Add(endGap);
                }
                this.Controls.Add(aPanel);
            }
            catch (Exception e)
            {
                amfs.Message = amfs.Message + "<br>AddDisplayOptions: " + e.Message;
                if (e.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e.InnerException.Message;
                }
            }
        }
        /// <summary>
        /// Drops every item whose value is not in validFieldList. Items are collected first and
        /// removed afterwards, because removing during the foreach would make the enumerator throw.
        /// </summary>
        private void pruneInvalidFields(ListBox listBox, List<string> validFieldList)
        {
            try
            {
                List<ListItem> fieldsToDelete = new List<ListItem>();
                foreach (ListItem li in listBox.Items)
                {
                    if (!validFieldList.Contains(li.Value))
                    {
                        fieldsToDelete.Add(li);
                    }
                }
                foreach (ListItem li in fieldsToDelete)
                {
                    listBox.Items.Remove(li);
                }
            }
            catch (Exception e)
            {
                amfs.Message = amfs.Message + "<br>PruneInvalidFields: " + e.Message;
                if (e.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e.InnerException.Message;
                }
            }
        }

        /// <summary>
        /// For each library ID in lbs, adds every deletable text, choice, user, date-time or lookup
        /// field to the available column box. Its value is the title plus a counter.
        /// </summary>
        private void FillAvailableColumns(ListBox lbs)
        {
            try
            {
                foreach (ListItem li in lbs.Items)
                {
                    Guid lid = new Guid(li.Value);
                    SPWeb web = SPContext.Current.Web;
                    SPList myList = web.Lists.GetList(lid, false);
                    SPFieldCollection fields = myList.Fields;
                    // The counter restarts at 0 for each library and rises only when a column is
                    // actually added. For example, library A with Dept and Region gives Dept_0 and
                    // Region_1, and library B with Region and Owner then adds only Owner_0.
                    int i = 0;
                    foreach (SPField field in fields)
                    {
                        if (field.CanBeDeleted)
                        {
                            ListItem LI = new ListItem();
                            if (field.Type == SPFieldType.Text ||
                                field.Type == SPFieldType.Choice ||
                                field.Type == SPFieldType.User ||
                                field.Type == SPFieldType.DateTime ||
                                field.Type == SPFieldType.Lookup)
                            {
                                LI.Text = field.Title;
                                LI.Value = field.Title + "_" + i.ToString();
                                // FindByText also blocks a column whose title was already added
                                // from another library, or stands in Selected under any number.
                                // The first library listed therefore decides the value for a
                                // shared column title.
                                if ((columns.ListBoxAvailable.Items.FindByText(LI.Text) == null) &&
                                    (!columns.ListBoxAvailable.Items.Contains(LI)) &&
                                      (columns.ListBoxSelected.Items.FindByText(LI.Text) == null))
                                {
                                    columns.ListBoxAvailable.Items.Add(LI);
                                    ++i;
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                amfs.Message = amfs.Message + "<br>FillAvailableColumns: " + e.Message;
                if (e.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e.InnerException.Message;
                }
            }
        }
        /// <summary>
        /// Sorts in place by text with a culture-aware, case-insensitive compare, in O(n²) time.
        /// For example, ["beta","Alpha"] compares greater than zero, so text and value swap, giving
        /// ["Alpha","beta"]. Empty or one-item boxes are left unchanged.
        /// </summary>
        private static void SortListBox(ListBox lbs)
        {
            {
                string tmp;
                for (int j = 0; j < lbs.Items.Count - 1; j++)
                {

                    //assuming this is the nth time the for has been used,
                    //start this inner for at the n+1 item. In other words,
                    //assuming [0] is associated with [n], and [1] with [n + 1]... 
                    for (int m = j + 1; m < lbs.Items.Count; m++)
                    {
                        int order = string.Compare(
                            lbs.Items[j].Text,
                            lbs.Items[m].Text,
                            System.StringComparison.CurrentCultureIgnoreCase
                            );
                        if (order > 0)
                        {
                            tmp = lbs.Items[j].Text;
                            lbs.Items[j].Text = lbs.Items[m].Text;
                            lbs.Items[m].Text = tmp;
                            tmp = lbs.Items[j].Value;
                            lbs.Items[j].Value = lbs.Items[m].Value;
                            lbs.Items[m].Value = tmp;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Counts the distinct non-null values of the column across all selected libraries. It
        /// returns true while the count stays within amfs.MaxVals, and false once it exceeds it or
        /// on any exception.
        /// </summary>
        private bool upDateValues(ListItem item)
        {
            try
            {
                // The column is looked up by its display title, the item text, not by the numbered
                // value.
                string colName = item.Text;
                bool retVal = true;
                this.max_vals = this.amfs.MaxVals;
                SPWeb web = SPContext.Current.Web;
                List<string> valueList = new List<string>();
                foreach (ListItem lib_li in libraries.ListBoxSelected.Items)
                {
                    Guid lid = new Guid(lib_li.Value);
                    SPList myList = web.Lists.GetList(lid, false);
                    if (myList.Fields.ContainsField(colName))
                    {
                        // Every item in each library is read, so the cost grows with library size
                        // until the limit is passed.
                        foreach (SPListItem lItem in myList.Items)
                        {
                            if (lItem[colName]!=null)
                            {
                                // Values are compared as their ToString text, so two values count
                                // as distinct whenever their text differs.
                                string value = lItem[colName].ToString();
                                if (!valueList.Contains(value))
                                {
                                    valueList.Add(value);
                                }
                            }
                            // With MaxVals 10, the eleventh distinct value makes the count 11,
                            // which is greater than 10. The result becomes false, and both loops
                            // stop without reading further items.
                            if (valueList.Count > this.max_vals)
                            {
                                retVal = false;
                                break;
                            }
                        }
                    }
                    if (!retVal)
                    {
                        break;
                    }
                }
                return retVal;
            }
            catch (Exception e)
            {
                amfs.Message = amfs.Message + "<br>upDateValues: " + e.Message;
                if (e.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e.InnerException.Message;
                }
                return false;
            }
        }
        /// <summary>
        /// Refills the box from the hashtable, using each key as text and its entry as value.
        /// Entries must be strings, or the cast throws and the box is left partly filled.
        /// </summary>
        private void Hash2Box(Hashtable ht, ListBox lb)
        {
            try
            {
                lb.Items.Clear();
                foreach (string key in ht.Keys)
                {
                    ListItem li = new ListItem(key, (string)ht[key]);
                    lb.Items.Add(li);
                }
                lb.ClearSelection();
            }
            catch (Exception e)
            {
                amfs.Message = amfs.Message + "<br>Hash2Box: " + e.Message;
                if (e.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e.InnerException.Message;
                }
            }
        }
        /// <summary>
        /// Clears the passed hashtable and refills it from the box, keyed by item text. Two items
        /// with the same text collapse to one entry holding the later item's value.
        /// </summary>
        private void Box2Hash(Hashtable ht, ListBox lb)
        {
            try
            {
                ht.Clear();
                foreach (ListItem li in lb.Items)
                {
                    ht[li.Text] = li.Value;
                }
            }
            catch (Exception e)
            {
                amfs.Message = amfs.Message + "<br>Box2Hash: " + e.Message;
                if (e.InnerException != null)
                {
                    amfs.Message = amfs.Message + "<br>Inner Exception: " + e.InnerException.Message;
                }
            }
        }
	}
}
