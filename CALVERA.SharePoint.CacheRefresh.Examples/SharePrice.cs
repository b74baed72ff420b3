using System;
namespace CALVERA.SharePoint.CacheRefresh.Examples
{
    //Base Class for our SharePrice Object
    public class SharePrice
    {
        public string Name;
        public double LastTrade;
        public DateTime LastTradeDate;
        public DateTime LastModified;
    }

    //Subtype of SharePrice = in this case we will interogate this type directly to see client results.
    public class SharePriceNotFound : SharePrice
    {
        /// <summary>
        /// Sentinel type returned when no price exists. Callers check the type rather than the zero
        /// values, and LastTradeDate also stays MinValue.
        /// </summary>
        public SharePriceNotFound()
        {
            Name = "Not Found";
            LastTrade = 0;
            LastModified = DateTime.MinValue; 
        }
    }
}
