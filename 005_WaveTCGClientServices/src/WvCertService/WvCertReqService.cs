namespace WvCertService {
using System.Diagnostics;
using System.Xml.Serialization;
using System;
using System.Web.Services.Protocols;
using System.Web.Services;
using System.ComponentModel;
using System.Web.Services.Configuration;



[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Web.Services.WebServiceBindingAttribute(Name="WvCertReqServiceSoap", Namespace="http://WvCertReq.galnotix.com/xmlwebservices/")]
public class WvCertReqService : System.Web.Services.Protocols.SoapHttpClientProtocol {
    
    private System.Threading.SendOrPostCallback HelloWorldOperationCompleted;
    
    private System.Threading.SendOrPostCallback RequestCCACertificateOperationCompleted;
    
    private System.Threading.SendOrPostCallback RequestACACertificateOperationCompleted;
    
    private System.Threading.SendOrPostCallback SubmitCCACertRequestOperationCompleted;
    
    private System.Threading.SendOrPostCallback GetPendingCCARequestOperationCompleted;
    
    private System.Threading.SendOrPostCallback SubmitACACertRequestOperationCompleted;
    
    private System.Threading.SendOrPostCallback RequestERASServerCertificateOperationCompleted;
    
    private System.Threading.SendOrPostCallback RequestQuoteNonceOperationCompleted;
    
    private System.Threading.SendOrPostCallback SubmitPKIIdentityCertRequestOperationCompleted;
    
    private System.Threading.SendOrPostCallback SubmitPKICertifiedCertRequestOperationCompleted;
    
    public WvCertReqService() {
      this.Url = "http://localhost/WvCertReq/WvCertReq.asmx";
    }
    
    public event HelloWorldCompletedEventHandler HelloWorldCompleted;
    
    public event RequestCCACertificateCompletedEventHandler RequestCCACertificateCompleted;
    
    public event RequestACACertificateCompletedEventHandler RequestACACertificateCompleted;
    
    public event SubmitCCACertRequestCompletedEventHandler SubmitCCACertRequestCompleted;
    
    public event GetPendingCCARequestCompletedEventHandler GetPendingCCARequestCompleted;
    
    public event SubmitACACertRequestCompletedEventHandler SubmitACACertRequestCompleted;
    
    public event RequestERASServerCertificateCompletedEventHandler RequestERASServerCertificateCompleted;
    
    public event RequestQuoteNonceCompletedEventHandler RequestQuoteNonceCompleted;
    
    public event SubmitPKIIdentityCertRequestCompletedEventHandler SubmitPKIIdentityCertRequestCompleted;
    
    public event SubmitPKICertifiedCertRequestCompletedEventHandler SubmitPKICertifiedCertRequestCompleted;
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://WvCertReq.galnotix.com/xmlwebservices/HelloWorld", RequestNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", ResponseNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public string HelloWorld() {
      object[] results = this.Invoke("HelloWorld", new object[0]);
      return ((string)(results[0]));
    }
    
    public System.IAsyncResult BeginHelloWorld(System.AsyncCallback callback, object asyncState) {
      return this.BeginInvoke("HelloWorld", new object[0], callback, asyncState);
    }
    
    public string EndHelloWorld(System.IAsyncResult asyncResult) {
      object[] results = this.EndInvoke(asyncResult);
      return ((string)(results[0]));
    }
    
    public void HelloWorldAsync() {
      this.HelloWorldAsync(null);
    }
    
    public void HelloWorldAsync(object userState) {
      if ((this.HelloWorldOperationCompleted == null)) {
        this.HelloWorldOperationCompleted = new System.Threading.SendOrPostCallback(this.OnHelloWorldOperationCompleted);
      }
      this.InvokeAsync("HelloWorld", new object[0], this.HelloWorldOperationCompleted, userState);
    }
    
    private void OnHelloWorldOperationCompleted(object arg) {
      if ((this.HelloWorldCompleted != null)) {
        System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
        this.HelloWorldCompleted(this, new HelloWorldCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
      }
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://WvCertReq.galnotix.com/xmlwebservices/RequestCCACertificate", RequestNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", ResponseNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int RequestCCACertificate(string CCAName, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] CCACertificate) {
      object[] results = this.Invoke("RequestCCACertificate", new object[] {
            CCAName});
      CCACertificate = ((byte[])(results[1]));
      return ((int)(results[0]));
    }
    
    public System.IAsyncResult BeginRequestCCACertificate(string CCAName, System.AsyncCallback callback, object asyncState) {
      return this.BeginInvoke("RequestCCACertificate", new object[] {
                  CCAName}, callback, asyncState);
    }
    
    public int EndRequestCCACertificate(System.IAsyncResult asyncResult, out byte[] CCACertificate) {
      object[] results = this.EndInvoke(asyncResult);
      CCACertificate = ((byte[])(results[1]));
      return ((int)(results[0]));
    }
    
    public void RequestCCACertificateAsync(string CCAName) {
      this.RequestCCACertificateAsync(CCAName, null);
    }
    
    public void RequestCCACertificateAsync(string CCAName, object userState) {
      if ((this.RequestCCACertificateOperationCompleted == null)) {
        this.RequestCCACertificateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRequestCCACertificateOperationCompleted);
      }
      this.InvokeAsync("RequestCCACertificate", new object[] {
                  CCAName}, this.RequestCCACertificateOperationCompleted, userState);
    }
    
    private void OnRequestCCACertificateOperationCompleted(object arg) {
      if ((this.RequestCCACertificateCompleted != null)) {
        System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
        this.RequestCCACertificateCompleted(this, new RequestCCACertificateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
      }
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://WvCertReq.galnotix.com/xmlwebservices/RequestACACertificate", RequestNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", ResponseNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int RequestACACertificate(string ACAName, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] ACACertificate) {
      object[] results = this.Invoke("RequestACACertificate", new object[] {
            ACAName});
      ACACertificate = ((byte[])(results[1]));
      return ((int)(results[0]));
    }
    
    public System.IAsyncResult BeginRequestACACertificate(string ACAName, System.AsyncCallback callback, object asyncState) {
      return this.BeginInvoke("RequestACACertificate", new object[] {
                  ACAName}, callback, asyncState);
    }
    
    public int EndRequestACACertificate(System.IAsyncResult asyncResult, out byte[] ACACertificate) {
      object[] results = this.EndInvoke(asyncResult);
      ACACertificate = ((byte[])(results[1]));
      return ((int)(results[0]));
    }
    
    public void RequestACACertificateAsync(string ACAName) {
      this.RequestACACertificateAsync(ACAName, null);
    }
    
    public void RequestACACertificateAsync(string ACAName, object userState) {
      if ((this.RequestACACertificateOperationCompleted == null)) {
        this.RequestACACertificateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRequestACACertificateOperationCompleted);
      }
      this.InvokeAsync("RequestACACertificate", new object[] {
                  ACAName}, this.RequestACACertificateOperationCompleted, userState);
    }
    
    private void OnRequestACACertificateOperationCompleted(object arg) {
      if ((this.RequestACACertificateCompleted != null)) {
        System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
        this.RequestACACertificateCompleted(this, new RequestACACertificateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
      }
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://WvCertReq.galnotix.com/xmlwebservices/SubmitCCACertRequest", RequestNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", ResponseNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int SubmitCCACertRequest(string CertRequest, string CCAName, out string Base64Certificate, out string DispMessage, out int DispID, out int RequestID) {
      object[] results = this.Invoke("SubmitCCACertRequest", new object[] {
            CertRequest,
            CCAName});
      Base64Certificate = ((string)(results[1]));
      DispMessage = ((string)(results[2]));
      DispID = ((int)(results[3]));
      RequestID = ((int)(results[4]));
      return ((int)(results[0]));
    }
    
    public System.IAsyncResult BeginSubmitCCACertRequest(string CertRequest, string CCAName, System.AsyncCallback callback, object asyncState) {
      return this.BeginInvoke("SubmitCCACertRequest", new object[] {
                  CertRequest,
                  CCAName}, callback, asyncState);
    }
    
    public int EndSubmitCCACertRequest(System.IAsyncResult asyncResult, out string Base64Certificate, out string DispMessage, out int DispID, out int RequestID) {
      object[] results = this.EndInvoke(asyncResult);
      Base64Certificate = ((string)(results[1]));
      DispMessage = ((string)(results[2]));
      DispID = ((int)(results[3]));
      RequestID = ((int)(results[4]));
      return ((int)(results[0]));
    }
    
    public void SubmitCCACertRequestAsync(string CertRequest, string CCAName) {
      this.SubmitCCACertRequestAsync(CertRequest, CCAName, null);
    }
    
    public void SubmitCCACertRequestAsync(string CertRequest, string CCAName, object userState) {
      if ((this.SubmitCCACertRequestOperationCompleted == null)) {
        this.SubmitCCACertRequestOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSubmitCCACertRequestOperationCompleted);
      }
      this.InvokeAsync("SubmitCCACertRequest", new object[] {
                  CertRequest,
                  CCAName}, this.SubmitCCACertRequestOperationCompleted, userState);
    }
    
    private void OnSubmitCCACertRequestOperationCompleted(object arg) {
      if ((this.SubmitCCACertRequestCompleted != null)) {
        System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
        this.SubmitCCACertRequestCompleted(this, new SubmitCCACertRequestCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
      }
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://WvCertReq.galnotix.com/xmlwebservices/GetPendingCCARequest", RequestNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", ResponseNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int GetPendingCCARequest(
                int RequestID, 
                string CCAName, 
                out string Base64Certificate, 
                out string DispMsg, 
                out int DispID) {
      object[] results = this.Invoke("GetPendingCCARequest", new object[] {
            RequestID,
            CCAName});
      Base64Certificate = ((string)(results[1]));
      DispMsg = ((string)(results[2]));
      DispID = ((int)(results[3]));
      return ((int)(results[0]));
    }
    
    public System.IAsyncResult BeginGetPendingCCARequest(int RequestID, string CCAName, System.AsyncCallback callback, object asyncState) {
      return this.BeginInvoke("GetPendingCCARequest", new object[] {
                  RequestID,
                  CCAName}, callback, asyncState);
    }
    
    public int EndGetPendingCCARequest(System.IAsyncResult asyncResult, out string Base64Certificate, out string DispMsg, out int DispID) {
      object[] results = this.EndInvoke(asyncResult);
      Base64Certificate = ((string)(results[1]));
      DispMsg = ((string)(results[2]));
      DispID = ((int)(results[3]));
      return ((int)(results[0]));
    }
    
    public void GetPendingCCARequestAsync(int RequestID, string CCAName) {
      this.GetPendingCCARequestAsync(RequestID, CCAName, null);
    }
    
    public void GetPendingCCARequestAsync(int RequestID, string CCAName, object userState) {
      if ((this.GetPendingCCARequestOperationCompleted == null)) {
        this.GetPendingCCARequestOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetPendingCCARequestOperationCompleted);
      }
      this.InvokeAsync("GetPendingCCARequest", new object[] {
                  RequestID,
                  CCAName}, this.GetPendingCCARequestOperationCompleted, userState);
    }
    
    private void OnGetPendingCCARequestOperationCompleted(object arg) {
      if ((this.GetPendingCCARequestCompleted != null)) {
        System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
        this.GetPendingCCARequestCompleted(this, new GetPendingCCARequestCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
      }
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://WvCertReq.galnotix.com/xmlwebservices/SubmitACACertRequest", RequestNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", ResponseNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int SubmitACACertRequest(string CertRequest, string ACAName, out string Base64Certificate) {
      object[] results = this.Invoke("SubmitACACertRequest", new object[] {
            CertRequest,
            ACAName});
      Base64Certificate = ((string)(results[1]));
      return ((int)(results[0]));
    }
    
    public System.IAsyncResult BeginSubmitACACertRequest(string CertRequest, string ACAName, System.AsyncCallback callback, object asyncState) {
      return this.BeginInvoke("SubmitACACertRequest", new object[] {
                  CertRequest,
                  ACAName}, callback, asyncState);
    }
    
    public int EndSubmitACACertRequest(System.IAsyncResult asyncResult, out string Base64Certificate) {
      object[] results = this.EndInvoke(asyncResult);
      Base64Certificate = ((string)(results[1]));
      return ((int)(results[0]));
    }
    
    public void SubmitACACertRequestAsync(string CertRequest, string ACAName) {
      this.SubmitACACertRequestAsync(CertRequest, ACAName, null);
    }
    
    public void SubmitACACertRequestAsync(string CertRequest, string ACAName, object userState) {
      if ((this.SubmitACACertRequestOperationCompleted == null)) {
        this.SubmitACACertRequestOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSubmitACACertRequestOperationCompleted);
      }
      this.InvokeAsync("SubmitACACertRequest", new object[] {
                  CertRequest,
                  ACAName}, this.SubmitACACertRequestOperationCompleted, userState);
    }
    
    private void OnSubmitACACertRequestOperationCompleted(object arg) {
      if ((this.SubmitACACertRequestCompleted != null)) {
        System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
        this.SubmitACACertRequestCompleted(this, new SubmitACACertRequestCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
      }
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://WvCertReq.galnotix.com/xmlwebservices/RequestERASServerCertificate", RequestNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", ResponseNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int RequestERASServerCertificate(string ERASServerName, out string Base64Certificate) {
      object[] results = this.Invoke("RequestERASServerCertificate", new object[] {
            ERASServerName});
      Base64Certificate = ((string)(results[1]));
      return ((int)(results[0]));
    }
    
    public System.IAsyncResult BeginRequestERASServerCertificate(string ERASServerName, System.AsyncCallback callback, object asyncState) {
      return this.BeginInvoke("RequestERASServerCertificate", new object[] {
                  ERASServerName}, callback, asyncState);
    }
    
    public int EndRequestERASServerCertificate(System.IAsyncResult asyncResult, out string Base64Certificate) {
      object[] results = this.EndInvoke(asyncResult);
      Base64Certificate = ((string)(results[1]));
      return ((int)(results[0]));
    }
    
    public void RequestERASServerCertificateAsync(string ERASServerName) {
      this.RequestERASServerCertificateAsync(ERASServerName, null);
    }
    
    public void RequestERASServerCertificateAsync(string ERASServerName, object userState) {
      if ((this.RequestERASServerCertificateOperationCompleted == null)) {
        this.RequestERASServerCertificateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRequestERASServerCertificateOperationCompleted);
      }
      this.InvokeAsync("RequestERASServerCertificate", new object[] {
                  ERASServerName}, this.RequestERASServerCertificateOperationCompleted, userState);
    }
    
    private void OnRequestERASServerCertificateOperationCompleted(object arg) {
      if ((this.RequestERASServerCertificateCompleted != null)) {
        System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
        this.RequestERASServerCertificateCompleted(this, new RequestERASServerCertificateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
      }
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://WvCertReq.galnotix.com/xmlwebservices/RequestQuoteNonce", RequestNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", ResponseNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int RequestQuoteNonce(string ClientHostName, out string Base64EncodedNonce) {
      object[] results = this.Invoke("RequestQuoteNonce", new object[] {
            ClientHostName});
      Base64EncodedNonce = ((string)(results[1]));
      return ((int)(results[0]));
    }
    
    public System.IAsyncResult BeginRequestQuoteNonce(string ClientHostName, System.AsyncCallback callback, object asyncState) {
      return this.BeginInvoke("RequestQuoteNonce", new object[] {
                  ClientHostName}, callback, asyncState);
    }
    
    public int EndRequestQuoteNonce(System.IAsyncResult asyncResult, out string Base64EncodedNonce) {
      object[] results = this.EndInvoke(asyncResult);
      Base64EncodedNonce = ((string)(results[1]));
      return ((int)(results[0]));
    }
    
    public void RequestQuoteNonceAsync(string ClientHostName) {
      this.RequestQuoteNonceAsync(ClientHostName, null);
    }
    
    public void RequestQuoteNonceAsync(string ClientHostName, object userState) {
      if ((this.RequestQuoteNonceOperationCompleted == null)) {
        this.RequestQuoteNonceOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRequestQuoteNonceOperationCompleted);
      }
      this.InvokeAsync("RequestQuoteNonce", new object[] {
                  ClientHostName}, this.RequestQuoteNonceOperationCompleted, userState);
    }
    
    private void OnRequestQuoteNonceOperationCompleted(object arg) {
      if ((this.RequestQuoteNonceCompleted != null)) {
        System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
        this.RequestQuoteNonceCompleted(this, new RequestQuoteNonceCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
      }
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://WvCertReq.galnotix.com/xmlwebservices/SubmitPKIIdentityCertRequest", RequestNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", ResponseNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int SubmitPKIIdentityCertRequest(string CertRequest, string ACAName, string TemplateName, out string Base64Certificate) {
      object[] results = this.Invoke("SubmitPKIIdentityCertRequest", new object[] {
            CertRequest,
            ACAName,
            TemplateName});
      Base64Certificate = ((string)(results[1]));
      return ((int)(results[0]));
    }
    
    public System.IAsyncResult BeginSubmitPKIIdentityCertRequest(string CertRequest, string ACAName, string TemplateName, System.AsyncCallback callback, object asyncState) {
      return this.BeginInvoke("SubmitPKIIdentityCertRequest", new object[] {
                  CertRequest,
                  ACAName,
                  TemplateName}, callback, asyncState);
    }
    
    public int EndSubmitPKIIdentityCertRequest(System.IAsyncResult asyncResult, out string Base64Certificate) {
      object[] results = this.EndInvoke(asyncResult);
      Base64Certificate = ((string)(results[1]));
      return ((int)(results[0]));
    }
    
    public void SubmitPKIIdentityCertRequestAsync(string CertRequest, string ACAName, string TemplateName) {
      this.SubmitPKIIdentityCertRequestAsync(CertRequest, ACAName, TemplateName, null);
    }
    
    public void SubmitPKIIdentityCertRequestAsync(string CertRequest, string ACAName, string TemplateName, object userState) {
      if ((this.SubmitPKIIdentityCertRequestOperationCompleted == null)) {
        this.SubmitPKIIdentityCertRequestOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSubmitPKIIdentityCertRequestOperationCompleted);
      }
      this.InvokeAsync("SubmitPKIIdentityCertRequest", new object[] {
                  CertRequest,
                  ACAName,
                  TemplateName}, this.SubmitPKIIdentityCertRequestOperationCompleted, userState);
    }
    
    private void OnSubmitPKIIdentityCertRequestOperationCompleted(object arg) {
      if ((this.SubmitPKIIdentityCertRequestCompleted != null)) {
        System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
        this.SubmitPKIIdentityCertRequestCompleted(this, new SubmitPKIIdentityCertRequestCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
      }
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://WvCertReq.galnotix.com/xmlwebservices/SubmitPKICertifiedCertRequest", RequestNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", ResponseNamespace="http://WvCertReq.galnotix.com/xmlwebservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int SubmitPKICertifiedCertRequest(string CertRequest, string CCAName, string TemplateName, out string Base64Certificate) {
      object[] results = this.Invoke("SubmitPKICertifiedCertRequest", new object[] {
            CertRequest,
            CCAName,
            TemplateName});
      Base64Certificate = ((string)(results[1]));
      return ((int)(results[0]));
    }
    
    public System.IAsyncResult BeginSubmitPKICertifiedCertRequest(string CertRequest, string CCAName, string TemplateName, System.AsyncCallback callback, object asyncState) {
      return this.BeginInvoke("SubmitPKICertifiedCertRequest", new object[] {
                  CertRequest,
                  CCAName,
                  TemplateName}, callback, asyncState);
    }
    
    public int EndSubmitPKICertifiedCertRequest(System.IAsyncResult asyncResult, out string Base64Certificate) {
      object[] results = this.EndInvoke(asyncResult);
      Base64Certificate = ((string)(results[1]));
      return ((int)(results[0]));
    }
    
    public void SubmitPKICertifiedCertRequestAsync(string CertRequest, string CCAName, string TemplateName) {
      this.SubmitPKICertifiedCertRequestAsync(CertRequest, CCAName, TemplateName, null);
    }
    
    public void SubmitPKICertifiedCertRequestAsync(string CertRequest, string CCAName, string TemplateName, object userState) {
      if ((this.SubmitPKICertifiedCertRequestOperationCompleted == null)) {
        this.SubmitPKICertifiedCertRequestOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSubmitPKICertifiedCertRequestOperationCompleted);
      }
      this.InvokeAsync("SubmitPKICertifiedCertRequest", new object[] {
                  CertRequest,
                  CCAName,
                  TemplateName}, this.SubmitPKICertifiedCertRequestOperationCompleted, userState);
    }
    
    private void OnSubmitPKICertifiedCertRequestOperationCompleted(object arg) {
      if ((this.SubmitPKICertifiedCertRequestCompleted != null)) {
        System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
        this.SubmitPKICertifiedCertRequestCompleted(this, new SubmitPKICertifiedCertRequestCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
      }
    }
    
    public new void CancelAsync(object userState) {
      base.CancelAsync(userState);
    }
  }

  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  public delegate void HelloWorldCompletedEventHandler(object sender, HelloWorldCompletedEventArgs e);
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  public class HelloWorldCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    private object[] results;
    
    internal HelloWorldCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
      this.results = results;
    }
    
    public string Result {
      get {
        this.RaiseExceptionIfNecessary();
        return ((string)(this.results[0]));
      }
    }
  }
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  public delegate void RequestCCACertificateCompletedEventHandler(object sender, RequestCCACertificateCompletedEventArgs e);
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  public class RequestCCACertificateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    internal RequestCCACertificateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
    }
  }
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  public delegate void RequestACACertificateCompletedEventHandler(object sender, RequestACACertificateCompletedEventArgs e);
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  public class RequestACACertificateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    internal RequestACACertificateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
    }
  }
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  public delegate void SubmitCCACertRequestCompletedEventHandler(object sender, SubmitCCACertRequestCompletedEventArgs e);
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  public class SubmitCCACertRequestCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    internal SubmitCCACertRequestCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
    }
  }
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  public delegate void GetPendingCCARequestCompletedEventHandler(object sender, GetPendingCCARequestCompletedEventArgs e);
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  public class GetPendingCCARequestCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    internal GetPendingCCARequestCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
    }
  }
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  public delegate void SubmitACACertRequestCompletedEventHandler(object sender, SubmitACACertRequestCompletedEventArgs e);
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  public class SubmitACACertRequestCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    internal SubmitACACertRequestCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
    }
  }
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  public delegate void RequestERASServerCertificateCompletedEventHandler(object sender, RequestERASServerCertificateCompletedEventArgs e);
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  public class RequestERASServerCertificateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    internal RequestERASServerCertificateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
    }
  }
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  public delegate void RequestQuoteNonceCompletedEventHandler(object sender, RequestQuoteNonceCompletedEventArgs e);
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  public class RequestQuoteNonceCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    internal RequestQuoteNonceCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
    }
  }
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  public delegate void SubmitPKIIdentityCertRequestCompletedEventHandler(object sender, SubmitPKIIdentityCertRequestCompletedEventArgs e);
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  public class SubmitPKIIdentityCertRequestCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    internal SubmitPKIIdentityCertRequestCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
    }
  }
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  public delegate void SubmitPKICertifiedCertRequestCompletedEventHandler(object sender, SubmitPKICertifiedCertRequestCompletedEventArgs e);
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  public class SubmitPKICertifiedCertRequestCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    internal SubmitPKICertifiedCertRequestCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
    }
  }
}
