/*
 * Internal connector for a site collection that adds nothing to BaseConnector beyond its uri
 * constructor.
 */
using System;

namespace O365Comm.Connectors
{
    internal class SiteCollection : BaseConnector
    {
        public SiteCollection(Utilities.IActivityReporter activityReporter, Uri uri)
            : base(activityReporter, uri)
        {
        }
    }
}
