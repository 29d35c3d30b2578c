/*
 * Adapts a generic NFS-e request model (the Beltaro types from nfsetipos) to one municipal web
 * service, and turns the service's replies back into ABRASF-namespaced XML strings. Each public
 * Beltaro operation follows the same steps. It converts the request with a Converte method,
 * serializes it with XmlSerializer and, for sends, signs it with AssinadorXml when a certificate
 * is given. It then validates it against nfse_camacari.xsd, posts it through
 * proxy_camacari.NfseWSService with the fixed CABECALHO header, and rebuilds the reply by string
 * concatenation into the ref parameter resposta. A substitution needs the number of the note it
 * replaces, which BuscaNFporRPS reads from small files under lotes/{cnpj}/; only the RPS and lot
 * queries write those files, and only after the service returns an NFS-e number. A lot protocol
 * that contains dots is read as a numero.serie.tipo RPS key, which is what the substitution path
 * returns in place of a real protocol.
 */
using System;
using nfsetipos;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;
using System.Timers;
using System.IO.Compression;
using nfsecomum;

namespace plugins
{
    /// <summary>
    /// Implements nfsecomum.IPluginSolucao with constants only and no instance fields, so calls
    /// share no in-memory state. What they do share is the lotes folder, resolved against the
    /// process's current directory, where query results are stored for later substitutions.
    /// </summary>
    public class plugin_camacari : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Returned unchanged through Versao's ref parameter; it is separate from VERSAO, which
        /// only appears in the log lines written at the start of each operation.
        /// </summary>
        private const string VERSAONOVA = "3";
        /// <summary>
        /// Text written to the log by every public operation so a log entry can be tied to this
        /// build of the plugin.
        /// </summary>
        private const string VERSAO = "v3 15/07/2019";
        /// <summary>
        /// Target namespace handed to ValidadorXml.ValidaXML together with nfse_camacari.xsd; the
        /// reply strings built below hard-code the same namespace as their default xmlns.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Header document passed as the first argument of every proxy call, declaring data version
        /// 2.01 for both the header and the payload.
        /// </summary>
        private const string CABECALHO = "<cabecalho versao=\"2.01\"><versaoDados>2.01</versaoDados></cabecalho>";


