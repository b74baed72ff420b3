/*
 * Supplies the fixed XML string that CacheExampleObject puts in the ASP.NET cache; every read of
 * XmlString returns the same literal.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.Web;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;

namespace CALVERA.SharePoint.CacheRefresh.Examples
{
    public class ExampleObject
    {
        public String XmlString
        {
            get 
            {
                return @"<SomeObject ID='1' Name='Example'></SomeObject>";
            }
        }

    }
}
