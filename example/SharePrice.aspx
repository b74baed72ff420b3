<%@ Page Language="C#" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Web.Configuration" %>
<%@ Import Namespace="CALVERA.SharePoint.CacheRefresh.Examples.WebParts.SharePriceWebPart" %>
<script runat="server">
    // The host's web part page. It places SharePriceWebPart and renders the part's child controls, as SharePoint's
    // zone does for it (Mono's WebPart cannot render its own frame). StockServiceUrl is the Web.config setting.
    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        string serviceUrl = WebConfigurationManager.AppSettings["StockServiceUrl"];
        SharePriceWebPart part = new SharePriceWebPart { ID = "SharePrice", StockName = "MSFT" };
        part.StockServiceUrl = serviceUrl.Contains("://") ? serviceUrl : "file://" + Path.Combine(HttpRuntime.AppDomainAppPath, serviceUrl);
        zone.Controls.Add(part);
        zone.SetRenderMethodDelegate((writer, container) => { foreach (Control child in ((Control)part).Controls) child.RenderControl(writer); });
    }
</script>
<html>
<head><title>Share Price</title></head>
<body>
<form id="form1" runat="server"><asp:PlaceHolder ID="zone" runat="server" /></form>
</body>
</html>
