using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace midaTra
{
    /// <summary>
    /// Holds the last result message, so one instance should not be shared across threads.
    /// </summary>
    public class AssinaturaDigital
    {

        private string msgResultado;

        /// <summary>
        /// Returns the input XML with a Signature element appended as the last child of the root
        /// element. Any failure, including malformed XML or a null certificate, surfaces as a plain
        /// Exception whose message keeps only the inner message.
        /// </summary>
        public string Assinar(String XMLEntrada, String RefUri, X509Certificate2 oCertificado)
        {
            try
            {
				//Cria documento XML
                XmlDocument XmlDoc = new XmlDocument();

                // Carrega o XML a ser assinado
                XmlDoc.LoadXml(XMLEntrada);

                //Verifica a existência do certificado
                if (oCertificado == null)
                {
                    throw new Exception("Certificado Digital não encontrado");
                }

                //Verifica se o certificado possui chave Privada para assinar o documento
                if (oCertificado.HasPrivateKey == false)
                {
                    throw new Exception("Certificado Digital deve possuir chave privada.");
                }

                //pega o URI a ser assinado
                
                    String Uri;

                    // Only "infCanc" and "infInut" are looked up under cancNFe and inutNFe; any
                    // other RefUri is looked up under the first NFe element. If the element or its
                    // Id attribute is missing, the lookup throws and the catch below rewraps it.
                    if(RefUri == "infCanc")
                        Uri = "#" + XmlDoc.GetElementsByTagName("cancNFe").Item(0)[RefUri].Attributes["Id"].Value;
                    else if (RefUri == "infInut")
                        Uri = "#" + XmlDoc.GetElementsByTagName("inutNFe").Item(0)[RefUri].Attributes["Id"].Value;
                    else
                        Uri = "#" + XmlDoc.GetElementsByTagName("NFe").Item(0)[RefUri].Attributes["Id"].Value;

                    //Cria a referencia a URI a ser assinada
                    Reference reference = new Reference();
                    // A "#" reference signs only the element whose Id matches, not the whole
                    // document.
                    reference.Uri = Uri;
                
                    //adiciona a transformação de agregar a assinatura com envelop
                    reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                
                    //adiciona a transformação c14n
                    reference.AddTransform(new XmlDsigC14NTransform());


                    //Cria o objeto SignedXml
                    SignedXml signedXml = new SignedXml(XmlDoc);

                    //Define a Chave de assinatura
                    signedXml.SigningKey = oCertificado.PrivateKey;
                    
                    //adiciona a refencia a assinatura
                    signedXml.AddReference(reference);

                    //Monta a ass
                    signedXml.ComputeSignature();

                    //cria o objeto de retorno da assinatura
                    KeyInfo keyInfo = new KeyInfo();

                    //cria um cliente de dados X509Data criando a partir do certificado digital
                    keyInfo.AddClause(new KeyInfoX509Data(oCertificado));

                    //adiciona a assinatura montada no objeto signedXml
                    signedXml.KeyInfo = keyInfo;

                    //Recupera o elemento da assinatura
                    XmlElement eSignature = signedXml.GetXml();

                    //Adiciona o elemento ao Xml original
                    XmlDoc.DocumentElement.AppendChild(XmlDoc.ImportNode(eSignature, true));

                    // Set only on success; a failed call leaves the previous message in place.
                    msgResultado = "Assinatura realizada com sucesso";

                    //retorna o XML assinado
                    return XmlDoc.OuterXml;

            }
            catch (Exception ex)
            {
                // The original exception type and stack trace are lost here; callers see only the
                // text.
                throw new Exception("Falha realizando assinatura do XML: " + ex.Message);
            }
        }
        public string mensagemResultado
        {
            get { return msgResultado; }
        }

    }
}
