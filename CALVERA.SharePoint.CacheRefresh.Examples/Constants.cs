namespace CALVERA.SharePoint.CacheRefresh
{
    /// <summary>
    /// Constants to be Used throughout the Configuration Solution
    /// </summary>
    public class Constants
    {
        public  Constants() { }

        /// <summary>
        /// Logging Constants
        /// </summary>
        public static class Logging
        {
            /// <summary>
            /// Every TraceToDeveloper call here uses this category, so changing it changes where
            /// these traces are filed.
            /// </summary>
            public const string DefaultLoggingCategory = "pelvaLio SharePoint/General";
        }
    }
}
