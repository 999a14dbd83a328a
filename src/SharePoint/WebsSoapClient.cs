namespace O365Comm.SharePoint {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class WebsSoapClient : System.ServiceModel.ClientBase<WebsSoap>, WebsSoap {
        
        public WebsSoapClient() {
        }
        
        public WebsSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public WebsSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public WebsSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public WebsSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetWebCollectionResponse WebsSoap.GetWebCollection(GetWebCollectionRequest request) {
            return base.Channel.GetWebCollection(request);
        }
        
        public System.Xml.Linq.XElement GetWebCollection() {
            GetWebCollectionRequest inValue = new GetWebCollectionRequest();
            inValue.Body = new GetWebCollectionRequestBody();
            GetWebCollectionResponse retVal = ((WebsSoap)(this)).GetWebCollection(inValue);
            return retVal.Body.GetWebCollectionResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetWebCollectionResponse> WebsSoap.GetWebCollectionAsync(GetWebCollectionRequest request) {
            return base.Channel.GetWebCollectionAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetWebCollectionResponse> GetWebCollectionAsync() {
            GetWebCollectionRequest inValue = new GetWebCollectionRequest();
            inValue.Body = new GetWebCollectionRequestBody();
            return ((WebsSoap)(this)).GetWebCollectionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetWebResponse WebsSoap.GetWeb(GetWebRequest request) {
            return base.Channel.GetWeb(request);
        }
        
        public System.Xml.Linq.XElement GetWeb(string webUrl) {
            GetWebRequest inValue = new GetWebRequest();
            inValue.Body = new GetWebRequestBody();
            inValue.Body.webUrl = webUrl;
            GetWebResponse retVal = ((WebsSoap)(this)).GetWeb(inValue);
            return retVal.Body.GetWebResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetWebResponse> WebsSoap.GetWebAsync(GetWebRequest request) {
            return base.Channel.GetWebAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetWebResponse> GetWebAsync(string webUrl) {
            GetWebRequest inValue = new GetWebRequest();
            inValue.Body = new GetWebRequestBody();
            inValue.Body.webUrl = webUrl;
            return ((WebsSoap)(this)).GetWebAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListTemplatesResponse WebsSoap.GetListTemplates(GetListTemplatesRequest request) {
            return base.Channel.GetListTemplates(request);
        }
        
        public System.Xml.Linq.XElement GetListTemplates() {
            GetListTemplatesRequest inValue = new GetListTemplatesRequest();
            inValue.Body = new GetListTemplatesRequestBody();
            GetListTemplatesResponse retVal = ((WebsSoap)(this)).GetListTemplates(inValue);
            return retVal.Body.GetListTemplatesResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetListTemplatesResponse> WebsSoap.GetListTemplatesAsync(GetListTemplatesRequest request) {
            return base.Channel.GetListTemplatesAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetListTemplatesResponse> GetListTemplatesAsync() {
            GetListTemplatesRequest inValue = new GetListTemplatesRequest();
            inValue.Body = new GetListTemplatesRequestBody();
            return ((WebsSoap)(this)).GetListTemplatesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAllSubWebCollectionResponse WebsSoap.GetAllSubWebCollection(GetAllSubWebCollectionRequest request) {
            return base.Channel.GetAllSubWebCollection(request);
        }
        
        public System.Xml.Linq.XElement GetAllSubWebCollection() {
            GetAllSubWebCollectionRequest inValue = new GetAllSubWebCollectionRequest();
            inValue.Body = new GetAllSubWebCollectionRequestBody();
            GetAllSubWebCollectionResponse retVal = ((WebsSoap)(this)).GetAllSubWebCollection(inValue);
            return retVal.Body.GetAllSubWebCollectionResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAllSubWebCollectionResponse> WebsSoap.GetAllSubWebCollectionAsync(GetAllSubWebCollectionRequest request) {
            return base.Channel.GetAllSubWebCollectionAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAllSubWebCollectionResponse> GetAllSubWebCollectionAsync() {
            GetAllSubWebCollectionRequest inValue = new GetAllSubWebCollectionRequest();
            inValue.Body = new GetAllSubWebCollectionRequestBody();
            return ((WebsSoap)(this)).GetAllSubWebCollectionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        WebUrlFromPageUrlResponse WebsSoap.WebUrlFromPageUrl(WebUrlFromPageUrlRequest request) {
            return base.Channel.WebUrlFromPageUrl(request);
        }
        
        public string WebUrlFromPageUrl(string pageUrl) {
            WebUrlFromPageUrlRequest inValue = new WebUrlFromPageUrlRequest();
            inValue.Body = new WebUrlFromPageUrlRequestBody();
            inValue.Body.pageUrl = pageUrl;
            WebUrlFromPageUrlResponse retVal = ((WebsSoap)(this)).WebUrlFromPageUrl(inValue);
            return retVal.Body.WebUrlFromPageUrlResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<WebUrlFromPageUrlResponse> WebsSoap.WebUrlFromPageUrlAsync(WebUrlFromPageUrlRequest request) {
            return base.Channel.WebUrlFromPageUrlAsync(request);
        }
        
        public System.Threading.Tasks.Task<WebUrlFromPageUrlResponse> WebUrlFromPageUrlAsync(string pageUrl) {
            WebUrlFromPageUrlRequest inValue = new WebUrlFromPageUrlRequest();
            inValue.Body = new WebUrlFromPageUrlRequestBody();
            inValue.Body.pageUrl = pageUrl;
            return ((WebsSoap)(this)).WebUrlFromPageUrlAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetContentTypesResponse WebsSoap.GetContentTypes(GetContentTypesRequest request) {
            return base.Channel.GetContentTypes(request);
        }
        
        public System.Xml.Linq.XElement GetContentTypes() {
            GetContentTypesRequest inValue = new GetContentTypesRequest();
            inValue.Body = new GetContentTypesRequestBody();
            GetContentTypesResponse retVal = ((WebsSoap)(this)).GetContentTypes(inValue);
            return retVal.Body.GetContentTypesResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetContentTypesResponse> WebsSoap.GetContentTypesAsync(GetContentTypesRequest request) {
            return base.Channel.GetContentTypesAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetContentTypesResponse> GetContentTypesAsync() {
            GetContentTypesRequest inValue = new GetContentTypesRequest();
            inValue.Body = new GetContentTypesRequestBody();
            return ((WebsSoap)(this)).GetContentTypesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetContentTypeResponse WebsSoap.GetContentType(GetContentTypeRequest request) {
            return base.Channel.GetContentType(request);
        }
        
        public System.Xml.Linq.XElement GetContentType(string contentTypeId) {
            GetContentTypeRequest inValue = new GetContentTypeRequest();
            inValue.Body = new GetContentTypeRequestBody();
            inValue.Body.contentTypeId = contentTypeId;
            GetContentTypeResponse retVal = ((WebsSoap)(this)).GetContentType(inValue);
            return retVal.Body.GetContentTypeResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetContentTypeResponse> WebsSoap.GetContentTypeAsync(GetContentTypeRequest request) {
            return base.Channel.GetContentTypeAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetContentTypeResponse> GetContentTypeAsync(string contentTypeId) {
            GetContentTypeRequest inValue = new GetContentTypeRequest();
            inValue.Body = new GetContentTypeRequestBody();
            inValue.Body.contentTypeId = contentTypeId;
            return ((WebsSoap)(this)).GetContentTypeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CreateContentTypeResponse WebsSoap.CreateContentType(CreateContentTypeRequest request) {
            return base.Channel.CreateContentType(request);
        }
        
        public string CreateContentType(string displayName, string parentType, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement contentTypeProperties) {
            CreateContentTypeRequest inValue = new CreateContentTypeRequest();
            inValue.Body = new CreateContentTypeRequestBody();
            inValue.Body.displayName = displayName;
            inValue.Body.parentType = parentType;
            inValue.Body.newFields = newFields;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            CreateContentTypeResponse retVal = ((WebsSoap)(this)).CreateContentType(inValue);
            return retVal.Body.CreateContentTypeResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CreateContentTypeResponse> WebsSoap.CreateContentTypeAsync(CreateContentTypeRequest request) {
            return base.Channel.CreateContentTypeAsync(request);
        }
        
        public System.Threading.Tasks.Task<CreateContentTypeResponse> CreateContentTypeAsync(string displayName, string parentType, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement contentTypeProperties) {
            CreateContentTypeRequest inValue = new CreateContentTypeRequest();
            inValue.Body = new CreateContentTypeRequestBody();
            inValue.Body.displayName = displayName;
            inValue.Body.parentType = parentType;
            inValue.Body.newFields = newFields;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            return ((WebsSoap)(this)).CreateContentTypeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateContentTypeResponse WebsSoap.UpdateContentType(UpdateContentTypeRequest request) {
            return base.Channel.UpdateContentType(request);
        }
        
        public System.Xml.Linq.XElement UpdateContentType(string contentTypeId, System.Xml.Linq.XElement contentTypeProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields) {
            UpdateContentTypeRequest inValue = new UpdateContentTypeRequest();
            inValue.Body = new UpdateContentTypeRequestBody();
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            inValue.Body.newFields = newFields;
            inValue.Body.updateFields = updateFields;
            inValue.Body.deleteFields = deleteFields;
            UpdateContentTypeResponse retVal = ((WebsSoap)(this)).UpdateContentType(inValue);
            return retVal.Body.UpdateContentTypeResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UpdateContentTypeResponse> WebsSoap.UpdateContentTypeAsync(UpdateContentTypeRequest request) {
            return base.Channel.UpdateContentTypeAsync(request);
        }
        
        public System.Threading.Tasks.Task<UpdateContentTypeResponse> UpdateContentTypeAsync(string contentTypeId, System.Xml.Linq.XElement contentTypeProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields) {
            UpdateContentTypeRequest inValue = new UpdateContentTypeRequest();
            inValue.Body = new UpdateContentTypeRequestBody();
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            inValue.Body.newFields = newFields;
            inValue.Body.updateFields = updateFields;
            inValue.Body.deleteFields = deleteFields;
            return ((WebsSoap)(this)).UpdateContentTypeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteContentTypeResponse WebsSoap.DeleteContentType(DeleteContentTypeRequest request) {
            return base.Channel.DeleteContentType(request);
        }
        
        public System.Xml.Linq.XElement DeleteContentType(string contentTypeId) {
            DeleteContentTypeRequest inValue = new DeleteContentTypeRequest();
            inValue.Body = new DeleteContentTypeRequestBody();
            inValue.Body.contentTypeId = contentTypeId;
            DeleteContentTypeResponse retVal = ((WebsSoap)(this)).DeleteContentType(inValue);
            return retVal.Body.DeleteContentTypeResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<DeleteContentTypeResponse> WebsSoap.DeleteContentTypeAsync(DeleteContentTypeRequest request) {
            return base.Channel.DeleteContentTypeAsync(request);
        }
        
        public System.Threading.Tasks.Task<DeleteContentTypeResponse> DeleteContentTypeAsync(string contentTypeId) {
            DeleteContentTypeRequest inValue = new DeleteContentTypeRequest();
            inValue.Body = new DeleteContentTypeRequestBody();
            inValue.Body.contentTypeId = contentTypeId;
            return ((WebsSoap)(this)).DeleteContentTypeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateContentTypeXmlDocumentResponse WebsSoap.UpdateContentTypeXmlDocument(UpdateContentTypeXmlDocumentRequest request) {
            return base.Channel.UpdateContentTypeXmlDocument(request);
        }
        
        public System.Xml.Linq.XElement UpdateContentTypeXmlDocument(string contentTypeId, System.Xml.Linq.XElement newDocument) {
            UpdateContentTypeXmlDocumentRequest inValue = new UpdateContentTypeXmlDocumentRequest();
            inValue.Body = new UpdateContentTypeXmlDocumentRequestBody();
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.newDocument = newDocument;
            UpdateContentTypeXmlDocumentResponse retVal = ((WebsSoap)(this)).UpdateContentTypeXmlDocument(inValue);
            return retVal.Body.UpdateContentTypeXmlDocumentResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UpdateContentTypeXmlDocumentResponse> WebsSoap.UpdateContentTypeXmlDocumentAsync(UpdateContentTypeXmlDocumentRequest request) {
            return base.Channel.UpdateContentTypeXmlDocumentAsync(request);
        }
        
        public System.Threading.Tasks.Task<UpdateContentTypeXmlDocumentResponse> UpdateContentTypeXmlDocumentAsync(string contentTypeId, System.Xml.Linq.XElement newDocument) {
            UpdateContentTypeXmlDocumentRequest inValue = new UpdateContentTypeXmlDocumentRequest();
            inValue.Body = new UpdateContentTypeXmlDocumentRequestBody();
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.newDocument = newDocument;
            return ((WebsSoap)(this)).UpdateContentTypeXmlDocumentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RemoveContentTypeXmlDocumentResponse WebsSoap.RemoveContentTypeXmlDocument(RemoveContentTypeXmlDocumentRequest request) {
            return base.Channel.RemoveContentTypeXmlDocument(request);
        }
        
        public System.Xml.Linq.XElement RemoveContentTypeXmlDocument(string contentTypeId, string documentUri) {
            RemoveContentTypeXmlDocumentRequest inValue = new RemoveContentTypeXmlDocumentRequest();
            inValue.Body = new RemoveContentTypeXmlDocumentRequestBody();
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.documentUri = documentUri;
            RemoveContentTypeXmlDocumentResponse retVal = ((WebsSoap)(this)).RemoveContentTypeXmlDocument(inValue);
            return retVal.Body.RemoveContentTypeXmlDocumentResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<RemoveContentTypeXmlDocumentResponse> WebsSoap.RemoveContentTypeXmlDocumentAsync(RemoveContentTypeXmlDocumentRequest request) {
            return base.Channel.RemoveContentTypeXmlDocumentAsync(request);
        }
        
        public System.Threading.Tasks.Task<RemoveContentTypeXmlDocumentResponse> RemoveContentTypeXmlDocumentAsync(string contentTypeId, string documentUri) {
            RemoveContentTypeXmlDocumentRequest inValue = new RemoveContentTypeXmlDocumentRequest();
            inValue.Body = new RemoveContentTypeXmlDocumentRequestBody();
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.documentUri = documentUri;
            return ((WebsSoap)(this)).RemoveContentTypeXmlDocumentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetColumnsResponse WebsSoap.GetColumns(GetColumnsRequest request) {
            return base.Channel.GetColumns(request);
        }
        
        public System.Xml.Linq.XElement GetColumns() {
            GetColumnsRequest inValue = new GetColumnsRequest();
            inValue.Body = new GetColumnsRequestBody();
            GetColumnsResponse retVal = ((WebsSoap)(this)).GetColumns(inValue);
            return retVal.Body.GetColumnsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetColumnsResponse> WebsSoap.GetColumnsAsync(GetColumnsRequest request) {
            return base.Channel.GetColumnsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetColumnsResponse> GetColumnsAsync() {
            GetColumnsRequest inValue = new GetColumnsRequest();
            inValue.Body = new GetColumnsRequestBody();
            return ((WebsSoap)(this)).GetColumnsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateColumnsResponse WebsSoap.UpdateColumns(UpdateColumnsRequest request) {
            return base.Channel.UpdateColumns(request);
        }
        
        public System.Xml.Linq.XElement UpdateColumns(System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields) {
            UpdateColumnsRequest inValue = new UpdateColumnsRequest();
            inValue.Body = new UpdateColumnsRequestBody();
            inValue.Body.newFields = newFields;
            inValue.Body.updateFields = updateFields;
            inValue.Body.deleteFields = deleteFields;
            UpdateColumnsResponse retVal = ((WebsSoap)(this)).UpdateColumns(inValue);
            return retVal.Body.UpdateColumnsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UpdateColumnsResponse> WebsSoap.UpdateColumnsAsync(UpdateColumnsRequest request) {
            return base.Channel.UpdateColumnsAsync(request);
        }
        
        public System.Threading.Tasks.Task<UpdateColumnsResponse> UpdateColumnsAsync(System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields) {
            UpdateColumnsRequest inValue = new UpdateColumnsRequest();
            inValue.Body = new UpdateColumnsRequestBody();
            inValue.Body.newFields = newFields;
            inValue.Body.updateFields = updateFields;
            inValue.Body.deleteFields = deleteFields;
            return ((WebsSoap)(this)).UpdateColumnsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetCustomizedPageStatusResponse WebsSoap.GetCustomizedPageStatus(GetCustomizedPageStatusRequest request) {
            return base.Channel.GetCustomizedPageStatus(request);
        }
        
        public CustomizedPageStatus GetCustomizedPageStatus(string fileUrl) {
            GetCustomizedPageStatusRequest inValue = new GetCustomizedPageStatusRequest();
            inValue.Body = new GetCustomizedPageStatusRequestBody();
            inValue.Body.fileUrl = fileUrl;
            GetCustomizedPageStatusResponse retVal = ((WebsSoap)(this)).GetCustomizedPageStatus(inValue);
            return retVal.Body.GetCustomizedPageStatusResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetCustomizedPageStatusResponse> WebsSoap.GetCustomizedPageStatusAsync(GetCustomizedPageStatusRequest request) {
            return base.Channel.GetCustomizedPageStatusAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetCustomizedPageStatusResponse> GetCustomizedPageStatusAsync(string fileUrl) {
            GetCustomizedPageStatusRequest inValue = new GetCustomizedPageStatusRequest();
            inValue.Body = new GetCustomizedPageStatusRequestBody();
            inValue.Body.fileUrl = fileUrl;
            return ((WebsSoap)(this)).GetCustomizedPageStatusAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RevertFileContentStreamResponse WebsSoap.RevertFileContentStream(RevertFileContentStreamRequest request) {
            return base.Channel.RevertFileContentStream(request);
        }
        
        public void RevertFileContentStream(string fileUrl) {
            RevertFileContentStreamRequest inValue = new RevertFileContentStreamRequest();
            inValue.Body = new RevertFileContentStreamRequestBody();
            inValue.Body.fileUrl = fileUrl;
            RevertFileContentStreamResponse retVal = ((WebsSoap)(this)).RevertFileContentStream(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<RevertFileContentStreamResponse> WebsSoap.RevertFileContentStreamAsync(RevertFileContentStreamRequest request) {
            return base.Channel.RevertFileContentStreamAsync(request);
        }
        
        public System.Threading.Tasks.Task<RevertFileContentStreamResponse> RevertFileContentStreamAsync(string fileUrl) {
            RevertFileContentStreamRequest inValue = new RevertFileContentStreamRequest();
            inValue.Body = new RevertFileContentStreamRequestBody();
            inValue.Body.fileUrl = fileUrl;
            return ((WebsSoap)(this)).RevertFileContentStreamAsync(inValue);
        }
        
        public void RevertAllFileContentStreams() {
            base.Channel.RevertAllFileContentStreams();
        }
        
        public System.Threading.Tasks.Task RevertAllFileContentStreamsAsync() {
            return base.Channel.RevertAllFileContentStreamsAsync();
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CustomizeCssResponse WebsSoap.CustomizeCss(CustomizeCssRequest request) {
            return base.Channel.CustomizeCss(request);
        }
        
        public void CustomizeCss(string cssFile) {
            CustomizeCssRequest inValue = new CustomizeCssRequest();
            inValue.Body = new CustomizeCssRequestBody();
            inValue.Body.cssFile = cssFile;
            CustomizeCssResponse retVal = ((WebsSoap)(this)).CustomizeCss(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CustomizeCssResponse> WebsSoap.CustomizeCssAsync(CustomizeCssRequest request) {
            return base.Channel.CustomizeCssAsync(request);
        }
        
        public System.Threading.Tasks.Task<CustomizeCssResponse> CustomizeCssAsync(string cssFile) {
            CustomizeCssRequest inValue = new CustomizeCssRequest();
            inValue.Body = new CustomizeCssRequestBody();
            inValue.Body.cssFile = cssFile;
            return ((WebsSoap)(this)).CustomizeCssAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RevertCssResponse WebsSoap.RevertCss(RevertCssRequest request) {
            return base.Channel.RevertCss(request);
        }
        
        public void RevertCss(string cssFile) {
            RevertCssRequest inValue = new RevertCssRequest();
            inValue.Body = new RevertCssRequestBody();
            inValue.Body.cssFile = cssFile;
            RevertCssResponse retVal = ((WebsSoap)(this)).RevertCss(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<RevertCssResponse> WebsSoap.RevertCssAsync(RevertCssRequest request) {
            return base.Channel.RevertCssAsync(request);
        }
        
        public System.Threading.Tasks.Task<RevertCssResponse> RevertCssAsync(string cssFile) {
            RevertCssRequest inValue = new RevertCssRequest();
            inValue.Body = new RevertCssRequestBody();
            inValue.Body.cssFile = cssFile;
            return ((WebsSoap)(this)).RevertCssAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetActivatedFeaturesResponse WebsSoap.GetActivatedFeatures(GetActivatedFeaturesRequest request) {
            return base.Channel.GetActivatedFeatures(request);
        }
        
        public string GetActivatedFeatures() {
            GetActivatedFeaturesRequest inValue = new GetActivatedFeaturesRequest();
            inValue.Body = new GetActivatedFeaturesRequestBody();
            GetActivatedFeaturesResponse retVal = ((WebsSoap)(this)).GetActivatedFeatures(inValue);
            return retVal.Body.GetActivatedFeaturesResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetActivatedFeaturesResponse> WebsSoap.GetActivatedFeaturesAsync(GetActivatedFeaturesRequest request) {
            return base.Channel.GetActivatedFeaturesAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetActivatedFeaturesResponse> GetActivatedFeaturesAsync() {
            GetActivatedFeaturesRequest inValue = new GetActivatedFeaturesRequest();
            inValue.Body = new GetActivatedFeaturesRequestBody();
            return ((WebsSoap)(this)).GetActivatedFeaturesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetObjectIdFromUrlResponse WebsSoap.GetObjectIdFromUrl(GetObjectIdFromUrlRequest request) {
            return base.Channel.GetObjectIdFromUrl(request);
        }
        
        public System.Xml.Linq.XElement GetObjectIdFromUrl(string objectUrl) {
            GetObjectIdFromUrlRequest inValue = new GetObjectIdFromUrlRequest();
            inValue.Body = new GetObjectIdFromUrlRequestBody();
            inValue.Body.objectUrl = objectUrl;
            GetObjectIdFromUrlResponse retVal = ((WebsSoap)(this)).GetObjectIdFromUrl(inValue);
            return retVal.Body.GetObjectIdFromUrlResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetObjectIdFromUrlResponse> WebsSoap.GetObjectIdFromUrlAsync(GetObjectIdFromUrlRequest request) {
            return base.Channel.GetObjectIdFromUrlAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetObjectIdFromUrlResponse> GetObjectIdFromUrlAsync(string objectUrl) {
            GetObjectIdFromUrlRequest inValue = new GetObjectIdFromUrlRequest();
            inValue.Body = new GetObjectIdFromUrlRequestBody();
            inValue.Body.objectUrl = objectUrl;
            return ((WebsSoap)(this)).GetObjectIdFromUrlAsync(inValue);
        }
    }
}
