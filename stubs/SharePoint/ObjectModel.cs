// Stand-in for SharePoint's object model, not SharePoint itself: one site, read from
// App_Data/site.xml of the web application that hosts the page, with only the members that the
// web part library calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using System.Xml;

namespace Microsoft.SharePoint
{
	public enum SPFieldType { Text, Choice, Lookup, MultiChoice, URL, User, DateTime }
	public enum SPBaseType { GenericList, DocumentLibrary }
	public enum SPBasePermissions { ViewListItems }

	public class SPContext
	{
		static XmlElement siteData;
		static DateTime siteDataTime;

		// Read once, and again when the file changes.
		internal static XmlElement SiteData
		{
			get
			{
				string path = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "site.xml");
				lock (typeof(SPContext))
				{
					if (siteData == null || File.GetLastWriteTimeUtc(path) != siteDataTime)
					{
						siteDataTime = File.GetLastWriteTimeUtc(path);
						XmlDocument doc = new XmlDocument();
						doc.Load(path);
						siteData = doc.DocumentElement;
					}
					return siteData;
				}
			}
		}

		// One context a request, so that settings such as ListsForCurrentUser last one request.
		public static SPContext Current
		{
			get
			{
				// Outside a request HttpContext.Current is null and this throws, whereas
				// SharePoint's SPContext.Current gives null there.
				HttpContext http = HttpContext.Current;
				SPContext context = http.Items[typeof(SPContext)] as SPContext;
				if (context == null)
				{
					context = new SPContext();
					string authority = http.Request.Url.GetLeftPart(UriPartial.Authority);
					context.Web = new SPWeb((XmlElement)SiteData.SelectSingleNode("Web"), authority);
					context.Site = new SPSite(context.Web);
					http.Items[typeof(SPContext)] = context;
				}
				return context;
			}
		}

