/*
 * Builds a paired-list picker for one subject: a list of available items, a list of selected
 * items, and add and remove image buttons that move an entry between them. The constructor creates
 * both list boxes and both buttons, and derives the list box IDs from the subject. addToControls
 * then places all four controls into the caller's control collection, either inside a generated
 * HtmlTable or between literal HTML fragments. The two click handlers move a single ListItem
 * object between the lists, so they work on whatever items have been loaded into ListBoxAvailable
 * and ListBoxSelected.
 */
using System;
using System.Collections.Generic;

namespace OblaRel.WebParts
{
    internal class AMSelectItems
    {
        /// <summary>
        /// Backing field for ListBoxAvailable; addLib_Click takes items out of it and remLib_Click
        /// puts them back.
        /// </summary>
        private System.Web.UI.WebControls.ListBox lba;
        /// <summary>
        /// Backing field for ListBoxSelected, the opposite side of each move.
        /// </summary>
        private System.Web.UI.WebControls.ListBox lbs;
        /// <summary>
        /// addToControls sets the ImageUrl of both buttons, so any image URL assigned before that
        /// call is replaced.
        /// </summary>
        public System.Web.UI.WebControls.ImageButton addLib;
        public System.Web.UI.WebControls.ImageButton remLib;

        /// <summary>
        /// Replacing the list box through the setter also changes which control addToControls
        /// places and which one the click handlers read, because all of them go through the field.
        /// </summary>
        public System.Web.UI.WebControls.ListBox ListBoxAvailable
        {
            get
            {
                return lba;
            }
            set
            {
                lba = value;
            }
        }
        public System.Web.UI.WebControls.ListBox ListBoxSelected
        {
            get
            {
                return lbs;
            }
            set
            {
                lbs = value;
            }
        }

        private string subject;

        /// <summary>
        /// Used as given in the fieldset legend and in the Selected and Available captions, while
        /// the constructor's IDs use a copy with spaces turned into underscores.
        /// </summary>
        public string Subject
        {
            get
            {
                return subject;
            }
            set
            {
                subject = value;
            }
        }
        private string info_message;

        /// <summary>
        /// Shown in green above the lists only by the literal layout of addToControls; the table
        /// layout does not render it.
        /// </summary>
        public string InfoMessage
        {
            get
            {
                return info_message;
            }
            set
            {
                info_message = value;
            }
        }

        private object depends;

        public object DependsOnMe
        {
            get { return depends; }
            set { depends = value; }
        }

