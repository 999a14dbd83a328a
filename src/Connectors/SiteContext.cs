/*
 * Pairs a Site with a subsite flag and records when its connection was last tested.
 */
using System;
using O365Comm.Columns;

namespace O365Comm.Connectors
{
    public class SiteContext
    {
        private Site _site;
        public Site Site { get { return _site; } }
        
        private bool _includeSubsites;
        public bool IncludeSubsites { get { return _includeSubsites; } }

        /// <summary>
        /// MinValue means the connection has never been tested.
        /// </summary>
        private DateTime _lastTestedOn = DateTime.MinValue;
        public DateTime LastTestedOn { get { return _lastTestedOn; } }

        public SiteContext(Site site, bool includeSubsites) {
            _site = site;
            _includeSubsites = includeSubsites;
        }

        public bool TestConnection() {
            // The time is set before the test, so it records the attempt even if the test fails or
            // throws.
            _lastTestedOn = DateTime.Now;
            return _site.TestConnection(null);
        }

    }
}