		public SPSite Site { get; private set; }
		public SPWeb Web { get; private set; }
	}

	public class SPSite
	{
		internal SPSite(SPWeb web) { Web = web; }
		internal SPWeb Web { get; private set; }
	}

	public class SPUser
	{
		internal int ID { get; set; }
		public string Name { get; internal set; }
	}

	public class SPWeb
	{
		readonly Dictionary<int, SPUser> users = new Dictionary<int, SPUser>();

		internal SPWeb(XmlElement data, string authority)
		{
			ServerRelativeUrl = data.GetAttribute("ServerRelativeUrl");
			Url = authority + ServerRelativeUrl.TrimEnd('/');
			foreach (XmlElement u in data.SelectNodes("User"))
			{
				int id = int.Parse(u.GetAttribute("ID"));
				users[id] = new SPUser { ID = id, Name = u.GetAttribute("Name") };
			}
			CurrentUser = GetUser(int.Parse(data.GetAttribute("CurrentUser")));
			Lists = new SPListCollection(this, data.SelectNodes("List").Cast<XmlElement>());
		}

		public string Url { get; private set; }
		public string ServerRelativeUrl { get; private set; }
		public SPListCollection Lists { get; private set; }
		public SPUser CurrentUser { get; private set; }

		internal SPUser GetUser(int id)
		{
			SPUser user;
			users.TryGetValue(id, out user);
			return user;
		}
	}

	public class SPListCollection : IEnumerable
	{
		readonly SPWeb web;
		readonly List<SPList> lists;

		internal SPListCollection(SPWeb web, IEnumerable<XmlElement> data)
		{
			this.web = web;
			lists = data.Select(d => new SPList(web, d)).ToList();
		}

		// When true, only the lists that the current user may view are enumerated.
		public bool ListsForCurrentUser { get; set; }

		public IEnumerator GetEnumerator()
		{
			return lists.Where(l => !ListsForCurrentUser
				|| l.DoesUserHavePermissions(web.CurrentUser, SPBasePermissions.ViewListItems)).GetEnumerator();
		}

		public SPList GetList(Guid id, bool throwException)
		{
			SPList list = lists.Find(l => l.ID == id);
			if (list == null && throwException)
				throw new ArgumentException("List does not exist: " + id);
			return list;
		}
	}

	public class SPFolder
	{
		public string Url { get; internal set; }
	}

	public class SPViewFieldCollection : IEnumerable
	{
		readonly string[] names;
		internal SPViewFieldCollection(string[] names) { this.names = names; }
		public IEnumerator GetEnumerator() { return names.GetEnumerator(); }
	}

	public class SPView
	{
		public SPViewFieldCollection ViewFields { get; internal set; }
	}

	public class SPList
	{
		readonly string[] viewers;

		internal SPList(SPWeb web, XmlElement data)
		{
			ID = new Guid(data.GetAttribute("ID"));
			Title = data.GetAttribute("Title");
			Hidden = data.GetAttribute("Hidden") == "true";
			BaseType = (SPBaseType)Enum.Parse(typeof(SPBaseType), data.GetAttribute("BaseType"));
			RootFolder = new SPFolder { Url = data.GetAttribute("Url") };
			ParentWebUrl = web.ServerRelativeUrl;
			DefaultViewUrl = ParentWebUrl.TrimEnd('/') + "/" + RootFolder.Url + "/" + data.GetAttribute("DefaultView");
			DefaultView = new SPView { ViewFields = new SPViewFieldCollection(Split(data.GetAttribute("ViewFields"))) };
			viewers = Split(data.GetAttribute("Viewers"));
			Fields = new SPFieldCollection(data.SelectNodes("Field").Cast<XmlElement>().Select(f => new SPField(f)).ToList());
			Items = data.SelectNodes("Item").Cast<XmlElement>().Select(i => new SPListItem(web, this, i)).ToList();
		}

		static string[] Split(string s)
		{
			return s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public Guid ID { get; private set; }
		public string Title { get; private set; }
		public bool Hidden { get; private set; }
		public SPBaseType BaseType { get; private set; }
		public SPFolder RootFolder { get; private set; }
		public string ParentWebUrl { get; private set; }
		public string DefaultViewUrl { get; private set; }
		public SPView DefaultView { get; private set; }
		public SPFieldCollection Fields { get; private set; }
		/// <summary>
		/// The items are built once from the site data, so every read gives the same objects, while
		/// SharePoint's SPList.Items runs a new query on each read.
		/// </summary>
		public List<SPListItem> Items { get; private set; }
		public int ItemCount { get { return Items.Count; } }

		// The list's viewers are named in the data; a list that names none is open to everyone.
		public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissions)
		{
			// The permissions argument is ignored and only the list's viewers are checked, unlike
			// SharePoint, which tests the permissions asked for against the user's rights.
			return viewers.Length == 0 || (user != null && viewers.Contains(user.ID.ToString()));
		}
	}

	public class SPField
	{
		internal SPField(XmlElement data)
		{
			InternalName = data.GetAttribute("Name");
			Title = data.GetAttribute("Title");
			Type = (SPFieldType)Enum.Parse(typeof(SPFieldType), data.GetAttribute("Type"));
			CanBeDeleted = data.GetAttribute("CanBeDeleted") != "false";
		}

		public SPFieldType Type { get; private set; }
		public string Title { get; private set; }
		public string InternalName { get; private set; }
		public bool CanBeDeleted { get; private set; }
	}

	public class SPFieldCollection : IEnumerable
	{
		readonly List<SPField> fields;
		internal SPFieldCollection(List<SPField> fields) { this.fields = fields; }

		public IEnumerator GetEnumerator() { return fields.GetEnumerator(); }

		public bool ContainsField(string name) { return Find(name) != null; }

		public SPField this[string name] { get { return GetField(name); } }

		// By display name or internal name.
		public SPField GetField(string name)
		{
			SPField field = Find(name);
			if (field == null)
				throw new ArgumentException("Field not found: " + name);
			return field;
		}

		public SPField GetFieldByInternalName(string name)
		{
			SPField field = fields.Find(f => f.InternalName == name);
			if (field == null)
				throw new ArgumentException("Field not found: " + name);
			return field;
		}

		public string SchemaXml
		{
			get
			{
				StringBuilder sb = new StringBuilder("<Fields>");
				foreach (SPField f in fields)
				{
					// Only these four attributes are written for each field, while SharePoint's
					// SchemaXml holds the field's whole definition, its ID among them.
					sb.AppendFormat("<Field Type=\"{0}\" DisplayName=\"{1}\" Name=\"{2}\" CanBeDeleted=\"{3}\" />",
						f.Type, SecurityElement.Escape(f.Title), SecurityElement.Escape(f.InternalName), f.CanBeDeleted ? "TRUE" : "FALSE");
				}
				return sb.Append("</Fields>").ToString();
			}
		}

		internal SPField Find(string name)
		{
			return fields.Find(f => f.Title == name) ?? fields.Find(f => f.InternalName == name);
		}
	}

	public class SPListItem
	{
		readonly XmlElement data;
		readonly SPList list;

		internal SPListItem(SPWeb web, SPList list, XmlElement data)
		{
			this.data = data;
			this.list = list;
			Web = web;
		}

		// Lookup and user values are held as "id;#text"; an item with no value gives null.
		public object this[string name]
		{
			get
			{
				XmlAttribute value = data.Attributes[list.Fields.GetField(name).InternalName];
				// Every value is the attribute's raw string, date-time fields included, where
				// SharePoint gives a DateTime object.
				return value == null ? null : value.Value;
			}
		}

		public string Name { get { return data.GetAttribute("Name"); } }
		public string Url { get { return list.RootFolder.Url + "/" + Name; } }
		public SPFieldCollection Fields { get { return list.Fields; } }
		public SPWeb Web { get; private set; }
		internal string Text { get { return data.InnerText; } }
	}

	public class SPFieldUserValue
	{
		public SPFieldUserValue(SPWeb web, string fieldValue)
		{
			int id;
			if (fieldValue != null && int.TryParse(fieldValue.Split(new[] { ";#" }, StringSplitOptions.None)[0], out id))
				User = web.GetUser(id);
		}

		public SPUser User { get; private set; }
	}
}
