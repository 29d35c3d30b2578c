/*
 * Filters the CompNfse elements of a service reply by prestador and rewrites them as a prefix-free
 * XML fragment, turning each NFS-e number into a 15-character integrator form; retornaNumeroNfse
 * converts that form back. MontaCompNfse loads the reply and selects nodes with namespace-blind
 * XPath. It computes the new number for each CompNfse and hands it to the recursive
 * EscreveElemento. EscreveElemento copies elements and text and substitutes the text of the Numero
 * node.
 */
using System.Security;
using System.Text;
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static string MontaCompNfse(string xml, string cnpj)
        {
            string numero = "";
            return MontaCompNfse(xml, cnpj, ref numero);
        }

        //devolve as CompNfse do prestador cnpj, sem prefixos nem namespaces, com o Numero da InfNfse
        //na forma do integrador (ano da DataEmissao + numero do municipio com 11 digitos);
        //numero recebe o numero do municipio da primeira
        public static string MontaCompNfse(string xml, string cnpj, ref string numero)
        {
            XmlDocument doc = new XmlDocument();
            // With resolving switched off, DTDs and external entities referenced by the reply are
            // not fetched.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            StringBuilder lista = new StringBuilder();
            bool primeira = true;
            foreach (XmlElement comp in doc.SelectNodes("//*[local-name()='CompNfse']"))
            {
                XmlNode prestador = comp.SelectSingleNode(".//*[local-name()='DeclaracaoPrestacaoServico']/*[local-name()='InfDeclaracaoPrestacaoServico']/*[local-name()='Prestador']/*[local-name()='CpfCnpj']");
                // A CompNfse whose prestador has no CpfCnpj is kept, and only a different value
                // skips it. InnerText joins the text of the Cnpj or Cpf child, so cnpj must be the
                // bare digits.
                if (prestador != null && prestador.InnerText.Trim() != cnpj)
                {
                    continue;
                }
                XmlNode inf = comp.SelectSingleNode("*[local-name()='Nfse']/*[local-name()='InfNfse']");
                XmlNode numeroNfse = inf == null ? null : inf.SelectSingleNode("*[local-name()='Numero']");
                string formaIntegrador = null;
                if (numeroNfse != null)
                {
                    string municipio = retornaNumeroNfse(numeroNfse.InnerText.Trim());
                    XmlNode emissao = inf.SelectSingleNode("*[local-name()='DataEmissao']");
                    // Example: Numero 123 is padded to 00000000123 and prefixed by the first four
                    // characters of DataEmissao, giving 15 characters. With no DataEmissao only
                    // the 11 digits remain, and a DataEmissao shorter than four characters makes
                    // Substring throw.
                    formaIntegrador = (emissao == null ? "" : emissao.InnerText.Trim().Substring(0, 4)) + municipio.PadLeft(11, '0');
                    // numero is set only by the first kept CompNfse that has a Numero, and stays
                    // as passed in otherwise.
                    if (primeira)
                    {
                        numero = municipio;
                        primeira = false;
                    }
                }
                // A CompNfse with no Numero is still written, with its content unchanged.
                EscreveElemento(comp, numeroNfse, formaIntegrador, lista);
            }
            return lista.ToString();
        }

        /// <summary>
        /// Namespace declarations are dropped, CompNfse loses all its attributes, and other
        /// attributes keep only their local name. Text and CDATA are written escaped. Comments,
        /// processing instructions and whitespace nodes are not written.
        /// </summary>
        private static void EscreveElemento(XmlNode no, XmlNode numeroNfse, string formaIntegrador, StringBuilder saida)
        {
            saida.Append("<").Append(no.LocalName);
            foreach (XmlAttribute atributo in no.Attributes)
            {
                if (atributo.Name != "xmlns" && atributo.Prefix != "xmlns" && no.LocalName != "CompNfse")
                {
                    saida.Append(" ").Append(atributo.LocalName).Append("=\"").Append(SecurityElement.Escape(atributo.Value)).Append("\"");
                }
            }
            saida.Append(">");
            // The comparison is by reference, so only the selected Numero node gets
            // formaIntegrador in place of its children.
            if (no == numeroNfse)
            {
                saida.Append(formaIntegrador);
            }
            else
            {
                foreach (XmlNode filho in no.ChildNodes)
                {
                    if (filho.NodeType == XmlNodeType.Element)
                    {
                        EscreveElemento(filho, numeroNfse, formaIntegrador, saida);
                    }
                    else if (filho.NodeType == XmlNodeType.Text || filho.NodeType == XmlNodeType.CDATA)
                    {
                        saida.Append(SecurityElement.Escape(filho.Value));
                    }
                }
            }
            saida.Append("</").Append(no.LocalName).Append(">");
        }

        //numero da NFS-e no municipio: a forma do integrador AAAANNNNNNNNNNN perde o ano e os zeros a esquerda
        public static string retornaNumeroNfse(string numero)
        {
            // Example: 999900000000123 drops its first four characters and parses 00000000123 as
            // 123. Null and other lengths pass through unchanged, and non-digits in the last
            // eleven characters throw FormatException.
            if (numero != null && numero.Length == 15)
            {
                return long.Parse(numero.Substring(4)).ToString();
            }
            return numero;
        }
    }
}
