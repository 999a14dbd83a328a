namespace O365Comm.REST {
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  using System.Net.Http;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Xml;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;
  using O365Comm.Utilities;
  using HttpRequestResultException = Elnerex.IO.Utilities.HttpRequestResultException;

  /// <summary>
  /// The requests of the SharePoint REST API (OData v3): Atom XML replies, verbose JSON bodies,
  /// the form digest that authorizes a POST, and the OData error document of a failed request.
  /// Every request goes through an IOHttpClient, whose handler authorizes it.
  /// </summary>
  public static class IO {
    #region Constants

    private const String cAtomNamespace = "http://www.w3.org/2005/Atom";
    private const String cDataServicesNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices";
    private const String cMetadataNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

    private const String cAtomXml = "application/atom+xml";
    private const String cJsonVerbose = "application/json;odata=verbose";
    private const String cOctetStream = "application/octet-stream";

    private const String cRequestDigestHeader = "X-RequestDigest";
    private const String cIfMatchHeader = "IF-MATCH";
    private const String cHttpMethodHeader = "X-HTTP-Method";

    private const String cContextInfoPath = "_api/contextinfo";

    #endregion Constants

    #region Fields

    /// <summary>
    /// Form digests per site, keyed by the site's CreateUriKey.
    /// </summary>
    private static readonly ConcurrentDictionary<String, FormDigestValue> sFormDigests = new ConcurrentDictionary<String, FormDigestValue>();

    /// <summary>
    /// The plain client for requests that carry no authorization (the site probe, the token
    /// endpoint). HttpClient is safe for concurrent requests, so one instance serves them all.
    /// </summary>
    private static readonly HttpClient sNonAuthorizedHttpClient = new HttpClient();

    #endregion Fields

    #region Methods - XML

    /// <summary>
    /// The first node the xpath selects, with the prefixes atom, d and m known.
    /// </summary>
    /// <returns>The node, or null when node is null or nothing matches.</returns>
    public static XmlNode SelectSingleNode(XmlNode node, String xpath) {
      if (node == null || String.IsNullOrEmpty(xpath)) {
        return null;
      }

      return node.SelectSingleNode(xpath, CreateNamespaceManager(node));
    }

    /// <summary>
    /// Parses xml (for example a field's SchemaXml) and selects the first node the xpath gives.
    /// </summary>
    /// <returns>The node, or null when xml is null, empty or not well-formed, or nothing matches.</returns>
    public static XmlNode SelectSingleNode(String xml, String xpath) {
      var document = ParseXml(xml);
      return document != null ? SelectSingleNode(document, xpath) : null;
    }

    /// <summary>
    /// The nodes the xpath selects, with the prefixes atom, d and m known.
    /// </summary>
    /// <returns>The node list, or null when node is null.</returns>
    public static XmlNodeList SelectNodes(XmlNode node, String xpath) {
      if (node == null || String.IsNullOrEmpty(xpath)) {
        return null;
      }

      return node.SelectNodes(xpath, CreateNamespaceManager(node));
    }

    /// <summary>
    /// The message of an OData error document (m:error/m:message).
    /// </summary>
    /// <returns>The message (the code when the message is empty), or null when node is not an OData error.</returns>
    public static String GetErrorInfo(XmlNode node) {
      var error = GetErrorElement(node);

      if (error == null) {
        return null;
      }

      var message = SelectSingleNode(error, "m:message")?.InnerText;

      if (String.IsNullOrEmpty(message)) {
        // Callers tell an error from a success by a non-empty result, so an error without a
        // message still gives some text.
        message = SelectSingleNode(error, "m:code")?.InnerText;
      }

      return String.IsNullOrEmpty(message) ? "Unknown SharePoint error." : message;
    }

    /// <summary>
    /// Throws the SPException an OData error document describes; does nothing for any other
    /// document.
    /// </summary>
    /// <param name="doc">A reply document.</param>
    /// <param name="api">The request's uri, kept in the exception.</param>
    public static void ThrowIfError(XmlNode doc, Uri api) {
      var error = GetErrorElement(doc);

      if (error != null) {
        var code = SelectSingleNode(error, "m:code")?.InnerText ?? String.Empty;
        throw new SPException(GetErrorInfo(error), code.Trim(), api);
      }
    }

    private static XmlNamespaceManager CreateNamespaceManager(XmlNode node) {
      var document = node as XmlDocument ?? node.OwnerDocument;
      var namespaceManager = new XmlNamespaceManager(document != null ? document.NameTable : new NameTable());

      namespaceManager.AddNamespace("atom", cAtomNamespace);
      namespaceManager.AddNamespace("d", cDataServicesNamespace);
      namespaceManager.AddNamespace("m", cMetadataNamespace);

      return namespaceManager;
    }

    /// <summary>
    /// The m:error element of an error document (or the element itself), else null.
    /// </summary>
    private static XmlElement GetErrorElement(XmlNode node) {
      var element = node is XmlDocument ? ((XmlDocument)node).DocumentElement : node as XmlElement;

      if (element != null && element.LocalName == "error" && element.NamespaceURI == cMetadataNamespace) {
        return element;
      }

      return null;
    }

    private static XmlDocument ParseXml(String xml) {
      if (String.IsNullOrEmpty(xml)) {
        return null;
      }

      using (var reader = new StringReader(xml)) {
        return LoadXml(XmlReader.Create(reader));
      }
    }

    private static XmlDocument ParseXml(byte[] body) {
      if (body.Length == 0) {
        return null;
      }

      // The reader takes the encoding from the byte order mark or the XML declaration.
      using (var stream = new MemoryStream(body, false)) {
        return LoadXml(XmlReader.Create(stream));
      }
    }

    /// <returns>The document, or null when the text is not well-formed XML.</returns>
    private static XmlDocument LoadXml(XmlReader reader) {
      using (reader) {
        try {
          var document = new XmlDocument();
          document.Load(reader);
          return document;
        } catch (XmlException) {
          return null;
        }
      }
    }

    #endregion Methods - XML

    #region Methods - Requests

    /// <summary>
    /// The shared client without authorization.
    /// </summary>
    public static HttpClient GetNonAuthorizedHttpClient() {
      return sNonAuthorizedHttpClient;
    }

    /// <summary>
    /// Blocking GetAsync. It runs on the thread pool, so a caller on a UI thread does not
    /// deadlock, and it throws the task's own exception rather than an AggregateException.
    /// </summary>
    public static XmlDocument Get(Authorization authorization, Uri api) {
      return Task.Run(() => GetAsync(authorization, api, CancellationToken.None)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// GET an entity or a collection as Atom XML.
    /// </summary>
    /// <returns>The reply document (an empty document for an empty reply).</returns>
    /// <exception cref="SPException">The server answered with an OData error.</exception>
    /// <exception cref="HttpRequestResultException">The server answered with another error or
    /// with a body that is not XML, or the request could not be made.</exception>
    /// <exception cref="TimeoutException">The request timed out.</exception>
    public static async Task<XmlDocument> GetAsync(Authorization authorization, Uri api, CancellationToken cancellationToken) {
      Reply reply;

      try {
        reply = await SendAsync(authorization, () => CreateRequest(HttpMethod.Get, api, cAtomXml, null), cancellationToken).ConfigureAwait(false);
      } catch (Exception e) when (IsRequestFailure(e)) {
        Logger.LogException(api, e);
        throw new HttpRequestResultException($"The request to {api} could not be made: {e.Message}", null, e);
      }

      var document = reply.Xml;

      if (!reply.IsSuccessStatusCode) {
        ThrowIfError(document, api);
        throw reply.CreateException(api);
      }

      if (document == null) {
        if (reply.Body.Length > 0) {
          // A sign-in page answered with 200 is the usual cause.
          throw new HttpRequestResultException($"The reply from {api} is not XML ({reply.MediaType}).", reply.StatusCode);
        }

        document = new XmlDocument();
      }

      return document;
    }

    /// <summary>
    /// POST to a REST endpoint, authorized with the site's form digest. With a body it is sent
    /// as verbose JSON; with ifMatch and a body the request is an update (MERGE); with ifMatch
    /// and no body only the IF-MATCH header is added (checkout, checkin and undo).
    /// </summary>
    /// <returns>
    /// The entry the server returned, an empty document for a success without a body, the
    /// OData error document for an OData error, or null when the request could not be made.
    /// </returns>
    /// <exception cref="HttpRequestResultException">The server answered with an error that is
    /// not an OData error document.</exception>
    public static Task<XmlDocument> PostAsync(Authorization authorization, Uri siteUri, Uri api, String body, String ifMatch, CancellationToken cancellationToken) {
      var method = !String.IsNullOrEmpty(body) && !String.IsNullOrEmpty(ifMatch) ? "MERGE" : null;
      return PostForDocumentAsync(authorization, siteUri, api, () => CreatePostRequest(api, cAtomXml, CreateContent(body), ifMatch, method), cancellationToken);
    }

    /// <summary>
    /// POST a verbose JSON request that is answered in verbose JSON (search).
    /// </summary>
    /// <returns>
    /// "StatusCode": the reply's HttpStatusCode name ("OK", ...); "json": the reply as a JObject,
    /// or null when it is not a JSON object.
    /// </returns>
    /// <exception cref="HttpRequestResultException">The request could not be made.</exception>
    public static async Task<Dictionary<String, Object>> PostJsonAsync(Authorization authorization, Uri siteUri, Uri api, String body, String ifMatch, CancellationToken cancellationToken) {
      Reply reply;

      try {
        reply = await SendWithDigestAsync(authorization, siteUri, () => CreatePostRequest(api, cJsonVerbose, CreateContent(body), ifMatch, null), cancellationToken).ConfigureAwait(false);
      } catch (Exception e) when (IsRequestFailure(e)) {
        Logger.LogException(api, e);
        throw new HttpRequestResultException($"The request to {api} could not be made: {e.Message}", null, e);
      }

      if (!reply.IsSuccessStatusCode) {
        Logger.LogError(api, reply.Describe());
      }

      return new Dictionary<String, Object>() {
        { "StatusCode", reply.StatusCode.ToString() },
        { "json", reply.Json }
      };
    }

    /// <summary>
    /// POST new binary content (a file's Files/Add).
    /// </summary>
    /// <returns>As PostAsync: the new entry, the OData error document, or null.</returns>
    public static Task<XmlDocument> CreateAsync(Authorization authorization, Uri siteUri, Uri api, Stream content, String ifMatch, CancellationToken cancellationToken) {
      var start = content.Position;
      return PostForDocumentAsync(authorization, siteUri, api, () => CreatePostRequest(api, cAtomXml, new CallerStreamContent(content, start), ifMatch, null), cancellationToken);
    }

    /// <summary>
    /// POST a new entity as verbose JSON (a folder in _api/web/folders).
    /// </summary>
    /// <returns>As PostAsync: the new entry, the OData error document, or null.</returns>
    public static Task<XmlDocument> CreateAsync(Authorization authorization, Uri siteUri, Uri api, String body, String ifMatch, CancellationToken cancellationToken) {
      return PostForDocumentAsync(authorization, siteUri, api, () => CreatePostRequest(api, cAtomXml, CreateContent(body), ifMatch, null), cancellationToken);
    }

    /// <summary>
    /// Replace a file's content: POST with X-HTTP-Method PUT.
    /// </summary>
    /// <returns>True when the server accepted it; false for an HTTP error or when the request
    /// could not be made (both logged).</returns>
    public static Task<Boolean> UploadAsync(Authorization authorization, Uri siteUri, Uri api, Stream content, String ifMatch, CancellationToken cancellationToken) {
      var start = content.Position;
      return PostForSuccessAsync(authorization, siteUri, api, () => CreatePostRequest(api, cAtomXml, new CallerStreamContent(content, start), ifMatch, "PUT"), cancellationToken);
    }

    /// <summary>
    /// Delete an entity: POST with X-HTTP-Method DELETE.
    /// </summary>
    /// <returns>True when the server deleted it; false for an HTTP error (404 included) or when
    /// the request could not be made (both logged).</returns>
    public static Task<Boolean> DeleteAsync(Authorization authorization, Uri siteUri, Uri api, String body, String ifMatch, CancellationToken cancellationToken) {
      return PostForSuccessAsync(authorization, siteUri, api, () => CreatePostRequest(api, cAtomXml, CreateContent(body), ifMatch, "DELETE"), cancellationToken);
    }

    /// <summary>
    /// GET a file's bytes (file/$value, or the file's own url).
    /// </summary>
    /// <returns>A MemoryStream at position 0, or null when the server answered with an error or
    /// the request could not be made (both logged).</returns>
    /// <exception cref="TimeoutException">The request timed out.</exception>
    public static async Task<Stream> DownloadAsync(Authorization authorization, Uri api, String ifMatch, CancellationToken cancellationToken) {
      Reply reply;

      try {
        reply = await SendAsync(authorization, () => CreateRequest(HttpMethod.Get, api, cAtomXml, ifMatch), cancellationToken).ConfigureAwait(false);
      } catch (Exception e) when (IsRequestFailure(e)) {
        Logger.LogException(api, e);
        return null;
      }

      if (!reply.IsSuccessStatusCode) {
        Logger.LogError(api, reply.Describe());
        return null;
      }

      return new MemoryStream(reply.Body, false);
    }

    private static async Task<XmlDocument> PostForDocumentAsync(Authorization authorization, Uri siteUri, Uri api, Func<HttpRequestMessage> createRequest, CancellationToken cancellationToken) {
      Reply reply;

      try {
        reply = await SendWithDigestAsync(authorization, siteUri, createRequest, cancellationToken).ConfigureAwait(false);
      } catch (Exception e) when (IsRequestFailure(e)) {
        Logger.LogException(api, e);
        return null;
      }

      var document = reply.Xml;

      if (reply.IsSuccessStatusCode) {
        // 204 No Content, or a success whose body is not XML: nothing to read from it.
        return document ?? new XmlDocument();
      }

      if (GetErrorElement(document) != null) {
        return document;
      }

      throw reply.CreateException(api);
    }

    private static async Task<Boolean> PostForSuccessAsync(Authorization authorization, Uri siteUri, Uri api, Func<HttpRequestMessage> createRequest, CancellationToken cancellationToken) {
      Reply reply;

      try {
        reply = await SendWithDigestAsync(authorization, siteUri, createRequest, cancellationToken).ConfigureAwait(false);
      } catch (Exception e) when (IsRequestFailure(e)) {
        Logger.LogException(api, e);
        return false;
      }

      if (!reply.IsSuccessStatusCode) {
        Logger.LogError(api, reply.Describe());
      }

      return reply.IsSuccessStatusCode;
    }

    /// <summary>
    /// Sends a POST with the site's form digest.
    /// </summary>
    private static async Task<Reply> SendWithDigestAsync(Authorization authorization, Uri siteUri, Func<HttpRequestMessage> createRequest, CancellationToken cancellationToken) {
      var digest = await GetFormDigestAsync(authorization, siteUri, cancellationToken).ConfigureAwait(false);

      return await SendAsync(authorization, () => {
        var request = createRequest();

        if (digest != null) {
          request.Headers.TryAddWithoutValidation(cRequestDigestHeader, digest.Original);
        }

        return request;
      }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one request through a new IOHttpClient, whose handler authorizes it (a null
    /// authorization sends it without), and reads the whole reply.
    /// </summary>
    /// <exception cref="TimeoutException">The request timed out (not cancelled by the caller).</exception>
    private static async Task<Reply> SendAsync(Authorization authorization, Func<HttpRequestMessage> createRequest, CancellationToken cancellationToken) {
      using (var request = createRequest())
      using (var client = new IOHttpClient(authorization ?? new Authorization())) {
        try {
          using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false)) {
            var body = response.Content != null ? await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false) : null;
            return new Reply(response, body);
          }
        } catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested) {
          // HttpClient reports its own timeout as a cancellation.
          throw new TimeoutException($"The request to {request.RequestUri} timed out.", e);
        }
      }
    }

    /// <summary>
    /// A request with the Accept header, and IF-MATCH when ifMatch is given.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, Uri api, String accept, String ifMatch) {
      var request = new HttpRequestMessage(method, api);
      request.Headers.TryAddWithoutValidation("Accept", accept);

      if (!String.IsNullOrEmpty(ifMatch)) {
        request.Headers.TryAddWithoutValidation(cIfMatchHeader, ifMatch);
      }

      return request;
    }

    /// <summary>
    /// A POST of content; httpMethod, when given, goes in X-HTTP-Method (MERGE, PUT, DELETE).
    /// </summary>
    private static HttpRequestMessage CreatePostRequest(Uri api, String accept, HttpContent content, String ifMatch, String httpMethod) {
      var request = CreateRequest(HttpMethod.Post, api, accept, ifMatch);
      request.Content = content;

      if (httpMethod != null) {
        request.Headers.TryAddWithoutValidation(cHttpMethodHeader, httpMethod);
      }

      return request;
    }

    /// <summary>
    /// Verbose JSON content; for an empty body, empty content, which still sends
    /// Content-Length: 0 (some servers require it on a POST).
    /// </summary>
    private static HttpContent CreateContent(String body) {
      if (String.IsNullOrEmpty(body)) {
        return new ByteArrayContent(new byte[0]);
      }

      var content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
      content.Headers.TryAddWithoutValidation("Content-Type", cJsonVerbose);
      return content;
    }

    /// <summary>
    /// Failures that mean the request could not be made or completed: everything except the
    /// caller's cancellation and a timeout, which propagate.
    /// </summary>
    private static Boolean IsRequestFailure(Exception e) {
      return !(e is OperationCanceledException) && !(e is TimeoutException);
    }

    #endregion Methods - Requests

    #region Methods - Form digest

    /// <summary>
    /// The site's form digest: the cached one while it has not expired, else a new one from
    /// POST site/_api/contextinfo.
    /// </summary>
    /// <returns>The digest, or null when none could be got (logged); the POST then goes without
    /// one and the server's refusal comes back to the caller.</returns>
    private static async Task<FormDigestValue> GetFormDigestAsync(Authorization authorization, Uri siteUri, CancellationToken cancellationToken) {
      var key = siteUri.CreateUriKey();
      FormDigestValue digest;

      if (sFormDigests.TryGetValue(key, out digest) && !digest.HasExpired) {
        return digest;
      }

      digest = await RequestFormDigestAsync(authorization, siteUri, cancellationToken).ConfigureAwait(false);

      if (digest != null) {
        sFormDigests[key] = digest;
      }

      return digest;
    }

    private static async Task<FormDigestValue> RequestFormDigestAsync(Authorization authorization, Uri siteUri, CancellationToken cancellationToken) {
      var api = General.AppendUriPath(siteUri, cContextInfoPath);

      try {
        var reply = await SendAsync(authorization, () => CreatePostRequest(api, cAtomXml, CreateContent(null), null, null), cancellationToken).ConfigureAwait(false);

        if (!reply.IsSuccessStatusCode) {
          Logger.LogError(api, "No form digest: " + reply.Describe());
          return null;
        }

        var value = SelectSingleNode(reply.Xml, "//d:FormDigestValue")?.InnerText;
        var seconds = SelectSingleNode(reply.Xml, "//d:FormDigestTimeoutSeconds")?.InnerText;

        if (String.IsNullOrEmpty(value)) {
          Logger.LogError(api, "No form digest in the reply.");
          return null;
        }

        return new FormDigestValue(value, seconds);
      } catch (Exception e) when (!(e is OperationCanceledException)) {
        // A timeout is reported here too: the POST itself will then fail or time out.
        Logger.LogException(api, e);
        return null;
      }
    }

    #endregion Methods - Form digest

    #region Types

    /// <summary>
    /// A reply read to its end, so it outlives the client that got it.
    /// </summary>
    private sealed class Reply {
      private readonly Lazy<XmlDocument> m_xml;
      private readonly Lazy<JObject> m_json;

      internal Reply(HttpResponseMessage response, byte[] body) {
        StatusCode = response.StatusCode;
        IsSuccessStatusCode = response.IsSuccessStatusCode;
        ReasonPhrase = response.ReasonPhrase ?? String.Empty;
        MediaType = response.Content?.Headers?.ContentType?.MediaType ?? String.Empty;
        Body = body ?? new byte[0];
        m_xml = new Lazy<XmlDocument>(() => ParseXml(Body));
        m_json = new Lazy<JObject>(() => ParseJson(Body));
      }

      internal HttpStatusCode StatusCode { get; }

      internal Boolean IsSuccessStatusCode { get; }

      internal String ReasonPhrase { get; }

      internal String MediaType { get; }

      internal byte[] Body { get; }

      /// <summary>
      /// The body as XML, or null when it is empty or not XML.
      /// </summary>
      internal XmlDocument Xml => m_xml.Value;

      /// <summary>
      /// The body as a JSON object, or null when it is not one. Dates stay strings, as sent.
      /// </summary>
      internal JObject Json => m_json.Value;

      private static JObject ParseJson(byte[] body) {
        if (body.Length == 0) {
          return null;
        }

        try {
          using (var reader = new JsonTextReader(new StreamReader(new MemoryStream(body, false), Encoding.UTF8, true))) {
            reader.DateParseHandling = DateParseHandling.None;
            return JToken.ReadFrom(reader) as JObject;
          }
        } catch (JsonException) {
          return null;
        }
      }

      /// <summary>
      /// Status and, when the body is an OData error (Atom or verbose JSON), its message: for
      /// the log.
      /// </summary>
      internal String Describe() {
        var text = $"HTTP {(int)StatusCode} {ReasonPhrase}";
        var error = GetErrorInfo(Xml) ?? ReadJsonError()?["message"]?["value"]?.ToString();
        return !String.IsNullOrEmpty(error) ? text + ": " + error : text;
      }

      /// <summary>
      /// The "error" object of a verbose JSON error body, else null.
      /// </summary>
      private JObject ReadJsonError() {
        return MediaType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0 ? Json?["error"] as JObject : null;
      }

      internal HttpRequestResultException CreateException(Uri api) {
        return new HttpRequestResultException($"The request to {api} failed: {Describe()}", StatusCode);
      }
    }

    /// <summary>
    /// A caller's stream as binary request content, sent from the position it had at the start,
    /// and left open: the caller owns it.
    /// </summary>
    private sealed class CallerStreamContent : HttpContent {
      private readonly Stream m_stream;
      private readonly long m_start;

      internal CallerStreamContent(Stream stream, long start) {
        m_stream = stream;
        m_start = start;
        Headers.TryAddWithoutValidation("Content-Type", cOctetStream);
      }

      protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) {
        m_stream.Position = m_start;
        return m_stream.CopyToAsync(stream);
      }

      protected override Boolean TryComputeLength(out long length) {
        length = m_stream.Length - m_start;
        return true;
      }
    }

    #endregion Types
  }
}
