/*
 * Web part that shows the last trade for a ticker. It reads the price first from a
 * SharePriceCacheManager keyed by the ticker, and only on a miss calls SharePriceClient and saves
 * the result to that cache. OnLoad binds the cache manager to the first site collection of the
 * current web application. CreateChildControls builds the controls and fills in the price on a
 * first, non-postback request, and the button handler copies the typed ticker into StockName and
 * looks it up again. A failure during the lookup is shown as text in the error literal instead of
 * breaking the page.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Linq;
using System.ComponentModel;

namespace CALVERA.SharePoint.CacheRefresh.Examples.WebParts.SharePriceWebPart
{
    [Guid("a1dd1248-a203-4353-884e-563b4f3d23f5")]
    [ToolboxItem(false)]
    public class SharePriceWebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        #region Controls
        /// <summary>
        /// Created in CreateChildControls; null before it runs.
        /// </summary>
        Button btnGetStockPrice;
        Label lblStockPriceHeader;
        TextBox txtStockName;
        Label lblStockPriceResult;
        Label lblStockPriceName;
        Literal lblErrorMessage;
        #endregion

        #region Webpart Properties
        /// <summary>
        /// DefaultValue only describes the default for personalization; the auto-property itself
        /// starts null until a stored value is applied.
        /// </summary>
        [WebBrowsable(true)]
        [Category("SharePrice Configuration")]
        [DefaultValue("MSFT")]
        [Personalizable(PersonalizationScope.Shared)]
        [FriendlyName("Stock Name")]
        public String StockName
        {
            get;
            set;
        }

        [WebBrowsable(true)]
        [Category("SharePrice Configuration")]
        [Personalizable(PersonalizationScope.Shared)]
        [DefaultValue("http://finance.yahoo.com/d/quotes.csv?s={0}&f=nd1l1")]
        [FriendlyName("Stock Service Url")]
        public String StockServiceUrl
        {
            get;
            set;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Set in OnLoad and read by PopulateSharePriceValue, whose callers are the non-postback
        /// branch of CreateChildControls and the click handler.
        /// </summary>
        private SharePriceCacheManager _cacheManager;
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Grab the first site collection of the web application.
            SPSite siteCollection = SPContext.Current.Site;
            SPWebApplication webApplication = siteCollection.WebApplication;
            // Sites[0] returns a new SPSite that this code owns, so it is disposed once its Url is
            // copied; the current site from SPContext is not disposed because the context owns it.
            SPSite adminSite = webApplication.Sites[0];
            _cacheManager = new SharePriceCacheManager(adminSite.Url);
            adminSite.Dispose();
        }

        protected override void CreateChildControls()
        {
            try
            {
                // Lookup the Service Url
                lblStockPriceHeader = new Label();
                lblStockPriceHeader.Text = string.Format("Stock Service Url: {0}", StockServiceUrl);
                lblStockPriceHeader.ID = "lblStockPriceHeader";
                Controls.Add(lblStockPriceHeader);

                Controls.Add(new HtmlGenericControl("br"));

                // Lookup the Stock Value

                lblStockPriceName = new Label();
                lblStockPriceName.Text = "Stock Name";
                lblStockPriceName.ID = "lblStockPriceName";
                Controls.Add(lblStockPriceName);

                // Lookup the Stock Value
                txtStockName = new TextBox();
                txtStockName.ID = "txtStockName";
                txtStockName.Text = StockName;
                Controls.Add(txtStockName);

                Controls.Add(new HtmlGenericControl("br"));

                btnGetStockPrice = new Button();
                btnGetStockPrice.ID = "btnGetStockPrice";
                // The button is rebuilt with the same ID on every request so ASP.NET can match the
                // postback and raise Click.
                btnGetStockPrice.Click += new EventHandler(OnGetStockPriceClick);
                btnGetStockPrice.Text = "Get Stock Price";
                Controls.Add(btnGetStockPrice);

                Controls.Add(new HtmlGenericControl("br"));

                // Lookup the Stock Value
                lblStockPriceResult = new Label();
                lblStockPriceResult.ID = "lblStockPriceResult";
                Controls.Add(lblStockPriceResult);

                Controls.Add(new HtmlGenericControl("br"));

                lblErrorMessage = new Literal();
                lblErrorMessage.ID = "errorMessage";
                Controls.Add(lblErrorMessage);

                // Only Refresh
                if (!Page.IsPostBack)
                {
                    PopulateSharePriceValue();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        
        public void OnGetStockPriceClick(object sender, EventArgs args)
        {
            // Makes sure txtStockName exists before its posted text is read.
            EnsureChildControls();

            var button = sender as Button;
            if (button != null)
            {
                // The typed ticker becomes both the cache key and the lookup argument for this
                // request.
                StockName = txtStockName.Text;
                PopulateSharePriceValue();
            }
        }
        #endregion

        #region Actions
        private void PopulateSharePriceValue()
        {
            using (new SPMonitoredScope("SharePriceWebPart::PopulateSharePriceValue"))
            {
                try
                {
                    // Attempt to Get the object from the Cache using the Stock Name as the key.
                    // If it does not exist - go and get the value - and then add it to the Cache using this value.
                    // This technique will cut down on SQL and the web calls.
                    SharePrice stockPrice = _cacheManager.Load<SharePrice>(StockName);
                    // Null means a cache miss. With an empty cache, a first request for a ticker
                    // such as MSFT misses, fetches and saves under MSFT, so the next request for
                    // MSFT is served from the cache. A SharePriceNotFound result is saved the same
                    // way.
                    if (stockPrice == null)
                    {
                        SharePriceClient client = new SharePriceClient(StockServiceUrl);
                        stockPrice = client.GetSharePrice(StockName);
                        
                        // Save to Cache
                        _cacheManager.Save<SharePrice>(stockPrice, StockName);
                    }

                    // For a SharePriceNotFound price, LastModified is DateTime.MinValue, so that
                    // date appears here; both date and time use the current culture.
                    lblStockPriceResult.Text = string.Format("{0} Trade Value: {1} Last Modified:{2} {3}", stockPrice.Name, stockPrice.LastTrade, stockPrice.LastModified.ToLongDateString(), stockPrice.LastModified.ToShortTimeString());
                }
                catch (Exception ex)
                {
                    // Our Web Request failed - may have timed out etc - show the error.
                    HandleError(ex);

                }
            }
        }

        /// <summary>
        /// Writes only the exception message to the literal and swallows any error raised while
        /// doing so, so showing an error never throws.
        /// </summary>
        private void HandleError(Exception ex)
        {
            try
            {
                if (lblErrorMessage != null)
                {
                    lblErrorMessage.Text = ex.Message;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
