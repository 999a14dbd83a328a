/*
 * Carries errors returned by the SharePoint client with three parts: a numeric code, a server type
 * name and the request URI. One constructor takes a known ErrorCodes value and fixes the type name
 * to the general SPException name. The other parses a raw "code,type" string. The two Is…
 * properties test code and type together, so only the string constructor can make them true.
 * SPAuthenticationException keeps an authentication library's exception in its own property.
 */
using System;

namespace O365Comm.REST
{
    public class SPException : Exception
    {
        private const string SPExceptionType = "Microsoft.SharePoint.SPException";
        private const string SPInvalidClientQueryException = "Microsoft.SharePoint.Client.InvalidClientQueryException";
        private const string SPQueryThrottledException = "Microsoft.SharePoint.SPQueryThrottledException";

        /// <summary>
        /// Starts empty so SPType is never null, even when the code string is null or empty.
        /// </summary>
        public string SPType { get; protected set; } = string.Empty;

        public SPException(string message, ErrorCodes code, Uri uri) : base(message)
        {
            this.SPUri = uri;
            this.SPCode = (int)code;
            this.SPType = SPExceptionType;
        }
        /// <summary>
        /// If code is null or empty, SPCode stays 0 and SPType stays empty.
        /// </summary>
        public SPException(string message, string code, Uri uri) : base(message)
        {
            if (!string.IsNullOrEmpty(code))
            {
                // A count of 2 splits only at the first comma, so a type name holding commas stays
                // whole. For example, "-1,
                // Microsoft.SharePoint.Client.InvalidClientQueryException" gives SPCode -1 and the
                // trimmed type name.
                string[] codeList = code.Split(new char[] { ',' }, 2);

                if (codeList.Length > 1)
                {
                    int value;
                    // The TryParse result is ignored, so a non-numeric code such as "abc,X" leaves
                    // SPCode at 0.
                    int.TryParse(codeList[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
                    this.SPCode = value;
                    this.SPType = codeList[1].Trim();
                }
                else
                {
                    // Microsoft.SharePoint.SPException
                    // Microsoft.SharePoint.SPQueryThrottledException
                    this.SPType = codeList[0].Trim();
                }
            }

            this.SPUri = uri;
        }

        public enum ErrorCodes : int
        {
            FillRequiredProperties = -2146232832,
            NameAlreadyExists = -2130575257,
            FileNotFound = -2147024894,
            SecurityValidationHasTimedOut = -2130575252,
            ListDataValidationException = -2130575163,
            QueryThrottledException = -2147024860,
            Unspecialized = -1
        }

        public int SPCode { get; protected set; }
        public Uri SPUri { get; protected set; }
        public bool IsInvalidClientQueryException
        {
            get
            {
                // ErrorCodes.Unspecialized alone is not enough, because the enum constructor sets
                // SPType to the general name and this check fails.
                return this.SPCode == (int)ErrorCodes.Unspecialized && this.SPType == SPInvalidClientQueryException;
            }
        }

        public bool IsSPQueryThrottledException
        {
            get
            {
                return this.SPCode == (int)ErrorCodes.QueryThrottledException && this.SPType == SPQueryThrottledException;
            }
        }
    }
    public class SPAuthenticationException : Exception
    {
        // Summary:
        //     Creates a new instance of the SPAuthenticationException
        //     class with the specified error message and a reference to the inner exception
        //     that is the cause of this exception.
        //
        // Parameters:
        //   message:
        //     Error message string.
        //
        //   authenticationProviderException:
        //     The inner exception reference (e.g. MSAL AuthenticationProviderException or ADAL AdalException.
        public SPAuthenticationException(string message, Exception authenticationProviderException) : base(message)
        {
            // It is not passed to base, so InnerException stays null and callers must read this
            // property.
            this.AuthenticationProviderException = authenticationProviderException;
        }

        /// <summary>
        ///     The inner exception reference (e.g. MSAL AuthenticationProviderException or ADAL AdalException.
        /// </summary>
        public Exception AuthenticationProviderException { get; private set; }
    }
}
