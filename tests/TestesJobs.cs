/*
 * Tests each operation through the plugin against the local server: lotes go out with EnviaLote,
 * and consultations read the NFS-e back. The tests then check protocols, situations and numbers
 * with Valores. Several tests also check the files left under lotes/. Each is named after the
 * prestador's CNPJ or CPF with the RPS number and series, and its first line holds the NFS-e
 * number. The replacement test needs those files to find the NFS-e being replaced. Some tests also
 * call the conversion methods of plugin_camacari directly, to check field by field how they map
 * the service types to the integrator types.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using nfsetipos;
using Xunit;

namespace tests
{
    //uma prova por operacao que o plugin oferece ao integrador
    public class TestesJobs : Ambiente
    {
        [Fact]
        public void Versao_e_URLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("3", versao);
            Assert.Equal("https://sefazweb.camacari.ba.gov.br/nfse/ws", producao);
            Assert.Equal("http://201.18.232.29/nfse/ws", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_assinado_recebe_protocolo()
        {
            // Two RPS in one lote still get a single protocol, and the lote number 7 set by Lote
            // comes back unchanged.
            string resposta = EnviaLote(Rps("1"), Rps("2"));
            Assert.Equal(new[] { "1" }, Valores(resposta, "Protocolo"));
            Assert.Equal(new[] { "7" }, Valores(resposta, "NumeroLote"));

            // The RPS text has no line breaks, so the greedy pattern removes exactly the one
            // Tomador block. The conversion then leaves Tomador null, yet the lote is still
            // accepted and takes the next protocol, 2.
            string semTomador = Regex.Replace(Rps("3"), "<Tomador>.*</Tomador>", "");
            Assert.Null(new plugins.plugin_camacari().ConverteEnviarLoteRpsEnvio(Lote(semTomador)).LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador);
            Assert.Equal(new[] { "2" }, Valores(EnviaLote(semTomador), "Protocolo"));
        }

        [Fact]
        public void Substituicao_usa_o_numero_guardado_e_consulta_pelo_rps_novo()
        {
            EnviaLote(Rps("1"), Rps("2"));
            // Consulting lote 1 stores NFS-e 1 for RPS 1 under lotes/, and the replacement below
            // needs it to name the NFS-e being replaced.
            ConsultaLote("1");

            string resposta = EnviaLote(Rps("3", "1"));
            // A replacement's protocol is the new RPS's number, series and type joined by dots.
            // Consulting with it returns the new NFS-e 3 with NfseSubstituida 1.
            Assert.Equal(new[] { "3.A.1" }, Valores(resposta, "Protocolo"));

            string nova = ConsultaLote("3.A.1");
            Assert.Equal(new[] { "4" }, Valores(nova, "Situacao"));
            Assert.Equal(new[] { ano + "00000000003", "3" }, Valores(nova, "Numero"));
            Assert.Equal(new[] { "1" }, Valores(nova, "NfseSubstituida"));

            // Replacing RPS 1 a second time comes back with E80 and no protocol.
            string recusada = EnviaLote(Rps("4", "1"));
            Assert.Equal(new[] { "E80" }, Valores(recusada, "Codigo"));
            Assert.Empty(Valores(recusada, "Protocolo"));

            //prestador identificado por CPF (a NFS-e 4 do RPS 5): o CPF vai como Cpf no pedido de cancelamento e no RPS novo
            string resposta2 = "";
            plugin.BeltaroEnviarLoteRps(PorCpf(Lote(Rps("5"))), url, certificado, ref resposta2);
            // The file is written by hand in the layout the consultation leaves: a folder named by
            // the CPF, a file named CPF.number.series, and the NFS-e number on the first line. The
            // replacement of RPS 5 then finds NFS-e 4 without consulting the lote first.
            Directory.CreateDirectory("lotes/" + CPF);
            File.WriteAllText("lotes/" + CPF + "/" + CPF + ".5.A", "4");
            plugin.BeltaroEnviarLoteRps(PorCpf(Lote(Rps("6", "5"))), url, certificado, ref resposta2);
            Assert.Equal(new[] { "6.A.1" }, Valores(resposta2, "Protocolo"));
        }

        private const string CPF = "12345678909";

        /// <summary>
        /// Switches both the lote's CpfCnpj and the prestador of the first RPS to CPF, so it only
        /// fits lotes of a single RPS. ItemElementName must change along with Item, or the value is
        /// still written as Cnpj.
        /// </summary>
        private static BeltaroEnviarLoteRpsEnvio PorCpf(BeltaroEnviarLoteRpsEnvio envio)
        {
            foreach (tcCpfCnpj cpfCnpj in new[] { envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj, envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj })
            {
                cpfCnpj.Item = CPF;
                cpfCnpj.ItemElementName = ItemChoiceType.Cpf;
            }
            return envio;
        }

        [Fact]
        public void ConsultarLoteRps_por_protocolo_da_as_nfse_e_guarda_o_numero()
        {
            EnviaLote(Rps("1"), Rps("2"));
            string resposta = ConsultaLote("1");
            Assert.Equal(new[] { "4" }, Valores(resposta, "Situacao"));
            // Each NFS-e yields its long number and then its RPS number. The consultation also
            // writes NFS-e 1 as the first line of the file for RPS 1, series A.
            Assert.Equal(new[] { ano + "00000000001", "1", ano + "00000000002", "2" }, Valores(resposta, "Numero"));
            Assert.Equal("1", File.ReadAllLines("lotes/" + CNPJ + "/" + CNPJ + ".1.A")[0]);
        }

        [Fact]
        public void ConsultarNfseRps_da_a_CompNfse()
        {
            EnviaLote(Rps("1"), Rps("2"));
            // Consulting by RPS stores the number too, here NFS-e 2 for RPS 2.
            string resposta = ConsultaNfseRps("2");
            Assert.Single(Valores(resposta, "CompNfse"));
            Assert.Equal(new[] { ano + "00000000002", "2" }, Valores(resposta, "Numero"));
            Assert.Equal("2", File.ReadAllLines("lotes/" + CNPJ + "/" + CNPJ + ".2.A")[0]);
        }

        [Fact]
        public void ConsultarNfse_da_as_nfse_da_faixa()
        {
            EnviaLote(Rps("1"), Rps("2"), Rps("3"));
            // The range 2 to 3 returns exactly those two NFS-e and leaves out NFS-e 1.
            string resposta = ConsultaNfse(ano + "00000000002", ano + "00000000003");
            Assert.Equal(new[] { ano + "00000000002", "2", ano + "00000000003", "3" }, Valores(resposta, "Numero"));
        }

        [Fact]
        public void Sincrono_e_cancelamento_nao_implementados()
        {
            string sincrono = "", cancelamento = "";
            // Both calls answer with the root element of their own response and code E99.
            plugin.BeltaroEnviarLoteRpsSincrono(Lote(Rps("1")), url, null, 1, 1, ref sincrono);
            plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), url, null, ref cancelamento);
            Assert.StartsWith("<EnviarLoteRpsSincronoResposta", sincrono);
            Assert.StartsWith("<CancelarNfseResposta", cancelamento);
            Assert.Equal(new[] { "E99" }, Valores(sincrono, "Codigo"));
            Assert.Equal(new[] { "E99" }, Valores(cancelamento, "Codigo"));
        }

        [Fact]
        public void Conversoes_das_respostas_dao_as_mesmas_nfse()
        {
            // The second RPS loses IdentificacaoTomador, so converting a tomador with no
            // identification is checked as well.
            EnviaLote(Rps("1"), Regex.Replace(Rps("2"), "<IdentificacaoTomador>.*</IdentificacaoTomador>", ""));
            // The proxy is called directly against the server. Its raw answers, with NFS-e numbers
            // in short form, can then be fed to the conversion methods.
            proxy_camacari.NfseWSService svc = new proxy_camacari.NfseWSService();
            svc.Url = url;
            string prestador = "<Prestador><CpfCnpj><Cnpj>" + CNPJ + "</Cnpj></CpfCnpj></Prestador>";
            //a prefeitura pode omitir o CodigoPais, que e opcional
            string xml = svc.ConsultarLoteRps("", "<ConsultarLoteRpsEnvio xmlns=\"" + NS + "\">" + prestador + "<Protocolo>1</Protocolo></ConsultarLoteRpsEnvio>").Replace("<CodigoPais>1058</CodigoPais>", "");
            // Short numbers 1 to 2 are used because this request goes straight to the service, not
            // through the plugin.
            string faixa = svc.ConsultarNfsePorFaixa("", "<ConsultarNfseFaixaEnvio xmlns=\"" + NS + "\">" + prestador + "<Faixa><NumeroNfseInicial>1</NumeroNfseInicial><NumeroNfseFinal>2</NumeroNfseFinal></Faixa><Pagina>1</Pagina></ConsultarNfseFaixaEnvio>");
            plugins.plugin_camacari conversor = new plugins.plugin_camacari();

            ConsultarLoteRpsResposta dest = conversor.ConverteConsultarLoteRpsResposta(Le<nfse_camacari.ConsultarLoteRpsResposta>(xml));
            ConsultarNfseFaixaResposta destFaixa = conversor.ConverteConsultarNfseResposta(Le<nfse_camacari.ConsultarNfseFaixaResposta>(faixa));

            tcCompNfse[] comps = ((ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse;
            tcInfNfse nfse = comps[0].Nfse.InfNfse;
            Assert.Equal(4, dest.Situacao);
            Assert.Equal(new[] { "1", "2" }, new[] { comps[0].Nfse.InfNfse.Numero, comps[1].Nfse.InfNfse.Numero });
            Assert.Equal(2, ((ConsultarNfseFaixaRespostaListaNfse)destFaixa.Item).CompNfse.Length);
            Assert.Equal(Valores(xml, "CodigoVerificacao")[0], nfse.CodigoVerificacao);
            // ValorIss is 5.00 percent of the 100.00 set in Rps, that is 5.00.
            Assert.Equal(5.00m, nfse.ValoresNfse.ValorIss);
            Assert.Equal(2905701, nfse.OrgaoGerador.CodigoMunicipio);
            Assert.Equal("Suporte tecnico", nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Discriminacao);
            Assert.Equal(ItemChoiceType.Cnpj, nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName);
            Assert.Equal("12345678909", nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item);
            // The second NFS-e keeps its Tomador, but with no identification, matching the RPS
            // sent without it.
            Assert.Null(comps[1].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador);

            // A cancellation answer is parsed from literal XML and converted. The test checks that
            // the Cnpj choice survives in the identification of the cancelled NFS-e.
            nfse_camacari.CancelarNfseResposta cancelamento = Le<nfse_camacari.CancelarNfseResposta>("<CancelarNfseResposta xmlns=\"" + NS + "\"><RetCancelamento><NfseCancelamento><Confirmacao><Pedido><InfPedidoCancelamento>"
                + "<IdentificacaoNfse><Numero>1</Numero><CpfCnpj><Cnpj>" + CNPJ + "</Cnpj></CpfCnpj></IdentificacaoNfse><CodigoCancelamento>1</CodigoCancelamento></InfPedidoCancelamento></Pedido>"
                + "<DataHora>2026-12-10T10:00:00</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>");
            RetCancelamento cancelada = (RetCancelamento)conversor.ConverteCancelarNfseResposta(cancelamento).Item;
            Assert.Equal(ItemChoiceType.Cnpj, cancelada.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName);
        }

        [Fact]
        public void ConverteGerarNfseEnvio_leva_competencia_aliquota_e_tomador_sem_identificacao()
        {
            // The lote holds one RPS whose tomador has no identification. The converted generation
            // request must still carry Competencia as a date and mark Aliquota as specified so it
            // gets serialized. It must also keep RazaoSocial.
            nfse_camacari.tcInfDeclaracaoPrestacaoServico inf = new plugins.plugin_camacari().ConverteGerarNfseEnvio(Lote(Regex.Replace(Rps("1"), "<IdentificacaoTomador>.*</IdentificacaoTomador>", ""))).Rps.InfDeclaracaoPrestacaoServico;
            Assert.Equal(new System.DateTime(2026, 12, 10), inf.Competencia);
            Assert.True(inf.Servico.Valores.AliquotaSpecified);
            Assert.Equal("Maria", inf.Tomador.RazaoSocial);
        }

        private static T Le<T>(string xml)
        {
            // Unlike Requisicao, reads the XML as given, root element included.
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }
    }
}
