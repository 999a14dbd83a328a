/*
 * Holds one sign-in state for a key: credentials, attempt counters and flags, with no behaviour
 * beyond storing them.
 */
namespace O365Comm.Connectors.UserStates
{
    public class Authorization
    {
        public const int cMaxAttempts = 4;

        private string mKey = "";

        public Authorization(string key)
        {
            mKey = key;
            // Each instance starts with MaxAttempts at 4 and Attempts at 0; the key cannot change
            // after construction.
            MaxAttempts = cMaxAttempts;
        }

        #region Operators

        /// <summary>
        /// Returns the key, so formatting the object as a string yields its key.
        /// </summary>
        public override string ToString()
        {
            return (mKey);
        }

        #endregion Operators

        #region Properties

        public string Key
        {
            get { return (mKey); }
        }

        public string Domain
        {
            get;
            set;
        }

        public string Username
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }

        public int MaxAttempts
        {
            get;
            set;
        }

        public int Attempts
        {
            get;
            set;
        }

        public bool UseCachedCredentials
        {
            get;
            set;
        }

        public bool Cancelled
        {
            get;
            set;
        }

        public bool BeforeSharePoint2013
        {
            get;
            set;
        }
        #endregion Properties
    }
}
