/*
 * Checks the rules the operations rest on: schema validation before sending, the XML signatures,
 * and the filtering and numbering in FunGenericas.MontaCompNfse. It also covers the answers for
 * refused lotes, unknown protocols and missing NFS-e. The last test stops the server and puts an
 * HttpListener on the same URL. The listener answers each SOAP call with a bare message list, to
 * see what the plugin passes on.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Funcoes;
using Xunit;

namespace tests
{
    //as regras e os caminhos de erro em que as operacoes se apoiam
    public class TestesRegras : Ambiente
    {
        [Fact]
        public void Lote_fora_do_esquema_e_recusado_antes_do_envio()
        {
            // The second RPS has no Discriminacao, so the lote fails validation and the error
            // names that element. The next valid lote still gets protocol 1, so the refused one
            // never reached the server.
            Exception erro = Assert.ThrowsAny<Exception>(() => EnviaLote(Rps("1"), Rps("2", null, null)));
            Assert.Contains("Discriminacao", erro.Message);
            Assert.Equal(new[] { "1" }, Valores(EnviaLote(Rps("1")), "Protocolo"));
        }

        [Fact]
        public void Assinatura_confere_e_documento_alterado_nao()
        {
            XmlSerializer serializador = new XmlSerializer(typeof(nfse_camacari.EnviarLoteRpsEnvio));
            StringWriter texto = new StringWriter();
            serializador.Serialize(texto, new plugins.plugin_camacari().ConverteEnviarLoteRpsEnvio(Lote(Rps("1"), Rps("2"))));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(texto.ToString());

            // Each InfDeclaracaoPrestacaoServico is signed before LoteRps, so the lote signature
            // also covers the RPS signatures. The signed document must still pass the schema.
            nfsecomum.AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref doc);
            nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            nfsecomum.ValidadorXml.ValidaXML(NS, "nfse_camacari.xsd", doc);

            XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            // Two RPS signatures plus the lote's, each placed right after the element it signs, so
            // the lote's comes last in document order.
            Assert.Equal(3, assinaturas.Count);
            Assert.Equal("InfDeclaracaoPrestacaoServico", assinaturas[0].PreviousSibling.LocalName);
            Assert.Equal("LoteRps", assinaturas[2].PreviousSibling.LocalName);
            foreach (XmlElement assinatura in assinaturas)
            {
                Assert.True(Confere(doc, assinatura));
            }

            // Changing the second RPS's Discriminacao keeps the first RPS signature valid. It
            // breaks the second one and the lote's, which covers both RPS.
            doc.GetElementsByTagName("Discriminacao", NS)[1].InnerText = "alterada";
            Assert.True(Confere(doc, (XmlElement)assinaturas[0]));
            Assert.False(Confere(doc, (XmlElement)assinaturas[1]));
            Assert.False(Confere(doc, (XmlElement)assinaturas[2]));
        }

        private static bool Confere(XmlDocument doc, XmlElement assinatura)
        {
            // Built on the whole document so the Id references in the signature can be resolved.
            // CheckSignature with no arguments takes the key from the signature's KeyInfo.
            SignedXml assinado = new SignedXml(doc);
            assinado.LoadXml(assinatura);
            return assinado.CheckSignature();
        }

        [Fact]
        public void MontaCompNfse_filtra_o_prestador_e_numera_na_forma_do_integrador()
        {
            string resposta = "<r:ListaNfse xmlns:r=\"" + NS + "\">" + Comp("42", "11222333000181") + Comp("7", "99888777000166") + Comp("43", "11222333000181") + "</r:ListaNfse>";
            string numero = "";
            // The NFS-e of the other CNPJ is dropped and the r: prefixes disappear from the
            // output. The rest are renumbered as the year of DataEmissao plus the number padded to
            // eleven digits, so 42 becomes 202500000000042. numero receives the first NFS-e's
            // short number.
            string lista = FunGenericas.MontaCompNfse(resposta, CNPJ, ref numero);

            Assert.Equal("42", numero);
            Assert.Equal(Comp("202500000000042", CNPJ).Replace("r:", "") + Comp("202500000000043", CNPJ).Replace("r:", ""), lista);

            string outro = "";
            // Running it on its own output gives the same list and again 42, so long numbers are
            // not prefixed twice.
            Assert.Equal(lista, FunGenericas.MontaCompNfse("<ListaNfse xmlns=\"" + NS + "\">" + lista + "</ListaNfse>", CNPJ, ref outro));
            Assert.Equal("42", outro);

            // retornaNumeroNfse drops the year and the padding from a long number and leaves a
            // short one as it is.
            Assert.Equal("42", FunGenericas.retornaNumeroNfse("202600000000042"));
            Assert.Equal("42", FunGenericas.retornaNumeroNfse("42"));
        }

        private static string Comp(string numero, string cnpj)
        {
            // Builds one prefixed CompNfse with the given number and prestador CNPJ and a fixed
            // DataEmissao.
            return "<r:CompNfse><r:Nfse versao=\"2.01\"><r:InfNfse Id=\"Nfse\"><r:Numero>" + numero + "</r:Numero><r:DataEmissao>2025-03-01T10:00:00</r:DataEmissao>"
                + "<r:DeclaracaoPrestacaoServico><r:InfDeclaracaoPrestacaoServico><r:Prestador><r:CpfCnpj><r:Cnpj>" + cnpj
                + "</r:Cnpj></r:CpfCnpj></r:Prestador></r:InfDeclaracaoPrestacaoServico></r:DeclaracaoPrestacaoServico></r:InfNfse></r:Nfse></r:CompNfse>";
        }

        [Fact]
        public void ConsultarLoteRps_de_lote_recusado_e_de_protocolo_desconhecido()
        {
            EnviaLote(Rps("1"), Rps("2"));
            // The second lote repeats RPS 2, already sent in lote 1. Consulting its protocol 2
            // gives Situacao 3, code E10 and no ListaNfse.
            EnviaLote(Rps("2"), Rps("3"));

            string recusado = ConsultaLote("2");
            Assert.Equal(new[] { "3" }, Valores(recusado, "Situacao"));
            Assert.Equal(new[] { "E10" }, Valores(recusado, "Codigo"));
            Assert.Empty(Valores(recusado, "ListaNfse"));

            // An unknown protocol gives a single message list with E86.
            string desconhecido = ConsultaLote("99");
            Assert.Single(Valores(desconhecido, "ListaMensagemRetorno"));
            Assert.Equal(new[] { "E86" }, Valores(desconhecido, "Codigo"));
        }

        [Fact]
        public void Consultas_do_que_nao_existe_dao_mensagens()
        {
            EnviaLote(Rps("1"));
            // Only RPS 1 exists, so RPS 5 and the range 2 to 9 each give one message list and no
            // CompNfse.
            string rps = ConsultaNfseRps("5");
            string faixa = ConsultaNfse(ano + "00000000002", ano + "00000000009");
            Assert.Single(Valores(rps, "ListaMensagemRetorno"));
            Assert.Empty(Valores(rps, "CompNfse"));
            Assert.Single(Valores(faixa, "ListaMensagemRetorno"));
            Assert.Empty(Valores(faixa, "CompNfse"));
        }

        [Fact]
        public void MensagemRetorno_sem_Correcao_chega_ao_integrador()
        {
            //a prefeitura pode omitir a Correcao, que e opcional: aqui um servico que so responde isso
            servidor.Para();
            // HttpListener prefixes must end in a slash. The server was stopped just above, so the
            // port is free again.
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(url + "/");
            ouvinte.Start();
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            string lista = "<ListaMensagemRetorno xmlns=\"" + NS + "\"><MensagemRetorno><Codigo>E92</Codigo><Mensagem>RPS não convertido</Mensagem></MensagemRetorno></ListaMensagemRetorno>";
            Thread atendimento = new Thread(() =>
            {
                // Exactly two requests are served, one per consultation below, so Join returns
                // only after both have been answered.
                for (int i = 0; i < 2; i++)
                {
                    HttpListenerContext contexto = ouvinte.GetContext();
                    // The operation name is the SOAPAction with its quotes and namespace removed.
                    // The answer puts the message list, as text, in outputXML inside the
                    // operation's Response element, without any Correcao.
                    string operacao = contexto.Request.Headers["SOAPAction"].Trim('"').Replace("http://nfse.abrasf.org.br/", "");
                    byte[] bytes = Encoding.UTF8.GetBytes(new XElement(soap + "Envelope", new XElement(soap + "Body",
                        new XElement(XName.Get(operacao + "Response", "http://nfse.abrasf.org.br"), new XElement("outputXML", lista)))).ToString());
                    contexto.Response.ContentType = "text/xml; charset=utf-8";
                    contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    contexto.Response.Close();
                }
            });
            atendimento.Start();

            string rps = ConsultaNfseRps("1");
            string lote = ConsultaLote("1");
            atendimento.Join();
            ouvinte.Close();

            Assert.Equal(new[] { "E92" }, Valores(rps, "Codigo"));
            Assert.Empty(Valores(rps, "Correcao"));
            // The lote consultation turns a bare message list into Situacao 3 that carries the
            // same E92.
            Assert.Equal(new[] { "3" }, Valores(lote, "Situacao"));
            Assert.Equal(new[] { "E92" }, Valores(lote, "Codigo"));
        }
    }
}
