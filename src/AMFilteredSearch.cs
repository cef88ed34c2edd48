/*
 * Renders a filtered document search: the user ticks values in one control per configured list
 * column, may type a full-text term, and gets back documents from the configured libraries whose
 * column values match every ticked column. Shared personalization holds the settings as
 * hashtables: selected libraries map a name to a list GUID string, and selected filter columns map
 * a name to a string ending in "_index". The cached distinct values per column are held there too.
 * CreateChildControls rebuilds that cache through UpdateColumnValues when its size is off, and
 * builds one check box list or multi-select per column. OnPreRender fills those controls and
 * writes CSS into the page head. SearchButton_Click walks every item of each library, optionally
 * runs a search query to merge ranks and summaries, and writes HTML or a grid.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text;
using System.Xml;
using System.Data;
using System.IO;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Office.Server.Search.Query;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
namespace OblaRel.WebParts
{

	/// <summary>
	/// The web part keeps its whole configuration in shared personalized properties, and
	/// CreateEditorParts supplies the editor that sets them. A fixed Guid gives the class a stable
	/// identity.
	/// </summary>
	[Guid("4d88860c-b0a9-471a-b3b0-5c561c6e9833")]
	public class AMFilteredSearch : System.Web.UI.WebControls.WebParts.WebPart
	{
		#region Declarations
		/// <summary>
		/// Default theme color, also put back by OnPreRender and parseColor whenever the theme
		/// string is empty.
		/// </summary>
		private string color_theme = "#86B3EE";
		private bool filter_library_links = true;
		private bool show_matching_columns = true;
		private bool show_hits_in_columns = true;
		private bool show_search_columns = true;
		/// <summary>
		/// Caps how many cached values per column become choices in OnPreRender. Extra values stay
		/// in AMColVals but are not offered.
		/// </summary>
		private int max_vals = 10;
		/// <summary>
		/// Row limit passed to the search query. A result count exactly equal to it adds a "limit
		/// reached" note to _message.
		/// </summary>
		private int search_rtn_limit = 200;
		private Literal brk, spc, mLiteral;
		private Label label_info, label_summary, label_results;
		private SPGridView resultsGrid;
		private Label SearchLabel;
		private Literal brk2;
		/// <summary>
		/// Only one of cbl_array and lbl_array is created, chosen by UseListBoxes. Slot i holds the
		/// control for the column whose configured index suffix is i.
		/// </summary>
		private CheckBoxList[] cbl_array;
		private HtmlSelect[] lbl_array;
		private TextBox textBox_SearchTerm;
		private Button SearchButton;
		private TextBox textBox_Debug;
		private Table myTable;
		private Literal table_start;
		private Literal l_styleBlock;
		private HtmlHead head;
		private Color myColor;
		private AMStyle myStyle;
		private Literal[] tableColSeparators;
		/// <summary>
		/// Lower-cased first path segment, below the web, of each selected library's default view
		/// URL. Search hits whose path starts with one of these are counted as being in a
		/// configured library.
		/// </summary>
		private List<string> libShortUrls;
		/// <summary>
		/// Set from AMColVals.Count in CreateChildControls, which first makes sure that count
		/// equals AMColsSel.Count. So it sizes every per-column array alike.
		/// </summary>
		private int numColumns;
		private string searchTerm = "";
		/// <summary>
		/// Maps a column index, parsed from the suffix of the AMColsSel value, to the column's
		/// display name. It is created empty and filled in OnPreRender and again in the click
		/// handler.
		/// </summary>
		private string[] columnNames;
		/// <summary>
		/// Per control, true when nothing is selected in it. nothingSelected is true only when
		/// every entry here is true.
		/// </summary>
		private bool[] noneSelected;
		private bool nothingSelected;
		/// <summary>
		/// Column name to a small type code: 1 for lookup, 2 for user, 0 for anything else.
		/// UpdateColumnValues fills it and Field2String reads it to turn a raw field value into
		/// matchable text.
		/// </summary>
		private Hashtable fieldTypes = new Hashtable();
		private tableStyles _Style;

		/// <summary>
		/// Warning text shown in red under the controls. Several steps append to it during a
		/// request.
		/// </summary>
		private string _message;
		private string debug_text;
		private bool reverse_alpha;
		private bool show_results_in_grid;
		private bool search_box_above;
		private bool show_library_links;
		private bool use_list_boxes;
		/// <summary>
		/// Libraries the editor may offer, kept beside the selected set below.
		/// </summary>
		private System.Collections.Hashtable am_libs_avail = new System.Collections.Hashtable();
		private System.Collections.Hashtable am_libs_sel = new System.Collections.Hashtable();
		private System.Collections.Hashtable am_cols_avail = new System.Collections.Hashtable();
		private System.Collections.Hashtable am_cols_sel = new System.Collections.Hashtable();
		/// <summary>
		/// Column name to a List&lt;string&gt; of distinct values, already sorted and capped only
		/// at display time.
		/// </summary>
		private System.Collections.Hashtable col_values = new System.Collections.Hashtable();
		private bool show_debug;
		/// <summary>
		/// Search columns are only read for display and ranking by the search term; they never
		/// filter which items match.
		/// </summary>
		private System.Collections.Hashtable am_search_cols_avail = new System.Collections.Hashtable();
		private System.Collections.Hashtable am_search_cols_sel = new System.Collections.Hashtable();

		#endregion
		#region Properties
		[Personalizable(PersonalizationScope.Shared)]
		[WebBrowsable(false)]
		public string ColorTheme
		{ 
			get{ return color_theme;}
			set{color_theme=value;}
		}
		[Personalizable(PersonalizationScope.Shared)]
		[WebBrowsable(false)]
		public Hashtable Field_Types
		{ 
			get{ return fieldTypes;}
			set{fieldTypes=value;}
		}
		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.Shared)]
		public tableStyles Table_Style
		{ 
			get{ return _Style;}
			set{_Style=value;}
		}
		public string Message
		{ 
			get{ return _message;}
			set{_message=value;}
		}
		public string DebugText
		{ 
			get{ return debug_text;}
			set{debug_text=value;}
		}
		[Personalizable(PersonalizationScope.Shared)]
		[WebBrowsable(false)]
		public bool ReverseAlpha
		{ 
			get{ return reverse_alpha;}
			set{reverse_alpha=value;}
		}
		[Personalizable(PersonalizationScope.Shared)]
		[WebBrowsable(false)]
		public bool FilterLibraryLink
		{ 
			get{ return filter_library_links;}
			set{filter_library_links=value;}
		}
		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.Shared)]
		public bool ResultGrid
		{ 
			get{ return show_results_in_grid;}
			set{show_results_in_grid=value;}
		}
		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.Shared)]
		public bool ShowMatchingColumns
		{ 
			get{ return show_matching_columns;}
			set{show_matching_columns=value;}
		}
		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.Shared)]
		public bool ShowHitsInColumns
		{ 
			get{ return show_hits_in_columns;}
			set{show_hits_in_columns=value;}
		}
		[Personalizable(PersonalizationScope.Shared)]
		[WebBrowsable(false)]
		public bool SearchBoxAbove
		{ 
			get{ return search_box_above;}
			set{search_box_above=value;}
		}
		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.Shared)]
		public bool ShowSearchColumns
		{ 
			get{ return show_search_columns;}
			set{show_search_columns=value;}
		}
		[Personalizable(PersonalizationScope.Shared)]
		[WebBrowsable(false)]
		public bool ShowLibraryLink
		{ 
			get{ return show_library_links;}
			set{show_library_links=value;}
		}
		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.Shared)]
		public bool UseListBoxes
		{ 
			get{ return use_list_boxes;}
			set{use_list_boxes=value;}
		}
		/// <summary>
		/// With no scope given, this value is personalized per user, unlike the shared settings
		/// around it.
		/// </summary>
		[WebBrowsable(false)]
		[Personalizable]
		public int MaxVals
		{
			get{ return max_vals;}
			set{max_vals=value;}
		}
		[WebBrowsable(false)]
		[Personalizable]
		public int SearchReturnLimit
		{
			get{ return search_rtn_limit;}
			set{search_rtn_limit=value;}
		}
		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.Shared)]
		public Hashtable AMLibsAvail 
		{ 
			get { return am_libs_avail; } 
			set { am_libs_avail = value; } 
		}
		[Personalizable(PersonalizationScope.Shared)]
		[WebBrowsable(false)]
		public Hashtable AMLibsSel 
		{ 
			get { return am_libs_sel; } 
			// Setting the library selection also recomputes libShortUrls. A failure, such as a
			// list the current user cannot see, is kept in _message rather than stopping the
			// property from being set.
			set { am_libs_sel = value; 
				try{
					populateLibShortUrls();
				}
				catch(Exception e)
				{
					_message = e.Message;
				}
			} 
		}
		[Personalizable(PersonalizationScope.Shared)]
		[WebBrowsable(false)]
		public Hashtable AMColsAvail 
		{ 
			get { return am_cols_avail; } 
			set { am_cols_avail = value; } 
		}
		[Personalizable(PersonalizationScope.Shared)]
		[WebBrowsable(false)]
		public Hashtable AMColsSel 
		{ 
			get { return am_cols_sel; } 
			set { am_cols_sel = value; } 
		}
		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.Shared)]
		public Hashtable AMColVals 
		{ 
			get { return col_values; } 
			set { col_values = value; } 
		}
		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.Shared)]
		public bool ShowDebug 
		{ 
			get { return show_debug; } 
			set { show_debug = value; } 
		}
		[Personalizable(PersonalizationScope.Shared)]
		[WebBrowsable(false)] 
		public Hashtable AMSearchColsAvail 
		{ 
			get { return am_search_cols_avail; } 
			set { am_search_cols_avail = value; } 
		}
		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.Shared)]
		public Hashtable AMSearchColsSel 
		{ 
			get { return am_search_cols_sel; } 
			set { am_search_cols_sel = value; } 
		}

		#endregion
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Cleared at load so that only warnings raised from here on in this request are shown.
			this._message="";			
		}

		#region Constructor
		/// <summary>
		/// These early instances only exist until CreateChildControls replaces them with new ones.
		/// </summary>
		public AMFilteredSearch() 
		{ 
			this.SearchButton= new Button();
			this.textBox_SearchTerm= new TextBox();
			this.searchTerm="";
			this.libShortUrls = new List<string>();
		}
		#endregion
		#region Utilities
		/// <summary>
		/// Child controls are added in render order, and the literals between them carry raw table
		/// markup, so the order of the Add calls decides the HTML layout.
		/// </summary>
		protected override void CreateChildControls()
		{
			brk = new Literal();			
			spc = new Literal();
			mLiteral = new Literal();
			textBox_Debug = new TextBox();
			textBox_Debug.TextMode = TextBoxMode.MultiLine;
			Unit w = new Unit(80.0,UnitType.Em);
			Unit h = new Unit(20.0,UnitType.Em);
			textBox_Debug.Width = w;
			textBox_Debug.Height = h;
			textBox_Debug.Wrap = true;
			// The debug box is always created and added, but is visible only when ShowDebug is on.
			if(this.show_debug)
			{
				textBox_Debug.Visible=true;
			}
			else
			{
				textBox_Debug.Visible=false;
			}
			this.label_summary = new Label();
			this.label_results= new Label();
			this.resultsGrid = new SPGridView();
			resultsGrid.AutoGenerateColumns = false;
			this.brk2 = new Literal();
			this.textBox_SearchTerm= new TextBox();
			this.SearchButton= new Button();
			this.myTable = new Table();
			this.table_start=new Literal();
			
			base.CreateChildControls();
			// The page header is kept so OnPreRender can swap the style block in it on each
			// request.
			head = this.Page.Header;
			l_styleBlock = new Literal();

			// When no library or no filter column is configured, only the info label is added.
			// OnPreRender then puts the setup message in it.
			if(this.am_libs_sel.Count==0 || this.am_cols_sel.Count==0)
			{
				label_info = new Label();	
				this.Controls.Add(label_info);
				return;
			}

			this.Controls.Add(brk);
			// A size mismatch means the cached values are stale, for example after the column
			// selection changed. UpdateColumnValues rebuilds them with one list per selected
			// column.
			if(this.AMColsSel.Count!=this.AMColVals.Count)
			{
				this.UpdateColumnValues();
			}
			// Every later loop assumes one cached list per selected column, so a mismatch that
			// survives the rebuild stops here.
			if(this.AMColsSel.Count!=AMColVals.Count)
			{
				throw new Exception("Error - failed to correctly set column values");
			}
			this.SearchButton.Click += new EventHandler(SearchButton_Click);
			this.SearchLabel= new Label();
			// With the search box above, the button comes before the text box. Below the table,
			// the order is text box, label, then button.
			if(this.search_box_above)
			{
				this.Controls.Add(SearchButton);
				this.Controls.Add(spc);
				this.Controls.Add(textBox_SearchTerm);
				this.Controls.Add(SearchLabel);
			}

			numColumns = AMColVals.Count;
			this.columnNames = new string[this.AMColsSel.Count];

			// table_start opens the table, header row and first cell. Each column control is then
			// followed by a separator literal that closes its cell, so the controls sit side by
			// side in one row.
			this.Controls.Add(table_start);
			this.tableColSeparators = new Literal[this.numColumns];
			if(!this.UseListBoxes)
			{
				this.cbl_array = new CheckBoxList[this.numColumns];
				for(int i = 0 ; i<this.numColumns ; i++)
				{
					this.cbl_array[i] = new CheckBoxList();
					this.Controls.Add(this.cbl_array[i]);
					this.tableColSeparators[i] = new Literal();
					this.Controls.Add(this.tableColSeparators[i]);
				}
			}
			else
			{
				this.lbl_array = new HtmlSelect[this.numColumns];
				for(int i = 0 ; i<this.numColumns ; i++)
				{
					this.lbl_array[i] = new HtmlSelect();
					// Ten rows visible, with several values selectable at once.
					this.lbl_array[i].Size=10;
					this.lbl_array[i].Multiple=true;
					this.Controls.Add(this.lbl_array[i]);
					this.tableColSeparators[i] = new Literal();
					this.Controls.Add(this.tableColSeparators[i]);

				}
			}
			// Search box placed after the column table when it is not configured to sit above.
			if(!this.search_box_above)
			{
				this.Controls.Add(textBox_SearchTerm);
				this.Controls.Add(SearchLabel);
				this.Controls.Add(SearchButton);
			}

			this.Controls.Add(label_summary);
			this.Controls.Add(mLiteral);
			this.Controls.Add(brk2);
			this.Controls.Add(textBox_Debug);
			this.Controls.Add(label_results);
			this.Controls.Add(resultsGrid);
			label_info = new Label();
			this.Controls.Add(label_info);
			
			

		}

		protected override void OnPreRender(System.EventArgs e)
		{
			base.OnPreRender(e);
			
			try
			{
				bool debug = false;
				
				//Whack out any apparatus which we've already added, and replace it
				//since the column selections may have changed, we need to blow away all refs to it in the page head
				try
				{

					// Only the first head control with this ID is removed, then the loop stops. A
					// fresh style block is added further down, so the head carries one copy.
					if(head.HasControls())
					{
						foreach(Control c in head.Controls)
						{
							if(c.ID=="amStyleBlock")
							{
								head.Controls.Remove(c);
								break;
							}
						}
					}
					
				}
				catch(Exception ex)
				{
					throw new Exception("Error removing CSS from header: error message is:"+ex.Message,ex.InnerException);
				}

				try
				{
					//Remove the "QueryScript" link to keep html valid						
					SPFarm farm = SPFarm.Local;
					// Only when the farm build's MinorRevision exceeds this threshold is the query
					// script block with this ID taken out of the head.
					Version currentFarmVersion = farm.BuildVersion;
					int minorBuild = currentFarmVersion.MinorRevision;
					if(minorBuild > 6415)// 6415 being a magic number produced after some trial and error
					{
						//Remove all references to the query script block
						if(head.HasControls())
						{
							foreach(Control c in head.Controls)
							{
								if(c.ID=="amQueryScriptBlock")
								{
									head.Controls.Remove(c);
									break;
								}
							}
						}
					}
				}
				catch(Exception ex)
				{
					throw new Exception("Error removing Query Script block from header: error message is:"+ex.Message,ex.InnerException);
				}
				try
				{
					if(!debug)
					{
						if(color_theme=="")
						{
							color_theme="#86B3EE";	
						}
					
						// A named or "#RRGGBB" theme becomes a Color, and AMStyle builds the style
						// sheet text from it. A non-empty Message from AMStyle is shown to the
						// user.
						myColor = this.parseColor(color_theme);
	
						this.myStyle= new AMStyle(myColor);
						if(myStyle.Message!="")
						{
							this._message = myStyle.Message;
						}
						this.l_styleBlock.Text = myStyle.getStyles();
						this.l_styleBlock.ID = "amStyleBlock";
						head.Controls.Add(l_styleBlock);
					}
				}
				catch(Exception ex)
				{
					throw new Exception("Error inserting CSS in header: error message is:"+ex.Message,ex.InnerException);					
				}
				
				try
				{
					//Set some values in the webpart
					if(this.am_libs_sel.Count==0 || this.am_cols_sel.Count==0)
					{
						// Unconfigured part: the label shows instructions, with a script link that
						// opens the tool pane for this part's ID.
						label_info.Text = "<span style=\"width:100%; color: #FF0000; text-align: center\"><br><br>Web Part not yet configured.<br>Please open \"Modify Shared Web Part\" menu<br>to select libraries to search and columns to choose from<br><br><br>Click <A HREF=javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + this.ID + "');>here</A> to open the web part editor<br><br></span><br>&copy 2009 Jane Doe, <A HREF='http://www.oblarel.example'>OblaRel</A><br>";
					}
					else
					{
						this.spc.Text="&nbsp;";
						// Class names come from the table style's enum name, lower-cased. A style
						// printing as "Grid" gives "amgrid" for tables and check boxes, and
						// "amlbgrid" for list boxes.
						string amclassName = "am"+this.Table_Style.ToString().ToLower();
						string amclass_lb_name = "amlb"+this.Table_Style.ToString().ToLower();
				
						this.brk.Text = "<br>";
		
						StringBuilder sbTable = new StringBuilder();
		
						
						if(this.numColumns>0)
						{
							
							int ints_sofar=0;
							foreach(string colname in AMColsSel.Keys)						
							{
								string val = (string)AMColsSel[colname];
								int n = -1;
								// The index is the text after the last underscore of the stored
								// value. "Status_2" yields 2. A value with no underscore is parsed
								// whole, because LastIndexOf gives -1.
								bool parsedOK = Int32.TryParse(val.Substring(val.LastIndexOf('_')+1),out n);
								if(parsedOK && n <AMColsSel.Count)
								{
									columnNames[n]=colname;
									ints_sofar++;
								}
							}
							
							// Every configured column must yield an index below the column count,
							// or the header row and the controls would not line up.
							if(ints_sofar != AMColsSel.Keys.Count)
							{
								throw new Exception("Error: indexing of columns failed");
							}

							// One header cell per column in index order, then the row of cells
							// that will hold the controls.
							sbTable.AppendLine("<br><TABLE class=\""+amclassName+"\"><TR>");
							for(int j = 0 ; j<ints_sofar;j++)
							{
								sbTable.AppendLine("<TH>&nbsp"+columnNames[j]+"&nbsp</TH>");
							}
							sbTable.AppendLine("</TR><TR valign=\"top\"><TD>&nbsp");
							this.table_start.Text = sbTable.ToString();
		
							for(int j = 0 ; j<ints_sofar;j++)
							{
								string currentColname = columnNames[j];
								// AMColVals comes back from personalization as plain objects, so
								// each entry is type-checked before use.
								if (AMColVals[currentColname] is System.Collections.Generic.List<string>)
								{							
									List<string> vals = AMColVals[currentColname] as System.Collections.Generic.List<string> ;
									int num_items = vals.Count;
									if(num_items>this.MaxVals)
									{
										num_items=this.MaxVals;
									}
									if(!this.UseListBoxes)
									{
										// Items are added only when the control is empty, so a
										// control that already has items is not filled twice.
										if(cbl_array[j].Items.Count==0)
										{
											//A check box shows its text as markup, so the text is encoded; the value, which the search reads, keeps the column value
											for(int i = 0; i < num_items ; i++)
											{
												this.cbl_array[j].Items.Add(new ListItem(SPEncode.HtmlEncode(vals[i]),vals[i]));
											}
										}
										cbl_array[j].CssClass = amclassName;
										cbl_array[j].BorderWidth=new Unit(0);
									}
									else
									{
										if(lbl_array[j].Items.Count==0)
										{
											for(int i = 0; i < num_items ; i++)
											{
												// List box items carry "index_value" as their value
												// and the raw column value as their text. The click
												// handler reads Text for list boxes, but Value for
												// check boxes.
												ListItem lbi = new ListItem(vals[i],i+"_"+vals[i]);
												this.lbl_array[j].Items.Add(lbi);
											}
										}
										lbl_array[j].Attributes.Add("class",amclass_lb_name);
									}
								}
								else
								{
									throw new Exception("Error - hashtable seems to contain wrong type of object");
								}
								// Separators between columns close one cell and open the next, and
								// the last one closes the row and table. With 3 columns,
								// separators 0 and 1 move to the next cell and separator 2 ends
								// the table.
								if(j < numColumns-1)
								{
									tableColSeparators[j].Text="&nbsp</TD><TD>&nbsp";
								}
								else
								{
									tableColSeparators[j].Text="&nbsp</TD></TR></TABLE><BR>";
								}
							}
						}
						// searchTerm is set by the click handler, which runs before pre-render on
						// a postback, so the typed term stays in the box.
						this.textBox_SearchTerm.Text=this.searchTerm;
						Unit wid = new Unit(200);
						this.textBox_SearchTerm.Width = wid;
						this.SearchButton.Text="Search";
						this.SearchLabel.Text=" &larr; Enter search term for full-text search <br><br>";
		
						this.brk2.Text = "<br>";
						label_info.Text = "<br>";
					}
				}
				catch(Exception ex)
				{
					throw new Exception("Error in OnPreRender, msg is "+ex.Message,ex.InnerException);
				}
				// Warnings gathered this request, including ones from the search, are shown in red
				// under the controls.
				if(_message!="")
				{
					mLiteral.Text ="<br><span style=\"width:70%; color: #FF0000; text-align: center\">"+_message+"</span><br>";
				}
				if(show_debug)
				{
					this.textBox_Debug.Text = this.debug_text;
				}
			}
			catch(Exception ex)
			{
				// Any failure above ends here. The info label shows the message in red, plus the
				// inner exception's text when one is attached.
				label_info.ForeColor = System.Drawing.Color.Red;
				if(ex.InnerException!=null)
				{
					label_info.Text = ex.Message+"<br>"+ex.InnerException.ToString();
				}
				else
				{
					label_info.Text = ex.Message;
				}
				if(_message!="")
				{
					mLiteral.Text ="<br><span style=\"width:100%; color: #FF0000; text-align: center\">"+_message+"</span><br>";
				}
			}
		}
		#endregion
		#region EventHandlers
		/// <summary>
		/// Runs on postback, after CreateChildControls has rebuilt the column controls with their
		/// posted selections and before OnPreRender fills the header table.
		/// </summary>
		private void SearchButton_Click(object sender, EventArgs e)
		{
			if(sender is Button)
			{
				try
				{
					//Clear debug, summary and the last search's results and grid
					debug_text="";
					this.label_summary.Text="<hr><br>";
					this.label_results.Text="";
					this.resultsGrid.Columns.Clear();
					// Binding with no columns and no data source empties any grid from an earlier
					// search.
					this.resultsGrid.DataBind();
					this.label_results.ForeColor = System.Drawing.Color.Black;

					StringBuilder resultSB = new StringBuilder();
					// Placeholders: 0 is the document URL, 1 the file name, 2 the hit summary.
					string sTemplate = "<br><A href='{0}' />{1}</A> <BR>{2}<BR>";

					List<string> matching_ItemUrls =new List<string>();
					List<string> matching_FileNames= new List<string>();
					List<List<string>> searchStrings = new List<List<string>>();
					Hashtable MatchedItems = new Hashtable();

					//Get column selections
					if(!this.UseListBoxes)
					{
						this.noneSelected= new bool[this.cbl_array.Length];
						this.nothingSelected = true;//if we make a selection, this will be set to false again, if we do not, then 
						//everything passes through the search filter mechanism.

						for(int i = 0 ; i < cbl_array.Length;i++)
						{
							this.noneSelected[i]=true;//inited to saying that "no items have been selected from checkboxlist[i]"
							for(int j = 0; j<cbl_array[i].Items.Count;j++)
							{
								if(this.cbl_array[i].Items[j].Selected==true)
								{
									this.noneSelected[i]=false;
									this.nothingSelected=false;//ie there are some selections being filtered against
									break;
								}
							}
						}
					}
					else
					{
						this.noneSelected= new bool[this.lbl_array.Length];
						this.nothingSelected = true;//if we make a selection, this will be set to false again, if we do not, then 
						//everything passes through the search filter mechanism.

						for(int i = 0 ; i < lbl_array.Length;i++)
						{
							this.noneSelected[i]=true;//inited to saying that "no items have been selected from checkboxlist[i]"
							for(int j = 0; j<lbl_array[i].Items.Count;j++)
							{
								if(this.lbl_array[i].Items[j].Selected==true)
								{
									this.noneSelected[i]=false;
									this.nothingSelected=false;//ie there are some selections being filtered against
									break;
								}
							}
						}
					}
					// Counts the columns with at least one selection. noneSelected has
					// AMColsSel.Count entries because CreateChildControls made the control count
					// equal to it. Ticks in columns 0 and 2 of 3 give noOfSels = 2.
					int noOfSels = 0;
					for(int i=0; i< this.AMColsSel.Count;i++)
						if(!this.noneSelected[i])
							noOfSels++;

					//Build up a list of all the possible search strings from the combo selections
					
					if(!this.UseListBoxes)
					{

						// searchStrings[j] holds the values ticked in column j, so it lines up
						// with columnNames[j].
						for(int j = 0; j<cbl_array.Length; j++)
						{
							searchStrings.Add(new List<string>());	
							for(int k = 0; k<cbl_array[j].Items.Count;k++)
							{
								if(cbl_array[j].Items[k].Selected)
								{
									searchStrings[j].Add(cbl_array[j].Items[k].Value);
								}
							}
						}
					}
					else
					{
						for(int j = 0; j<lbl_array.Length;j++)
						{
							searchStrings.Add(new List<string>());	
							for(int k = 0; k<lbl_array[j].Items.Count;k++)
							{
								if(lbl_array[j].Items[k].Selected)
								{
									// Text holds the raw column value here, whereas Value carries
									// an index prefix.
									searchStrings[j].Add(lbl_array[j].Items[k].Text);
								}
							}
						}
					}
					//We've now got our filter strings [in each array]
				
					foreach(string colname in AMColsSel.Keys)
					{
						string val = (string)AMColsSel[colname];
						int n = -1;
						bool parsedOK = Int32.TryParse(val.Substring(val.LastIndexOf('_')+1),out n);
						if(parsedOK && n <AMColsSel.Count)
						{
									
							columnNames[n]=colname;
						}
					}
					
					SPWeb web = Microsoft.SharePoint.SPContext.Current.Web;
					
					foreach(string libName in AMLibsSel.Keys)
					{
						// The stored library value is the list GUID as a string. A library the
						// user cannot see comes back null and is skipped.
						Guid libGuid = new Guid((string)AMLibsSel[libName]);
						SPList currentList=getListCurrentUser(libGuid);

						if(currentList != null)
						{
							StringBuilder result = new StringBuilder();
							result.Append("<A href='"+currentList.DefaultViewUrl+"' />"+currentList.Title+"</A>");

							List<string> validCurrentListColumns = new List<string>();
							
							// Only configured columns that exist in this library take part in
							// matching for it.
							for(int i = 0; i<this.columnNames.Length;i++)
							{
								string columnName = columnNames[i];
								if(currentList.Fields.ContainsField(columnName))
									validCurrentListColumns.Add(columnName);
							}

							if(validCurrentListColumns.Count>0)
							{
								// Each item of the library is read and tested. For each of its
								// columns, the item matches when its value, lower-cased, equals
								// one of the lower-cased values ticked for that column.
								foreach(SPListItem item in currentList.Items)
								{
									string searchUrl = item.Url.ToLower();
									//need to find which column/value matches - but can there be more than one per row? No: seeing this as recording
									//a single path through the UI.	
									List<AMMatch> matches = new List<AMMatch>();
									for(int i = 0; i < validCurrentListColumns.Count ; i++)
									{
										List<String> searchVal = new List<string>();
										// Gathers the ticked values for this column name,
										// lower-cased so the comparison ignores case. A column
										// with no ticks gives an empty list and so never matches.
										for(int j = 0; j < this.columnNames.Length ; j++)
										{										
											if(this.columnNames[j] == validCurrentListColumns[i])
											{
												for(int k = 0; k < searchStrings[j].Count ; k++)
												{
													searchVal.Add(searchStrings[j][k].ToLower());
												}
											}
										}
										AMMatch newMatch = new AMMatch();
										if(item[validCurrentListColumns[i]]!=null)
										{
											
											//Treat the field types differently to be able to grab different values - the value of the column may be a lookup or a "user" value
											//though we really only want their status as a string to match against.
											int field_type = (int)fieldTypes[validCurrentListColumns[i]];
											string colvalue = Field2String(validCurrentListColumns[i],field_type,item).ToLower();
											if(searchVal.Contains(colvalue))
											{
												newMatch.FieldName = validCurrentListColumns[i];
												newMatch.FieldValue = colvalue;
												newMatch.ParentLibraryName = currentList.Title;
												newMatch.ParentDefaultViewURL = currentList.DefaultViewUrl;
												newMatch.FieldInternalName = item.Fields.GetField(validCurrentListColumns[i]).InternalName;
												// The value is URL-encoded and then HTML-encoded, so
												// it can go into a library link's query string
												// inside an attribute.
												newMatch.FieldHtmlValue = Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(HttpUtility.UrlEncode(colvalue));
												matches.Add(newMatch);
											}												
										}
									}
									// Each column adds at most one match, so an item qualifies
									// only when every column with ticks matched, or when nothing
									// is ticked at all. Ticks in two columns with an item matching
									// both gives 2 == 2.
									if(matches.Count == noOfSels || nothingSelected)
									{
										AMSearchResult aMatch = new AMSearchResult();
										// Search column values are copied for display and for term
										// ranking. Columns absent from this library, or empty on
										// this item, are left out.
										foreach(string colname in this.AMSearchColsSel.Keys)
										{
											if(currentList.Fields.ContainsField(colname))
											{
												if(item[colname]!=null)
												{

													if(!aMatch.SearchColumnValues.ContainsKey(colname))
													{
															aMatch.SearchColumnValues[colname]=item[colname];								
													}
												}
											}
										}

										aMatch.FileName = item.Name;
										aMatch.Matches = matches;
										// Url is the web URL plus the item's web-relative URL,
										// lower-cased. It is compared later against lower-cased
										// search result URLs.
										aMatch.ParentLib = web.Url+"/"+currentList.RootFolder.Url;
										aMatch.Url = web.Url.ToLower()+"/"+searchUrl.ToLower();
										matching_ItemUrls.Add(searchUrl);
										matching_FileNames.Add(item.Name);
										// With no ticks there are no real matches, so a
										// placeholder match carries the library name and view URL
										// that the library link reads from Matches[0].
										if(nothingSelected)
										{
											AMMatch noFieldMatch = new AMMatch();
											noFieldMatch.FieldName = "<nofield>";
											noFieldMatch.FieldValue = "<noval>";
											noFieldMatch.ParentDefaultViewURL = currentList.DefaultViewUrl;
											noFieldMatch.ParentLibraryName = currentList.Title;
											matches.Add(noFieldMatch);
										}
										aMatch.Matches = matches;
										// Keyed by the lower-cased web-relative item URL. The
										// result loops recover this key from a hit's URL as
										// docShortUrl.
										MatchedItems[searchUrl]=aMatch;
									}
								}
							}
						}
					}//all libs and columns are now appropriately matched
					
					//Next - do the search filtering
					bool filterBySearchString = true;
					//Get the search string
					string term = textBox_SearchTerm.Text;
					// Kept so OnPreRender can put the term back into the text box.
					this.searchTerm = term;
					if(term=="")
					{
						filterBySearchString=false;
					}

					if(filterBySearchString)
					{
						List<AMSearchResult> searchResults = new List<AMSearchResult>();
						string siteRelUrl = web.ServerRelativeUrl;
						string url = web.Url;
						// The first seven characters are dropped, then everything through the next
						// slash. What remains, lower-cased and with a slash added, is the site
						// path, for example "sites/team/". It is cut off the front of hit URLs
						// later.
						string siteShortUrl = url.Substring(7);
						string siteShortUrl2 = (siteShortUrl.Substring(siteShortUrl.IndexOf('/')+1)).ToLower()+"/";
						
						FullTextSqlQuery fullTextSqlQuery = 
							new FullTextSqlQuery(SPContext.Current.Site);
						Microsoft.Office.Server.Search.Query.KeywordQuery keywordQuery = 
							new Microsoft.Office.Server.Search.Query.KeywordQuery(SPContext.Current.Site);
						keywordQuery.ResultTypes= ResultType.RelevantResults;
						
						// Rank the matched items by hits in their search columns before running the search query
						foreach(string key in MatchedItems.Keys)
						{
							AMSearchResult am_s_res = MatchedItems[key] as AMSearchResult;
							am_s_res.Rank=0;
							foreach(string sr_key in am_s_res.SearchColumnValues.Keys)
							{
								if(am_s_res.SearchColumnValues[sr_key].ToString().ToLower().Contains(term.ToLower()))
								{
									am_s_res.Rank+=1000;
								}
							}
							searchResults.Add(am_s_res);
						}
						
						StringBuilder sbFTQuery = new StringBuilder();
						
						sbFTQuery.Append("SELECT url, filename, HitHighlightedSummary, rank FROM SCOPE() WHERE isDocument=1 AND \"scope\"='All Sites' ");
						// Doubling single quotes keeps each value inside its quoted literal in the
						// query text.
						string safeSiteRelUrl = siteRelUrl.Replace("'","''");
						string safeTerm = term.Replace("'","''");
						sbFTQuery.Append("AND contains(url, '"+safeSiteRelUrl+"') AND FREETEXT('"+safeTerm+"')");
						fullTextSqlQuery.QueryText = sbFTQuery.ToString();
						fullTextSqlQuery.ResultTypes= ResultType.RelevantResults;
						fullTextSqlQuery.EnableStemming=false;
						fullTextSqlQuery.TrimDuplicates=false;
						fullTextSqlQuery.RowLimit=search_rtn_limit;

						// The keyword form asks for the term limited to paths under this web's
						// server-relative URL. Its first four properties line up with the SQL
						// query's columns, so both are read by position.
						String query = (term + " AND " + "(Path:\"" + siteRelUrl + "*\")");
						keywordQuery.QueryText=query;
						keywordQuery.SelectProperties.Add("Path");//url
						keywordQuery.SelectProperties.Add("Filename");//filename
						keywordQuery.SelectProperties.Add("HitHighlightedSummary");
						keywordQuery.SelectProperties.Add("Rank");//rank
						keywordQuery.SelectProperties.Add("Title");
						keywordQuery.SelectProperties.Add("ContentClass");
						keywordQuery.SelectProperties.Add("IsDocument");
						keywordQuery.SelectProperties.Add("SiteName");

						// When the setup path lies under the "14" folder, the keyword query is
						// used. Otherwise the full-text SQL query runs.
						string tpath = SPUtility.GetGenericSetupPath("TEMPLATE\\LAYOUTS");

						bool SP2010 = false;
						if(tpath.Contains(@"\Web Server Extensions\14\"))
						{
							SP2010=true;
						}

						ResultTableCollection resultsTableCollection;

						if(SP2010==false)
							resultsTableCollection=fullTextSqlQuery.Execute();
						else
							resultsTableCollection=keywordQuery.Execute();


						ResultTable relevantResults = resultsTableCollection[ResultType.RelevantResults];

						int resultsRowCount = relevantResults.RowCount;
						// Reaching exactly the row limit suggests more hits were cut off, so a
						// note is added to the warnings.
						if(resultsRowCount==this.search_rtn_limit)
						{
							this._message+="<br>Note: Search Return limit reached. You may be missing some search hits<br>";
						}
						if(resultsRowCount>0)
						{
							// Columns are read by position: 0 URL, 1 file name, 2 summary, 3 rank.
							// A rank that does not parse counts as 0.
							while (relevantResults.Read())
							{
								AMSearchResult sResult = new AMSearchResult();
								sResult.Url=relevantResults.GetString(0).ToLower();
								sResult.FileName = relevantResults.GetString(1);
								sResult.HitHighlightedSummary=relevantResults.GetString(2);
								int v;
								bool intParsedOK = Int32.TryParse(relevantResults.GetString(3), out v);
								if(intParsedOK)
								{
									sResult.Rank = v;
								}
								else
								{
									sResult.Rank=0;
								}
								// Only hits whose URL equals an already matched item are merged.
								// Hits outside the filtered set add nothing to searchResults.
								AMSearchResult result = searchResults.Find(delegate(AMSearchResult sr) {return (sr.Url==sResult.Url);});
								
								if(result!=null)
								{
									// Search rank adds to the column hit rank. A matched item with
									// 1000 from its columns and a search rank of 250 ends at 1250.
									result.Rank = result.Rank+sResult.Rank;
									result.HitHighlightedSummary=sResult.HitHighlightedSummary;
									// Same URL but different file name is treated as inconsistent
									// data and stops the search.
									if(result.FileName!=sResult.FileName)
									{
										throw new Exception("Error - filenames appear to differ. <br>Existing fname="+SPEncode.HtmlEncode(result.FileName)+"<br>while search result filename="+SPEncode.HtmlEncode(sResult.FileName)+"<br>");
									}
								}
							}
						}
						// Ordering is decided by the AMSortSearchResult comparer.
						AMSortSearchResult asr = new AMSortSearchResult();
						searchResults.Sort(asr);
						if(this.show_debug)
						{
							StringBuilder sbDbg = new StringBuilder();
							foreach(AMSearchResult sr in searchResults)
							{
								sbDbg.AppendLine("*******************");
								sbDbg.AppendLine(sr.ToString());
							}
							debug_text+=sbDbg.ToString();
						}						
						string summaryMessage="<b>Results</b>";
						if(nothingSelected)
						{
							summaryMessage+=" (no selections made - assuming no filtering)";
						}
						this.label_summary.Text ="<br><hr><br>"+ summaryMessage+"<br><br>";

						// This checks the engine's hit count, not the filtered set, so filtered
						// items are not listed when the search finds nothing.
						if(resultsRowCount==0)
						{
							this.label_results.Text="No documents found";
						}
						else if(!this.show_results_in_grid)
						{
							int found = 0;
							int foundOther = 0;
							bool otherLibRelevant=false;

							foreach(AMSearchResult sr_val in searchResults)
							{
								
								// Items with rank 0 matched neither a search column nor a search
								// hit, so they are left out of the listing.
								if(sr_val.Rank>0)
								{
									string docHighlight = sr_val.HitHighlightedSummary;
									// The formatted highlight is used when it is not empty.
									// Otherwise the engine's own summary is shown.
									string docFormattedHighlight = sr_val.FormattedHitHighlight(term);
									if(docFormattedHighlight=="")
									{
										docFormattedHighlight=docHighlight;
									}
									string docUrl = sr_val.Url.ToLower();
									// Cutting the site path off the URL gives the web-relative
									// item URL, and its first segment is the library. With site
									// path "sites/team/", a hit under "sites/team/docs/a.docx"
									// yields "docs/a.docx" and library "docs".
									string docShortUrl = docUrl.Substring(docUrl.IndexOf(siteShortUrl2)+siteShortUrl2.Length);
									string libShortUrl = docShortUrl.Substring(0,docShortUrl.IndexOf('/'));
									if(libShortUrls.Contains(libShortUrl))
									{
										otherLibRelevant=true;
									}
									else
									{
										otherLibRelevant=false;
									}

									// The web-relative URL is the MatchedItems key. An entry whose
									// match count falls short of the ticked columns is counted in
									// foundOther rather than listed.
									if(MatchedItems.ContainsKey(docShortUrl))
									{
										AMSearchResult am_s_res = MatchedItems[docShortUrl] as AMSearchResult;
										List<AMMatch> am_matches = am_s_res.Matches;
										if(am_matches.Count==noOfSels || nothingSelected)
										{
											resultSB.AppendFormat(sTemplate,SPEncode.HtmlEncode(sr_val.Url),SPEncode.HtmlEncode(sr_val.FileName),docFormattedHighlight);
											
											string matchStrNV = "";
											
											string matchStrVal = "?";
											string matchStrHits = "";
											int numFilteringFields =0;
											// Matches are stored in column order, so walking the
											// ticked columns in index order pairs each with its
											// match. Ticks in columns 0 and 2 build
											// "?FilterField1=<col0>&FilterValue1=<v0>&FilterField2=<col2>&FilterValue2=<v2>".
											for(int i = 0 ; i < this.AMColsSel.Count; i++)
											{
												if(!noneSelected[i])
												{

													matchStrNV += "<b>"+SPEncode.HtmlEncode(am_matches[numFilteringFields].FieldName)+"</b> : "+SPEncode.HtmlEncode(am_matches[numFilteringFields].FieldValue)+"<br>";
													int realNum = numFilteringFields+1;//Filtered Search WP is 1-based
													if(numFilteringFields>0)
														matchStrVal+="&";
													matchStrVal+="FilterField"+realNum+"="+am_matches[numFilteringFields].FieldInternalName+"&FilterValue"+realNum+"="+am_matches[numFilteringFields].FieldHtmlValue;
													numFilteringFields++;
												}
											}
											foreach(string mkey in sr_val.SearchColumnValues.Keys)
											{
												
												string v = sr_val.SearchColumnValues[mkey].ToString();
												string v2 = v.ToLower();
												string searchTerm2 = term.ToLower();
												string hitText = "";
												if(show_search_columns)
												{
													hitText = SPEncode.HtmlEncode(v)+"<br>";
												}
												// The first case-insensitive occurrence of the term
												// is bolded. "Project Alpha" with term "alpha" gives
												// index 8, so the text splits into "Project ",
												// "Alpha" and "", and the result is "Project
												// <b>Alpha</b>".
												if(v2.Contains(searchTerm2))
												{
													int ind = v.IndexOf(term,StringComparison.CurrentCultureIgnoreCase);
													int oLen = v.Length;
													int termLen= term.Length;
													string firsthalf = v.Substring(0,ind);
													string match_ = v.Substring(ind,termLen);
													string secondhalf = v.Substring(ind+termLen,oLen-(termLen+ind));
													hitText=SPEncode.HtmlEncode(firsthalf)+"<b>"+SPEncode.HtmlEncode(match_)+"</b>"+SPEncode.HtmlEncode(secondhalf)+"<br>";
												}
												if(hitText!="")
												{
													matchStrHits+=SPEncode.HtmlEncode(mkey)+": "+hitText;
												}
											}
											
											// The library link carries the filter query string
											// only when filtered links are on and something was
											// ticked. Otherwise it opens the plain default view.
											if(show_library_links)
											{
												if(FilterLibraryLink && !nothingSelected)
													resultSB.Append("In library <A href='"+am_matches[0].ParentDefaultViewURL+matchStrVal+"'>"+SPEncode.HtmlEncode(am_matches[0].ParentLibraryName)+"</A><br>");
											
												else
													resultSB.Append("In library <A href='"+am_matches[0].ParentDefaultViewURL+"'>"+SPEncode.HtmlEncode(am_matches[0].ParentLibraryName)+"</A><br>");
											}

											if(this.show_matching_columns)
												resultSB.Append(matchStrNV);
											// Search column lines are added when either hit
											// display or search column display is on. hitText
											// stays empty when neither applies.
											if(this.show_hits_in_columns || show_search_columns)
											   resultSB.Append(matchStrHits);
											found++;
										}
										else
										{
											foundOther++;
										}
									}
									else if(otherLibRelevant==true)
									{
										foundOther++;
									}
								}
							}

							string otherResultsExtra = "";
							// Hits neither listed nor counted in foundOther are reported as coming
							// from other libraries. Ten hits with 4 found and 3 other gives "(3 in
							// libraries other than those specified in settings)".
							if(resultsRowCount>(found+foundOther))
							{
								int otherLibSearchResults = resultsRowCount-(found+foundOther);
								otherResultsExtra = " ("+otherLibSearchResults+" in libraries other than those specified in settings)";
							}

							string docCount = resultsRowCount+" Documents found";
							if(resultsRowCount==1)
							{
								docCount = "One document found";
							}
							else if(resultsRowCount==0)
							{
								docCount="No documents found";
							}
							// Wording follows the counts. One hit that matched reads "One document
							// found on this site, which matched your selections".
							string docFound =" of which "+found+" matched";
							if(resultsRowCount==found)
							{

								docFound=" all of which matched";
								if(resultsRowCount==1)
								{
									docFound=" which matched";
								}
							}
							if(found==0)
							{
								docFound=" none of which matched";
								if(resultsRowCount==1)
								{
									docFound=" which did not match";
								}
							}
							this.label_summary.Text += docCount +" on this site"+otherResultsExtra+","+docFound+" your selections<br>";

							this.label_results.Text = resultSB.ToString();
						}
						else
						{
							DataTable myTab = new DataTable();
							//The results above have been read through, so the grid loads a fresh run of the same query
							myTab.Load((SP2010==false ? fullTextSqlQuery.Execute() : keywordQuery.Execute())[ResultType.RelevantResults]);

							int numResults = myTab.Rows.Count;
							int numCols = myTab.Columns.Count;

							string fname = "";
							string fhighlight = "";
							for(int i = 0; i<numResults;i++)
							{
								DataRow row = myTab.Rows[i];
								object[] rowobj  = row.ItemArray;
								for(int j = 0 ; j<numCols ; j++)
								{
									DataColumn col = myTab.Columns[j];
									string colname = col.ColumnName;
									if(colname=="URL")
									{
										fname = rowobj[j].ToString().ToLower();

										string docShortUrl = fname.Substring(fname.IndexOf(siteShortUrl2)+siteShortUrl2.Length);
										string libShortUrl = docShortUrl.Substring(0,docShortUrl.IndexOf('/'));
									}
									else if(colname=="FILENAME")
									{
									}
									else if(colname=="HITHIGHLIGHTEDSUMMARY")
									{
										fhighlight=rowobj[j].ToString();
										highlightText(fhighlight,term);
									}
									else if(colname=="RANK")
									{
									}

								}

							}

							//Simple display - dump into grid and show;
							foreach(DataColumn dcol in myTab.Columns)
							{
								// One bound column per result column, each headed by the column's
								// own name.
								SPBoundField sbfield = new SPBoundField();
								sbfield.HeaderText = dcol.ColumnName;
								sbfield.DataField = dcol.ColumnName;
								this.resultsGrid.Columns.Add(sbfield);
							}
							resultsGrid.DataSource=myTab;
							this.resultsGrid.DataBind();

							resultsGrid.Height=20;
							resultsGrid.AllowFiltering=true;
						}
					}//end if(filterBySearchString)
					else if (nothingSelected==false)
					{

						// Without a term, every item in MatchedItems whose match count equals the
						// number of ticked columns is listed. There is no ranking.
						string sTemplate2 = "<br><br><A href='{0}' />{1}</A><br>";
						this.label_summary.Text ="<hr><br>No search string entered - returning all matching documents<br>";
						foreach(string key in MatchedItems.Keys)
						{
							//Debug purposes: 
							if(!(MatchedItems[key] is AMSearchResult))
							{
								throw new Exception("Error - matching_ItemUrls is the wrong type!!");
							}
							AMSearchResult sr = MatchedItems[key] as AMSearchResult;
							if(show_debug)
							{
								StringBuilder sbDbg = new StringBuilder();
								sbDbg.AppendLine("*******************");
								sbDbg.AppendLine(sr.ToString());
								debug_text+=sbDbg.ToString();
							}	
							List<AMMatch> am_matches2 = sr.Matches;
							int num_en = 0;
							if(am_matches2!=null)
								num_en = am_matches2.Count;
							if(num_en==noOfSels)
							{
								string fullHostPageUrl = web.Url;
								// The key is web-relative, so a slash is made sure of between the
								// web URL and the key.
								if(fullHostPageUrl[fullHostPageUrl.Length-1]!='/')
									fullHostPageUrl+="/";

								string fullListItemUrl = fullHostPageUrl + key;

								string itemName = sr.FileName;
								resultSB.AppendFormat(sTemplate2,SPEncode.HtmlEncode(fullListItemUrl),SPEncode.HtmlEncode(itemName));

								string matchStrNV = "";
								
								string matchStrVal = "?";
								int numFilteringFields =0;
								for(int i = 0 ; i < this.AMColsSel.Count; i++)
								{
									if(!noneSelected[i])
									{

										matchStrNV += "<b>"+SPEncode.HtmlEncode(am_matches2[numFilteringFields].FieldName)+"</b> : "+SPEncode.HtmlEncode(am_matches2[numFilteringFields].FieldValue)+"<br>";
										int realNum = numFilteringFields+1;//Filtered Search WP is 1-based
										if(numFilteringFields>0)
											matchStrVal+="&";
										matchStrVal+="FilterField"+realNum+"="+am_matches2[numFilteringFields].FieldInternalName+"&FilterValue"+realNum+"="+am_matches2[numFilteringFields].FieldHtmlValue;
										numFilteringFields++;
									}
								}

								if(show_library_links)
								{
									// Same library link rule as in the search branch, with matches
									// read in column order.
									if(FilterLibraryLink && !nothingSelected)
										resultSB.Append( "In library <A href='"+am_matches2[0].ParentDefaultViewURL+matchStrVal+"'>"+SPEncode.HtmlEncode(am_matches2[0].ParentLibraryName)+"</A><br>");
										
									else
										resultSB.Append( "In library <A href='"+am_matches2[0].ParentDefaultViewURL+"'>"+SPEncode.HtmlEncode(am_matches2[0].ParentLibraryName)+"</A><br>");
								}

								resultSB.Append(matchStrNV);
								if(show_search_columns)
								{
									foreach(string srKey in sr.SearchColumnValues.Keys)
									{
										string v = sr.SearchColumnValues[srKey].ToString();
										resultSB.Append(SPEncode.HtmlEncode(srKey)+": "+SPEncode.HtmlEncode(v ?? "")+"<br>");
									}
								}
								
							}
						}//end for
						this.label_results.Text = resultSB.ToString();
						
					}
					else
					{
						// With no term and no ticks there is nothing to filter on, so no items are
						// listed.
						this.label_summary.Text ="<hr><br>No columns selected and no search term given - nothing to do<br>";
						this.label_results.Text="";
					}
					//In all cases, add a line for visual integrity
					Label lline = new Label();
					lline.Text="<BR><hr><BR>";
					this.Controls.Add(lline);
				}
				catch(Exception ex)
				{
					// Errors are shown in red in the results label, with source and stack trace
					// for the exception and for its inner exception.
					this.label_results.ForeColor = System.Drawing.Color.Red;
					this.label_results.Text = "SearchButton_Click: "+ex.Message+"<br>";
					if(ex.Source!=null)
						this.label_results.Text += "Source: "+ ex.Source+"<br>";
					if(ex.StackTrace!=null)
						this.label_results.Text+="StackTrace: "+ex.StackTrace+"<br>";

					if(ex.InnerException!=null)
					{
						Exception ie = ex.InnerException;
						this.label_results.Text+="InnerException:<br>"+ ie.Message +"<br>";
						if(ie.Source!=null)
							this.label_results.Text += "Source: "+ ie.Source+"<br>";
						if(ie.StackTrace!=null)
							this.label_results.Text+="StackTrace: "+ie.StackTrace+"<br>";
					}
				}

			}
		}
		#endregion
		#region Functions

		/// <summary>
		/// Accepts "#RRGGBB" or a KnownColor name, ignoring case. "#86B3EE" gives red 134, green
		/// 179 and blue 238. A name not found gives white, and a "#" string shorter than seven
		/// characters fails in Substring.
		/// </summary>
		internal Color parseColor(string color_theme)
		{
			try
			{
				Color retColor = Color.FromKnownColor(KnownColor.White);
				if (color_theme.Length==0)
					color_theme="#86B3EE";
				if(color_theme[0]=='#')
				{
					try
					{
						int red = Int32.Parse(color_theme.Substring(1,2),System.Globalization.NumberStyles.HexNumber);
						int green = Int32.Parse(color_theme.Substring(3,2),System.Globalization.NumberStyles.HexNumber);
						int blue = Int32.Parse(color_theme.Substring(5,2),System.Globalization.NumberStyles.HexNumber);
							
						retColor = Color.FromArgb(red,green,blue);
					}
					catch(Exception ex)
					{
						throw new Exception("Error in color format: "+ex.Message);							
					}
				}
				else
				{
					// Names and values of KnownColor come back in matching order, so index i of
					// one pairs with index i of the other.
					string[] names = Enum.GetNames(typeof(KnownColor));
					Array values = Enum.GetValues(typeof(KnownColor));
					KnownColor[] knowncolors = new KnownColor[names.Length];
					Array.Copy(values,knowncolors,values.Length);
					
					for(int i = 0; i < names.Length;i++)
					{
						if(names[i].ToLower()==color_theme.ToLower())
						{
							retColor=Color.FromKnownColor(knowncolors[i]);
							break;
						}							
					}
				}

				return(retColor);
			}
			catch(Exception ex)
			{
				if(ex.InnerException!=null)
					throw new Exception("parseColor: "+ex.Message,ex.InnerException);
				throw new Exception("parseColor: "+ex.Message);
			}
		}
		/// <summary>
		/// Scans the web's lists for the GUID, with the collection set to lists for the current
		/// user. It returns null when none matches.
		/// </summary>
		private SPList getListCurrentUser(Guid libGuid)
		{
			try
			{
				SPWeb web = SPContext.Current.Web;
				web.Lists.ListsForCurrentUser = true;
				SPListCollection listColl = web.Lists;
				foreach(SPList list in listColl)
				{
					if(list.ID == libGuid)
					{
						return list;
					}			
				}
			}
			catch(Exception e)
			{
				throw new Exception("getListCurrentUser: "+e.Message,e.InnerException);
			}
			return null;
		}
		/// <summary>
		/// Rebuilds libShortUrls from the selected libraries. For ParentWebUrl "/sites/team", 12
		/// characters are skipped, one extra for the missing trailing slash. A default view URL of
		/// "/sites/team/Shared Documents/Forms/AllItems.aspx" then gives "shared documents".
		/// </summary>
		private void populateLibShortUrls()
		{
			try{
				this.libShortUrls.Clear();
				foreach(string libName in am_libs_sel.Keys)
				{
					Guid libGuid = new Guid((string)AMLibsSel[libName]);
					try{
						SPList list = this.getListCurrentUser(libGuid);
						if(list!=null)
						{
							string defUrl = list.DefaultViewUrl;
							string rootFolderUrl = list.ParentWebUrl;
							int nUrlSkips = rootFolderUrl.Length;
							// When the web URL already ends in a slash, as the root "/" does, no
							// extra character is skipped.
							if(rootFolderUrl.LastIndexOf('/')!=rootFolderUrl.Length-1)
							{
								nUrlSkips++;
							}
							string rest = defUrl.Substring(nUrlSkips);
							string libShortUrl = rest.Substring(0,rest.IndexOf('/')).ToLower();
							libShortUrls.Add(libShortUrl);
						}
						else
						{
							// A configured library the user cannot see aborts the whole rebuild,
							// and the caller sees this message.
							throw new Exception("You do not have permissions on one or more lists configured for this web part");
						}
					}
					catch(Exception ex)
					{
						throw new Exception("Error: "+ex.Message,ex.InnerException);
					}
				}
			}
			catch(Exception e)
			{
				throw new Exception("populateLibShortUrls: "+e.Message,e.InnerException);
			}
		}

		/// <summary>
		/// Rebuilds the distinct values per filter column from every visible selected library. It
		/// also records field type codes for filter and search columns, then forces the control
		/// tree to be rebuilt so the controls match the new values.
		/// </summary>
		internal void UpdateColumnValues()
		{
			try
			{
				// Clearing first means values from a library that was removed, or is no longer
				// visible, drop out.
				this.AMColVals.Clear();
				//Each selected column gets its list, even where no library the user may view has items
				foreach(string colName in this.AMColsSel.Keys)
					AMColVals[colName]=new System.Collections.Generic.List<string>();
				foreach(string libName in AMLibsSel.Keys)
				{
					Guid libGuid = new Guid((string)AMLibsSel[libName]);
					SPList list = this.getListCurrentUser(libGuid);
					if(list != null)
					{
						if(this.show_debug)
						{
							string sschema = list.Fields.SchemaXml;
							this.debug_text = FormatXml(sschema);
						}
						List<string> validCols = new List<string>();
						foreach(string colName in AMColsSel.Keys)
						{
							if(!validCols.Contains(colName))
								validCols.Add(colName);
						}

						foreach(string colName in this.AMSearchColsSel.Keys)
						{
							if(!validCols.Contains(colName))
								validCols.Add(colName);
						}
						// A column's type code is taken from the first library that has the
						// column, and is not overwritten by later libraries.
						foreach(string colName in validCols)
						{
							if(!this.fieldTypes.Contains(colName) && list.Fields.ContainsField(colName))
							{
								SPField f = list.Fields[colName];
								int f_type = 0;
								if(f.Type == SPFieldType.Lookup)
								{
									f_type=1;
								}
								else if(f.Type==SPFieldType.User)
								{
									f_type=2;
								}
								fieldTypes[colName]=f_type;
							}
						}
						// Values are added case-insensitively through addFieldValueIfNew and
						// re-sorted after each item. With ReverseAlpha the sorted list is
						// reversed, so the final order is descending.
						foreach(SPListItem currentItem in list.Items)
						{
							foreach(string colName in this.AMColsSel.Keys)
							{
								if(this.AMColVals[colName]==null)
								{
									AMColVals[colName]=new System.Collections.Generic.List<string>();
								}
								if(list.Fields.ContainsField(colName))
								{
									if(currentItem[colName]!=null)
									{
										int field_type = (int)fieldTypes[colName];
										string colValue = Field2String(colName,field_type, currentItem);
										addFieldValueIfNew(colName,colValue);
									}
								}
								List<string> lvals = (this.AMColVals[colName] as List<string>);
								lvals.Sort();
								List<string> rvals = new List<string>();
								for(int i = lvals.Count -1 ; i>=0 ; i--)
								{
									rvals.Add(lvals[i]);
								}
								if(this.reverse_alpha)
								{
									AMColVals[colName] = rvals;
								}
								else
								{
									AMColVals[colName] = lvals;
								}
							}
						}
					}
				}
				//We need to reconstruct the control tree at this point if we've updated the checkbox values.
				//Called from CreateChildControls itself, the tree is still being built and is left to it.
				this.ChildControlsCreated=false;
				this.EnsureChildControls();
			}
			catch(Exception e)
			{
				throw new Exception("UpdateColumnValues: "+e.Message,e.InnerException);
			}
		}

		/// <summary>
		/// Adds a value unless a case-insensitive equal is already there. On a case-only
		/// difference, the spelling with the higher score is kept.
		/// </summary>
		private void addFieldValueIfNew(string field, string val)
		{
			try
			{
				bool found = false;
				List<string> fv = (AMColVals[field] as System.Collections.Generic.List<string>);
				int initNum = fv.Count;
				
				for(int i = 0 ; i < fv.Count ; i++)
				{
					string s = fv[i];
					string val2=val.ToLower();
					if(s.ToLower()==val2)
					{
						//Found a match
						{
							found=true;
							if(val!=s)
							{
								// The score is the length minus the characters from 'A' to '[', so
								// it counts the characters that are not capitals. All lower-case
								// scores 0 and all upper-case scores 1.
								int valLenWithLetters	= val.Length;
								int sLenWithLetters		= s.Length;
								char[] newValChars = val.ToCharArray();
								char[] prevValChars = s.ToCharArray();
												
								for(int j = 0 ; j < val.Length; j++)
								{
									if(newValChars[j]>='A' && newValChars[j]<='['){valLenWithLetters--;}
									if(prevValChars[j]>='A' && prevValChars[j]<='['){sLenWithLetters--;}
								}
										
								if(val==val.ToLower())
								{
									valLenWithLetters=0;
								}
								else if(val==val.ToUpper())
								{
									valLenWithLetters=1;
								}
										
								if(s==s.ToLower())
								{
									sLenWithLetters=0;
								}
								else if(s==s.ToUpper())
								{
									sLenWithLetters=1;
								}
										
								// Existing "Open" scores 3 against new "open" at 0, so "Open"
								// stays. Existing "open" at 0 against new "OPEN" at 1 is replaced
								// by "OPEN".
								if(valLenWithLetters>sLenWithLetters)
								{
									fv.RemoveAt(i);
									fv.Insert(i,val);
									if(fv.Count!=initNum)
									{
										throw new Exception("list of column values has changed size");
									}
									AMColVals[field]=fv;
								}

							}
						}
					}
				}
				// A value with no case-insensitive equal is appended. Sorting happens in
				// UpdateColumnValues.
				if(!found)
				{
					(AMColVals[field] as System.Collections.Generic.List<string>).Add(val);
				}
			}
			catch(Exception e)
			{
				throw new Exception("addFieldValueIfNew: "+e.Message,e.InnerException);
			}
		}
		/// <summary>
		/// Turns an item's field into matchable text using the type code from fieldTypes. The item
		/// must hold a non-null value for the column, since ToString is called on it at once.
		/// </summary>
		private string Field2String(string col, int fieldType,SPListItem item)
		{
			try
			{
				string colValue = item[col].ToString();
				char[] mychar = {'#'};
				if(fieldType==1)
				{
					// A lookup value has the form "id;#text". Splitting on '#' and taking the
					// second part turns "3;#Finance" into "Finance".
					colValue = colValue.Split(mychar)[1];
				}
				else if(fieldType==2)
				{
					// A user field is parsed into a user value, and the user's display name is
					// used. When no user resolves, the literal text "null" is returned.
					SPFieldUserValue userval = new SPFieldUserValue(item.Web,item[col] as string);
					if(userval.User!=null)
					{
						colValue=userval.User.Name;
					}
					else
					{
						colValue="null";
					}
				}
				// A value equal to its column name, ignoring case, adds a warning but is still
				// returned.
				if(col.ToLower()==colValue.ToLower())
				{
					//Hold it right there. if the value now matches exactly against the column name
					//it's worth alerting a programmer that there is a list scheme issue.
					this._message+="<br>Warning: - column value found equal to column name. Please check if this is correct or indicative of a bug<br>";
					
				}
				return (colValue);
			}
			catch(Exception ex)
			{
				if(ex.InnerException!=null)
				{
					throw new Exception("Field2String: "+ex.Message,ex.InnerException);
				}
				else
				{
					throw new Exception("Field2String: "+ex.Message);
				}
			}
		}

		#region FormatXmlFunction
		/// <summary>
		/// Reformats XML with indentation for the debug box. With the resolver set to null, no
		/// external resources are fetched while loading.
		/// </summary>
		private string FormatXml(string sUnformattedXml)
		{

			XmlDocument xd = new XmlDocument();
			xd.XmlResolver = null;
			xd.LoadXml(sUnformattedXml);

			StringBuilder sb = new StringBuilder();
			StringWriter sw = new StringWriter(sb);
			XmlTextWriter xtw = null;
			try
			{
				xtw = new XmlTextWriter(sw);
				xtw.Formatting = Formatting.Indented;
				xd.WriteTo(xtw);
			}
			finally
			{
				if (xtw != null)
					xtw.Close();
			}
			return sb.ToString();
		}
		#endregion
		#region Searchrelatedjunk
		/// <summary>
		/// Collects each distinct case spelling of the query found in the text, then bolds every
		/// occurrence of each. "Alpha and alpha" with query "alpha" bolds both words and adds
		/// "&lt;br&gt;". With no occurrence, an empty string comes back.
		/// </summary>
		private string highlightText(string foundText, string query)
		{
			try
			{
				string retString="";
				int foundLength = foundText.Length;
				int queryLength = query.Length;
				List<string> tmpStrings = new List<string>();
				// A match cannot start in the last queryLength-1 characters, so the loop stops at
				// foundLength-queryLength.
				for(int i = 0; i<=foundLength-queryLength; i++)//we can ignore the last queryLength-1 chars
				{
					string substr = foundText.Substring(i,queryLength);
					//search for duplicates - an issue in SP 2010
					if(substr.ToLower()==query.ToLower() )
					{
						if(!tmpStrings.Contains(substr))
							tmpStrings.Add(substr);
					}
				}
				foreach( string ts in tmpStrings)
				{
					string replacedStr = "<b>"+ts+"</b>";
					retString =foundText.Replace(ts,replacedStr);
					foundText = retString;
				}
				if(tmpStrings.Count>0)
				{
					return foundText+"<br>";
				}

				return retString;
			}
			catch(Exception e)
			{
				throw new Exception("highlightText: "+e.Message,e.InnerException);
			}
		}
		#endregion
		#endregion

		/// <summary>
		/// Supplies the single editor part, built with this part's ID, that edits the shared
		/// library and column settings.
		/// </summary>
		public override EditorPartCollection CreateEditorParts()
		{
			try
			{
				System.Collections.Generic.List<EditorPart> editorParts = new System.Collections.Generic.List<EditorPart>();
				EditorPart amed = new AMFilteredSearchEditor(this.ID);
				amed.Title = "Filtered Search Web Part";
				amed.Description = "Select libraries to include in search, and column names to restrict results by";
				editorParts.Add(amed);
				return (new EditorPartCollection(editorParts));
			}
			catch(Exception e)
			{
				throw new Exception("CreateEditorParts: "+e.Message,e.InnerException);
			}
		}
		/// <summary>
		/// The editor works directly on this instance.
		/// </summary>
		public override object WebBrowsableObject { get { return this; } }

	}


}
