/*
 * Signs each element with a given tag in place, using an enveloped XML-DSig signature made from a
 * certificate, and inserts each Signature into the same document. AssinaXML first gathers the
 * matching elements. For each one it builds a reference to the value of its id attribute and
 * computes the signature over the document as it stands at that moment. It then places the result
 * either as the element's next sibling or at the end of the first element named pai.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public static class AssinadorXml
    {
        //assina cada elemento tag (assinatura envelopada, RSA-SHA1, referencia #atributoId) e poe a Signature
        //logo apos o elemento assinado, ou no fim do elemento pai quando este e informado
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string pai, ref XmlDocument doc)
        {
            // GetElementsByTagName returns a live list, so the matches are copied before new
            // Signature nodes are added to the document.
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*"))
            {
                elementos.Add(elemento);
            }
            foreach (XmlElement elemento in elementos)
            {
                // A fresh SignedXml per element gives each Signature exactly one Reference.
                SignedXml assinado = new SignedXml(doc);
                assinado.SigningKey = certificado.PrivateKey;
                assinado.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;
                assinado.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                // The enveloped transform leaves the enclosing Signature element out of the
                // digest, so placing that Signature inside the signed content does not break it.
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinado.AddReference(referencia);

                KeyInfo chave = new KeyInfo();
                chave.AddClause(new KeyInfoX509Data(certificado));
                assinado.KeyInfo = chave;

                assinado.ComputeSignature();
                XmlNode assinatura = doc.ImportNode(assinado.GetXml(), true);
                if (pai == null)
                {
                    elemento.ParentNode.InsertAfter(assinatura, elemento);
                }
                else
                {
                    // With pai given, every Signature is appended to the same first match of pai,
                    // in document order of the signed elements.
                    doc.GetElementsByTagName(pai, "*")[0].AppendChild(assinatura);
                }
            }
        }
    }
}