        /// <summary>
        /// Spaces become underscores for the IDs, so "Office Supplies" gives
        /// ListBox_Office_Supplies_avail and ListBox_Office_Supplies_sel, and other characters are
        /// kept. Pickers on one page need different subjects to get distinct IDs. A null
        /// subjectName throws on Replace.
        /// </summary>
        public AMSelectItems(string subjectName)
        {
            string w = subjectName.Replace(' ', '_');
            this.lba = new System.Web.UI.WebControls.ListBox();
            this.lbs = new System.Web.UI.WebControls.ListBox();
            this.lbs.ID = "ListBox_" + w + "_sel";
            this.lba.ID = "ListBox_" + w + "_avail";

            this.addLib = new System.Web.UI.WebControls.ImageButton();
            this.remLib = new System.Web.UI.WebControls.ImageButton();

            subject = subjectName;

            // Both lists stretch to the full width of their container.
            System.Web.UI.WebControls.Unit u = new System.Web.UI.WebControls.Unit(100.0, System.Web.UI.WebControls.UnitType.Percentage);
            this.lba.Items.Clear();
            this.lbs.Items.Clear();
            this.lba.Width = u;
            this.lbs.Width = u;
            // An empty message still renders the green info row in the literal layout, but leaves
            // it blank.
            this.InfoMessage = "";
        }
        /// <summary>
        /// Same setup as the one-argument constructor, but with the info message supplied by the
        /// caller.
        /// </summary>
        public AMSelectItems(string subjectName, string infoMessage)
        {
            string w = subjectName.Replace(' ', '_');
            this.lba = new System.Web.UI.WebControls.ListBox();
            this.lbs = new System.Web.UI.WebControls.ListBox();
            this.lbs.ID = "ListBox_" + w + "_sel";
            this.lba.ID = "ListBox_" + w + "_avail";

            this.addLib = new System.Web.UI.WebControls.ImageButton();
            this.remLib = new System.Web.UI.WebControls.ImageButton();

            subject = subjectName;

            System.Web.UI.WebControls.Unit u = new System.Web.UI.WebControls.Unit(100.0, System.Web.UI.WebControls.UnitType.Percentage);
            this.lba.Items.Clear();
            this.lbs.Items.Clear();
            this.lba.Width = u;
            this.lbs.Width = u;
            this.InfoMessage = infoMessage;
        }
        private void lba_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            System.Web.UI.WebControls.ListBox lbox = null;
            int x = 0;
            if (sender is System.Web.UI.WebControls.ListBox)
            {
                lbox = sender as System.Web.UI.WebControls.ListBox;
                x = lbox.SelectedIndex;
            }
        }
        /// <summary>
        /// Appends the picker to controls in one of two layouts with the same visual order:
        /// selected list on top, add and remove buttons in the middle, available list below. Both
        /// branches first set the button images. Every call creates new captions and wrapper markup
        /// around the same four owned controls.
        /// </summary>
        internal void addToControls(ref System.Web.UI.ControlCollection controls, bool useTables)
        {
            if (useTables)
            {
                this.addLib.ImageUrl = "/_layouts/images/amAdd.gif";
                this.remLib.ImageUrl = "/_layouts/images/amRem.gif";


                // The fieldset opened here is closed by l2, which is added after the table.
                System.Web.UI.WebControls.Literal l1 = new System.Web.UI.WebControls.Literal();
                l1.Text = "<fieldset><legend> " + subject + " </legend>";
                System.Web.UI.WebControls.Literal l2 = new System.Web.UI.WebControls.Literal();
                l2.Text = "</fieldset>";

                // l3 and l4 caption the add and remove buttons in green and red.
                System.Web.UI.WebControls.Label l3 = new System.Web.UI.WebControls.Label();
                System.Web.UI.WebControls.Label l4 = new System.Web.UI.WebControls.Label();

                l3.ForeColor = System.Drawing.Color.Green;
                l4.ForeColor = System.Drawing.Color.Red;

                System.Web.UI.WebControls.Label l1_sel = new System.Web.UI.WebControls.Label();
                System.Web.UI.WebControls.Label l2_avail = new System.Web.UI.WebControls.Label();

                l1_sel.ForeColor = System.Drawing.Color.Blue;
                l2_avail.ForeColor = System.Drawing.Color.Blue;

                l3.Text = "Add";
                l4.Text = "Remove";
                l1_sel.Text = "Selected " + subject;
                l2_avail.Text = "Available " + subject;

                System.Web.UI.HtmlControls.HtmlTable table = new System.Web.UI.HtmlControls.HtmlTable();

                table.ID = "SelectTable_" + this.subject;

                table.Width = "100%";
                table.Style.Add("text-align", "center");
                table.Border = 0;


                // Five rows: rows 0, 1, 3 and 4 each get one centered cell spanning three columns.
                // Row 2, handled by case 2, gets three plain cells for the add button, the
                // captions and the remove button.
                for (int j = 0; j < 5; j++)
                {
                    table.Rows.Add(new System.Web.UI.HtmlControls.HtmlTableRow());
                    switch (j)
                    {
                        default:
                            {
                                System.Web.UI.HtmlControls.HtmlTableCell c = new System.Web.UI.HtmlControls.HtmlTableCell();
                                c.ColSpan = 3;
                                c.Align = "center";
                                table.Rows[j].Cells.Add(c);
                            }
                            break;
                        case 2:
                            for (int k = 0; k < 3; k++)
                            {
                                System.Web.UI.HtmlControls.HtmlTableCell c = new System.Web.UI.HtmlControls.HtmlTableCell();
                                table.Rows[j].Cells.Add(c);
                            }
                            break;
                    }
                }


                // A two-row nested table that puts the Add caption at top left and the Remove
                // caption at bottom right in the middle cell of row 2.
                System.Web.UI.HtmlControls.HtmlTable table2 = new System.Web.UI.HtmlControls.HtmlTable();
                table2.Rows.Add(new System.Web.UI.HtmlControls.HtmlTableRow());
                table2.Rows.Add(new System.Web.UI.HtmlControls.HtmlTableRow());

                table2.Rows[0].Cells.Add(new System.Web.UI.HtmlControls.HtmlTableCell());
                table2.Rows[1].Cells.Add(new System.Web.UI.HtmlControls.HtmlTableCell());

                table2.Rows[0].VAlign = "top";
                table2.Rows[1].VAlign = "bottom";
                table2.Rows[0].Cells[0].Style.Add("text-align", "left");
                table2.Rows[1].Cells[0].Style.Add("text-align", "right");

                table2.Rows[0].Cells[0].Controls.Add(l3);
                table2.Rows[1].Cells[0].Controls.Add(l4);


                // Top to bottom: selected caption, selected list, button row, available caption,
                // available list. These row and cell indexes must match the shape built by the
                // loop above.
                table.Rows[0].Cells[0].Controls.Add(l1_sel);

                table.Rows[1].Cells[0].Controls.Add(this.lbs);

                table.Rows[2].Cells[0].Controls.Add(this.addLib);
                table.Rows[2].Cells[1].Controls.Add(table2);
                table.Rows[2].Cells[2].Controls.Add(this.remLib);

                table.Rows[3].Cells[0].Controls.Add(l2_avail);

                table.Rows[4].Cells[0].Controls.Add(this.lba);


                // The opening fieldset literal, the table and the closing literal must be added in
                // this order for the markup to nest.
                controls.Add(l1);
                controls.Add(table);
                controls.Add(l2);
            }
            else
            {
                this.addLib.ImageUrl = "/_layouts/images/amAdd.gif";
                this.remLib.ImageUrl = "/_layouts/images/amRem.gif";


                // Five literal fragments hold the markup between the four controls, and each
                // fragment closes the cell opened by the one before it.
                System.Web.UI.WebControls.Literal l1 = new System.Web.UI.WebControls.Literal();
                System.Web.UI.WebControls.Literal l2 = new System.Web.UI.WebControls.Literal();
                System.Web.UI.WebControls.Literal l3 = new System.Web.UI.WebControls.Literal();
                System.Web.UI.WebControls.Literal l4 = new System.Web.UI.WebControls.Literal();
                System.Web.UI.WebControls.Literal l5 = new System.Web.UI.WebControls.Literal();

                // Opens the fieldset and table, writes the info row and the Selected caption, and
                // leaves a three-column cell open for the selected list.
                l1.Text = "<fieldset><legend>" + subject + "</legend>" +
                    "<table style=\"width:100%;\" border=\"0\" >" +
                        "<tr>" +
                            "<td colspan=\"3\" style=\"width:100%; color: #009900; text-align: center\">" + this.InfoMessage + "<br></td>" +
                        "</tr>" +
                        "<tr>" +
                            "<td colspan=\"3\" style=\"width:100%; color: #0000FF; text-align: center\">Selected " + subject + "</td>" +
                        "</tr>" +
                        "<tr>" +
                            "<td colspan=\"3\" style=\"width:100%;\">";

                // Opens a cell spanning two rows for the add button.
                l2.Text = "</td>" +
                        "</tr>" +
                        "<tr>" +
                            "<td rowspan=\"2\" style=\"text-align: center\">";

                // Closes the add-button cell, writes the Add caption, and opens another two-row
                // cell for the remove button. This leaves the Remove caption in l4 on the next
                // row, between the two buttons.
                l3.Text = "</td>" +
                            "<td  style=\"color: #00CC00; text-align: left\">Add</td>" +
                            "<td rowspan=\"2\" style=\"text-align: center\">";

                // Ends the button row, adds the Remove row and the Available caption, and opens
                // the cell for the available list.
                l4.Text = "</td>" +
                            "</tr>" +
                            "<tr>" +
                                "<td style=\"color: #FF0000; text-align: right\">Remove</td>" +
                            "</tr>" +
                            "<tr>" +
                                "<td colspan=\"3\" style=\"width:100%; color: #0000FF; text-align: center\">Available " + subject + "</td>" +
                            "</tr>" +
                            "<tr>" +
                                "<td colspan=\"3\" style=\"text-align: center\">";

                l5.Text = "</td>" +
                            "</tr>" +
                        "</table>" +
                    "</fieldset>";
                // Fragments and controls must alternate in exactly this order; moving a control
                // puts it in the wrong cell and leaves the markup unbalanced.
                controls.Add(l1);
                controls.Add(this.lbs);
                controls.Add(l2);
                controls.Add(this.addLib);
                controls.Add(l3);
                controls.Add(this.remLib);
                controls.Add(l4);
                controls.Add(this.lba);
                controls.Add(l5);
            }
        }

        internal void updateMyValues()
        {
        }

        /// <summary>
        /// Moves the first selected item of the selected list to the end of the available list, and
        /// does nothing when no item is selected. The same ListItem object moves and stays marked
        /// selected, so the target's selection is cleared first: a single-selection ListBox holding
        /// two selected items fails when rendered.
        /// </summary>
        internal void remLib_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            if (this.lbs.Items.Count > 0 && this.lbs.SelectedItem != null)
            {
                System.Web.UI.WebControls.ListItem li = this.lbs.SelectedItem;
                this.lbs.Items.Remove(li);
                this.lba.ClearSelection();
                this.lba.Items.Add(li);
            }
        }

        /// <summary>
        /// Mirror of remLib_Click: moves the chosen available item to the end of the selected list.
        /// It clears the selected list's earlier selection so that the moved item is its only
        /// selected entry.
        /// </summary>
        internal void addLib_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            if (this.lba.Items.Count > 0 && this.lba.SelectedItem != null)
            {
                System.Web.UI.WebControls.ListItem li = this.lba.SelectedItem;
                this.lba.Items.Remove(li);
                this.lbs.ClearSelection();
                this.lbs.Items.Add(li);
            }
        }
    }
}
