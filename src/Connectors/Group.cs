using System;
using System.Collections.Generic;
using System.Xml;
using O365Comm.REST;
using O365Comm.Utilities;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace O365Comm.Connectors
{
	/// <summary>
	/// Group of members
	/// </summary>
	public class Group : Member
	{
		#region Public Constructor - Overloaded

        /// <summary>
        /// Members keyed by string in sorted order; the list starts empty and is filled only by
        /// code that adds to it.
        /// </summary>
        public SortedList<string, Member> Members { get { return mMembers; } }
		private SortedList<string, Member> mMembers = new SortedList<string, Member>();

		/// <summary>
		/// Create a new instance without initializing it. Calling a method that requires the Group to be initialized
		/// may cause instability.
		/// </summary>
		/// <param name="uri">The uri of this object</param>
		public Group(IActivityReporter activityReporter, Uri uri)
			: base(activityReporter, uri)
		{
		}

        /// <summary>
        /// Create a new instance and initialize with XmlNode
        /// </summary>
        /// <param name="container">The container using this object</param>
        /// <param name="n">The XmlNode defining this instance</param>
        /// <seealso cref="O365Comm.Connectors.BaseConnector"/>
        public Group(IActivityReporter activityReporter, BaseConnector container, XmlNode n)
			: base(activityReporter, container, n)
        {
            // Runs after the base constructor has read the node. The uri and id constructors skip
            // it, so their Members stay empty.
            build();
        }

        /// <summary>
        /// Create a new instance and initialize with an id
        /// </summary>
        /// <param name="container">The container using this object</param>
        /// <param name="id">The id defining this instance</param>
        /// <seealso cref="O365Comm.Connectors.BaseConnector"/>
		public Group(IActivityReporter activityReporter, BaseConnector container, string id)
			: base(activityReporter, container, id)
        {
        }
        #endregion

    }
}
