// Proxy SOAP 1.1 (document/literal) do web service de NFS-e de Camacari, namespace http://nfse.abrasf.org.br:
// cada operacao envia <{Op}Request> com nfseCabecMsg e nfseDadosMsg e le outputXML de <{Op}Response>.
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace proxy_camacari
{
    /// <summary>
    /// The class derives from SoapHttpClientProtocol, so the endpoint Url, timeout and any client
    /// certificate are set on the inherited properties before a call. Each method calls Invoke
    /// synchronously and blocks until a reply arrives or a SoapException or WebException is thrown.
    /// </summary>
    [WebServiceBinding(Name = "NfseWSServiceSoapBinding", Namespace = "http://nfse.abrasf.org.br")]
    public class NfseWSService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Wrapped literal binding with unqualified parts. Both parts are strings, so the header
        /// XML and the ABRASF message travel as escaped text inside the wrapper, not as nested
        /// elements.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/RecepcionarLoteRps", RequestElementName = "RecepcionarLoteRpsRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "RecepcionarLoteRpsResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string RecepcionarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            // Invoke finds the SOAP metadata by this method name, so the string must equal the C#
            // method name. results[0] is the outputXML text, returned as received without parsing.
            object[] results = this.Invoke("RecepcionarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }

        /// <summary>
        /// Same call shape, with the SOAPAction and wrapper names changed to SubstituirNfse.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/SubstituirNfse", RequestElementName = "SubstituirNfseRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "SubstituirNfseResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string SubstituirNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            object[] results = this.Invoke("SubstituirNfse", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }

        /// <summary>
        /// Same call shape, with the SOAPAction and wrapper names changed to ConsultarLoteRps.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarLoteRps", RequestElementName = "ConsultarLoteRpsRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "ConsultarLoteRpsResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            object[] results = this.Invoke("ConsultarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }

        /// <summary>
        /// The operation is named ConsultarNfsePorRps, unlike the ConsultarNfseRpsEnvio message
        /// type, and the Invoke string follows the method name.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarNfsePorRps", RequestElementName = "ConsultarNfsePorRpsRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "ConsultarNfsePorRpsResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfsePorRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            object[] results = this.Invoke("ConsultarNfsePorRps", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }

        /// <summary>
        /// Same call shape for ConsultarNfsePorFaixa, whose request body would be a serialized
        /// ConsultarNfseFaixaEnvio passed as text.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarNfsePorFaixa", RequestElementName = "ConsultarNfsePorFaixaRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "ConsultarNfsePorFaixaResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfsePorFaixa([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            object[] results = this.Invoke("ConsultarNfsePorFaixa", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }
    }
}
