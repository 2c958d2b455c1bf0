/*
 * SOAP client for a web service of NF-e operations. Each public method packs its arguments into an
 * object array in declared order and sends them through SoapHttpClientProtocol.Invoke under the
 * operation's own name. Where the operation has a result, the method casts the first element of
 * the returned array. Calls share only the instance's Url and protocol settings. A SOAP fault or
 * HTTP error comes out of Invoke as an exception, never as a return value, so callers must catch
 * it to tell a refused call from a successful one.
 */
namespace midaTra.lormeRoNFe {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// Client of the company's NF-e web service (lormeRoNFe.asmx), as a web reference generates
    /// it; the address comes from the midaTra_lormeRoNFe_lormeRoNFe setting.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="lormeRoNFeSoap", Namespace="http://tempuri.org/")]
    public partial class lormeRoNFe : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// The address is read from the settings once, here; changing the setting later does not
        /// move an existing instance, only clients made afterwards or an explicit assignment to
        /// Url.
        /// </summary>
        public lormeRoNFe() {
            this.Url = global::midaTra.Properties.Settings.Default.midaTra_lormeRoNFe_lormeRoNFe;
        }
        
        /// <summary>
        /// Document/literal, wrapped: the request body is one RetornoSituacaoNF element in the
        /// tempuri namespace, with one child element per parameter named after it, and the answer
        /// is read from the matching Response element.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/RetornoSituacaoNF", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string RetornoSituacaoNF(int empresa, int numero, bool entrada, int serie) {
            // The array must follow the method's parameter order, since Invoke maps element i to
            // parameter i when it serializes the request.
            object[] results = this.Invoke("RetornoSituacaoNF", new object[] {
                        empresa,
                        numero,
                        entrada,
                        serie});
            // Invoke returns the out values with the return value first, so results[0] is the
            // service's answer text.
            return ((string)(results[0]));
        }
        
        /// <summary>
        /// Same wrapped literal binding as above; the operation has no return value, so only
        /// success or a thrown fault tells the caller the note was accepted.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/IncluirNotaFiscalEletronicaNaoAssinada", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void IncluirNotaFiscalEletronicaNaoAssinada(int empresa, string xml, string emails) {
            // Nothing is read from the results: a void operation's only outcome is that Invoke
            // returns without throwing.
            this.Invoke("IncluirNotaFiscalEletronicaNaoAssinada", new object[] {
                        empresa,
                        xml,
                        emails});
        }
        
        /// <summary>
        /// Same shape as the unsigned inclusion; which of the two a caller uses decides which
        /// operation the server receives, the XML itself is sent unchanged.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/IncluirNotaFiscalEletronicaAssinada", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void IncluirNotaFiscalEletronicaAssinada(int empresa, string xml, string emails) {
            this.Invoke("IncluirNotaFiscalEletronicaAssinada", new object[] {
                        empresa,
                        xml,
                        emails});
        }
        
        /// <summary>
        /// Five wrapped parameters; a refusal reaches the caller only as an exception from Invoke.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CancelarNotaFiscalEletronicaNaoAssinada", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void CancelarNotaFiscalEletronicaNaoAssinada(int empresa, int numero, string justificativa, int tipo, int serie) {
            this.Invoke("CancelarNotaFiscalEletronicaNaoAssinada", new object[] {
                        empresa,
                        numero,
                        justificativa,
                        tipo,
                        serie});
        }
        
        /// <summary>
        /// Unlike the unsigned cancellation this one returns a flag, so a refusal can come back as
        /// false instead of a fault.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CancelarNotaFiscalEletronicaAssinada", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CancelarNotaFiscalEletronicaAssinada(int empresa, string xml, int numero, int serie) {
            object[] results = this.Invoke("CancelarNotaFiscalEletronicaAssinada", new object[] {
                        empresa,
                        xml,
                        numero,
                        serie});
            // Unboxing to bool; it throws if the first result is not a boolean.
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Same parameters as RetornoSituacaoNF; the answer text is passed through uncast beyond
        /// string.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ConsultaSerieNFe", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ConsultaSerieNFe(int empresa, int numero, bool entrada, int serie) {
            object[] results = this.Invoke("ConsultaSerieNFe", new object[] {
                        empresa,
                        numero,
                        entrada,
                        serie});
            return ((string)(results[0]));
        }
        
        /// <summary>
        /// The answer is an integer status code, unboxed from results[0]; callers compare it with
        /// the numeric codes they expect.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ConsultaNFeSefaz", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int ConsultaNFeSefaz(string chave, int tipo, int empresa) {
            object[] results = this.Invoke("ConsultaNFeSefaz", new object[] {
                        chave,
                        tipo,
                        empresa});
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Same request as ConsultaNFeSefaz, but the answer comes back as XML text the caller must
        /// parse.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ConsultaNFeSefazXML", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ConsultaNFeSefazXML(string chave, int tipo, int empresa) {
            object[] results = this.Invoke("ConsultaNFeSefazXML", new object[] {
                        chave,
                        tipo,
                        empresa});
            return ((string)(results[0]));
        }
        
        /// <summary>
        /// One-way upload of a received note with the sender's CNPJ; any failure surfaces only as
        /// an exception.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CarregaNFEntrada", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void CarregaNFEntrada(int empresa, string nfe, string cnpj) {
            this.Invoke("CarregaNFEntrada", new object[] {
                        empresa,
                        nfe,
                        cnpj});
        }
        
        /// <summary>
        /// Like CarregaNFEntrada with two more fields, protNFe and chave, sent as separate elements
        /// in this order.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CarregaNFEntradaResposta", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void CarregaNFEntradaResposta(int empresa, string nfe, string protNFe, string chave, string cnpj) {
            this.Invoke("CarregaNFEntradaResposta", new object[] {
                        empresa,
                        nfe,
                        protNFe,
                        chave,
                        cnpj});
        }
        
        /// <summary>
        /// Two-parameter upload; as with the other void calls, only an exception signals failure.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CarregaPrePedido", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void CarregaPrePedido(int empresa, string nfe) {
            this.Invoke("CarregaPrePedido", new object[] {
                        empresa,
                        nfe});
        }
    }
}
