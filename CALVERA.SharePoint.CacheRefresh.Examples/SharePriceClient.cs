using System;
using System.Globalization;
using System.Net;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace CALVERA.SharePoint.CacheRefresh.Examples
{
    /// <summary>
    /// Represents a type that will talk to a share price service and retrive the last stock value. Note the use of SPMonitoredScope
    /// this wraps the code and lists it in the SharePoint Developer Dashboard under
    /// the specified name.
    /// </summary>
    public class SharePriceClient
    {
        /// <summary>
        /// The Default Constructor for this client
        /// </summary>
        public SharePriceClient(){}

        /// <summary>
        /// The URL that we pass to the client which will fetch the output
        /// Note that this bit of code uses the SharePoint Guidance Library logger for writing out to the logs.
        /// </summary>
        /// <param name="sharePriceUrl"></param>
        public SharePriceClient(string sharePriceUrl)
        {
            _logger.TraceToDeveloper(string.Format("SharePriceClient(Url: {0}) Enter", sharePriceUrl), 0, TraceSeverity.Verbose, Constants.Logging.DefaultLoggingCategory);
            _sharePriceFormatUrl = sharePriceUrl;
        }

        /// <summary>
        /// Resolved once, when the type is first used, and shared by every instance in the
        /// AppDomain.
        /// </summary>
        static ILogger _logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();

        /// <summary>
        /// Format string whose {0} takes the ticker. A URL given to the constructor replaces it.
        /// Without a {0} the ticker is left out of the request, and any higher placeholder makes
        /// string.Format throw.
        /// </summary>
        string _sharePriceFormatUrl = "http://finance.yahoo.com/d/quotes.csv?s={0}&f=nd1l1";

        // Gets the Last Share Price 
        public SharePrice GetSharePrice(string ticker)
        {
            // Trace the Logging for SPManager
            _logger.TraceToDeveloper(string.Format("SharePriceClient::GetSharePrice(Ticker: {0}) Enter", ticker), 0, TraceSeverity.Verbose, Constants.Logging.DefaultLoggingCategory);

            // Default our Price to Not Found in case the service is incorrect
            SharePrice sharePrice = new SharePriceNotFound();
            using (new SPMonitoredScope("SharePrice::GetSharePrice()"))
            {
                // A new WebClient is created and disposed on every call. A failed download throws
                // WebException out of this method rather than returning the not-found default.
                using (WebClient web = new WebClient())
                {
                    // Call the Yahoo Web Service - the format of the URI is a Share Name or Ticker "MSFT"
                    // example : http://finance.yahoo.com/d/quotes.csv?s={0}&f=l1 
                    // s is the ticker, and f=l1 is the format - just the last trade
                    string sharePriceResult = web.DownloadString(string.Format(_sharePriceFormatUrl, ticker));

                    // Remove Tokens
                    sharePriceResult = sharePriceResult.Replace("\"", "");
                    sharePriceResult = sharePriceResult.Replace("\\", "");
                    sharePriceResult = sharePriceResult.Replace("\r", "");
                    sharePriceResult = sharePriceResult.Replace("\n", "");

                    // Split based on a , which is what the service call returns
                    // MSFT,"9/14/2012","27.43"
                    string[] parts = sharePriceResult.Split(',');

                    // We are expecting 3 parts, the Name, the Date, and the Share Price
                    if (parts.Length == 3)
                    {
                        // Only a response that splits into exactly three fields replaces the
                        // SharePriceNotFound default. For example, a name holding its own comma
                        // gives four parts, and the default is kept.
                        sharePrice = new SharePrice();
                        sharePrice.Name = parts[0];

                        // Convert to the Correct Formats C# etc
                        sharePrice.LastTradeDate = DateTime.Parse(parts[1], CultureInfo.InvariantCulture);
                        // Both parses use the invariant culture, so "27.43" reads the same
                        // whatever the server culture is. A field that does not parse throws
                        // FormatException to the caller instead of giving the not-found default.
                        sharePrice.LastTrade = Double.Parse(parts[2], CultureInfo.InvariantCulture);

                        // Set the Date and Time to now - as this is the time that we found this
                        sharePrice.LastModified = DateTime.Now;
                    }
                }
            }
            _logger.TraceToDeveloper(string.Format("SharePriceClient::GetSharePrice(Name: {0} Value:{1}) Exit", sharePrice.Name, sharePrice.LastTrade), 0, TraceSeverity.Verbose, Constants.Logging.DefaultLoggingCategory);

            return sharePrice;
        }
    }
}
