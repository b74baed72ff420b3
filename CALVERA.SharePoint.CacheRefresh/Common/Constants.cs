/*
 * Holds the string constants shared across the cache-refresh code: feature and list identifiers,
 * SharePoint field internal names and the logging category. The nested static classes group them,
 * and the outer class holds no state.
 */
using System;
using Microsoft.Practices.SharePoint.Common.Configuration;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.SharePoint;

namespace CALVERA.SharePoint.CacheRefresh.Common
{
    public class Constants
    {
        public Constants()
        { }


        public static class Features
        {
            /// <summary>
            /// Kept as a string, so it must be wrapped in new Guid(...) wherever a Guid value is
            /// needed.
            /// </summary>
            public const string CacheListSettingsFeatureId = "c59e7f07-9b58-4dc5-af2c-e4377cf33c36";
        }

        /// <summary>
        /// Internal field names used as SPListItem indexers. They can differ from display names;
        /// for example, Description maps to the built-in Comments field.
        /// </summary>
        public static class Fields
        {
            public const string ID = "ID";
            public const string UniqueId = "UniqueId";
            public const string Title = "Title";
            public const string Name = "Name";
            public const string Description = "Comments";
            public const string ContentType = "ContentType";
            public const string ContentTypeId = "ContentTypeId";
            public const string Author = "Author";
            public const string Editor = "Editor";
            public const string Created = "Created";
            /// <summary>
            /// _x0020_ is SharePoint's encoding of a space in internal names, so this is the
            /// internal form of "Created Date".
            /// </summary>
            public const string CreatedDate = "Created_x0020_Date";
            public const string Modified = "Modified";
            public const string LastModified = "Last_x0020_Modified";
            public const string FileRef = "FileRef";
            public const string FileLeafRef = "FileLeafRef";
            public const string Audience = "Audience";
            public const string PublishingPageImage = "PublishingPageImage";
            public const string PublishingPageLayout = "PublishingPageLayout";
            public const string PublishingContactEmail = "PublishingContactEmail";
            public const string PublishingPageContent = "PublishingPageContent";
            public const string PublishingRollupImage = "PublishingRollupImage";
            public const string Path = "Path";
            public const string Version = "UIVersionString";

            /// <summary>
            /// Custom columns of the Cache Configuration list. The repository stores the cache key
            /// in Title and writes the other four settings to these columns.
            /// </summary>
            public const string CacheDescription = "CALVERACacheDescription";
            public const string CacheFileDependencyPath = "CALVERACacheFileDependencyPath";
            public const string CacheFrequency = "CALVERACacheFrequency";
            public const string CacheEnabled = "CALVERACacheEnabled";
        }

        public static class Lists
        {
            /// <summary>
            /// This is a list title, not a URL. The repository finds the list with TryGetList,
            /// which matches on title, so renaming the list breaks the lookup.
            /// </summary>
            public const string CacheList = "Cache Configuration";
            public const string CacheListUrl = "Lists/CALVERACacheConfiguration";
            public const string CacheListFeatureId = "de10d09d-dc7d-4cc3-8cb6-9d296526719c";
        }

        public static class Logging
        {
            /// <summary>
            /// Category passed to every TraceToDeveloper call in these files.
            /// </summary>
            public const string DefaultLoggingCategory = "pelvaLio SharePoint/General";
        }
    }
}
