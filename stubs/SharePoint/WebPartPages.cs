// Stand-in for SharePoint's web part page, not SharePoint itself: a zone that holds the web parts
// declared in it and keeps their [Personalizable] settings in memory, and a tool pane that opens a
// part's editor parts. Written for ASP.NET under Mono, whose web part classes are partial.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
	[ParseChildren(false)]
	public class WebPartZone : Control
	{
		static readonly Dictionary<string, byte[]> store = new Dictionary<string, byte[]>();

		IEnumerable<WebPart> Parts { get { return Controls.OfType<WebPart>(); } }

		static IEnumerable<PropertyInfo> Personalizable(WebPart part)
		{
			return part.GetType().GetProperties().Where(p => p.IsDefined(typeof(PersonalizableAttribute), true) && p.CanWrite);
		}

		string Key(WebPart part) { return Page.AppRelativeVirtualPath + "|" + part.ID; }

		// The values kept from earlier requests go back through the properties' setters.
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			foreach (WebPart part in Parts)
			{
				byte[] saved;
				lock (store)
					if (!store.TryGetValue(Key(part), out saved))
						continue;
				var values = (Dictionary<string, object>)new BinaryFormatter().Deserialize(new MemoryStream(saved));
				foreach (PropertyInfo p in Personalizable(part))
					if (values.ContainsKey(p.Name))
						p.SetValue(part, values[p.Name], null);
			}
		}

		// The parts' children stand before the page's events run, the tool pane's among them; a
		// part's FindControl creates its children.
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			foreach (WebPart part in Parts)
				part.FindControl(part.ID);
		}

		protected override void OnUnload(EventArgs e)
		{
			foreach (WebPart part in Parts)
			{
				MemoryStream saved = new MemoryStream();
				new BinaryFormatter().Serialize(saved, Personalizable(part).ToDictionary(p => p.Name, p => p.GetValue(part, null)));
				lock (store)
					store[Key(part)] = saved.ToArray();
			}
			base.OnUnload(e);
		}

		// Mono cannot render a web part as its own element, so its children are rendered one by one.
		protected override void Render(HtmlTextWriter writer)
		{
			foreach (WebPart part in Parts)
				foreach (Control c in part.Controls)
					c.RenderControl(writer);
		}
	}

	// Opened by MSOTlPn_ShowToolPane2Wrapper('Edit', this, '<part ID>'), which the pane defines on
	// the page: it posts the page back with the view and the part's ID in two hidden fields. The
	// part's ID stays in its field while the pane is open.
	public class ToolPane : Control
	{
		WebPart part;
		List<EditorPart> editors = new List<EditorPart>();

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			Page.ClientScript.RegisterClientScriptBlock(typeof(ToolPane), "open",
				"function MSOTlPn_ShowToolPane2Wrapper(view, elem, id) { var f = document.forms[0]; "
				+ "f.ToolPaneView.value = view; f.ToolPaneWebPartID.value = id; f.submit(); }", true);
			Page.PreRenderComplete += delegate
			{
				Page.ClientScript.RegisterHiddenField("ToolPaneView", "");
				Page.ClientScript.RegisterHiddenField("ToolPaneWebPartID", Visible && part != null ? part.ID : "");
			};
			string id = Page.Request["ToolPaneWebPartID"];
			part = string.IsNullOrEmpty(id) ? null : Page.FindControl(id) as WebPart;
			if (part == null)
				return;
			// Mono's WebPart has no CreateEditorParts of its own to call through.
			var created = (EditorPartCollection)part.GetType().GetMethod("CreateEditorParts").Invoke(part, null);
			foreach (EditorPart editor in created)
			{
				// SharePoint's tool pane hands the part and the zone in; Mono has no setters for them.
				typeof(EditorPart).GetField("webPartToEdit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor, part);
				typeof(EditorPart).GetField("zone", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor, this);
				editors.Add(editor);
				Controls.Add(editor);
			}
			AddButton("OK", delegate { Apply(); Visible = false; });
			AddButton("Apply", delegate { Apply(); });
			AddButton("Cancel", delegate { Visible = false; });
		}

		void AddButton(string text, EventHandler click)
		{
			Button button = new Button { ID = "ToolPane" + text, Text = text };
			button.Click += click;
			Controls.Add(button);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Opening the pane; one closed earlier keeps Visible false in its view state until here.
			if (part != null && Page.Request["ToolPaneView"] == "Edit")
			{
				Visible = true;
				editors.ForEach(ed => ed.SyncChanges());
			}
		}

		void Apply()
		{
			editors.ForEach(ed => ed.ApplyChanges());
			editors.ForEach(ed => ed.SyncChanges());
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (part == null)
				return;
			writer.Write("<fieldset class=\"ToolPane\"><legend>" + part.ID + "</legend>");
			foreach (Control c in Controls)
			{
				EditorPart editor = c as EditorPart;
				if (editor == null)
				{
					c.RenderControl(writer);
					continue;
				}
				writer.Write("<h3>" + System.Web.HttpUtility.HtmlEncode(editor.Title) + "</h3>");
				foreach (Control child in editor.Controls)
					child.RenderControl(writer);
			}
			writer.Write("</fieldset>");
		}
	}
}
