// Stand-in for SharePoint's farm, utility and grid classes, not SharePoint itself: the farm's
// build number comes from the site data (App_Data/site.xml).
using System;
using System.Web;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.Administration
{
	public class SPFarm
	{
		public static SPFarm Local { get { return new SPFarm(); } }

		public Version BuildVersion
		{
			get { return new Version(SPContext.SiteData.GetAttribute("BuildVersion")); }
		}
	}
}

namespace Microsoft.SharePoint.Utilities
{
	public static class SPEncode
	{
		public static string HtmlEncode(string s) { return HttpUtility.HtmlEncode(s); }
	}

	public static class SPUtility
	{
		// The setup path of the farm's major version: 12 for SharePoint 2007, 14 for 2010.
		public static string GetGenericSetupPath(string subPath)
		{
			return @"C:\Program Files\Common Files\Microsoft Shared\Web Server Extensions\"
				+ Administration.SPFarm.Local.BuildVersion.Major + @"\" + subPath;
		}
	}
}

namespace Microsoft.SharePoint.WebControls
{
	public class SPGridView : GridView
	{
		public bool AllowFiltering { get; set; }
	}

	public class SPBoundField : BoundField
	{
	}
}