        /// <summary>
        /// Reports the plugin interface version through the ref parameter; nothing else is read or
        /// changed.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        //retorna as urls das operacoes do webservice em ambiente de producao e homologacao
        //no caso de encontrar apenas a url de homologacao devera ser replicada nos dois parametros
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
			// Only the production endpoint uses https. The operations below add the client
			// certificate only when the URL they receive starts with https, so requests sent to
			// the homologation endpoint go out without a client certificate. Both values are fixed
			// here and returned through the ref parameters.
			producao = "https://sefazweb.camacari.ba.gov.br/nfse/ws";
            homologacao = "http://201.18.232.29/nfse/ws";
            return;
        }

        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature. It logs the server
        /// certificate's name and accepts the certificate only when the SSL policy reported no
        /// errors, so a name mismatch or an untrusted chain makes it return false.
        /// </summary>
        static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: "+certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        //EnviarLoteRpsEnvio
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {            
            // Picks the service operation from the first RPS alone: one that names an
            // RpsSubstituido goes to SubstituirNfse, any other lot goes to RecepcionarLoteRps.
            // Either way resposta ends up as an EnviarLoteRpsResposta string holding either a
            // message list or the lot number, reception date and protocol. Nothing here is wrapped
            // in try, so failures in conversion, signing, schema validation, the web call or reply
            // parsing reach the caller as exceptions.
            nfsecomum.Log.WriteLine("plugin_camacari BeltaroEnviarLoteRps "+VERSAO);
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = null;
            string input = "";
            string respRPS = "";            
            // Only ListaRps[0] is inspected. An empty list throws here, and a lot whose first RPS
            // replaces nothing is sent as an ordinary lot whatever its later entries hold.
            if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido != null)
            {
                nfsecomum.Log.WriteLine("OPERACAO SubstituirNfse()");
                // ConverteSubstituirNfse looks up the number of the note being replaced in the
                // lotes folder. If no earlier query stored it, the cancellation request carries an
                // empty Numero.
                nfse_camacari.SubstituirNfseEnvio rpsSubstituir = ConverteSubstituirNfse(envio);

                // The document is serialized to memory, rewound, copied whole into a byte array,
                // decoded as UTF-8 and loaded into an XmlDocument, so that the signer can work on
                // DOM nodes. The 512000 is only the MemoryStream's initial capacity, so larger
                // documents still fit.
                stream = new MemoryStream(512000);
                XmlSerializer xs = new XmlSerializer(typeof(nfse_camacari.SubstituirNfseEnvio));
                xs.Serialize(stream, rpsSubstituir);
                stream.Seek(0, SeekOrigin.Begin);

                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, (int)stream.Length);
                input = System.Text.Encoding.UTF8.GetString(bytes);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(input);

                // Without a certificate the document is sent unsigned. The same certificate is
                // also the one attached to the TLS connection for https URLs further down.
                if (certificado != null)
                {
                    nfsecomum.Log.WriteLine("certificado versao: " + certificado.Version);
                    nfsecomum.Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());

                    // Elements are located by their Id attribute. The cancellation request and the
                    // replacement RPS are signed before the SubstituicaoNfse element that encloses
                    // them, the same inner-before-outer order the ordinary path uses for
                    // InfDeclaracaoPrestacaoServico and LoteRps.
                    AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref doc);
                    AssinadorXml.AssinaXML(certificado, "SubstituicaoNfse", "Id", null, ref doc);
                }
                // The signed DOM is serialized again, so the text that is logged, schema-checked
                // and posted includes the signatures. Validation runs before any network call, so
                // an invalid document never reaches the service.
                input = doc.OuterXml;
                nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + input);
                //valida schema
                nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_camacari.xsd", doc);

                // A new proxy is created for each call. Setting Url overrides whatever endpoint
                // the proxy was generated with, so the caller's url decides between production and
                // homologation.
                proxy_camacari.NfseWSService svc = new proxy_camacari.NfseWSService();
                svc.Url = url;

                // The prefix test is case-sensitive, so only URLs starting with lowercase https
                // get the client certificate added to the connection.
                if (url.StartsWith("https"))
                {
                    svc.ClientCertificates.Add(certificado);
                }
                // The service method takes the fixed header and the signed XML text as two string
                // arguments and returns the raw reply XML, which is logged before any parsing.
                respRPS = svc.SubstituirNfse(CABECALHO, input);
                nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respRPS);


                // The substitution reply carries no lot protocol, so one is built as
                // Numero.Serie.Tipo of the first RPS: RPS 15, serie A, tipo 1 gives 15.A.1.
                // BeltaroConsultarLoteRps recognizes a protocol containing a dot and turns it back
                // into an RPS query.
                string protocolo = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;


                // The request document is reused for the reply. With XmlResolver set to null,
                // parsing the service's reply fetches no external DTDs or entities.
                doc.XmlResolver = null;
                doc.LoadXml(respRPS);
                // Errors are detected by a substring test before any element lookup. On a match,
                // the reply is turned into an EnviarLoteRpsResposta holding only the message list,
                // and no protocol is returned.
                if (respRPS.Contains("ListaMensagemRetorno"))
                {
                    resposta = ConverteEnviarLoteRpsResposta(respRPS, envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote);
                    return;
                }
                // DataEmissao of the first matching element is the default reception date. If the
                // reply has none, indexing the empty node list returns null and the InnerText
                // access throws.
                string dataRecebimento = doc.GetElementsByTagName("DataEmissao")[0].InnerText;

                // The namespace wildcard matches NfseSubstituidora in any namespace. When one
                // holds a CompNfse, its DataRecebimento replaces the default taken from
                // DataEmissao.
                XmlNodeList listaNFSNodes = doc.GetElementsByTagName("NfseSubstituidora", "*");

                for (int k = 0; k < listaNFSNodes.Count; k++)
                {
                    if (listaNFSNodes[k].InnerXml.Contains("<CompNfse"))
                    {
                        XmlDocument doc2 = new XmlDocument();
                        doc2.LoadXml(listaNFSNodes[0].OuterXml);
                        dataRecebimento = doc2.GetElementsByTagName("DataRecebimento")[0].InnerText;
                    }
                }


                // The success reply is built by string concatenation in the same shape
                // ConverteProtocolo produces for ordinary lots: the caller's lot number, the
                // reception date found above and the protocol built from the RPS key.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote><DataRecebimento>" + dataRecebimento + "</DataRecebimento><Protocolo>" + protocolo + "</Protocolo></EnviarLoteRpsResposta>";
            }
            else
            {
            	// Ordinary lot: every RPS is converted by ConverteEnviarLoteRpsEnvio, the RPS
            	// declarations are signed before the enclosing LoteRps, and the result is posted
            	// to RecepcionarLoteRps.
            	nfse_camacari.EnviarLoteRpsEnvio rpsEnviar = ConverteEnviarLoteRpsEnvio(envio);
            
                // This branch writes into the stream created at the top of the method, which is
                // still empty here; the substitution branch creates its own stream instead.
                serializer = new XmlSerializer(typeof(nfse_camacari.EnviarLoteRpsEnvio));
                serializer.Serialize(stream, rpsEnviar);

                stream.Seek(0, SeekOrigin.Begin);

                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, (int)stream.Length);

                input = System.Text.Encoding.UTF8.GetString(bytes);
                nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + input);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(input);


                // The certificate details are only logged; signing uses the certificate as given,
                // and a null certificate sends the lot unsigned.
                if (certificado != null)
                {
                    nfsecomum.Log.WriteLine("certificado versao: " + certificado.Version);
                    nfsecomum.Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());

                    nfsecomum.AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref doc);
                    nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
                }
                input = doc.OuterXml;
                nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + input);
                //valida schema
                nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_camacari.xsd", doc);
                //enviando
                proxy_camacari.NfseWSService svc = new proxy_camacari.NfseWSService();
                svc.Url = url;

                if (url.StartsWith("https"))
                {
                    svc.ClientCertificates.Add(certificado);
                }
                

                // The lot goes to the asynchronous reception operation. The reply normally carries
                // a protocol for a later BeltaroConsultarLoteRps call, or a message list.
                respRPS = svc.RecepcionarLoteRps(CABECALHO, input);
                nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respRPS);
                // No try block surrounds the conversion. A reply with neither a message list nor
                // both DataRecebimento and Protocolo makes ConverteProtocolo throw out of this
                // method.
                resposta = ConverteEnviarLoteRpsResposta(respRPS, envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote);

            }


        }

        //EnviarLoteRpsSincronoEnvio
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            // The synchronous send is not offered by this plugin. It logs and returns the shared
            // not-implemented reply, ignoring the retry count and interval it receives.
            nfsecomum.Log.WriteLine("plugin_camacari BeltaroEnviarLoteRpsSincrono "+VERSAO);
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        //ConsultarLoteRpsEnvio
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // Reads the outcome of a lot. A protocol with a dot is answered by an RPS query; any
            // other protocol goes to ConsultarLoteRps. Both replies then pass through one shared
            // step that normalizes them into a ConsultarLoteRpsResposta with a Situacao and, when
            // an NFS-e number is found, stores it under lotes for a later substitution. Only that
            // shared step is inside a try, so failures while building or sending either request
            // propagate to the caller.
            nfsecomum.Log.WriteLine("plugin_camacari BeltaroConsultarLoteRps "+VERSAO);
            string respRPS = "";
            // Dotted values are the RPS keys returned as protocol by the substitution path of
            // BeltaroEnviarLoteRps, so the lot query can answer for a substitution that never had
            // a real lot protocol.
            if (envio.ConsultarLoteRpsEnvio.Protocolo.Contains(".")) //é num rps e serie ao inves de protocolo
            {

                BeltaroConsultarNfseRpsEnvio nfsRpsEnvio = new BeltaroConsultarNfseRpsEnvio();

                nfsRpsEnvio.Ambiente = envio.Ambiente;

                nfsRpsEnvio.ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();

                nfsRpsEnvio.ConsultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();

                // The protocol is split on every dot: 15.A.1 gives Numero 15, Serie A and Tipo 1.
                // With only two parts Tipo defaults to 1, and a non-numeric third part makes
                // SByte.Parse throw.
                string[] identificadores = envio.ConsultarLoteRpsEnvio.Protocolo.Split('.');

                nfsRpsEnvio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = identificadores[0];
                nfsRpsEnvio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = identificadores[1];

                if (identificadores.Length > 2) { nfsRpsEnvio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = SByte.Parse(identificadores[2]); }
                else { nfsRpsEnvio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = 1; }

                // The prestador's CPF/CNPJ with its choice element, the municipal registration and
                // the credentials are copied from the lot query, so the RPS query runs for the
                // same taxpayer and environment.
                nfsRpsEnvio.ConsultarNfseRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                nfsRpsEnvio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                nfsRpsEnvio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
                nfsRpsEnvio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName;
                nfsRpsEnvio.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;

                nfsRpsEnvio.Credenciais = new tcCredenciais();
                nfsRpsEnvio.Credenciais.Usuario = envio.Credenciais.Usuario;
                nfsRpsEnvio.Credenciais.Senha = envio.Credenciais.Senha;

                // Delegates to the full RPS query, including its logging, validation, web call and
                // the write of the NFS-e number under lotes, then reworks the returned XML text
                // into the lot-reply shape.
                BeltaroConsultarNfseRps(nfsRpsEnvio, url, certificado, ref respRPS);
                // Renaming the root by text replacement works because BeltaroConsultarNfseRps
                // assembles its reply from literal strings whose opening and closing tags both
                // contain this name.
                respRPS = respRPS.Replace("ConsultarNfseRpsResposta", "ConsultarLoteRpsResposta");
                // A CodigoVerificacao in the text marks an issued note. Situacao 4 and a ListaNfse
                // wrapper are then spliced around the CompNfse tags; otherwise Situacao 3 is
                // inserted before the message list. The shared parsing below finds these spliced
                // Situacao values.
                if (respRPS.Contains("CodigoVerificacao"))
                {
                    respRPS = respRPS.Replace("<CompNfse>", "<Situacao>4</Situacao><ListaNfse><CompNfse>");
                    respRPS = respRPS.Replace("</CompNfse>", "</CompNfse></ListaNfse>");
                }
                else
                {
                    respRPS = respRPS.Replace("<ListaMensagemRetorno>", "<Situacao>3</Situacao><ListaMensagemRetorno>");
                }
            }
            else
            {
                // Real protocol: converted to the service's ConsultarLoteRpsEnvio, then serialized
                // and schema-validated like the other requests. It is not signed, unlike the send
                // operation.
                nfse_camacari.ConsultarLoteRpsEnvio rpsConsultar = ConverteConsultarLoteRpsEnvio(envio);

                Stream stream = new MemoryStream(512000);
                XmlSerializer serializer = new XmlSerializer(typeof(nfse_camacari.ConsultarLoteRpsEnvio));
                serializer.Serialize(stream, rpsConsultar);

                stream.Seek(0, SeekOrigin.Begin);

                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, (int)stream.Length);
                string input = System.Text.Encoding.UTF8.GetString(bytes);

                nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + input);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(input);

                //valida schema
                nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_camacari.xsd", doc);

                proxy_camacari.NfseWSService svc = new proxy_camacari.NfseWSService();
                svc.Url = url;

                if (url.StartsWith("https"))
                {
                    svc.ClientCertificates.Add(certificado);
                }

                // The raw reply is logged before parsing, so the log keeps the service's own text
                // even when the normalization below fails.
                respRPS = svc.ConsultarLoteRps(CABECALHO, input);
                nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respRPS);
            }

            // Normalization shared by both branches. Any parse or lookup failure, including a
            // MensagemRetorno with fewer than two children, ends in the catch below as a Situacao
            // 1 reply carrying the exception text.
            try
            {
                XmlDocument docR = new XmlDocument();
                docR.XmlResolver = null;
                
                docR.LoadXml(respRPS);

                // Situacao starts at 3 and can change only in the message branch; the success
                // branch writes 4 directly into its reply.
                string sit = "3";
                XmlNodeList situacaolote = docR.GetElementsByTagName("Situacao", "*");

                XmlNodeList listaMensagems = docR.GetElementsByTagName("MensagemRetorno", "*");

                // If any MensagemRetorno exists, in any namespace, the whole reply is treated as
                // an error list, even when the response also contains notes.
                if (listaMensagems != null && listaMensagems.Count > 0)
                {

                    respRPS = "";
                    foreach (XmlNode mr in listaMensagems)
                    {
                        // Each message is rebuilt from its children by position: the first as
                        // Codigo, the second as Mensagem and an optional non-empty third as
                        // Correcao. A message with fewer than two children makes Item(1) return
                        // null and the InnerText access throw.
                        respRPS += "<MensagemRetorno><Codigo>" + mr.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + mr.ChildNodes.Item(1).InnerText + "</Mensagem>";
                        if (mr.ChildNodes.Item(2) != null && mr.ChildNodes.Item(2).InnerText != "")
                        {
                            respRPS += "<Correcao>" + mr.ChildNodes.Item(2).InnerText + "</Correcao>";
                        }
                        respRPS += "</MensagemRetorno>";
                    }
                    if (respRPS == "")
                    {
                        respRPS = "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Mensagem não retornada pela prefeitura</Mensagem></MensagemRetorno>";
                    }
                    // A Situacao element in the reply takes priority. Without one, messages
                    // containing the word processado together with code L0 are read as situation
                    // 2, and anything else stays 3.
                    if (situacaolote.Count > 0)
                    {
                        sit = situacaolote[0].InnerText;
                    }
                    else
                    {
                        if (respRPS.Contains("processado") && respRPS.Contains("<Codigo>L0</Codigo>"))
                        {
                            sit = "2";
                        }

                    }
                    // The error reply wraps the rebuilt messages and the chosen situation in a
                    // fresh ConsultarLoteRpsResposta, so the caller gets the same shape from
                    // either branch.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>"+ sit + "</Situacao><ListaMensagemRetorno>" + respRPS + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
                else
                {

                    string numeroNfse = "";
                    // With no messages the query counts as success. MontaCompNfse builds the
                    // CompNfse list from the parsed reply for this prestador's CPF/CNPJ and
                    // reports the NFS-e number through numeroNfse, which starts empty; the file
                    // write below runs only if it was set.
                    resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" + Funcoes.FunGenericas.MontaCompNfse(docR.InnerXml, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, ref numeroNfse) + "</ListaNfse></ConsultarLoteRpsResposta>";
                    // An empty Serie element is filled with the text xx, so the reply never
                    // carries an empty Serie.
                    resposta = resposta.Replace("<Serie></Serie>", "<Serie>xx</Serie>");
                    if (numeroNfse != "")
                    {
                        // Notes are recorded under lotes/{cnpj}/ with the NFS-e number as the
                        // file's only line; BuscaNFporRPS later reads the same name when building
                        // a substitution. DentroDaPasta rejects a CPF/CNPJ value that resolves
                        // outside lotes, for example one containing ../.
                        string path = "lotes/" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "/";
                        if (DentroDaPasta("lotes", path))
                        {
                            if (!Directory.Exists(path))
                            {
                                Directory.CreateDirectory(path);
                            }
                            // The RPS key for the file name comes from the reply's first
                            // IdentificacaoRps, taken by child position: the first child as numero
                            // and the second as serie, for example cnpj.15.A. The name therefore
                            // depends on the element order the service returns.
                            XmlNodeList id = docR.GetElementsByTagName("IdentificacaoRps", "*");

                            if (id.Count > 0)
                            {
                                string file = path + "/" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + id[0].ChildNodes[0].InnerText + "." + id[0].ChildNodes[1].InnerText;
                                // The file itself is checked against its folder as well, because
                                // the numero and serie come from the service's reply and could
                                // carry path characters.
                                if (DentroDaPasta(path, file))
                                {
                                    // StreamWriter overwrites an existing file, so repeating a
                                    // query replaces the stored number with the latest one instead
                                    // of appending.
                                    StreamWriter swnfe = new StreamWriter(file);
                                    swnfe.WriteLine(numeroNfse);
                                    swnfe.Close();
                                }
                                else
                                {
                                    nfsecomum.Log.WriteLine("ERRO: arquivo " + file + " fora da pasta " + path + "!");
                                }
                            }
                        }
                        else
                        {
                            nfsecomum.Log.WriteLine("ERRO: pasta " + path + " fora da pasta lotes!");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Only the message goes to the log, but the reply's Mensagem receives the full
                // exception text from ToString, stack trace included.
                nfsecomum.Log.WriteLine("ERRO: " + ex.Message);
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.ToString() + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
        }

        //ConsultarNfseRpsEnvio
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // Queries the NFS-e issued for one RPS. The request is converted, validated and posted
            // without signing. A reply containing CompNfse is reshaped by MontaCompNfse and its
            // number stored under lotes; anything else is rebuilt as a message list. No try block
            // wraps the reply handling, so a malformed reply throws to the caller, including to
            // BeltaroConsultarLoteRps when it delegates here.
            nfsecomum.Log.WriteLine("plugin_camacari BeltaroConsultarNfseRps "+VERSAO);
            // Only the prestador identity and the RPS key are carried over; the credentials on the
            // generic request are not part of the service request.
            nfse_camacari.ConsultarNfseRpsEnvio rpsConsultar = ConverteConsultarNfseRpsEnvio(envio);

            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_camacari.ConsultarNfseRpsEnvio));
            serializer.Serialize(stream, rpsConsultar);            

            stream.Seek(0, SeekOrigin.Begin);

            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string input = System.Text.Encoding.UTF8.GetString(bytes);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + input);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(input);

            //valida schema
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_camacari.xsd", doc);

            proxy_camacari.NfseWSService svc = new proxy_camacari.NfseWSService();
            svc.Url = url;

            if (url.StartsWith("https"))
            {
                svc.ClientCertificates.Add(certificado);
            }

            // The RPS query goes through the same proxy and header as every other operation; only
            // the operation name and payload differ.
            string respRPS = svc.ConsultarNfsePorRps(CABECALHO, input);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respRPS);

            // Success is detected by substring, so it matches a CompNfse start tag with or without
            // attributes.
            if (respRPS.Contains("<CompNfse"))
            {
                string numeroNfse = "";
                // This reply begins with an XML declaration. BeltaroConsultarLoteRps still treats
                // it as plain text and renames the root element inside it.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + Funcoes.FunGenericas.MontaCompNfse(respRPS, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, ref numeroNfse) + "</ConsultarNfseRpsResposta>";
                if (numeroNfse != "")
                {
                    // Here the file name uses the RPS key from the request rather than the reply,
                    // and both the folder and the file are checked against their parents before
                    // the folder is created.
                    string path = "lotes/" + envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "/";
                    string file = path + "/" + envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
                    if (DentroDaPasta("lotes", path) && DentroDaPasta(path, file))
                    {
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        StreamWriter swnfe = new StreamWriter(file);
                        swnfe.WriteLine(numeroNfse);
                        swnfe.Close();
                    }
                    else
                    {
                        nfsecomum.Log.WriteLine("ERRO: arquivo " + file + " fora da pasta lotes!");
                    }
                }
            }
            else
            {
                // An error reply is parsed with external resolution disabled, like every other
                // reply in this class.
                XmlDocument docR = new XmlDocument();
                docR.XmlResolver = null;
                docR.LoadXml(respRPS);
                XmlNodeList listaMensagems = docR.GetElementsByTagName("MensagemRetorno", "*");
                resposta = "";
                // Same positional rebuild as in the lot query: child 0 becomes Codigo, child 1
                // Mensagem, and a non-empty child 2 Correcao.
                foreach (XmlNode mr in listaMensagems)
                {
                    resposta += "<MensagemRetorno><Codigo>" + mr.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + mr.ChildNodes.Item(1).InnerText + "</Mensagem>";
                    if (mr.ChildNodes.Item(2) != null && mr.ChildNodes.Item(2).InnerText != "")
                    {
                        resposta += "<Correcao>" + mr.ChildNodes.Item(2).InnerText + "</Correcao>";
                    }
                    resposta += "</MensagemRetorno>";
                }
                // A reply with neither CompNfse nor MensagemRetorno still yields one E99 message,
                // so the caller receives a non-empty list.
                if (resposta == "")
                {
                    resposta = "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Mensagem não retornada pela prefeitura</Mensagem></MensagemRetorno>";
                }
                // The error list is wrapped in a ConsultarNfseRpsResposta without a Situacao;
                // BeltaroConsultarLoteRps adds one when it reuses this text.
                resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + resposta + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }

        //ConsultarNfseFaixaEnvio
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // Queries issued notes by a number range. The request is converted, validated and
            // posted unsigned. The reply becomes either a ListaNfse or a message list, with parse
            // failures caught and turned into an E99 message.
            nfsecomum.Log.WriteLine("plugin_camacari BeltaroConsultarNfse "+VERSAO);
            // The range bounds are normalized by retornaNumeroNfse during conversion; the page
            // number is passed through unchanged.
            nfse_camacari.ConsultarNfseFaixaEnvio rpsConsultar = ConverteConsultarNfseEnvio(envio);

            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_camacari.ConsultarNfseFaixaEnvio));
            serializer.Serialize(stream, rpsConsultar);

            stream.Seek(0, SeekOrigin.Begin);

            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string input = System.Text.Encoding.UTF8.GetString(bytes);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + input);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(input);

            //valida schema
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_camacari.xsd", doc);
        
            proxy_camacari.NfseWSService svc = new proxy_camacari.NfseWSService();
            svc.Url = url;

            if (url.StartsWith("https"))
            {
                svc.ClientCertificates.Add(certificado);
            }

            // The reply is logged before the try below, so a service call failure is not caught
            // here and reaches the caller.
            string respRPS = svc.ConsultarNfsePorFaixa(CABECALHO, input);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respRPS);

            try
            {
            XmlDocument docR = new XmlDocument();
            docR.XmlResolver = null;
            XmlNodeList listaNFe = null;

            docR.LoadXml(respRPS);

            // Success is judged by the presence of any Numero element in any namespace. The notes
            // are then built by the MontaCompNfse overload that returns no number, so this query
            // writes nothing under lotes.
            listaNFe = docR.GetElementsByTagName("Numero", "*");

            if (listaNFe != null && listaNFe.Count > 0)
            {
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" + Funcoes.FunGenericas.MontaCompNfse(respRPS, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item) + "</ListaNfse></ConsultarNfseFaixaResposta>";
            }
            else
            {
                // Error replies keep only Codigo and Mensagem of each message, taken by child
                // position; Correcao is dropped here, unlike the other two queries.
                XmlNodeList listaMensagems = docR.GetElementsByTagName("MensagemRetorno", "*");
                respRPS = "";
                foreach (XmlNode mr in listaMensagems)
                {
                    respRPS += "<MensagemRetorno><Codigo>" + mr.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + mr.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
                }
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + respRPS + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
            }
            catch (Exception ex)
            {
                // Only ex.Message goes into this reply, whereas the lot query inserts the whole
                // exception text.
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
        }

        //CancelarNfseEnvio
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
             // Cancellation is not offered: the method logs and returns the shared not-implemented
             // reply. ConverteCancelarNfseEnvio and ConverteCancelarNfseResposta below are not
             // called from here.
             nfsecomum.Log.WriteLine("plugin_camacari BeltaroCancelarNfse "+VERSAO);
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("CancelarNfse");

        }

        //ConsultarLoteRpsEnvio
        private string ConsultarSituacaoLoteRps (BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            // Private helper that returns the shared not-implemented reply for a lot-status query
            // without contacting the service.
            return nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarSituacaoLoteRps");                
        }

    
        //ConverteGerarNfseEnvio
        public nfse_camacari.GerarNfseEnvio ConverteGerarNfseEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {

            // Builds a GerarNfseEnvio from the first RPS of the lot only; any other RPS in the lot
            // are left out. Both Ids are copied from the source RPS Id rather than built with the
            // IdRps prefix used by the lot converters.
            nfse_camacari.GerarNfseEnvio dest = new nfse_camacari.GerarNfseEnvio();

            dest.Rps = new nfse_camacari.tcDeclaracaoPrestacaoServico();
            dest.Rps.InfDeclaracaoPrestacaoServico = new nfse_camacari.tcInfDeclaracaoPrestacaoServico();
            nfse_camacari.tcInfDeclaracaoPrestacaoServico InfRPSD = dest.Rps.InfDeclaracaoPrestacaoServico;
            InfRPSD.Rps = new nfse_camacari.tcInfRps();
            nfse_camacari.tcInfRps InfRPSD_Rps = InfRPSD.Rps;

            tcInfRps InfRPSO_Rps = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;
            tcInfDeclaracaoPrestacaoServico InfRPSO = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

            InfRPSD.Servico = new nfse_camacari.tcDadosServico();

            InfRPSD.Id = InfRPSO_Rps.Id;
            InfRPSD.Competencia = InfRPSO.Competencia;

            nfse_camacari.tcDadosServico InfRPSD_Servico = InfRPSD.Servico;
            tcDadosServico InfRPSO_Servico = InfRPSO.Servico;

            InfRPSD_Rps.Id = InfRPSO_Rps.Id;

            InfRPSD_Rps.IdentificacaoRps = new nfse_camacari.tcIdentificacaoRps();
            InfRPSD_Rps.IdentificacaoRps.Numero = InfRPSO_Rps.IdentificacaoRps.Numero;
            InfRPSD_Rps.IdentificacaoRps.Serie = InfRPSO_Rps.IdentificacaoRps.Serie;
            InfRPSD_Rps.IdentificacaoRps.Tipo = InfRPSO_Rps.IdentificacaoRps.Tipo;
            InfRPSD_Rps.DataEmissao = InfRPSO_Rps.DataEmissao;

            InfRPSD_Servico.ExigibilidadeISS = InfRPSO_Servico.ExigibilidadeISS;
            // MunicipioIncidencia is written only for ExigibilidadeISS 1, 6 or 7, and then takes
            // the service's CodigoMunicipio. For other values the Specified flag stays false and
            // XmlSerializer omits the element.
            InfRPSD_Servico.MunicipioIncidenciaSpecified = false;
            if (InfRPSO_Servico.ExigibilidadeISS == 1
            || InfRPSO_Servico.ExigibilidadeISS == 6
            || InfRPSO_Servico.ExigibilidadeISS == 7)
            {
                InfRPSD_Servico.MunicipioIncidenciaSpecified = true;
                InfRPSD_Servico.MunicipioIncidencia = InfRPSO_Servico.CodigoMunicipio;
            }
            // RegimeEspecialTributacao keeps the source's Specified flag, so it is omitted
            // whenever the source omitted it.
            InfRPSD.RegimeEspecialTributacaoSpecified = InfRPSO.RegimeEspecialTributacaoSpecified;
            InfRPSD.RegimeEspecialTributacao = InfRPSO.RegimeEspecialTributacao;
            InfRPSD.OptanteSimplesNacional = InfRPSO.OptanteSimplesNacional;
            InfRPSD.IncentivoFiscal = InfRPSO.IncentivoFiscal;


            InfRPSD_Rps.Status = InfRPSO_Rps.Status;

            // A replaced RPS is copied with its numero, serie and tipo. When absent, the
            // destination stays null and the element is not serialized.
            if (InfRPSO_Rps.RpsSubstituido != null)
            {
                InfRPSD_Rps.RpsSubstituido = new nfse_camacari.tcIdentificacaoRps();
                InfRPSD_Rps.RpsSubstituido.Numero = InfRPSO_Rps.RpsSubstituido.Numero;
                InfRPSD_Rps.RpsSubstituido.Serie = InfRPSO_Rps.RpsSubstituido.Serie;
                InfRPSD_Rps.RpsSubstituido.Tipo = InfRPSO_Rps.RpsSubstituido.Tipo;
            }

            InfRPSD_Servico.Valores = new nfse_camacari.tcValoresDeclaracaoServico();
            nfse_camacari.tcValoresDeclaracaoServico InfRPSSDV = InfRPSD_Servico.Valores;
            tcValoresDeclaracaoServico InfRPSSOV = InfRPSO_Servico.Valores;

            // Each value is copied together with its Specified flag, because XmlSerializer writes
            // an optional value only when the flag is true; copying the value alone would drop it
            // from the XML.
            InfRPSSDV.ValorServicos = InfRPSSOV.ValorServicos;
            InfRPSSDV.ValorDeducoes = InfRPSSOV.ValorDeducoes;
            InfRPSSDV.ValorDeducoesSpecified = InfRPSSOV.ValorDeducoesSpecified;
            InfRPSSDV.ValorPis = InfRPSSOV.ValorPis;
            InfRPSSDV.ValorPisSpecified = InfRPSSOV.ValorPisSpecified;
            InfRPSSDV.ValorCofins = InfRPSSOV.ValorCofins;
            InfRPSSDV.ValorCofinsSpecified = InfRPSSOV.ValorCofinsSpecified;
            InfRPSSDV.ValorInss = InfRPSSOV.ValorInss;
            InfRPSSDV.ValorInssSpecified = InfRPSSOV.ValorInssSpecified;
            InfRPSSDV.ValorIr = InfRPSSOV.ValorIr;
            InfRPSSDV.ValorIrSpecified = InfRPSSOV.ValorIrSpecified;
            InfRPSSDV.ValorCsll = InfRPSSOV.ValorCsll;
            InfRPSSDV.ValorCsllSpecified = InfRPSSOV.ValorCsllSpecified;
            InfRPSSDV.ValorIss = InfRPSSOV.ValorIss;
            InfRPSSDV.ValorIssSpecified = InfRPSSOV.ValorIssSpecified;
            InfRPSSDV.OutrasRetencoes = InfRPSSOV.OutrasRetencoes;
            InfRPSSDV.OutrasRetencoesSpecified = InfRPSSOV.OutrasRetencoesSpecified;
            // IssRetido is copied onto the service block, but ResponsavelRetencao is not copied by
            // this converter, while both lot converters do copy it.
            InfRPSD_Servico.IssRetido = InfRPSO_Servico.IssRetido;
            InfRPSSDV.DescontoCondicionado = InfRPSSOV.DescontoCondicionado;
            InfRPSSDV.DescontoCondicionadoSpecified = InfRPSSOV.DescontoCondicionadoSpecified;
            InfRPSSDV.DescontoIncondicionado = InfRPSSOV.DescontoIncondicionado;
            InfRPSSDV.DescontoIncondicionadoSpecified = InfRPSSOV.DescontoIncondicionadoSpecified;
            InfRPSSDV.Aliquota = InfRPSSOV.Aliquota;
            InfRPSSDV.AliquotaSpecified = InfRPSSOV.AliquotaSpecified;

            InfRPSD_Servico.ItemListaServico = InfRPSO_Servico.ItemListaServico;
            InfRPSD_Servico.CodigoCnaeSpecified = InfRPSO_Servico.CodigoCnaeSpecified;
            InfRPSD_Servico.CodigoCnae = InfRPSO_Servico.CodigoCnae;

            InfRPSD_Servico.CodigoTributacaoMunicipio = InfRPSO_Servico.CodigoTributacaoMunicipio;
            InfRPSD_Servico.Discriminacao = InfRPSO_Servico.Discriminacao;
            InfRPSD_Servico.CodigoMunicipio = InfRPSO_Servico.CodigoMunicipio;

            InfRPSD.Prestador = new nfse_camacari.tcIdentificacaoPrestador();
            InfRPSD.Prestador.CpfCnpj = new nfse_camacari.tcCpfCnpj();
            // The enum mapping sends Cpf to Cpf and every other source choice to Cnpj.
            InfRPSD.Prestador.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
            InfRPSD.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
            InfRPSD.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;

            // Tomador and each of its parts are created only when the source has them, so absent
            // blocks stay null and are not serialized.
            if (InfRPSO.Tomador != null)
            {
                InfRPSD.Tomador = new nfse_camacari.tcDadosTomador();
                nfse_camacari.tcDadosTomador InfRPSDT = InfRPSD.Tomador;
                tcDadosTomador InfRPSOT = InfRPSO.Tomador;

                if (InfRPSOT.IdentificacaoTomador != null)
                {
                    InfRPSDT.IdentificacaoTomador = new nfse_camacari.tcIdentificacaoTomador();
                    if (InfRPSOT.IdentificacaoTomador.CpfCnpj != null)
                    {
                        InfRPSDT.IdentificacaoTomador.CpfCnpj = new nfse_camacari.tcCpfCnpj();
                        InfRPSDT.IdentificacaoTomador.CpfCnpj.ItemElementName = InfRPSOT.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
                        InfRPSDT.IdentificacaoTomador.CpfCnpj.Item = InfRPSOT.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    InfRPSDT.IdentificacaoTomador.InscricaoMunicipal = InfRPSOT.IdentificacaoTomador.InscricaoMunicipal;
                }
                InfRPSDT.RazaoSocial = InfRPSOT.RazaoSocial;
                if (InfRPSOT.Endereco != null)
                {
                    InfRPSDT.Endereco = new nfse_camacari.tcEndereco();
                    InfRPSDT.Endereco.Endereco = InfRPSOT.Endereco.Endereco;
                    InfRPSDT.Endereco.Numero = InfRPSOT.Endereco.Numero;
                    InfRPSDT.Endereco.Complemento = InfRPSOT.Endereco.Complemento;
                    InfRPSDT.Endereco.Bairro = InfRPSOT.Endereco.Bairro;
                    InfRPSDT.Endereco.CodigoMunicipioSpecified = InfRPSOT.Endereco.CodigoMunicipioSpecified;
                    InfRPSDT.Endereco.CodigoMunicipio = InfRPSOT.Endereco.CodigoMunicipio;
                    InfRPSDT.Endereco.Uf = InfRPSOT.Endereco.Uf;
                    InfRPSDT.Endereco.Cep = InfRPSOT.Endereco.Cep;
                }
                if (InfRPSOT.Contato != null)
                {
                    InfRPSDT.Contato = new nfse_camacari.tcContato();
                    InfRPSDT.Contato.Telefone = InfRPSOT.Contato.Telefone;
                    InfRPSDT.Contato.Email = InfRPSOT.Contato.Email;
                }
            }
            
            return dest;
        }
        //ConverteEnviarLoteRpsEnvio
        public nfse_camacari.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {

            // Maps the whole lot to the service's EnviarLoteRpsEnvio, one destination RPS per
            // source RPS, in the same order. The lot keeps the caller's versao, unlike the
            // synchronous converter, which writes 2.01.
            nfse_camacari.EnviarLoteRpsEnvio dest = new nfse_camacari.EnviarLoteRpsEnvio();
            dest.LoteRps = new nfse_camacari.tcLoteRps();
            // Signature Ids are built here: lot 25 becomes IdLote25, and RPS 10 serie A becomes
            // IdRps10A. BeltaroEnviarLoteRps signs these elements by their Id attribute, so two
            // RPS with the same numero and serie in one lot would share an Id.
            dest.LoteRps.Id = "IdLote" + orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_camacari.tcCpfCnpj();
            dest.LoteRps.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            // The destination array is sized from QuantidadeRps, not from the source list. A count
            // larger than the source ListaRps throws IndexOutOfRangeException when reading it; a
            // smaller count sends only the first entries.
            dest.LoteRps.ListaRps = new nfse_camacari.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_camacari.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_camacari.tcInfDeclaracaoPrestacaoServico();
                nfse_camacari.tcInfDeclaracaoPrestacaoServico InfRPSD = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                tcInfDeclaracaoPrestacaoServico InfRPSO = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                InfRPSD.Rps = new nfse_camacari.tcInfRps();
                nfse_camacari.tcInfRps InfRPSD_Rps = InfRPSD.Rps;
                tcInfRps InfRPSO_Rps = InfRPSO.Rps;
                InfRPSD.Competencia = InfRPSO.Competencia;
                InfRPSD.Servico = new nfse_camacari.tcDadosServico();
                InfRPSD.Id = "IdRps" + InfRPSO_Rps.IdentificacaoRps.Numero + InfRPSO_Rps.IdentificacaoRps.Serie;
                nfse_camacari.tcDadosServico InfRPSD_Servico = InfRPSD.Servico;
                tcDadosServico InfRPSO_Servico = InfRPSO.Servico;
                InfRPSD_Rps.IdentificacaoRps = new nfse_camacari.tcIdentificacaoRps();
                InfRPSD_Rps.IdentificacaoRps.Numero = InfRPSO_Rps.IdentificacaoRps.Numero;
                InfRPSD_Rps.IdentificacaoRps.Serie = InfRPSO_Rps.IdentificacaoRps.Serie;
                InfRPSD_Rps.IdentificacaoRps.Tipo = InfRPSO_Rps.IdentificacaoRps.Tipo;
                InfRPSD_Rps.DataEmissao = InfRPSO_Rps.DataEmissao;
                InfRPSD_Rps.Status = InfRPSO_Rps.Status;
                nfsecomum.Log.WriteLine("aki");
                // A replaced RPS is copied into the lot as well; BeltaroEnviarLoteRps sends a lot
                // this way only when the first RPS replaces nothing.
                if (InfRPSO_Rps.RpsSubstituido != null)
                {
                    InfRPSD_Rps.RpsSubstituido = new nfse_camacari.tcIdentificacaoRps();
                    InfRPSD_Rps.RpsSubstituido.Numero = InfRPSO_Rps.RpsSubstituido.Numero;
                    InfRPSD_Rps.RpsSubstituido.Serie = InfRPSO_Rps.RpsSubstituido.Serie;
                    InfRPSD_Rps.RpsSubstituido.Tipo = InfRPSO_Rps.RpsSubstituido.Tipo;
                }
                nfsecomum.Log.WriteLine("aki2");
                InfRPSD.RegimeEspecialTributacaoSpecified = InfRPSO.RegimeEspecialTributacaoSpecified;
                InfRPSD.RegimeEspecialTributacao = InfRPSO.RegimeEspecialTributacao;
                InfRPSD.OptanteSimplesNacional = InfRPSO.OptanteSimplesNacional;
                InfRPSD.IncentivoFiscal = InfRPSO.IncentivoFiscal;

                // Values are copied with their Specified flags for the same reason as in
                // ConverteGerarNfseEnvio: a false flag makes the serializer leave the element out.
                InfRPSD_Servico.Valores = new nfse_camacari.tcValoresDeclaracaoServico();
                nfse_camacari.tcValoresDeclaracaoServico InfRPSSDV = InfRPSD_Servico.Valores;
                tcValoresDeclaracaoServico InfRPSSOV = InfRPSO_Servico.Valores;

                InfRPSSDV.ValorServicos = InfRPSSOV.ValorServicos;
                InfRPSSDV.ValorDeducoes = InfRPSSOV.ValorDeducoes;
                InfRPSSDV.ValorDeducoesSpecified = InfRPSSOV.ValorDeducoesSpecified;
                InfRPSSDV.ValorPis = InfRPSSOV.ValorPis;
                InfRPSSDV.ValorPisSpecified = InfRPSSOV.ValorPisSpecified;
                InfRPSSDV.ValorCofins = InfRPSSOV.ValorCofins;
                InfRPSSDV.ValorCofinsSpecified = InfRPSSOV.ValorCofinsSpecified;
                InfRPSSDV.ValorInss = InfRPSSOV.ValorInss;

                InfRPSSDV.ValorInssSpecified = InfRPSSOV.ValorInssSpecified;
                InfRPSSDV.ValorIr = InfRPSSOV.ValorIr;
                InfRPSSDV.ValorIrSpecified = InfRPSSOV.ValorIrSpecified;
                InfRPSSDV.ValorCsll = InfRPSSOV.ValorCsll;
                InfRPSSDV.ValorCsllSpecified = InfRPSSOV.ValorCsllSpecified;
                InfRPSSDV.OutrasRetencoes = InfRPSSOV.OutrasRetencoes;
                InfRPSSDV.OutrasRetencoesSpecified = InfRPSSOV.OutrasRetencoesSpecified;
                InfRPSSDV.ValorIss = InfRPSSOV.ValorIss;
                InfRPSSDV.ValorIssSpecified = InfRPSSOV.ValorIssSpecified;
                InfRPSSDV.Aliquota = InfRPSSOV.Aliquota;
                InfRPSSDV.AliquotaSpecified = InfRPSSOV.AliquotaSpecified;
                InfRPSSDV.DescontoIncondicionado = InfRPSSOV.DescontoIncondicionado;
                InfRPSSDV.DescontoIncondicionadoSpecified = InfRPSSOV.DescontoIncondicionadoSpecified;
                InfRPSSDV.DescontoCondicionado = InfRPSSOV.DescontoCondicionado;
                InfRPSSDV.DescontoCondicionadoSpecified = InfRPSSOV.DescontoCondicionadoSpecified;

                // Unlike ConverteGerarNfseEnvio, ResponsavelRetencao, CodigoPais and
                // NumeroProcesso are copied here.
                InfRPSD_Servico.IssRetido = InfRPSO_Servico.IssRetido;
                InfRPSD_Servico.ResponsavelRetencao = InfRPSO_Servico.ResponsavelRetencao;
                InfRPSD_Servico.ItemListaServico = InfRPSO_Servico.ItemListaServico;
                InfRPSD_Servico.CodigoCnaeSpecified = InfRPSO_Servico.CodigoCnaeSpecified;
                InfRPSD_Servico.CodigoCnae = InfRPSO_Servico.CodigoCnae;
                InfRPSD_Servico.CodigoTributacaoMunicipio = InfRPSO_Servico.CodigoTributacaoMunicipio;
                InfRPSD_Servico.Discriminacao = InfRPSO_Servico.Discriminacao;
                InfRPSD_Servico.CodigoMunicipio = InfRPSO_Servico.CodigoMunicipio;
                InfRPSD_Servico.CodigoPais = InfRPSO_Servico.CodigoPais;
                InfRPSD_Servico.ExigibilidadeISS = InfRPSO_Servico.ExigibilidadeISS;
                InfRPSD_Servico.MunicipioIncidenciaSpecified = false;
                // MunicipioIncidencia is written only for ExigibilidadeISS 1, 6 or 7, using the
                // service's CodigoMunicipio; for any other value it is left out.
                if (InfRPSO_Servico.ExigibilidadeISS == 1
                || InfRPSO_Servico.ExigibilidadeISS == 6
                || InfRPSO_Servico.ExigibilidadeISS == 7)
                {
                    InfRPSD_Servico.MunicipioIncidenciaSpecified = true;
                    InfRPSD_Servico.MunicipioIncidencia = InfRPSO_Servico.CodigoMunicipio;
                }
                InfRPSD_Servico.NumeroProcesso = InfRPSO_Servico.NumeroProcesso;

                // The prestador comes from each RPS, not from the lot header, so every RPS carries
                // its own CPF/CNPJ and municipal registration.
                InfRPSD.Prestador = new nfse_camacari.tcIdentificacaoPrestador();
                InfRPSD.Prestador.CpfCnpj = new nfse_camacari.tcCpfCnpj();
                InfRPSD.Prestador.CpfCnpj.ItemElementName = InfRPSO.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
                InfRPSD.Prestador.CpfCnpj.Item = InfRPSO.Prestador.CpfCnpj.Item;
                InfRPSD.Prestador.InscricaoMunicipal = InfRPSO.Prestador.InscricaoMunicipal;

                // When the source has no Tomador, the destination stays null, and InfRPSDT and
                // InfRPSOT become new empty objects attached to nothing. The copy code below can
                // then run without null checks, and its writes are discarded.
                InfRPSD.Tomador = InfRPSO.Tomador == null ? null : new nfse_camacari.tcDadosTomador();
                nfse_camacari.tcDadosTomador InfRPSDT = InfRPSD.Tomador ?? new nfse_camacari.tcDadosTomador();
                tcDadosTomador InfRPSOT = InfRPSO.Tomador ?? new tcDadosTomador();
                if (InfRPSOT.IdentificacaoTomador != null)
                {
                    InfRPSDT.IdentificacaoTomador = new nfse_camacari.tcIdentificacaoTomador();
                    if (InfRPSOT.IdentificacaoTomador.CpfCnpj != null)
                    {
                        InfRPSDT.IdentificacaoTomador.CpfCnpj = new nfse_camacari.tcCpfCnpj();
                        InfRPSDT.IdentificacaoTomador.CpfCnpj.ItemElementName = InfRPSOT.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
                        InfRPSDT.IdentificacaoTomador.CpfCnpj.Item = InfRPSOT.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    InfRPSDT.IdentificacaoTomador.InscricaoMunicipal = InfRPSOT.IdentificacaoTomador.InscricaoMunicipal;
                }

                InfRPSDT.RazaoSocial = InfRPSOT.RazaoSocial;

                // For ExigibilidadeISS 4, the service's country may be overridden from
                // ComplementoServicos at the same index. That array must then have an entry for
                // each such RPS, or the index throws.
                if (InfRPSO_Servico.ExigibilidadeISS == 4)
                {
                    if (orig.ComplementoServicos[i].Servico.CodigoPais != null) InfRPSD_Servico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                }

                if (InfRPSOT.Endereco != null)
                {
                    InfRPSDT.Endereco = new nfse_camacari.tcEndereco();
                    InfRPSDT.Endereco.Endereco = InfRPSOT.Endereco.Endereco;
                    InfRPSDT.Endereco.Numero = InfRPSOT.Endereco.Numero;
                    InfRPSDT.Endereco.Complemento = InfRPSOT.Endereco.Complemento;
                    InfRPSDT.Endereco.Bairro = InfRPSOT.Endereco.Bairro;
                    InfRPSDT.Endereco.CodigoMunicipioSpecified = InfRPSOT.Endereco.CodigoMunicipioSpecified;
                    InfRPSDT.Endereco.CodigoMunicipio = InfRPSOT.Endereco.CodigoMunicipio;
                    InfRPSDT.Endereco.Uf = InfRPSOT.Endereco.Uf;
                    nfsecomum.Log.WriteLine("JJ1: " + InfRPSOT.Endereco.CodigoPais.ToString());
                    // The tomador's country code is numeric in the source and text in the service
                    // model. A nonzero code is copied as its decimal text, and zero is replaced by
                    // the fixed 1058.
                    if (InfRPSOT.Endereco.CodigoPais.ToString() != "0" && InfRPSOT.Endereco.CodigoPais != 0)
                    {
                        nfsecomum.Log.WriteLine("JJJ1");
                        InfRPSDT.Endereco.CodigoPais = InfRPSOT.Endereco.CodigoPais.ToString();
                    }
                    else
                    {
                        nfsecomum.Log.WriteLine("JJJ2");
                        InfRPSDT.Endereco.CodigoPais = "1058";
                    }
                    nfsecomum.Log.WriteLine("JJ2: " + InfRPSDT.Endereco.CodigoPais);
                    InfRPSDT.Endereco.Cep = InfRPSOT.Endereco.Cep;

                }
                // Contact data is copied only when present, so an RPS without one sends no Contato
                // element.
                if (InfRPSOT.Contato != null)
                {
                    InfRPSDT.Contato = new nfse_camacari.tcContato();
                    InfRPSDT.Contato.Telefone = InfRPSOT.Contato.Telefone;
                    InfRPSDT.Contato.Email = InfRPSOT.Contato.Email;
                }
                // Intermediario is cleared for every RPS, so no intermediary data reaches the
                // service from this converter.
                InfRPSD.Intermediario = null;
            }
            return dest;
        }

        //ConverteEnviarLoteRpsSincronoEnvio
        public nfse_camacari.EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsSincronoEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {

            // Builds the synchronous-lot request. It differs from ConverteEnviarLoteRpsEnvio in
            // writing versao 2.01, clearing RpsSubstituido, attaching Tomador only when present
            // and copying the tomador's country code without a default.
            // BeltaroEnviarLoteRpsSincrono does not call it.
            nfse_camacari.EnviarLoteRpsSincronoEnvio dest = new nfse_camacari.EnviarLoteRpsSincronoEnvio();
            dest.LoteRps = new nfse_camacari.tcLoteRps();
            dest.LoteRps.Id = "IdLote" + orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.versao = "2.01";
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_camacari.tcCpfCnpj();
            dest.LoteRps.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            dest.LoteRps.ListaRps = new nfse_camacari.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_camacari.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_camacari.tcInfDeclaracaoPrestacaoServico();
                nfse_camacari.tcInfDeclaracaoPrestacaoServico InfRPSD = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                tcInfDeclaracaoPrestacaoServico InfRPSO = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                InfRPSD.Rps = new nfse_camacari.tcInfRps();
                nfse_camacari.tcInfRps InfRPSD_Rps = InfRPSD.Rps;
                tcInfRps InfRPSO_Rps = InfRPSO.Rps;

                // Same Id scheme as the asynchronous lot, IdRps followed by numero and serie, so
                // both request kinds can be signed the same way.
                InfRPSD.Id = "IdRps" + InfRPSO_Rps.IdentificacaoRps.Numero + InfRPSO_Rps.IdentificacaoRps.Serie;

                InfRPSD.Competencia = InfRPSO.Competencia;
                InfRPSD.Servico = new nfse_camacari.tcDadosServico();
                nfse_camacari.tcDadosServico InfRPSD_Servico = InfRPSD.Servico;
                tcDadosServico InfRPSO_Servico = InfRPSO.Servico;

                InfRPSD_Rps.IdentificacaoRps = new nfse_camacari.tcIdentificacaoRps();
                InfRPSD_Rps.IdentificacaoRps.Numero = InfRPSO_Rps.IdentificacaoRps.Numero;
                InfRPSD_Rps.IdentificacaoRps.Serie = InfRPSO_Rps.IdentificacaoRps.Serie;
                InfRPSD_Rps.IdentificacaoRps.Tipo = InfRPSO_Rps.IdentificacaoRps.Tipo;
                InfRPSD_Rps.DataEmissao = InfRPSO_Rps.DataEmissao;
                InfRPSD_Rps.Status = InfRPSO_Rps.Status;
                // RpsSubstituido is cleared even when the source names one, so this request never
                // describes a substitution.
                InfRPSD_Rps.RpsSubstituido = null;
                InfRPSD.RegimeEspecialTributacaoSpecified = InfRPSO.RegimeEspecialTributacaoSpecified;
                InfRPSD.RegimeEspecialTributacao = InfRPSO.RegimeEspecialTributacao;
                InfRPSD.OptanteSimplesNacional = InfRPSO.OptanteSimplesNacional;
                InfRPSD.IncentivoFiscal = InfRPSO.IncentivoFiscal;

                InfRPSD_Servico.Valores = new nfse_camacari.tcValoresDeclaracaoServico();
                nfse_camacari.tcValoresDeclaracaoServico InfRPSSDV = InfRPSD_Servico.Valores;
                tcValoresDeclaracaoServico InfRPSSOV = InfRPSO_Servico.Valores;

                InfRPSSDV.ValorServicos = InfRPSSOV.ValorServicos;
                InfRPSSDV.ValorDeducoes = InfRPSSOV.ValorDeducoes;
                InfRPSSDV.ValorDeducoesSpecified = InfRPSSOV.ValorDeducoesSpecified;
                InfRPSSDV.ValorPis = InfRPSSOV.ValorPis;
                InfRPSSDV.ValorPisSpecified = InfRPSSOV.ValorPisSpecified;
                InfRPSSDV.ValorCofins = InfRPSSOV.ValorCofins;
                InfRPSSDV.ValorCofinsSpecified = InfRPSSOV.ValorCofinsSpecified;
                InfRPSSDV.ValorInss = InfRPSSOV.ValorInss;
                InfRPSSDV.ValorInssSpecified = InfRPSSOV.ValorInssSpecified;
                InfRPSSDV.ValorIr = InfRPSSOV.ValorIr;
                InfRPSSDV.ValorIrSpecified = InfRPSSOV.ValorIrSpecified;
                InfRPSSDV.ValorCsll = InfRPSSOV.ValorCsll;
                InfRPSSDV.ValorCsllSpecified = InfRPSSOV.ValorCsllSpecified;
                InfRPSSDV.OutrasRetencoes = InfRPSSOV.OutrasRetencoes;
                InfRPSSDV.OutrasRetencoesSpecified = InfRPSSOV.OutrasRetencoesSpecified;
                InfRPSSDV.ValorIss = InfRPSSOV.ValorIss;
                InfRPSSDV.ValorIssSpecified = InfRPSSOV.ValorIssSpecified;
                InfRPSSDV.Aliquota = InfRPSSOV.Aliquota;
                InfRPSSDV.AliquotaSpecified = InfRPSSOV.AliquotaSpecified;
                InfRPSSDV.DescontoIncondicionado = InfRPSSOV.DescontoIncondicionado;
                InfRPSSDV.DescontoIncondicionadoSpecified = InfRPSSOV.DescontoIncondicionadoSpecified;
                InfRPSSDV.DescontoCondicionado = InfRPSSOV.DescontoCondicionado;
                InfRPSSDV.DescontoCondicionadoSpecified = InfRPSSOV.DescontoCondicionadoSpecified;

                InfRPSD_Servico.IssRetido = InfRPSO_Servico.IssRetido;
                InfRPSD_Servico.ResponsavelRetencao = InfRPSO_Servico.ResponsavelRetencao;
                InfRPSD_Servico.ItemListaServico = InfRPSO_Servico.ItemListaServico;
                InfRPSD_Servico.CodigoCnaeSpecified = InfRPSO_Servico.CodigoCnaeSpecified;
                InfRPSD_Servico.CodigoCnae = InfRPSO_Servico.CodigoCnae;
                InfRPSD_Servico.CodigoTributacaoMunicipio = InfRPSO_Servico.CodigoTributacaoMunicipio;
                InfRPSD_Servico.Discriminacao = InfRPSO_Servico.Discriminacao;
                InfRPSD_Servico.CodigoMunicipio = InfRPSO_Servico.CodigoMunicipio;
                InfRPSD_Servico.CodigoPais = InfRPSO_Servico.CodigoPais;
                InfRPSD_Servico.ExigibilidadeISS = InfRPSO_Servico.ExigibilidadeISS;
                InfRPSD_Servico.MunicipioIncidenciaSpecified = false;

                if (InfRPSO_Servico.ExigibilidadeISS == 1
                || InfRPSO_Servico.ExigibilidadeISS == 6
                || InfRPSO_Servico.ExigibilidadeISS == 7)
                {
                    InfRPSD_Servico.MunicipioIncidenciaSpecified = true;
                    InfRPSD_Servico.MunicipioIncidencia = InfRPSO_Servico.CodigoMunicipio;
                }

                InfRPSD_Servico.NumeroProcesso = InfRPSO_Servico.NumeroProcesso;
                InfRPSD.Prestador = new nfse_camacari.tcIdentificacaoPrestador();
                InfRPSD.Prestador.CpfCnpj = new nfse_camacari.tcCpfCnpj();
                InfRPSD.Prestador.CpfCnpj.ItemElementName = InfRPSO.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
                InfRPSD.Prestador.CpfCnpj.Item = InfRPSO.Prestador.CpfCnpj.Item;
                InfRPSD.Prestador.InscricaoMunicipal = InfRPSO.Prestador.InscricaoMunicipal;

                // For ExigibilidadeISS 4, ComplementoServicos[i] must exist, because its country
                // code may replace the one copied from the service.
                if (InfRPSO_Servico.ExigibilidadeISS == 4)
                {   
                    if (orig.ComplementoServicos[i].Servico.CodigoPais != null) InfRPSD_Servico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais; 
                }

                // Tomador is built only when present here, so no scratch objects are needed as in
                // the asynchronous converter.
                if (InfRPSO.Tomador != null)
                {
                    InfRPSD.Tomador = new nfse_camacari.tcDadosTomador();
                    nfse_camacari.tcDadosTomador InfRPSDT = InfRPSD.Tomador;
                    tcDadosTomador InfRPSOT = InfRPSO.Tomador;

                    if (InfRPSOT.IdentificacaoTomador != null)
                    {
                        InfRPSDT.IdentificacaoTomador = new nfse_camacari.tcIdentificacaoTomador();
                        if (InfRPSOT.IdentificacaoTomador.CpfCnpj != null)
                        {
                            InfRPSDT.IdentificacaoTomador.CpfCnpj = new nfse_camacari.tcCpfCnpj();
                            InfRPSDT.IdentificacaoTomador.CpfCnpj.ItemElementName = InfRPSOT.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
                            InfRPSDT.IdentificacaoTomador.CpfCnpj.Item = InfRPSOT.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        InfRPSDT.IdentificacaoTomador.InscricaoMunicipal = InfRPSOT.IdentificacaoTomador.InscricaoMunicipal;
                    }

                    InfRPSDT.RazaoSocial = InfRPSOT.RazaoSocial;
                    if (InfRPSOT.Endereco != null)
                    {
                        InfRPSDT.Endereco = new nfse_camacari.tcEndereco();
                        InfRPSDT.Endereco.Endereco = InfRPSOT.Endereco.Endereco;
                        InfRPSDT.Endereco.Numero = InfRPSOT.Endereco.Numero;
                        InfRPSDT.Endereco.Complemento = InfRPSOT.Endereco.Complemento;
                        InfRPSDT.Endereco.Bairro = InfRPSOT.Endereco.Bairro;
                        InfRPSDT.Endereco.CodigoMunicipioSpecified = InfRPSOT.Endereco.CodigoMunicipioSpecified;
                        InfRPSDT.Endereco.CodigoMunicipio = InfRPSOT.Endereco.CodigoMunicipio;
                        InfRPSDT.Endereco.Uf = InfRPSOT.Endereco.Uf;
                        // The country code is copied as text with no default, so a zero code is
                        // sent as 0.
                        InfRPSDT.Endereco.CodigoPais = InfRPSOT.Endereco.CodigoPais.ToString();
                        InfRPSDT.Endereco.Cep = InfRPSOT.Endereco.Cep;
                    }
                    if (InfRPSOT.Contato != null)
                    {
                        InfRPSDT.Contato = new nfse_camacari.tcContato();
                        InfRPSDT.Contato.Telefone = InfRPSOT.Contato.Telefone;
                        InfRPSDT.Contato.Email = InfRPSOT.Contato.Email;
                    }
                }
                // Intermediario is cleared for every RPS, as in the asynchronous converter.
                InfRPSD.Intermediario = null;

            }
            return dest;
        }

        private nfse_camacari.SubstituirNfseEnvio ConverteSubstituirNfse(BeltaroEnviarLoteRpsEnvio orig)
        {

            // Builds the SubstituicaoNfse request: a cancellation request for the note being
            // replaced, plus the new RPS. The number of the replaced note comes from the lotes
            // file written by an earlier RPS or lot query for the replaced RPS, so such a query
            // must have found the note first.
            nfse_camacari.SubstituirNfseEnvio dest = new nfse_camacari.SubstituirNfseEnvio();

            dest.SubstituicaoNfse = new nfse_camacari.SubstituirNfseEnvioSubstituicaoNfse();

            // Both Ids are built from the lot's CPF/CNPJ, Substituicao_ and Cancelamento_ followed
            // by it, so every substitution by the same prestador carries the same pair of Ids.
            dest.SubstituicaoNfse.Id = "Substituicao_" + orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;

            dest.SubstituicaoNfse.Pedido = new nfse_camacari.tcPedidoCancelamento();
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento = new nfse_camacari.tcInfPedidoCancelamento();
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_camacari.tcIdentificacaoNfse();
            
            // The lookup key is the lot CPF/CNPJ plus the numero and serie of the RPS replaced by
            // the first RPS; the tipo is not part of the file name.
            string numeroOriginalNotaSubstituir = BuscaNFporRPS(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero, orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie);

            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numeroOriginalNotaSubstituir;
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio;
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_camacari.tcCpfCnpj();
            // The CPF/CNPJ kind is inferred from length: 14 characters are sent as Cnpj and any
            // other length as Cpf, whatever the source's own choice field says.
            if (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item.Length == 14)
            {
                dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfse_camacari.ItemChoiceType.Cnpj;
                dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            }
            else 
            {
                dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfse_camacari.ItemChoiceType.Cpf;
                dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            }
           
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            // Cancellation code 1 is set together with its Specified flag, so the serializer
            // writes it.
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = 1;

            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.Id = "Cancelamento_" + orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;            

            dest.SubstituicaoNfse.Rps = new nfse_camacari.tcDeclaracaoPrestacaoServico();
            dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico = new nfse_camacari.tcInfDeclaracaoPrestacaoServico();

            for (int i = 0; i < orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps; i++)
            {
                tcInfRps InfRPSO_Rps = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                tcInfDeclaracaoPrestacaoServico InfRPSO = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                // The RPS Id is rps followed by numero and serie, for example rps10A; it is the Id
                // attribute on the InfDeclaracaoPrestacaoServico element that BeltaroEnviarLoteRps
                // signs.
                string idRPS = InfRPSO_Rps.IdentificacaoRps.Numero + InfRPSO_Rps.IdentificacaoRps.Serie;

                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Id = "rps" + idRPS;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps = new nfse_camacari.tcInfRps();
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new nfse_camacari.tcIdentificacaoRps();
                dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numeroOriginalNotaSubstituir;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = InfRPSO_Rps.IdentificacaoRps.Numero;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = InfRPSO_Rps.IdentificacaoRps.Serie;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = InfRPSO_Rps.IdentificacaoRps.Tipo;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = InfRPSO_Rps.DataEmissao;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.Status = InfRPSO_Rps.Status;

                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Competencia = InfRPSO.Competencia;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = InfRPSO.RegimeEspecialTributacaoSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = InfRPSO.RegimeEspecialTributacao;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = InfRPSO.OptanteSimplesNacional;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.IncentivoFiscal = InfRPSO.IncentivoFiscal;

                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico = new nfse_camacari.tcDadosServico();
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores = new nfse_camacari.tcValoresDeclaracaoServico();
                tcDadosServico InfRPSO_Servico = InfRPSO.Servico;

                tcValoresDeclaracaoServico InfRPSOV = InfRPSO.Servico.Valores;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = InfRPSOV.ValorServicos;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = InfRPSOV.ValorDeducoesSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = InfRPSOV.ValorDeducoes;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = InfRPSOV.ValorPisSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = InfRPSOV.ValorPis;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = InfRPSOV.ValorCofinsSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = InfRPSOV.ValorCofins;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = InfRPSOV.ValorInssSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = InfRPSOV.ValorInss;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = InfRPSOV.ValorIrSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = InfRPSOV.ValorIr;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = InfRPSOV.ValorCsllSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = InfRPSOV.ValorCsll;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = InfRPSOV.OutrasRetencoesSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = InfRPSOV.OutrasRetencoes;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = InfRPSOV.ValorIssSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = InfRPSOV.ValorIss;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = InfRPSOV.AliquotaSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = InfRPSOV.Aliquota;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = InfRPSOV.DescontoIncondicionadoSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = InfRPSOV.DescontoIncondicionado;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = InfRPSOV.DescontoCondicionadoSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = InfRPSOV.DescontoCondicionado;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.IssRetido = InfRPSO_Servico.IssRetido;
                // When IssRetido is 1, ResponsavelRetencao is written, and a 0 is replaced by 1 so
                // that 0 is never sent. For any other IssRetido the element is omitted.
                if (dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.IssRetido == 1)
                {
                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = InfRPSO_Servico.ResponsavelRetencao;
                    if (dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao == 0)
                    {
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = 1;
                    }
                }
                else
                {
                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = false;
                }
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = InfRPSO_Servico.ItemListaServico;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = InfRPSO_Servico.CodigoCnaeSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = InfRPSO_Servico.CodigoCnae;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = InfRPSO_Servico.CodigoTributacaoMunicipio;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Discriminacao = InfRPSO_Servico.Discriminacao;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = InfRPSO_Servico.CodigoMunicipio;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoPais = InfRPSO_Servico.CodigoPais;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = InfRPSO_Servico.ExigibilidadeISS;
                // MunicipioIncidencia takes the service's CodigoMunicipio and is flagged when that
                // code is positive; a zero or negative code falls back to the source's own
                // Specified flag.
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = InfRPSO_Servico.CodigoMunicipio;
                if (InfRPSO_Servico.CodigoMunicipio > 0)
                {
                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }
                else
                {
                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = InfRPSO_Servico.MunicipioIncidenciaSpecified;
                }
                // In homologation (Ambiente h), the incidence municipality is forced to the fixed
                // code 3504800 and flagged, overriding the values set above.
                if (orig.Ambiente == "h")
                {
                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = 3504800;
                }
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.NumeroProcesso = InfRPSO_Servico.NumeroProcesso;

                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador = new nfse_camacari.tcIdentificacaoPrestador();
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = InfRPSO.Prestador.InscricaoMunicipal;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfse_camacari.tcCpfCnpj();
                
                if (InfRPSO.Prestador.CpfCnpj.Item.Length == 14)
                {
                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = nfse_camacari.ItemChoiceType.Cnpj;
                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = InfRPSO.Prestador.CpfCnpj.Item;
                }
                else
                {
                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = nfse_camacari.ItemChoiceType.Cpf;
                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = InfRPSO.Prestador.CpfCnpj.Item;
                }

                // A tomador whose address Uf is EX, in any letter case, is treated as foreign. For
                // such a tomador IdentificacaoTomador is not copied, and only name, address and
                // contact are sent.
                string isEstrangeiro = "N";



                if (InfRPSO.Tomador != null)
                {

                    if (InfRPSO.Tomador.Endereco != null)
                    {
                        if (InfRPSO.Tomador.Endereco.Uf.ToUpper().Equals("EX"))
                        {
                            isEstrangeiro = "S";
                        }
                    }
                    nfsecomum.Log.WriteLine("Estrangeiro=> " + isEstrangeiro);

                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador = new nfse_camacari.tcDadosTomador();

                    if (isEstrangeiro.Equals("N"))
                    {

                        if (InfRPSO.Tomador.IdentificacaoTomador != null)
                        {
                            dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new nfse_camacari.tcIdentificacaoTomador();

                            if (InfRPSO.Tomador.IdentificacaoTomador.CpfCnpj != null)
                            {
                                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new nfse_camacari.tcCpfCnpj();

                                // The same length rule as for the lot: a 14-character document is
                                // sent as Cnpj and any other length as Cpf.
                                if (InfRPSO.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length == 14)
                                {
                                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfse_camacari.ItemChoiceType.Cnpj;
                                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = InfRPSO.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                                }
                                else
                                {
                                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfse_camacari.ItemChoiceType.Cpf;
                                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = InfRPSO.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                                }
                            }

                            dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = InfRPSO.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                        }


                    }

                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = InfRPSO.Tomador.RazaoSocial;

                    // The address is copied without CodigoPais, unlike the lot converters, so the
                    // substitution request carries no tomador country code.
                    if (InfRPSO.Tomador.Endereco != null)
                    {

                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco = new nfse_camacari.tcEndereco();
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco = InfRPSO.Tomador.Endereco.Endereco;
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero = InfRPSO.Tomador.Endereco.Numero;
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = InfRPSO.Tomador.Endereco.Complemento;
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = InfRPSO.Tomador.Endereco.Bairro;
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = InfRPSO.Tomador.Endereco.CodigoMunicipioSpecified;
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = InfRPSO.Tomador.Endereco.CodigoMunicipio;
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = InfRPSO.Tomador.Endereco.Uf;
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = InfRPSO.Tomador.Endereco.Cep;
                    }
                    if (InfRPSO.Tomador.Contato != null)
                    {
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato = new nfse_camacari.tcContato();
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Email = InfRPSO.Tomador.Contato.Email;
                        dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = InfRPSO.Tomador.Contato.Telefone;
                    }
                }
            }
            return dest;
        }

        private string ConverteListaMensagemRetorno(string resp)
        {

            // Rebuilds a ListaMensagemRetorno from reply text, keeping Codigo, Mensagem and
            // Correcao of each MensagemRetorno in document order. The MensagemRetorno elements are
            // looked up by tag name without the namespace wildcard, so a reply with none yields an
            // empty list wrapper.
            string resposta = "<ListaMensagemRetorno>";

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(resp);
            XmlNodeList nodeList = doc.GetElementsByTagName("MensagemRetorno");
            for (int i = 0; i < nodeList.Count; i++)
            {
                resposta += "<MensagemRetorno>";
                XmlNode node = nodeList[i];
                // Children are matched by LocalName, so a namespace prefix on them does not
                // matter, and children other than the three known names are dropped.
                foreach (XmlNode innerNode in node)
                {
                    if (innerNode.LocalName.Equals("Codigo")) { resposta += "<Codigo>" + innerNode.InnerText + "</Codigo>"; }
                    if (innerNode.LocalName.Equals("Mensagem")) { resposta += "<Mensagem>" + innerNode.InnerText + "</Mensagem>"; }
                    if (innerNode.LocalName.Equals("Correcao")) { resposta += "<Correcao>" + innerNode.InnerText + "</Correcao>"; }
                }
                resposta += "</MensagemRetorno>";
            }
            resposta += "</ListaMensagemRetorno>";
            return resposta;
        }

        private string ConverteProtocolo(string resp, string numeroLote)
        {

            // Parses the reply with external resolution disabled and reads only the first
            // DataRecebimento and Protocolo.
            XmlDocument retorno = new XmlDocument();
            retorno.XmlResolver = null;
            retorno.LoadXml(resp);
            // The caller's lot number is paired with the two reply values. If either element is
            // missing, the node list returns null and the InnerText access throws.
            return "<NumeroLote>" + numeroLote + "</NumeroLote>" +
                    "<DataRecebimento>" + retorno.GetElementsByTagName("DataRecebimento")[0].InnerText + "</DataRecebimento>" +
                    "<Protocolo>" + retorno.GetElementsByTagName("Protocolo")[0].InnerText + "</Protocolo>";


        }

        private string ConverteEnviarLoteRpsResposta(string resp, string numeroLote)
        {

            string resposta = "";
            // The first test already matches ListaMensagemRetornoLote as a substring, so both
            // kinds of error list take the message path; only a reply without that text takes the
            // protocol path.
            if (resp.Contains("ListaMensagemRetorno") || resp.Contains("ListaMensagemRetornoLote"))
            {
                resposta = ConverteListaMensagemRetorno(resp);
            }
            else
            {
                resposta = ConverteProtocolo(resp, numeroLote);
            }

            // Both paths produce fragments that are wrapped in the same EnviarLoteRpsResposta
            // root, so callers parse one shape.
            return "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + resposta + "</EnviarLoteRpsResposta>";

        }


        //ConverteConsultarLoteRpsEnvio
        public nfse_camacari.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
        {
            // Copies the prestador identity and the protocol for the service's lot query;
            // BeltaroConsultarLoteRps uses it only for protocols without a dot.
            nfse_camacari.ConsultarLoteRpsEnvio dest = new nfse_camacari.ConsultarLoteRpsEnvio();

            dest.Prestador = new nfse_camacari.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_camacari.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return dest;


        }

        //ConverteConsultarLoteRpsResposta
        public ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_camacari.ConsultarLoteRpsResposta orig)
        {
            // Object-based conversion of a deserialized lot reply into the generic model. The
            // runtime type of Item decides the shape.
            ConsultarLoteRpsResposta dest = new ConsultarLoteRpsResposta();
            dest.Situacao = orig.Situacao;
            
                // A reply with no Item gets a single E99 message: Situacao 1 reads as lot not
                // received, and any other value as lot not processed.
                if (orig.Item == null)
                {
                    dest.Item = new ListaMensagemRetorno();
                    ListaMensagemRetorno retorno = new ListaMensagemRetorno();
                    retorno.MensagemRetorno = new tcMensagemRetorno[1];
                    retorno.MensagemRetorno[0] = new tcMensagemRetorno();
                    retorno.MensagemRetorno[0].Codigo = "E99";
                    retorno.MensagemRetorno[0].Mensagem = dest.Situacao.ToString().Equals("1") ? "Lote não Recebido." : "Lote não Processado.";
                    dest.Item = retorno;
                    return dest;
                }
                // Types are compared by exact GetType equality, so each of the three known Item
                // types maps to one branch, and any other type leaves dest.Item unset.
                if (orig.Item.GetType() == typeof(nfse_camacari.ListaMensagemRetorno))
                {
                    dest.Item = new ListaMensagemRetorno();
                    ConverteListaMensagemRetorno((nfse_camacari.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Item);
                }
                if (orig.Item.GetType() == typeof(nfse_camacari.ListaMensagemRetornoLote))
                {
                    dest.Item = new ListaMensagemRetorno();
                    ConverteListaMensagemRetornoLote((nfse_camacari.ListaMensagemRetornoLote)orig.Item, (ListaMensagemRetorno)dest.Item);

                }
                if (orig.Item.GetType() == typeof(nfse_camacari.ConsultarLoteRpsRespostaListaNfse))
                {

                    dest.Item = new ConsultarLoteRpsRespostaListaNfse();

                    nfse_camacari.ConsultarLoteRpsRespostaListaNfse origN = (nfse_camacari.ConsultarLoteRpsRespostaListaNfse)orig.Item;

                    // Each CompNfse becomes a new generic CompNfse with versao 2.00 and its
                    // InfNfse filled by ConverteNfse; the array keeps the source order and length.
                    tcCompNfse[] destN = new tcCompNfse[origN.CompNfse.Length];

                    for (int i = 0; i < destN.Length; i++)
                    {
                        destN[i] = new tcCompNfse();

                        destN[i].Nfse = new tcNfse();

                        destN[i].Nfse.versao = "2.00";
                        destN[i].Nfse.InfNfse = new tcInfNfse();

                        nfse_camacari.tcInfNfse oN = origN.CompNfse[i].Nfse.InfNfse;
                        tcInfNfse dN = destN[i].Nfse.InfNfse;
                        ConverteNfse(oN, dN);
                    }

                    ((ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = destN;
                }
            
            return dest;
        }

        //ConverteConsultarNfseRpsEnvio
        public nfse_camacari.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
        {
            // Copies the prestador identity and the RPS key (numero, serie, tipo) for the
            // service's query by RPS; the CPF/CNPJ choice maps Cpf to Cpf and everything else to
            // Cnpj.
            nfse_camacari.ConsultarNfseRpsEnvio dest = new nfse_camacari.ConsultarNfseRpsEnvio();

            dest.Prestador = new nfse_camacari.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_camacari.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_camacari.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            return dest;
        }

        //ConverteConsultarNfseRpsResposta
        public ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_camacari.ConsultarNfseRpsResposta orig)
        {
            ConsultarNfseRpsResposta dest = new ConsultarNfseRpsResposta();
            // Precondition: orig.Item must be set, since its type is read without a null check. A
            // ListaMensagemRetorno becomes generic messages, and a single tcCompNfse becomes one
            // generic CompNfse through ConverteNfse.
            if (orig.Item.GetType() == typeof(nfse_camacari.ListaMensagemRetorno))
            {

                dest.Item = new ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_camacari.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Item);

            }
            if (orig.Item.GetType() == typeof(nfse_camacari.tcCompNfse))
            {

                tcCompNfse destN = new tcCompNfse();
                destN.Nfse = new tcNfse();
                destN.Nfse.InfNfse = new tcInfNfse();

                nfse_camacari.tcInfNfse  oN = ((nfse_camacari.tcCompNfse)orig.Item).Nfse.InfNfse;
                tcInfNfse  dN = destN.Nfse.InfNfse;
                    ConverteNfse(oN, dN);
                    
                    dest.Item = destN;
                
            }

            return dest;
        }

        //ConverteConsultarNfseEnvio
        public nfse_camacari.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig)
        {
            // Builds the service's range query from the generic one: prestador identity, start and
            // end numbers, and page.
            nfse_camacari.ConsultarNfseFaixaEnvio dest = new nfse_camacari.ConsultarNfseFaixaEnvio();

            dest.Prestador = new nfse_camacari.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_camacari.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_camacari.ConsultarNfseFaixaEnvioFaixa();
            // Both bounds pass through the same retornaNumeroNfse normalization, so start and end
            // are treated alike.
            dest.Faixa.NumeroNfseInicial = Funcoes.FunGenericas.retornaNumeroNfse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial);
            dest.Faixa.NumeroNfseFinal = Funcoes.FunGenericas.retornaNumeroNfse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal);
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
            
            return dest;
        }

        //ConverteConsultarNfseResposta
        public ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_camacari.ConsultarNfseFaixaResposta orig)
        {
            ConsultarNfseFaixaResposta dest = new ConsultarNfseFaixaResposta();
            // Same rule as the RPS reply: Item must be set, and its exact type picks either the
            // message copy or the per-note conversion with versao 2.00.
            if (orig.Item.GetType() == typeof(nfse_camacari.ListaMensagemRetorno))
            {

                dest.Item = new ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_camacari.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_camacari.ConsultarNfseFaixaRespostaListaNfse))
            {

                dest.Item = new ConsultarNfseFaixaRespostaListaNfse();

                nfse_camacari.ConsultarNfseFaixaRespostaListaNfse origN = (nfse_camacari.ConsultarNfseFaixaRespostaListaNfse)orig.Item;

                tcCompNfse[] destN = new tcCompNfse[origN.CompNfse.Length];

                for (int i = 0; i < destN.Length; i++)
                {
                    destN[i] = new tcCompNfse();

                    destN[i].Nfse = new tcNfse();

                    destN[i].Nfse.versao = "2.00";
                    destN[i].Nfse.InfNfse = new tcInfNfse();

                    nfse_camacari.tcInfNfse oN = origN.CompNfse[i].Nfse.InfNfse;
                    tcInfNfse dN = destN[i].Nfse.InfNfse;
                    ConverteNfse(oN, dN);
                }
                ((ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = destN;

            }
            return dest;
        }

        //ConverteCancelarNfseEnvio
        public nfse_camacari.CancelarNfseEnvio ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
        {
            // Builds the service's cancellation request from the generic one. The pedido Id,
            // prestador identity, municipality and cancellation code are copied; the note number
            // is reworked below.
            nfse_camacari.CancelarNfseEnvio dest = new nfse_camacari.CancelarNfseEnvio();

            dest.Pedido = new nfse_camacari.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_camacari.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_camacari.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_camacari.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_camacari.ItemChoiceType.Cpf : nfse_camacari.ItemChoiceType.Cnpj;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            // The note number loses its first four characters and is parsed as a 64-bit integer,
            // which also strips leading zeros: 12340000567 becomes 567. Fewer than four
            // characters, or a non-numeric remainder, throws.
            long nota = Convert.ToInt64(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Substring(4));
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = nota.ToString();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            // The Specified flag is set so that the cancellation code is serialized even when its
            // value is the type's default.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

            return dest;
        }
        //ConverteCancelarNfseResposta

        public CancelarNfseResposta ConverteCancelarNfseResposta(nfse_camacari.CancelarNfseResposta orig)
        {
            CancelarNfseResposta dest = new CancelarNfseResposta();
            // Item must be set. A message list is copied as messages, and a cancellation
            // confirmation becomes a RetCancelamento holding one generic cancellation.
            if (orig.Item.GetType() == typeof(nfse_camacari.ListaMensagemRetorno))
            {

                dest.Item = new ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_camacari.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Item);

            }
            if (orig.Item.GetType() == typeof(nfse_camacari.tcRetCancelamento))
            {
                nfse_camacari.tcRetCancelamento retCan = (nfse_camacari.tcRetCancelamento)orig.Item;

                // A cancellation reply without NfseCancelamento returns the response object with
                // no Item.
                if (retCan.NfseCancelamento == null) return dest;

                RetCancelamento retDest = new RetCancelamento();
                retDest.NfseCancelamento = new tcCancelamentoNfse[1];
                retDest.NfseCancelamento[0] = new tcCancelamentoNfse();
                // The generic cancellation gets versao 2.00, the same fixed version the note
                // converters write.
                retDest.NfseCancelamento[0].versao = "2.00";

                tcConfirmacaoCancelamento confDest = new tcConfirmacaoCancelamento();
                nfse_camacari.tcCancelamentoNfse retOrig = retCan.NfseCancelamento;
                nfse_camacari.tcConfirmacaoCancelamento confOrig = retOrig.Confirmacao;
                // The pedido is copied only when both it and its InfPedidoCancelamento exist; the
                // confirmation itself must be present, since its fields are read without a null
                // check.
                if (confOrig.Pedido != null && confOrig.Pedido.InfPedidoCancelamento != null)
                {
                    confDest.Pedido = new tcPedidoCancelamento();
                    confDest.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();

                    tcInfPedidoCancelamento infDest = confDest.Pedido.InfPedidoCancelamento;
                    nfse_camacari.tcInfPedidoCancelamento infOrig = confOrig.Pedido.InfPedidoCancelamento;
                    infDest.Id = infOrig.Id;
                    infDest.CodigoCancelamento = infOrig.CodigoCancelamento;
                    infDest.CodigoCancelamentoSpecified = true;

                    if (infOrig.IdentificacaoNfse != null)
                    {
                        infDest.IdentificacaoNfse = new tcIdentificacaoNfse();
                        if (infOrig.IdentificacaoNfse.CpfCnpj != null)
                        {
                            infDest.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                            infDest.IdentificacaoNfse.CpfCnpj.ItemElementName = infOrig.IdentificacaoNfse.CpfCnpj.ItemElementName == nfse_camacari.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
                            infDest.IdentificacaoNfse.CpfCnpj.Item = infOrig.IdentificacaoNfse.CpfCnpj.Item;
                        }
                        infDest.IdentificacaoNfse.InscricaoMunicipal = infOrig.IdentificacaoNfse.InscricaoMunicipal;
                        infDest.IdentificacaoNfse.CodigoMunicipio = infOrig.IdentificacaoNfse.CodigoMunicipio;
                        infDest.IdentificacaoNfse.Numero = infOrig.IdentificacaoNfse.Numero;
                    }
                }
                // The confirmation time is copied whether or not a pedido was found, so a reply
                // with only a timestamp still produces a confirmation.
                confDest.DataHora = confOrig.DataHora;
                retDest.NfseCancelamento[0].Confirmacao = confDest;

                dest.Item = retDest;
                
            }
            return dest;
        }
         
        private void ConverteListaMensagemRetorno(nfse_camacari.ListaMensagemRetorno orig, ListaMensagemRetorno dest)
        {
            // A null or empty source list leaves dest.MensagemRetorno untouched, so callers can
            // receive a ListaMensagemRetorno with no messages.
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {

                dest.MensagemRetorno[i] = new tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }


        private void ConverteListaMensagemRetornoLote(nfse_camacari.ListaMensagemRetornoLote orig, ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            // Lot-level messages are copied with Codigo and Mensagem only; no Correcao is carried
            // over.
            dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;

            }
        }
        
        
