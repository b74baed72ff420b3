<%@ Page Language="C#" AutoEventWireup="true" Inherits="CALVERA.SharePoint.CacheRefresh.Examples.Layouts.CALVERA.SharePoint.CacheRefresh.Examples.Results" %>
<html>
<head><title>Example Configuration</title></head>
<body>
<form id="form1" runat="server">
<asp:Label ID="lblConfigurationNameHeading" runat="server" Text="Name: " /><asp:Label ID="lblConfigurationName" runat="server" /><br />
<asp:Label ID="lblConfigurationValueHeading" runat="server" Text="Value: " /><asp:Label ID="lblConfigurationValue" runat="server" /><br />
<asp:Label ID="lblConfigurationStartDateHeading" runat="server" Text="Start Date: " /><asp:Label ID="lblConfigurationStartDate" runat="server" /><br />
<asp:Label ID="lblConfigurationCreatedHeading" runat="server" Text="Created: " /><asp:Label ID="lblConfigurationCreated" runat="server" /><br />
<asp:Label ID="lblConfigurationModifiedHeading" runat="server" Text="Modified: " /><asp:Label ID="lblConfigurationModified" runat="server" /><br />
<asp:Button ID="btnOk" runat="server" Text="OK" OnClick="OnButtonOk_Click" />
</form>
</body>
</html>
