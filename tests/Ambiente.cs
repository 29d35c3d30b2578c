/*
 * Gives every test class a running server and helpers to call the plugin. xUnit builds one
 * instance per test, so each test picks a free loopback port, starts ServidorCamacari on it,
 * passes its Url to every plugin call and stops it in Dispose. The static helpers write request
 * XML as text and deserialize it into the plugin's request types. EnviaLote, ConsultaLote,
 * ConsultaNfseRps and ConsultaNfse then drive the plugin as an integrator would and return the
 * answer text. Valores reads that text by element name. The assembly attribute runs tests one at a
 * time, since the current directory and the files under it are shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.Serialization;
using camacari_ws;
using nfsecomum;
using nfsetipos;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    //cada teste: o plugin como o integrador o usa, o web service substituto numa porta livre de 127.0.0.1
    //e uma pasta propria para lotes/ e o log
    public abstract class Ambiente : IDisposable
    {
        public const string CNPJ = "11222333000181";
        public const string NS = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// The same Prestador block goes into every RPS and every consultation, so queries name the
        /// CNPJ the lotes were sent with.
        /// </summary>
        private const string PRESTADOR = "<Prestador><CpfCnpj><Cnpj>" + CNPJ + "</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal></Prestador>";

        protected readonly IPluginSolucao plugin = new plugins.plugin_camacari();
        protected readonly ServidorCamacari servidor = new ServidorCamacari();
        protected readonly string url;
        /// <summary>
        /// Loaded from certificado.pfx beside the test binaries. Only sending a lote passes it; the
        /// consultations pass null.
        /// </summary>
        protected readonly X509Certificate2 certificado = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificado.pfx"), "teste");
        /// <summary>
        /// Used to build expected NFS-e numbers in the integrator's form: ano followed by the
        /// number padded to eleven digits, so NFS-e 3 is ano + "00000000003".
        /// </summary>
        protected static readonly string ano = DateTime.Now.Year.ToString();

        /// <summary>
        /// Runs once before the first test, so all tests of the run share one fresh folder under
        /// the temp path. Relative paths such as lotes/, written by the plugin and read by the
        /// tests, resolve there.
        /// </summary>
        static Ambiente()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "plugin_camacari_testes_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            Directory.SetCurrentDirectory(pasta);
        }

        protected Ambiente()
        {
            // Binding to port 0 lets the OS choose an unused port. The listener is stopped at once
            // so the server can take that port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            servidor.Inicia(porta);
            url = servidor.Url;
        }

        public void Dispose()
        {
            // Called by xUnit after each test, so every test talks to a server instance of its
            // own. The tests expect the first lote of each test to get protocol 1.
            servidor.Para();
        }

        protected static T Requisicao<T>(string corpo)
        {
            // Wraps the body in a root element named after T's class, in the NS namespace, so
            // callers write only the children: Requisicao<T>("<Ambiente>h</Ambiente>")
            // deserializes <Name xmlns=NS><Ambiente>h</Ambiente></Name>.
            string nome = typeof(T).Name;
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader("<" + nome + " xmlns=\"" + NS + "\">" + corpo + "</" + nome + ">"));
        }

        /// <summary>
        /// substituido adds a RpsSubstituido with the same series A and type 1, so Rps("3", "1") is
        /// RPS 3 replacing RPS 1. A null discriminacao drops the Discriminacao element, and the
        /// schema test relies on that.
        /// </summary>
        protected static string Rps(string numero, string substituido = null, string discriminacao = "Suporte tecnico")
        {
            return "<Rps><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + numero + "</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>"
                + "<DataEmissao>2026-12-10</DataEmissao><Status>1</Status>"
                + (substituido == null ? "" : "<RpsSubstituido><Numero>" + substituido + "</Numero><Serie>A</Serie><Tipo>1</Tipo></RpsSubstituido>")
                + "</Rps><Competencia>2026-12-10</Competencia><Servico><Valores><ValorServicos>100.00</ValorServicos><Aliquota>5.00</Aliquota></Valores>"
                + "<IssRetido>2</IssRetido><ItemListaServico>1.07</ItemListaServico>"
                + (discriminacao == null ? "" : "<Discriminacao>" + discriminacao + "</Discriminacao>")
                + "<CodigoMunicipio>2905701</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS></Servico>" + PRESTADOR
                + "<Tomador><IdentificacaoTomador><CpfCnpj><Cpf>12345678909</Cpf></CpfCnpj></IdentificacaoTomador><RazaoSocial>Maria</RazaoSocial>"
                + "<Endereco><Endereco>Rua A</Endereco><Uf>BA</Uf><Cep>42800000</Cep></Endereco></Tomador>"
                + "<OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></Rps>";
        }

        protected static BeltaroEnviarLoteRpsEnvio Lote(params string[] rps)
        {
            // The lote number is always 7, and QuantidadeRps follows the argument count, so two
            // RPS give 2. The RPS are concatenated in order into ListaRps.
            return Requisicao<BeltaroEnviarLoteRpsEnvio>("<Ambiente>h</Ambiente><EnviarLoteRpsEnvio><LoteRps versao=\"2.01\"><NumeroLote>7</NumeroLote>"
                + "<CpfCnpj><Cnpj>" + CNPJ + "</Cnpj></CpfCnpj><QuantidadeRps>" + rps.Length + "</QuantidadeRps><ListaRps>" + string.Concat(rps)
                + "</ListaRps></LoteRps></EnviarLoteRpsEnvio>");
        }

        protected string EnviaLote(params string[] rps)
        {
            string resposta = "";
            // The answer is read from the ref argument after the call.
            plugin.BeltaroEnviarLoteRps(Lote(rps), url, certificado, ref resposta);
            return resposta;
        }

        protected string ConsultaLote(string protocolo)
        {
            string resposta = "";
            // Consultations pass null in place of the certificate.
            plugin.BeltaroConsultarLoteRps(Requisicao<BeltaroConsultarLoteRpsEnvio>("<Ambiente>h</Ambiente><Credenciais><Usuario>u</Usuario><Senha>s</Senha></Credenciais>"
                + "<ConsultarLoteRpsEnvio>" + PRESTADOR + "<Protocolo>" + protocolo + "</Protocolo></ConsultarLoteRpsEnvio>"), url, null, ref resposta);
            return resposta;
        }

        protected string ConsultaNfseRps(string numero)
        {
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(Requisicao<BeltaroConsultarNfseRpsEnvio>("<Ambiente>h</Ambiente><ConsultarNfseRpsEnvio><IdentificacaoRps><Numero>" + numero
                + "</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>" + PRESTADOR + "</ConsultarNfseRpsEnvio>"), url, null, ref resposta);
            return resposta;
        }

        protected string ConsultaNfse(string inicial, string final)
        {
            string resposta = "";
            // Unlike the other requests, this body has no Ambiente element. It asks for page 1 of
            // the NFS-e from inicial to final, and the tests pass both in the long ano-prefixed
            // form.
            plugin.BeltaroConsultarNfse(Requisicao<BeltaroConsultarNfseEnvio>("<ConsultarNfseFaixaEnvio>" + PRESTADOR + "<Faixa><NumeroNfseInicial>" + inicial
                + "</NumeroNfseInicial><NumeroNfseFinal>" + final + "</NumeroNfseFinal></Faixa><Pagina>1</Pagina></ConsultarNfseFaixaEnvio>"), url, null, ref resposta);
            return resposta;
        }

        //textos dos elementos com esse nome local, em ordem
        protected static string[] Valores(string xml, string nome)
        {
            // Matches by local name, so namespace prefixes don't matter. Values come back in
            // document order, and the array is empty when nothing matches. Numero appears both in
            // the NFS-e and in the RPS identification, so one NFS-e yields a pair such as ano +
            // "00000000001", "1".
            return XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == nome).Select(e => e.Value).ToArray();
        }
    }
}