/// <summary>
/// Copies one issued note from the service model into the generic model field by field.
/// NfseSubstituida, OutrasInformacoes, Intermediario and ConstrucaoCivil are cleared rather than
/// copied, and the embedded RPS gets Status 1 and no RpsSubstituido. Country codes are parsed from
/// text to int, with a missing code read as 0.
/// </summary>
private void ConverteNfse(nfse_camacari.tcInfNfse nfseOrig, tcInfNfse nfseDest)
{
   

        nfseDest.Id = nfseOrig.Id;
        nfseDest.Numero = nfseOrig.Numero;
        nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
        nfseDest.DataEmissao = nfseOrig.DataEmissao;
        nfseDest.NfseSubstituida = null;
        nfseDest.OutrasInformacoes = null;
	
        // The values block is copied only when present; ValorLiquidoNfse is copied without a
        // Specified flag.
        if (nfseOrig.ValoresNfse != null)
        {
            nfseDest.ValoresNfse = new tcValoresNfse();
            nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
            nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
            nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
            nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
            nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
            nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
            nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
        };

        nfseDest.ValorCredito = nfseOrig.ValorCredito;
        nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

        // Only the prestador's address is carried over, into EnderecoPrestadorServico; the
        // prestador's identification and name are not copied here.
        if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
        {
            nfseDest.EnderecoPrestadorServico = new tcEndereco();
            nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
            nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
            nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
            nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
            nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
            nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
            nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf.ToString();
            // A null CodigoPais becomes 0, and a non-numeric one makes Int32.Parse throw.
            nfseDest.EnderecoPrestadorServico.CodigoPais = Int32.Parse(nfseOrig.PrestadorServico.Endereco.CodigoPais ?? "0");
            nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
        }

        if (nfseOrig.OrgaoGerador != null)
        {
            nfseDest.OrgaoGerador = new tcIdentificacaoOrgaoGerador();
            nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
            nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf.ToString();
        }

        // Without a declaration the method stops here and leaves DeclaracaoPrestacaoServico null
        // in the generic note.
        if (nfseOrig.DeclaracaoPrestacaoServico == null) return;

        nfseDest.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
        nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();

        tcInfDeclaracaoPrestacaoServico InfRPSD = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
        nfse_camacari.tcInfDeclaracaoPrestacaoServico InfRPSO = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

        InfRPSD.Rps = new tcInfRps();
        InfRPSD.Rps.IdentificacaoRps = new tcIdentificacaoRps();
        InfRPSD.Rps.IdentificacaoRps.Numero = InfRPSO.Rps.IdentificacaoRps.Numero;
        InfRPSD.Rps.IdentificacaoRps.Serie = InfRPSO.Rps.IdentificacaoRps.Serie;
        InfRPSD.Rps.IdentificacaoRps.Tipo = InfRPSO.Rps.IdentificacaoRps.Tipo;
        InfRPSD.Rps.DataEmissao = InfRPSO.Rps.DataEmissao;
        // The embedded RPS is given status 1 instead of the service's value, and its replaced-RPS
        // link is dropped.
        InfRPSD.Rps.Status = 1;
        InfRPSD.Rps.RpsSubstituido = null;
        InfRPSD.Competencia = InfRPSO.Competencia;
        if (InfRPSO.Servico != null)
        {
            InfRPSD.Servico = new tcDadosServico();
            nfse_camacari.tcDadosServico InfRPSO_Servico = InfRPSO.Servico;
            tcDadosServico InfRPSD_Servico = InfRPSD.Servico;
            if (InfRPSO_Servico.Valores != null)
            {
                InfRPSD.Servico.Valores = new tcValoresDeclaracaoServico();
                nfse_camacari.tcValoresDeclaracaoServico InfRPSOV = InfRPSO_Servico.Valores;
                tcValoresDeclaracaoServico InfRPSDV = InfRPSD_Servico.Valores;
                InfRPSDV.ValorServicos = InfRPSOV.ValorServicos;
                InfRPSDV.ValorDeducoesSpecified = InfRPSOV.ValorDeducoesSpecified;
                InfRPSDV.ValorDeducoes = InfRPSOV.ValorDeducoes;
                InfRPSDV.ValorPisSpecified = InfRPSOV.ValorPisSpecified;
                InfRPSDV.ValorPis = InfRPSOV.ValorPis;
                InfRPSDV.ValorCofinsSpecified = InfRPSOV.ValorCofinsSpecified;
                InfRPSDV.ValorCofins = InfRPSOV.ValorCofins;
                InfRPSDV.ValorInssSpecified = InfRPSOV.ValorInssSpecified;
                InfRPSDV.ValorInss = InfRPSOV.ValorInss;
                InfRPSDV.ValorIrSpecified = InfRPSOV.ValorIrSpecified;
                InfRPSDV.ValorIr = InfRPSOV.ValorIr;
                InfRPSDV.ValorCsllSpecified = InfRPSOV.ValorCsllSpecified;
                InfRPSDV.ValorCsll = InfRPSOV.ValorCsll;
                InfRPSDV.OutrasRetencoesSpecified = InfRPSOV.OutrasRetencoesSpecified;
                InfRPSDV.OutrasRetencoes = InfRPSOV.OutrasRetencoes;
                InfRPSDV.ValorIssSpecified = InfRPSOV.ValorIssSpecified;
                InfRPSDV.ValorIss = InfRPSOV.ValorIss;
                InfRPSDV.AliquotaSpecified = InfRPSOV.AliquotaSpecified;
                InfRPSDV.Aliquota = InfRPSOV.Aliquota;
                InfRPSDV.DescontoIncondicionadoSpecified = InfRPSOV.DescontoIncondicionadoSpecified;
                InfRPSDV.DescontoIncondicionado = InfRPSOV.DescontoIncondicionado;
                InfRPSDV.DescontoCondicionadoSpecified = InfRPSOV.DescontoCondicionadoSpecified;
                InfRPSDV.DescontoCondicionado = InfRPSOV.DescontoCondicionado;
            }
            InfRPSD_Servico.IssRetido = InfRPSO_Servico.IssRetido;
            InfRPSD_Servico.ResponsavelRetencaoSpecified = InfRPSO_Servico.ResponsavelRetencaoSpecified;
            InfRPSD_Servico.ResponsavelRetencao = InfRPSO_Servico.ResponsavelRetencao;
            InfRPSD_Servico.ItemListaServico = InfRPSO_Servico.ItemListaServico;
            InfRPSD_Servico.CodigoCnaeSpecified = InfRPSO_Servico.CodigoCnaeSpecified;
            InfRPSD_Servico.CodigoCnae = InfRPSO_Servico.CodigoCnae;
            InfRPSD_Servico.CodigoTributacaoMunicipio = InfRPSO_Servico.CodigoTributacaoMunicipio;
            InfRPSD_Servico.Discriminacao = InfRPSO_Servico.Discriminacao;
            InfRPSD_Servico.CodigoMunicipio = InfRPSO_Servico.CodigoMunicipio;
            InfRPSD_Servico.CodigoPais = InfRPSO_Servico.CodigoPais;
            InfRPSD_Servico.ExigibilidadeISS = InfRPSO_Servico.ExigibilidadeISS;
            // MunicipioIncidencia is copied with the service's own Specified flag, with none of
            // the ExigibilidadeISS-based choices used when sending.
            InfRPSD_Servico.MunicipioIncidenciaSpecified = InfRPSO_Servico.MunicipioIncidenciaSpecified;
            InfRPSD_Servico.MunicipioIncidencia = InfRPSO_Servico.MunicipioIncidencia;
            InfRPSD_Servico.NumeroProcesso = InfRPSO_Servico.NumeroProcesso;
        }
        if (InfRPSO.Prestador != null)
        {
            InfRPSD.Prestador = new tcIdentificacaoPrestador();
            InfRPSD.Prestador.CpfCnpj = new tcCpfCnpj();
            InfRPSD.Prestador.CpfCnpj.ItemElementName = InfRPSO.Prestador.CpfCnpj.ItemElementName == nfse_camacari.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
            InfRPSD.Prestador.CpfCnpj.Item = InfRPSO.Prestador.CpfCnpj.Item;
            InfRPSD.Prestador.InscricaoMunicipal = InfRPSO.Prestador.InscricaoMunicipal;

        }
        if (InfRPSO.Tomador != null)
        {
            InfRPSD.Tomador = new tcDadosTomador();
            // Precondition: a present IdentificacaoTomador must carry a CpfCnpj, since its fields
            // are read without a null check.
            if (InfRPSO.Tomador.IdentificacaoTomador != null)
            {
                InfRPSD.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                InfRPSD.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                InfRPSD.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = InfRPSO.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_camacari.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
                InfRPSD.Tomador.IdentificacaoTomador.CpfCnpj.Item = InfRPSO.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                InfRPSD.Tomador.IdentificacaoTomador.InscricaoMunicipal = InfRPSO.Tomador.IdentificacaoTomador.InscricaoMunicipal;
            }
            InfRPSD.Tomador.RazaoSocial = InfRPSO.Tomador.RazaoSocial;
            if (InfRPSO.Tomador.Endereco != null)
            {
                InfRPSD.Tomador.Endereco = new tcEndereco();
                InfRPSD.Tomador.Endereco.Endereco = InfRPSO.Tomador.Endereco.Endereco;
                InfRPSD.Tomador.Endereco.Numero = InfRPSO.Tomador.Endereco.Numero;
                InfRPSD.Tomador.Endereco.Complemento = InfRPSO.Tomador.Endereco.Complemento;
                InfRPSD.Tomador.Endereco.Bairro = InfRPSO.Tomador.Endereco.Bairro;
                InfRPSD.Tomador.Endereco.CodigoMunicipioSpecified = InfRPSO.Tomador.Endereco.CodigoMunicipioSpecified;
                InfRPSD.Tomador.Endereco.CodigoMunicipio = InfRPSO.Tomador.Endereco.CodigoMunicipio;
                InfRPSD.Tomador.Endereco.Uf = InfRPSO.Tomador.Endereco.Uf.ToString();
                // The tomador's country code is parsed the same way as the prestador's: null
                // becomes 0 and non-numeric text throws.
                InfRPSD.Tomador.Endereco.CodigoPais = Int32.Parse(InfRPSO.Tomador.Endereco.CodigoPais ?? "0");
                InfRPSD.Tomador.Endereco.Cep = InfRPSO.Tomador.Endereco.Cep.ToString();

            }
            if (InfRPSO.Tomador.Contato != null)
            {
                InfRPSD.Tomador.Contato = new tcContato();
                InfRPSD.Tomador.Contato.Email = InfRPSO.Tomador.Contato.Email;
                InfRPSD.Tomador.Contato.Telefone = InfRPSO.Tomador.Contato.Telefone;
            }
        }
        // The intermediary and construction blocks are cleared, and the tax-regime fields are
        // copied with their Specified flag, so the generic note omits what the service omitted.
        InfRPSD.Intermediario = null;
        InfRPSD.ConstrucaoCivil = null;
        InfRPSD.RegimeEspecialTributacaoSpecified = InfRPSO.RegimeEspecialTributacaoSpecified;
        InfRPSD.RegimeEspecialTributacao = InfRPSO.RegimeEspecialTributacao;
        InfRPSD.OptanteSimplesNacional = InfRPSO.OptanteSimplesNacional;
        InfRPSD.IncentivoFiscal = InfRPSO.IncentivoFiscal;
    }
        
        /// <summary>
        /// Reads the NFS-e number stored for an RPS by the query methods. Only the file's first
        /// line is read. A missing file, or a path that resolves outside lotes, logs an error and
        /// returns an empty string.
        /// </summary>
        private string BuscaNFporRPS(string cnpj, string numRps, string serRps)
        {
            // The relative path resolves against the current directory. The query methods write
            // the same name with an extra separator after the folder, which names the same file
            // once the doubled separator is collapsed.
            string fileNfe = "lotes/" + cnpj + "/" + cnpj + "." + numRps + "." + serRps;
            string numNfe = "";

            // The containment test runs before File.Exists, so a key that escapes lotes is
            // reported as not found and no file outside the folder is read.
            if (DentroDaPasta("lotes", fileNfe) && File.Exists(fileNfe))
            {
                StreamReader srNfe = new StreamReader(fileNfe);
                numNfe = srNfe.ReadLine();
                srNfe.Close();

                // An empty first line is logged but still returned, which leaves the substitution
                // request with an empty note number.
                if (numNfe == "")
                {
                    nfsecomum.Log.WriteLine("ERRO: Numero da nota em branco no arquivo " + fileNfe + "!");
                }
            }
            else
            {
                nfsecomum.Log.WriteLine("ERRO: arquivo " + fileNfe + " não encontrado!");
            }

            return numNfe;
        }

        /// <summary>
        /// Tells whether caminho resolves inside pasta. Both are made absolute against the current
        /// directory, pasta gets exactly one trailing separator, and the comparison ignores case.
        /// With pasta lotes, lotes/123/123.1.A passes, lotes/../x resolves outside and fails, and
        /// lotesX/y fails because the base ends with the separator.
        /// </summary>
        private static bool DentroDaPasta(string pasta, string caminho)
        {
            string basePasta = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string completo = Path.GetFullPath(caminho);
            // Because the base ends with a separator, pasta itself written without one fails
            // (lotes), while lotes/ passes.
            return completo.StartsWith(basePasta, StringComparison.OrdinalIgnoreCase);
        }


    }

}
