/*
 * Static helpers for code that talks to SharePoint. They cover URL classification and trimming,
 * percent-escaping, small string tests, HTTP status and response-header readers, cookie copying
 * and URI keys. The site checks share two process-wide caches keyed by CreateUriKey.
 * IsSharepointSiteUri and its async twin first look in the site cache, then use the host-name test
 * in IsSharepointOnlineUri (which has its own cache), and only then send a GET without credentials
 * and look for the SharePoint version header. BuildContainerUri runs ensureScheme, parses the text
 * and passes the result to EnsureContainerUri to get a site or library root.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;

using System.Windows.Forms;

using System.Net;
using System.Net.Http;

using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using O365Comm.REST;

namespace O365Comm.Utilities
{
    using System.Net.Http.Headers;
    using RequestResultException = Elnerex.IO.Utilities.HttpRequestResultException;

    /// <summary>
    /// Generic utility methodes
    /// </summary>
    public static class General
    {

        #region ... Types ..

        /// <summary>
        /// Characters Escape replaces with their %XX form. '%' is in the set, so a literal percent
        /// sign is escaped too and Unescape can restore the exact input.
        /// </summary>
        private static readonly char[] c_charsToEscape = new char[]
        {
            '%', ' ', '/', '\\', ':', '*', '?', '>', '<', '|', '[', ']', '\'',
        };

        /// <summary>
        /// Characters XMLEscape replaces with %XX. Unlike c_charsToEscape, it leaves space, ':',
        /// '*', '?' and '|' alone and adds the double quote.
        /// </summary>
        private static readonly char[] c_xmlCharsToEscape = new char[]
        {
            '%', '/', '\\', '>', '<', '[', ']', '\'', '"',
        };

        /// <summary>
        /// Lower-case markers that NormalizeSiteUrl looks for in the lower-cased URL, applied in
        /// this order. Each keeps its slashes, so only whole segments match.
        /// </summary>
        private static readonly string[] c_uriPartsToRemove = new string[]
        {
            "/sitepages/", "/siteassets/", "/lists/", "/_layouts/", "/forms/"
        };

        static readonly TimeSpan RequestTimeOut = TimeSpan.FromSeconds(10);

        #endregion


        #region ... Uri/Urls

        /// <summary>
        /// Results of the SharePoint site checks, keyed by CreateUriKey and shared across threads
        /// by IsSharepointSiteUri and IsSharepointSiteUriAsync. Entries are only added with TryAdd,
        /// so the first answer stored for a key is the one every later call returns.
        /// </summary>
        static ConcurrentDictionary<string, bool> m_sitesRequestsResults = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Results of the host-name test in IsSharepointOnlineUri, keyed the same way; it holds
        /// both true and false answers.
        /// </summary>
        static ConcurrentDictionary<string, bool> m_sitesOnlineRequestsResults = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// True only for http or https URIs whose host ends with the online SharePoint suffix,
        /// compared ignoring case; no request is made. Only named hosts (DNS or basic) are tested,
        /// so a host given as an IP address returns false and is not cached.
        /// </summary>
        public static bool IsSharepointOnlineUri(Uri uri)
        {
            bool spSite = false;
            var uriKey = CreateUriKey(uri);

            if (m_sitesOnlineRequestsResults.TryGetValue(uriKey, out spSite))
            {
                return spSite;
            }

            if (uri.HostNameType == UriHostNameType.Basic ||
                uri.HostNameType == UriHostNameType.Dns)
            {
                spSite = (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) &&
                          uri.Host.EndsWith(c_microsoftOnlineSPHost, StringComparison.OrdinalIgnoreCase);
                                  // The answer is cached whether it is true or false.
                                  m_sitesOnlineRequestsResults.TryAdd(uriKey, spSite);
            }

            return spSite;
        }





        /// <summary>
        /// Determines whether uri is a SharePoint site URL.
        /// </summary>
        /// <param name="uri">The URL for testing.</param>
        /// <param name="timeout">milliseconds</param>
        /// <returns>
        /// True if the given URL points to a SharePoint site; otherwise, False.
        /// </returns>
        public static async Task<bool> IsSharepointSiteUriAsync(
            Uri uri, int timeout = 0, CancellationToken? cancellationToken = null)
        {
            bool spSite = false;
            // We want to normalaze uri in order to exclicde requests to the same site
            // with different URI/URL format (trailing slash, etc.)
            var key = CreateUriKey(uri);

            // A cached answer, stored by either this method or IsSharepointSiteUri, ends the check
            // without any request.
            if (m_sitesRequestsResults.TryGetValue(key, out spSite))
            {
                return spSite;
            }

            // Check Online SP host name else check the MicrosoftSharePointTeamServices response header;
            spSite = IsSharepointOnlineUri(uri);

            // A positive host-name test is copied into the site cache; a negative one falls
            // through to the HTTP probe.
            if (spSite)
            {
                m_sitesRequestsResults.TryAdd(key, spSite);
            }
            else if (timeout >= 0)
            {
                // A negative timeout skips the probe and returns false without caching. The status
                // code of the response is not checked; only the version header decides.
                var httpClient = REST.IO.GetNonAuthorizedHttpClient();

                var spVersion = string.Empty;
                // A timeout of 0 means no time limit: no timer source is made and only the
                // caller's token, if any, can cancel. A timeout of 500 cancels the request half a
                // second after it starts.
                CancellationTokenSource timeoutTokenSource = timeout > 0 ?
                                    new CancellationTokenSource(TimeSpan.FromMilliseconds(timeout)) : null;

                // Linking lets either the caller's token or the timer cancel the request;
                // CancellationToken.None fills in for whichever one is missing.
                var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                                        cancellationToken.HasValue ? cancellationToken.Value : CancellationToken.None,
                                        (timeoutTokenSource != null) ? timeoutTokenSource.Token : CancellationToken.None);
                try
                {
                    // ResponseHeadersRead completes once the headers arrive, so the body is not
                    // read. A cancellation or network failure propagates out of this method and
                    // nothing is cached.
                    using(var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource.Token))
                    {
                        spVersion = response.Headers.TryGetValues(c_spVersionHTTPHeader, out var versions)
                                        ? versions.FirstOrDefault() : string.Empty;

                        // After redirects, RequestMessage.RequestUri holds the final address,
                        // which may differ from the one that was asked for.
                        var requestResultUri = response.RequestMessage.RequestUri;
                        bool diffUri = Uri.Compare(requestResultUri, uri, UriComponents.HttpRequestUrl, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0;

                        // Any non-empty value of the version header marks a SharePoint site; a
                        // missing or empty header caches false.
                        spSite = !string.IsNullOrEmpty(spVersion);
                        m_sitesRequestsResults.TryAdd(key, spSite);

                        // If the request response with redirection we need to memorize both uris as a valid SharePointUri (if it so)
                        if (diffUri)
                        {
                            // Caching under the redirect target as well lets a later check of that
                            // address answer from the cache.
                            m_sitesRequestsResults.TryAdd(CreateUriKey(requestResultUri), spSite);
                        }
                    }
                }
                finally
                {
                    // Both sources are disposed whether the request succeeded, failed or was
                    // cancelled; the linked source holds a registration on the caller's token.
                    timeoutTokenSource?.Dispose();
                    cancellationTokenSource?.Dispose();
                }
            }
            return spSite;
        }

        /// <summary>
        /// Blocking form of IsSharepointSiteUriAsync with the same cache order. The async call runs
        /// on a thread-pool thread through Task.Run and is waited on with Result, which wraps
        /// failures in AggregateException. Every exception, including a timeout cancellation, is
        /// caught, and the method then returns false.
        /// </summary>
        public static bool IsSharepointSiteUri(Uri uri, int timeout = 0, CancellationToken? cancellationToken = null)
        {
            bool spSite = false;
            // We want to normalaze uri in order to exclicde requests to the same site
            // with different URI/URL format (trailing slash, etc.)
            var uriKey = CreateUriKey(uri);

            try
            {
                if (!m_sitesRequestsResults.TryGetValue(uriKey, out spSite))
                {

                    // Check Online SP host name else check the MicrosoftSharePointTeamServices response header;
                    spSite = IsSharepointOnlineUri(uri);

                    if (spSite)
                    {
                        m_sitesRequestsResults.TryAdd(uriKey, spSite);
                    }
                    else if (timeout >= 0)
                    {
                        spSite =
                            Task.Run(async () =>
                                await IsSharepointSiteUriAsync(uri, timeout, cancellationToken)
                                    ).Result;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (AggregateException) { }
            catch (Exception) { }
            return spSite;
        }

        //------------------------------------------------------------
        //  EnsureContainerUri
        //------------------------------------------------------------
        public static Uri EnsureContainerUri(Uri uri)
        {
            // Lower-cased so the markers below are found whatever the case of the path.
            string absolutePath = uri.AbsolutePath.ToLower();
            // A path ending in a page is cut back to the folder that holds it, so
            // /sites/team/sitepages/home.aspx becomes /sites/team/sitepages/.
            if (absolutePath.EndsWith("aspx"))
            {
                int index = absolutePath.LastIndexOf("/");
                if (index < 0)
                {
                    absolutePath = "/";
                }
                else
                {
                    absolutePath = absolutePath.Substring(0, index + 1);
                }
            }

            // The trailing slash lets the 'lists/' marker match a path that ends at the lists
            // folder itself.
            if (!absolutePath.EndsWith("/")) absolutePath += "/";

            // Each marker cuts the path at its first occurrence, dropping the marker and
            // everything after it. Later markers search the already shortened path. Continuing the
            // example, /sites/team/sitepages/ is cut at 'sitepages' to /sites/team/.
            string lists = "lists/";
            int lpos = absolutePath.IndexOf(lists);
            if (lpos != -1) absolutePath = absolutePath.Substring(0, lpos);

            string sitePages = "sitepages";
            int ppos = absolutePath.IndexOf(sitePages);
            if (ppos != -1) absolutePath = absolutePath.Substring(0, ppos);

            string siteAssets = "siteassets";
            int spos = absolutePath.IndexOf(siteAssets);
            if (spos != -1) absolutePath = absolutePath.Substring(0, spos);

            // Both the escaped and the plain spelling of the space in the library name are
            // checked.
            string shareddocuments = "shared%20documents/";
            int dpos = absolutePath.IndexOf(shareddocuments);
            if (dpos != -1) absolutePath = absolutePath.Substring(0, dpos);

            string shareddocumentsUnescaped = "shared documents/";
            dpos = absolutePath.IndexOf(shareddocumentsUnescaped);
            if (dpos != -1) absolutePath = absolutePath.Substring(0, dpos);

            // Only scheme, host, port and the trimmed, lower-cased path are kept; query and
            // fragment are dropped.
            UriBuilder ub = new UriBuilder(uri.Scheme, uri.Host, uri.Port, absolutePath);
            return ub.Uri;
        }

        // ensures container (sitepages, lists, root of site)
        public static Uri BuildContainerUri(string textUri)
        {
            // Adds an http scheme when the text has none; ensureScheme also lower-cases the whole
            // text.
            string webHttpAddressWithScheme = ensureScheme(textUri);
            Uri uri = null;
            try
            {
                // An address that doesn't parse is logged and gives null rather than throwing.
                uri = new Uri(webHttpAddressWithScheme);
            }
            catch (Exception exc)
            {
                Logger.LogException(exc);
                return null;
            }

            uri = EnsureContainerUri(uri);

            // The steps below only touch paths longer than the root '/'. When the text doesn't end
            // in '/', a last part with a dot after the final slash is taken as a file name and
            // dropped, and any other last part gets a slash. So .../sites/team/doc.txt becomes
            // .../sites/team/ and .../sites/team becomes .../sites/team/.
            string fileUri = uri.ToString();
            int lastslash = fileUri.LastIndexOf("/");

            if (uri.AbsolutePath.Length > 1)
            {
                if (lastslash < fileUri.Length - 1)
                {
                    if (fileUri.LastIndexOf(".") > lastslash)
                    {
                        fileUri = fileUri.Substring(0, lastslash + 1);
                    }
                    else
                    {
                        fileUri = fileUri + "/";
                    }
                }
                try
                {
                    uri = new Uri(fileUri);
                }
                catch (UriFormatException exc)
                {
                    Logger.LogException(exc);
                    return null;
                }
            }
            return uri;
        }

        /// <summary>
        /// Builds a copy of AbsoluteUri with each backslash turned into '/' and parses it again; a
        /// null input gives null.
        /// </summary>
        public static Uri SlashesForward(Uri uri)
        {
            if (uri == null)
            {
                return null;
            }

            // change any escaped '\\' to escaped '/'
            string s = uri.AbsoluteUri;
            String returned = string.Empty;
            foreach (var ch in s)
            {
                if (ch == '\\')
                {
                    returned += "/";
                }
                else
                {
                    returned += ch.ToString();
                }
            }

            return new Uri(returned);
        }


        /// <summary>
        /// Returns the final path segment without its slashes, or an empty string for null, for no
        /// segments or for the root. For /sites/team/ the segments are '/', 'sites/' and 'team/',
        /// so the result is 'team'; for '/' alone the first trim leaves ''.
        /// </summary>
        public static string LastSegment(Uri uri)
        {
            if (uri == null)
            {
                return String.Empty;
            }

            if (uri.Segments.Length == 0)
            {
                return String.Empty;
            }
            string lastSegment = uri.Segments[uri.Segments.Length - 1];

            if (lastSegment.StartsWith("/"))
            {
                lastSegment = lastSegment.Substring(1);
            }
            if (lastSegment.EndsWith("/"))
            {
                lastSegment = lastSegment.Substring(0, lastSegment.Length - 1);
            }
            return lastSegment;
        }

        /// <summary>
        /// Drops the final segment by cutting its length off the end of AbsoluteUri, then makes
        /// sure the rest ends in '/'. For /sites/team/doc.txt, 'doc.txt' is removed and
        /// /sites/team/ remains; for the root, the '/' segment is cut and then put back.
        /// </summary>
        public static Uri ChopLastSegment(Uri uri)
        {
            string s = uri.AbsoluteUri;
            string lastSegment = (uri.Segments.Length == 0) ? String.Empty :
                                                            uri.Segments[uri.Segments.Length - 1];
            s = s.Substring(0, (s.Length - lastSegment.Length));
            if (!s.EndsWith("/")) s += "/";
            return new Uri(s);
        }

        #endregion

        #region ... String Manipulation ..

        public static string Unescape(string s)
        {
            // Non "UnescapeDataString", because Uri.UnescapeDataString require "System.Security"
            if (string.IsNullOrEmpty(s)) return string.Empty;

            // Decoding never lengthens the text, so a buffer of the input length is enough; j
            // counts the characters actually written.
            char[] dest = new char[s.Length];
            int j = 0;
            for (int k = 0; k < s.Length;)
            {
                // HexUnescape reads a %XX triple and moves k past it, so 'a%20b' yields 'a', ' '
                // and 'b'.
                if (Uri.IsHexEncoding(s, k))
                {
                    dest[j++] = Uri.HexUnescape(s, ref k);
                }
                else
                {
                    dest[j++] = s[k++];
                }
            }
            return new string(dest, 0, j);
        }

        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Each escaped character becomes three ('%' plus two hex digits), so three times the
            // input length covers the worst case. For example, 'a b:c' becomes 'a%20b%3Ac'; null
            // or empty input gives an empty string.
            char[] dest = new char[s.Length * 3];
            int j = 0;
            for (int i = 0; i < s.Length; ++i)
            {
                var ch = s[i];
                if (c_charsToEscape.Any(ec => ec == ch))
                {
                    char[] ps = Uri.HexEscape(ch).ToCharArray();
                    dest[j++] = ps[0];
                    dest[j++] = ps[1];
                    dest[j++] = ps[2];
                }
                else
                {
                    dest[j++] = s[i];
                }
            }

            return new string(dest, 0, j);
        }

        public static string XMLEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Same three-slot buffer and %XX scheme as Escape, but over c_xmlCharsToEscape: 'a<b'
            // becomes 'a%3Cb', while spaces stay as they are.
            char[] dest = new char[s.Length * 3];
            int j = 0;
            for (int i = 0; i < s.Length; ++i)
            {
                char ch = s[i];
                if (c_xmlCharsToEscape.Any(ec => ec == ch))
                {
                    char[] ps = Uri.HexEscape(ch).ToCharArray();
                    dest[j++] = ps[0];
                    dest[j++] = ps[1];
                    dest[j++] = ps[2];
                }
                else
                {
                    dest[j++] = s[i];
                }
            }

            return new string(dest, 0, j);
        }

        /// <summary>
        /// Replaces decimal character references such as '&amp;#38;' with the character they
        /// encode. It does them one at a time and restarts the search from the start of the string
        /// after each replacement. A '&amp;#' with no later ';' stops the decoding and returns the
        /// partly decoded string. For example, 'A&amp;#38;B' becomes 'A&amp;B'.
        /// </summary>
        public static string AmpDecoder(string s)
        {
            string retString = s;
            int ampPos = retString.IndexOf("&#");
            while (ampPos != -1)
            {
                int endAmp = retString.IndexOf(";", ampPos);
                if (endAmp == -1) { return retString; }

                // The text between '&#' and ';' must be decimal digits, or Convert.ToInt32 throws;
                // the number is cast to a single UTF-16 char.
                char repChar = (char)Convert.ToInt32(retString.Substring(ampPos + 2, endAmp - ampPos - 2), 10);
                string prefix = (retString.Length - 1 == ampPos) ? "" : retString.Substring(0, ampPos);
                string postfix = (retString.Length - 1 == endAmp) ? "" : retString.Substring(endAmp + 1);

                retString = prefix;
                retString += repChar.ToString();
                retString += postfix;

                ampPos = retString.IndexOf("&#");
            }
            return retString;
        }
        #endregion

        #region ... Strings Helpers ...
        //------------------------------------------------------------
        //  ComputeDisplayInitials
        //------------------------------------------------------------
        public static string ComputeDisplayInitials(string displayName)
        {
            // Null is passed back unchanged.
            if (displayName == null)
            {
                return displayName;
            }

            // if there are no spaces, the displayName is probably an email. Then initials are not derived.
            if (displayName.IndexOf(" ") == -1)
            {
                return displayName;
            }

            // Takes the first character of each space-separated piece. Empty pieces from repeated
            // spaces are skipped, so 'Ann  Lee Roy' gives 'ALR'.
            StringBuilder initialsBuilder = new StringBuilder();
            foreach (string piece in displayName.Split(new char[] { ' ' }))
            {
                if (piece.Length > 0)
                {
                    initialsBuilder.Append(piece.Substring(0, 1));
                }
            }
            return initialsBuilder.ToString();
        }

        //------------------------------------------------------------
        //  IsNumber
        //------------------------------------------------------------
        public static bool IsNumber(string s)
        {
            // An empty string passes, since no character fails the test. char.IsNumber also
            // accepts Unicode digits and other numeric characters beyond 0-9.
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsNumber(s, i) == false) return false;
            }

            return true;
        }
        //------------------------------------------------------------
        //  IsEmail
        //------------------------------------------------------------
        public static bool IsEmail(string email)
        {
            int stringIndex = email.IndexOf("@");
            if (stringIndex >= 0 && email.IndexOf(".", stringIndex) >= 0) return true;
            return false;
        }

        //---------------------------------------------------------------------------
        //	GetFilename
        //---------------------------------------------------------------------------
        public static string GetFilename(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;

            // Returns the text after the last '/'. A path with no '/' gives an empty string rather
            // than the whole path, and so does a path ending in '/'.
            int index = path.LastIndexOf('/');
            if (index < 0) return string.Empty;
            return path.Substring(index + 1);
        }

        /// <summary>
        /// Cuts a page, list or library URL back to its site URL. Cut points are found on a
        /// lower-cased copy, but the result is a prefix of the original text, so its case is kept.
        /// </summary>
        public static string NormalizeSiteUrl(string siteUrl)
        {
            if (string.IsNullOrEmpty(siteUrl)) return string.Empty;

            string normalize = siteUrl.ToLowerInvariant();
            // A trailing page name is dropped, keeping the slash before it.
            if (normalize.EndsWith(".aspx"))
            {
                int idx = normalize.LastIndexOf('/');
                if (idx > 0)
                {
                    normalize = normalize.Substring(0, idx + 1);
                }
            }

            // Each marker is looked for at its last occurrence in the already cut string, and a
            // match at position 0 is ignored. The cut keeps the slash that starts the marker. For
            // '/forms/', the library segment before it is removed too. So /Sites/Team/Shared
            // Documents/Forms/AllItems.aspx loses the page, is cut to /sites/team/shared
            // documents/, then steps back to /sites/team/, and /Sites/Team/ is returned.
            foreach (string p in c_uriPartsToRemove)
            {
                int idx = normalize.LastIndexOf(p);
                if (idx > 0)
                {
                    normalize = normalize.Substring(0, idx + 1);
                    if (p.Equals("/forms/"))
                    {
                        for (int i = idx - 1; i > 0; i--)
                        {
                            if (normalize[i] == '/')
                            {
                                normalize = normalize.Substring(0, i + 1);
                                break;
                            }
                        }
                    }
                }
            }

            // The length found on the lower-cased copy is applied to the original string.
            return siteUrl.Substring(0, normalize.Length);
        }

        #endregion

        #region .. Choices - helpers

        /// <summary>
        /// Splits on ';' first and then on ',', trims each piece, drops empty pieces and removes
        /// duplicates, so 'a; b,c ; a' gives a, b and c. Null or empty input gives an empty array.
        /// Comparison is case-sensitive, so 'A' and 'a' both stay.
        /// </summary>
        public static string[] SplitChoices(string categories)
        {
            string[] rCategory = new string[] { };
            if (!string.IsNullOrEmpty(categories))
            {
                // Split string
                var splitResult = categories.Split(';')
                                        .Select(c => c?.Trim())
                                        .Where(c => !string.IsNullOrEmpty(c)).Distinct();

                foreach (string choice in splitResult)
                {
                    var subChoices = choice.Split(',').Select(c => c?.Trim())
                                        .Where(c => !string.IsNullOrEmpty(c));

                    // Rebuilding the array with Distinct after each ';' part removes duplicates
                    // across parts as well as within one.
                    rCategory = rCategory.Concat(subChoices).Distinct().ToArray();
                }
            }

            return rCategory;
        }

        #endregion

        #region .. URiPath - helpers

        /// <summary>
        /// A trailing '/' is added to both paths so that only whole segments match: /sites/team is
        /// a base of /sites/team/docs but not of /sites/teams. Case is ignored. An empty base
        /// becomes '/' and matches every path that starts with '/'.
        /// </summary>
        public static bool IsBaseUriPath(string uriBase, string uriPath)
        {
            uriBase = (uriBase.LastOrDefault() != '/') ? uriBase + "/" : uriBase;
            uriPath = (uriPath.LastOrDefault() != '/') ? uriPath + "/" : uriPath;

            return uriPath.StartsWith(uriBase, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region .. Status Codes - helpers

        public static bool IsNotFoundStatusCode(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.NotFound;
        }

        public static bool IsNotAuthorizedStatusCode(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.Forbidden
                || statusCode == HttpStatusCode.Unauthorized;
        }
        /// <summary>
        /// Matches the enum names 'Forbidden' and 'Unauthorized', not numeric text such as '403'.
        /// </summary>
        public static bool IsNotAuthorizedStatusCode(string statusCode)
        {
            if (!string.IsNullOrEmpty(statusCode))
            {
                return statusCode == HttpStatusCode.Forbidden.ToString()
                    || statusCode == HttpStatusCode.Unauthorized.ToString();
            }
            return false;
        }
        public static bool IsAccessForbiddenStatusCode(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.Forbidden;
        }

        /// <summary>
        /// Matches only the enum name 'Forbidden'.
        /// </summary>
        public static bool IsAccessForbiddenStatusCode(string statusCode)
        {
            if (!string.IsNullOrEmpty(statusCode))
            {
                return statusCode == HttpStatusCode.Forbidden.ToString();
            }
            return false;
        }

        /// <summary>
        /// Only a protocol error with an HTTP response carries a status code. Timeouts,
        /// name-resolution failures and other statuses give false.
        /// </summary>
        public static bool IsNotAuthorizedException(WebException webex)
        {
            if (webex.Status == System.Net.WebExceptionStatus.ProtocolError)
            {
                WebResponse response = webex.Response;
                if (response is HttpWebResponse)
                {
                    return IsNotAuthorizedStatusCode((response as HttpWebResponse).StatusCode);
                }
            }

            return false;
        }
        /// <summary>
        /// An exception without a status code gives false.
        /// </summary>
        public static bool IsNotAuthorizedException(RequestResultException webex)
        {
            if (webex.StatusCode.HasValue)
            {
                return IsNotAuthorizedStatusCode(webex.StatusCode.Value);
            }
            return false;
        }

        #endregion

        #region ... Errors - helpers

        /// <summary>
        /// Reads the first X-MSDAVEXT_Error value, decodes its %XX sequences and turns '+' into
        /// spaces. A missing header gives an empty string.
        /// </summary>
        public static string GetMsDavExtError(HttpResponseHeaders headers)
        {
            if(!headers.TryGetValues(cHeader_X_MSDAVEXT_Error, out var msDavExtError))
            {
                return string.Empty;
            }
            else
            {
                return Uri.UnescapeDataString(msDavExtError.FirstOrDefault()).Replace('+', ' ');
            }
        }

        /// <summary>
        /// Unlike the header overload, this gives null when there is no response. It passes null or
        /// empty through when the header is missing or empty.
        /// </summary>
        public static string GetMsDavExtError(WebException webex)
        {
            if (webex.Response != null)
            {
                string error = webex.Response.Headers[cHeader_X_MSDAVEXT_Error];
                if (!string.IsNullOrEmpty(error))
                {
                    error = Uri.UnescapeDataString(error).Replace('+', ' ');
                }
                return error;
            }
            return null;
        }

        /// <summary>
        /// IsFormBaseWebDavError needs an exact, case-sensitive match with this whole text.
        /// </summary>
        private const string cWebDavError_917656 = @"917656; Access denied. Before opening files in this location, you must first browse to the web site and select the option to login automatically.";
        public static bool IsFormBaseWebDavError(string webDavError)
        {
            return (!string.IsNullOrEmpty(webDavError) && webDavError == cWebDavError_917656);
        }

        /// <summary>
        /// Returns the first WWW-Authenticate value, or an empty string when the header is absent.
        /// </summary>
        public static string GetWwwAuthenticate(HttpResponseHeaders headers)
        {
            if (!headers.TryGetValues(cHeader_WWW_Authenticate, out var value))
            {
                return string.Empty;
            }
            else
            {
                return value.FirstOrDefault();
            }
        }

        #endregion

        #region ... Headers - helpers

        private const string cHeader_X_MSDAVEXT_Error = "X-MSDAVEXT_Error";
        private const string cHeader_X_FORMS_BASED_AUTH_REQUIRED = "X-FORMS_BASED_AUTH_REQUIRED";
        private const string cHeader_X_FORMS_BASED_AUTH_RETURN_URL = "X-FORMS_BASED_AUTH_RETURN_URL";
        private const string cHeader_X_FORMS_BASED_AUTH_DIALOG_SIZE = "X-FORMS_BASED_AUTH_DIALOG_SIZE";
        private const string cHeader_WWW_Authenticate = "WWW-Authenticate";
        /// <summary>
        /// Builds a Uri from the first X-FORMS_BASED_AUTH_REQUIRED value, or returns null when the
        /// header is absent. The value must be an absolute URI, or the Uri constructor throws.
        /// </summary>
        public static Uri GetAuthorizationUrl(HttpResponseHeaders headers)
        {
            if (!headers.TryGetValues(cHeader_X_FORMS_BASED_AUTH_REQUIRED, out var authRequired))
            {
                return null;
            }
            else
            {
                return new Uri(authRequired.FirstOrDefault());
               
            }
        }

        /// <summary>
        /// Gives null when there is no response or when the header is missing or empty.
        /// </summary>
        public static Uri GetAuthorizationUrl(WebException webex)
        {
            if (webex.Response != null)
            {
                string headerValue = webex.Response.Headers[cHeader_X_FORMS_BASED_AUTH_REQUIRED];
                if (string.IsNullOrEmpty(headerValue)) return null;
                return new Uri(headerValue);
            }
            return null;
        }

        /// <summary>
        /// Same as GetAuthorizationUrl, but for the X-FORMS_BASED_AUTH_RETURN_URL header.
        /// </summary>
        public static Uri GetAuthorizationReturnUrl(HttpResponseHeaders headers)
        {
            if (!headers.TryGetValues(cHeader_X_FORMS_BASED_AUTH_RETURN_URL, out var returnUrl))
            {
                return null;
            }
            else
            {
                return new Uri(returnUrl.FirstOrDefault());
            }


        }

        public static Uri GetAuthorizationReturnUrl(WebException webex)
        {
            if (webex.Response != null)
            {
                string headerValue = webex.Response.Headers[cHeader_X_FORMS_BASED_AUTH_RETURN_URL];
                if (string.IsNullOrEmpty(headerValue)) return null;
                return new Uri(headerValue);
            }
            return null;
        }

        /// <summary>
        /// Passes the first X-FORMS_BASED_AUTH_DIALOG_SIZE value to the string constructor of Size,
        /// or returns null when the header is absent.
        /// </summary>
        public static Size GetDimensions(HttpResponseHeaders headers)
        {
            if (!headers.TryGetValues(cHeader_X_FORMS_BASED_AUTH_DIALOG_SIZE, out var authSize))
            {
                return null;
            }
            else
            {
                return new Size(authSize.FirstOrDefault());
            }
        }

        public static Size GetDimensions(WebException webex)
        {
            if (webex.Response != null)
            {
                string headerValue = webex.Response.Headers[cHeader_X_FORMS_BASED_AUTH_DIALOG_SIZE];
                if (string.IsNullOrEmpty(headerValue)) return null;
                return new Size(headerValue);
            }
            return null;
        }
        #endregion

        #region cookies - helpers

        /// <summary>
        /// Copies every cookie that srcContainer would send to srcUri into dstContainer, retargeted
        /// at dstUri. Returns true when at least one cookie was copied. Only name, value, path and
        /// domain are carried over.
        /// </summary>
        internal static bool FillCookieContainer(CookieContainer srcContainer, Uri srcUri,
                                                 CookieContainer dstContainer, Uri dstUri)
        {
            bool filled = false;

            var oldCookies = srcContainer.GetCookies(srcUri).Cast<Cookie>();
            foreach (var oldCookie in oldCookies)
            {
                // A cookie whose domain is exactly the source host moves to the destination host;
                // any other domain, such as a parent domain, is kept.
                var domainIsSameAsRequestUri = srcUri.Host.Equals(oldCookie.Domain, StringComparison.OrdinalIgnoreCase);

                // An empty or '/' path stays as it is. Any other path stays only when it is a base
                // of the destination path; otherwise it becomes that path. So /sites/a with
                // destination path /sites/b/x becomes /sites/b/x and is sent there.
                var cookiePath = !(string.IsNullOrEmpty(oldCookie.Path) || oldCookie.Path.Equals("/"))
                                 && !IsBaseUriPath(oldCookie.Path, dstUri.AbsolutePath)
                                    ? dstUri.AbsolutePath : oldCookie.Path;

                var cookieDomain = domainIsSameAsRequestUri ? dstUri.Host : oldCookie.Domain;

                Cookie newCookie = new Cookie(oldCookie.Name, oldCookie.Value, cookiePath, cookieDomain);
                dstContainer.Add(newCookie);

                filled = true;
            }

            return filled;
        }

        #endregion

        #region .. URI Keys

        /// <summary>
        /// Builds a cache key from host, port and path, lower-cased, with one trailing slash
        /// removed; scheme, query and fragment are left out. An int's text is never empty, so the
        /// port is always in the key. Host HOST, port 443 and path /Sites/Team/ give
        /// 'host:443/sites/team', and the root path gives 'host:443'.
        /// </summary>
        internal static string CreateUriKey(this Uri uri)
        {
            var uriPort = !string.IsNullOrEmpty(uri.Port.ToString()) ? $":{uri.Port}" : "";
            // SharePoint matches site paths ignoring case, as EqualsUriKey does.
            var uriKey = (uri.Host + uriPort + uri.AbsolutePath).ToLowerInvariant();

            // Remove trailing slash.
            if (uriKey.EndsWith("/"))
            {
                uriKey = uriKey.Substring(0, uriKey.Length - 1);
            }

            return uriKey;
        }

        /// <summary>
        /// Compares host, port and path, ignoring case, after safe unescaping; a null on either
        /// side gives false.
        /// </summary>
        internal static bool EqualsUriKey(this Uri uri1, Uri uri2)
        {
            return
                (uri1 != null && uri2 != null) &&
                 Uri.Compare(
                    uri1, uri2,
                    UriComponents.Host | UriComponents.Port | UriComponents.Path,
                    UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase)
                 == 0;
        }

        /// <summary>
        /// Appends path as child segments of baseUri. Relative resolution replaces the last segment
        /// of a base without a trailing '/', so the slash is added first. Leading slashes are
        /// trimmed from path so it isn't resolved from the host root. Base .../sites/team with path
        /// /docs/a.txt gives .../sites/team/docs/a.txt; without the added slash it would give
        /// .../sites/docs/a.txt.
        /// </summary>
        internal static Uri AppendUriPath(Uri baseUri, string path)
        {
            // Base Uri without trailing '/' - must to be rebuild!
            var uri = baseUri.ToString().EndsWith("/")
                        ? baseUri
                        : new Uri($"{baseUri}/");

            var trimedPath = path.TrimStart('/');
            uri = new Uri(uri, trimedPath);

            return uri;
        }

        internal static Uri AppendUriPath(string baseUri, string path)
        {
            return AppendUriPath(new Uri(baseUri), path);
        }

        #endregion

        /// <summary>
        /// Host suffix tested by IsSharepointOnlineUri.
        /// </summary>
        private const string c_microsoftOnlineSPHost = ".sharepoint.com";
        /// <summary>
        /// Response header whose non-empty value marks a SharePoint site in
        /// IsSharepointSiteUriAsync.
        /// </summary>
        private const string c_spVersionHTTPHeader = "MicrosoftSharePointTeamServices";

        public static string EscapeSpUriString(string src)
        {
            // Uri.EscapeUriString doesn't convert "#"
            return Uri.EscapeUriString(src).Replace("#", "%23");
        }

        //---------------------------------------------------------------------------
        //	FinishDelayedOperations
        //---------------------------------------------------------------------------
        public static void FinishDelayedOperations()
        {
        }

        #region ... Helpers ...

        private static string ensureScheme(string textUri)
        {
            var webHttpAddressWithScheme = textUri.ToLower();
            Uri uri = null;
            try
            {
                uri = new Uri(webHttpAddressWithScheme);
            }
            catch (Exception exc)
            {
                Logger.LogException(exc);
            }
            if (uri != null)
            {
                return uri.ToString();
            }

            webHttpAddressWithScheme = webHttpAddressWithScheme.Replace(@"\", "/");
            // A text that already starts with '://' gets only the 'http' part added.
            if (!webHttpAddressWithScheme.StartsWith("://")) webHttpAddressWithScheme = "://" + webHttpAddressWithScheme;
            if (!webHttpAddressWithScheme.StartsWith("http")) webHttpAddressWithScheme = "http" + webHttpAddressWithScheme;
            return webHttpAddressWithScheme;
        }

        #endregion
    }
}
