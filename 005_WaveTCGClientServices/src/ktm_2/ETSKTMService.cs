namespace Wave.TCG.ClientServices.ktm_2 {
using System.Diagnostics;
using System.Xml.Serialization;
using System;
using System.Web.Services.Protocols;
using System.Web.Services;
using System.ComponentModel;



[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Web.Services.WebServiceBindingAttribute(Name="ETSKTMServiceSoap", Namespace="http://tempuri.org/")]
public class ETSKTMService : System.Web.Services.Protocols.SoapHttpClientProtocol {
    
    public ETSKTMService() {
      this.Url = "http://localhost/ETSKTMService/ETSKTMService.asmx";
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetServerCertificate", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
    public byte[] GetServerCertificate() {
      object[] results = this.Invoke("GetServerCertificate", new object[0]);
      return ((byte[])(results[0]));
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/Query", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int Query(int count, out MpListItem[] mplist) {
      object[] results = this.Invoke("Query", new object[] {
            count});
      mplist = ((MpListItem[])(results[1]));
      return ((int)(results[0]));
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/Upload", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public void Upload(string mp) {
      this.Invoke("Upload", new object[] {
            mp});
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/Download", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public void Download(string pkgID, string user, string password, string domain, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] pubKey, string certificate, out string mp) {
      object[] results = this.Invoke("Download", new object[] {
            pkgID,
            user,
            password,
            domain,
            pubKey,
            certificate});
      mp = ((string)(results[0]));
    }
  }
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
  [System.SerializableAttribute()]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
  public partial class MpListItem {
    
    private string descriptionField;
    
    private string keyUUIDField;
    
    private string parentUUIDField;
    
    private string pkgIDField;
    
    public string description {
      get {
        return this.descriptionField;
      }
      set {
        this.descriptionField = value;
      }
    }
    
    public string keyUUID {
      get {
        return this.keyUUIDField;
      }
      set {
        this.keyUUIDField = value;
      }
    }
    
    public string parentUUID {
      get {
        return this.parentUUIDField;
      }
      set {
        this.parentUUIDField = value;
      }
    }
    
    public string pkgID {
      get {
        return this.pkgIDField;
      }
      set {
        this.pkgIDField = value;
      }
    }
  }
}
