// Substituto do web service de NFS-e de Camacari (BA, ABRASF 2.01) para execucoes e testes nesta maquina:
// nao e o servico da prefeitura. Atende em http://127.0.0.1:<porta>/nfse/ws o contrato SOAP que o
// proxy_camacari.NfseWSService usa e processa as mensagens em memoria: confere as assinaturas, recebe
// lotes (protocolos 1, 2, 3...), emite NFS-e (numeros 1, 2, 3...), consulta e substitui.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace camacari_ws
{
    public class ServidorCamacari
    {
        private static readonly XNamespace A = "http://www.abrasf.org.br/nfse.xsd";
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace WS = "http://nfse.abrasf.org.br";
        private const int NFSE_POR_PAGINA = 50;
        private static readonly Dictionary<string, string> RESPOSTAS = new Dictionary<string, string>
        {
            { "RecepcionarLoteRps", "EnviarLoteRpsResposta" }, { "ConsultarLoteRps", "ConsultarLoteRpsResposta" },
            { "ConsultarNfsePorRps", "ConsultarNfseRpsResposta" }, { "ConsultarNfsePorFaixa", "ConsultarNfseFaixaResposta" },
            { "SubstituirNfse", "SubstituirNfseResposta" }
        };

        private class Lote
        {
            public string Prestador;
            public List<XElement> Mensagens = new List<XElement>();
            public List<Nota> Notas = new List<Nota>();
        }

        private class Nota
        {
            public int Numero;
            public string Prestador;
            public string Rps;
            public XElement CompNfse;
            public bool Substituida;
        }

        private HttpListener ouvinte;
        private int ultimoProtocolo;
        private int ultimaNfse;
        private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        private readonly List<Nota> notas = new List<Nota>();

        public string Url { get; private set; }

        public static void Main(string[] args)
        {
            ServidorCamacari servidor = new ServidorCamacari();
            servidor.Inicia(args.Length > 0 ? int.Parse(args[0]) : 8089);
            Console.WriteLine("Web service substituto de Camacari ouvindo em " + servidor.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia(int porta)
        {
            Url = "http://127.0.0.1:" + porta + "/nfse/ws";
            ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(Url + "/");
            ouvinte.Start();
            Thread atendimento = new Thread(Atende);
            atendimento.IsBackground = true;
            atendimento.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string corpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string operacao = "";
                XElement saida;
                try
                {
                    XElement pedido = XElement.Parse(corpo).Element(SOAP + "Body").Elements().First();
                    operacao = pedido.Name.LocalName.Replace("Request", "");
                    saida = Processa(operacao, (string)pedido.Element("nfseDadosMsg"));
                }
                catch (Exception ex)
                {
                    saida = Erro(null, "E160", "Mensagem ilegível: " + ex.Message);
                }
                XElement envelope = new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP),
                    new XElement(SOAP + "Body", new XElement(WS + (operacao + "Response"), new XAttribute(XNamespace.Xmlns + "ns", WS),
                        new XElement("outputXML", saida.ToString(SaveOptions.DisableFormatting)))));
                byte[] bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private XElement Processa(string operacao, string dados)
        {
            if (!RESPOSTAS.ContainsKey(operacao))
            {
                return Erro(null, "E999", "Operação " + operacao + " desconhecida.");
            }
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(dados);
            foreach (XmlElement assinatura in doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Cast<XmlElement>().ToList())
            {
                SignedXml assinado = new SignedXml(doc);
                assinado.LoadXml(assinatura);
                if (!assinado.CheckSignature())
                {
                    return Erro(RESPOSTAS[operacao], "E2", "Assinatura digital inválida.");
                }
            }
            XElement mensagem = XElement.Parse(dados);
            switch (operacao)
            {
                case "RecepcionarLoteRps": return RecepcionarLoteRps(mensagem.Element(A + "LoteRps"));
                case "ConsultarLoteRps": return ConsultarLoteRps(mensagem);
                case "ConsultarNfsePorRps": return ConsultarNfsePorRps(mensagem);
                case "SubstituirNfse": return SubstituirNfse(mensagem.Element(A + "SubstituicaoNfse"));
            }
            return ConsultarNfsePorFaixa(mensagem);
        }

        private XElement RecepcionarLoteRps(XElement loteRps)
        {
            Lote lote = new Lote();
            lote.Prestador = CpfCnpj(loteRps.Element(A + "CpfCnpj"));
            List<XElement> declaracoes = loteRps.Element(A + "ListaRps").Elements(A + "Rps").Select(r => r.Element(A + "InfDeclaracaoPrestacaoServico")).ToList();
            List<string> recebidos = new List<string>();
            foreach (XElement inf in declaracoes)
            {
                string rps = Rps(lote.Prestador, inf.Element(A + "Rps").Element(A + "IdentificacaoRps"));
                if (recebidos.Contains(rps) || notas.Any(n => n.Rps == rps))
                {
                    lote.Mensagens.Add(Mensagem("E10", "RPS " + rps + " já informado.", "Informe um RPS ainda não convertido em NFS-e."));
                }
                recebidos.Add(rps);
            }
            if (lote.Mensagens.Count == 0)
            {
                foreach (XElement inf in declaracoes)
                {
                    lote.Notas.Add(Emite(inf, null));
                }
            }
            string protocolo = (++ultimoProtocolo).ToString();
            lotes[protocolo] = lote;
            return new XElement(A + "EnviarLoteRpsResposta",
                new XElement(A + "NumeroLote", (string)loteRps.Element(A + "NumeroLote")),
                new XElement(A + "DataRecebimento", Agora()),
                new XElement(A + "Protocolo", protocolo));
        }

        private XElement ConsultarLoteRps(XElement mensagem)
        {
            Lote lote;
            if (!lotes.TryGetValue((string)mensagem.Element(A + "Protocolo"), out lote) || lote.Prestador != CpfCnpj(mensagem.Element(A + "Prestador").Element(A + "CpfCnpj")))
            {
                return Erro("ConsultarLoteRpsResposta", "E86", "Número do protocolo de recebimento do lote inexistente para o prestador.");
            }
            if (lote.Mensagens.Count > 0)
            {
                return new XElement(A + "ConsultarLoteRpsResposta", new XElement(A + "Situacao", 3), new XElement(A + "ListaMensagemRetorno", lote.Mensagens));
            }
            return new XElement(A + "ConsultarLoteRpsResposta", new XElement(A + "Situacao", 4), new XElement(A + "ListaNfse", lote.Notas.Select(n => n.CompNfse)));
        }

        private XElement ConsultarNfsePorRps(XElement mensagem)
        {
            string rps = Rps(CpfCnpj(mensagem.Element(A + "Prestador").Element(A + "CpfCnpj")), mensagem.Element(A + "IdentificacaoRps"));
            Nota nota = notas.LastOrDefault(n => n.Rps == rps);
            if (nota == null)
            {
                return Erro("ConsultarNfseRpsResposta", "E92", "RPS " + rps + " não convertido em NFS-e.");
            }
            return new XElement(A + "ConsultarNfseRpsResposta", nota.CompNfse);
        }

        private XElement ConsultarNfsePorFaixa(XElement mensagem)
        {
            string prestador = CpfCnpj(mensagem.Element(A + "Prestador").Element(A + "CpfCnpj"));
            XElement faixa = mensagem.Element(A + "Faixa");
            int inicial = (int)faixa.Element(A + "NumeroNfseInicial");
            int final = (int?)faixa.Element(A + "NumeroNfseFinal") ?? int.MaxValue;
            int pagina = Math.Max(1, (int)mensagem.Element(A + "Pagina"));
            List<Nota> encontradas = notas.Where(n => n.Prestador == prestador && n.Numero >= inicial && n.Numero <= final).ToList();
            List<Nota> daPagina = encontradas.Skip((pagina - 1) * NFSE_POR_PAGINA).Take(NFSE_POR_PAGINA).ToList();
            if (daPagina.Count == 0)
            {
                return Erro("ConsultarNfseFaixaResposta", "E33", "Nenhuma NFS-e encontrada na faixa informada.");
            }
            return new XElement(A + "ConsultarNfseFaixaResposta", new XElement(A + "ListaNfse", daPagina.Select(n => n.CompNfse),
                encontradas.Count > pagina * NFSE_POR_PAGINA ? new XElement(A + "ProximaPagina", pagina + 1) : null));
        }

        private XElement SubstituirNfse(XElement substituicao)
        {
            XElement identificacao = substituicao.Element(A + "Pedido").Element(A + "InfPedidoCancelamento").Element(A + "IdentificacaoNfse");
            string prestador = CpfCnpj(identificacao.Element(A + "CpfCnpj"));
            string numero = (string)identificacao.Element(A + "Numero");
            Nota antiga = notas.FirstOrDefault(n => n.Prestador == prestador && n.Numero.ToString() == numero);
            if (antiga == null)
            {
                return Erro("SubstituirNfseResposta", "E79", "NFS-e " + numero + " inexistente para o prestador.");
            }
            if (antiga.Substituida)
            {
                return Erro("SubstituirNfseResposta", "E80", "NFS-e " + numero + " já substituída.");
            }
            antiga.Substituida = true;
            Nota nova = Emite(substituicao.Element(A + "Rps").Element(A + "InfDeclaracaoPrestacaoServico"), antiga);
            return new XElement(A + "SubstituirNfseResposta", new XElement(A + "RetSubstituicao",
                new XElement(A + "NfseSubstituida", antiga.CompNfse),
                new XElement(A + "NfseSubstituidora", nova.CompNfse, new XElement(A + "DataRecebimento", Agora()))));
        }

        private Nota Emite(XElement inf, Nota substituida)
        {
            Nota nota = new Nota();
            nota.Numero = ++ultimaNfse;
            nota.Prestador = CpfCnpj(inf.Element(A + "Prestador").Element(A + "CpfCnpj"));
            nota.Rps = Rps(nota.Prestador, inf.Element(A + "Rps").Element(A + "IdentificacaoRps"));

            XElement servico = inf.Element(A + "Servico");
            XElement valores = servico.Element(A + "Valores");
            Func<string, decimal> valor = nome => (decimal?)valores.Element(A + nome) ?? 0m;
            decimal baseCalculo = valor("ValorServicos") - valor("ValorDeducoes") - valor("DescontoIncondicionado");
            decimal valorIss = Math.Round(baseCalculo * valor("Aliquota") / 100m, 2);
            decimal issRetido = (int)servico.Element(A + "IssRetido") == 1 ? valorIss : 0m;
            decimal liquido = valor("ValorServicos") - valor("ValorPis") - valor("ValorCofins") - valor("ValorInss") - valor("ValorIr") - valor("ValorCsll")
                - valor("OutrasRetencoes") - issRetido - valor("DescontoIncondicionado") - valor("DescontoCondicionado");

            nota.CompNfse = new XElement(A + "CompNfse", new XElement(A + "Nfse", new XAttribute("versao", "2.01"),
                new XElement(A + "InfNfse", new XAttribute("Id", "Nfse" + nota.Numero),
                    new XElement(A + "Numero", nota.Numero),
                    new XElement(A + "CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper()),
                    new XElement(A + "DataEmissao", Agora()),
                    substituida == null ? null : new XElement(A + "NfseSubstituida", substituida.Numero),
                    new XElement(A + "ValoresNfse",
                        new XElement(A + "BaseCalculo", baseCalculo),
                        new XElement(A + "Aliquota", valor("Aliquota")),
                        new XElement(A + "ValorIss", valorIss),
                        new XElement(A + "ValorLiquidoNfse", liquido)),
                    new XElement(A + "OrgaoGerador", new XElement(A + "CodigoMunicipio", 2905701), new XElement(A + "Uf", "BA")),
                    new XElement(A + "DeclaracaoPrestacaoServico", new XElement(inf)))));
            notas.Add(nota);
            return nota;
        }

        private static string CpfCnpj(XElement cpfCnpj)
        {
            return (string)cpfCnpj.Element(A + "Cnpj") ?? (string)cpfCnpj.Element(A + "Cpf");
        }

        private static string Rps(string prestador, XElement identificacao)
        {
            return prestador + "/" + (string)identificacao.Element(A + "Numero") + "." + (string)identificacao.Element(A + "Serie") + "." + (string)identificacao.Element(A + "Tipo");
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        private static XElement Mensagem(string codigo, string texto, string correcao)
        {
            return new XElement(A + "MensagemRetorno", new XElement(A + "Codigo", codigo), new XElement(A + "Mensagem", texto), new XElement(A + "Correcao", correcao));
        }

        //ListaMensagemRetorno dentro da resposta da operacao, ou sozinha quando a operacao nao e conhecida
        private static XElement Erro(string resposta, string codigo, string texto)
        {
            XElement lista = new XElement(A + "ListaMensagemRetorno", Mensagem(codigo, texto, ""));
            return resposta == null ? lista : new XElement(A + resposta, lista);
        }
    }
}
