<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="SharePoint" %>
<%@ Register TagPrefix="OblaRel" Namespace="OblaRel.WebParts" Assembly="OblaRel.WebParts" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <title>Filtered Search</title>
</head>
<body>
  <form id="form1" runat="server">
    <WebPartPages:ToolPane ID="ToolPane" runat="server" />
    <WebPartPages:WebPartZone ID="Zone1" runat="server">
      <OblaRel:AMFilteredSearch ID="FilteredSearch" runat="server" />
    </WebPartPages:WebPartZone>
  </form>
</body>
</html>
