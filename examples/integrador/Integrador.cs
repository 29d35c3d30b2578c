// Exemplo que faz a parte do integrador (o programa hospedeiro, que nao faz parte deste projeto):
// carrega plugins.plugin_camacari de plugin_camacari.dll, le a requisicao ABRASF do arquivo no envelope
// Beltaro da operacao e chama o plugin somente pelo nfsecomum.IPluginSolucao.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace integrador
{
    public static class Integrador
    {
        /// <summary>
        /// Exit codes are 2 for a missing or unknown operation and 1 for any exception thrown while
        /// loading the plugin, reading the certificate, parsing the request or calling the plugin.
        /// The code is 0 only after resposta is printed to standard output. Arguments are
        /// positional: operation, request file, url, certificate file, password.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("uso: integrador.exe <Operacao> [requisicao.xml url [certificado.pfx senha]]");
                return 2;
            }
            // With fewer than three arguments url is null, and it is passed to the plugin as null.
            string url = args.Length > 2 ? args[2] : null;
            // The plugin fills resposta through ref, and it is printed only when no exception and
            // no unknown operation occurred.
            string resposta = "";
            try
            {
                // The type is created by its full name from the assembly in the program's own
                // folder. If CreateInstance finds no such type it returns null, the cast keeps
                // null, and the first plugin call throws, which ends in exit code 1.
                IPluginSolucao plugin = (IPluginSolucao)Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin_camacari.dll")).CreateInstance("plugins.plugin_camacari");
                // A certificate is loaded only when both the file and the password are given (five
                // arguments); otherwise the plugin receives null.
                X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
                switch (args[0])
                {
                    case "Versao":
                        plugin.Versao(ref resposta);
                        break;
                    case "RetornaURLs":
                        string homologacao = "";
                        plugin.RetornaURLs(ref resposta, ref homologacao);
                        // Both strings come back through ref and are printed on separate lines,
                        // the first one first.
                        resposta += Environment.NewLine + homologacao;
                        break;
                    case "EnviarLoteRps":
                        // Le reads args[1], so a file operation given without it throws
                        // IndexOutOfRangeException and exits with 1.
                        plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "EnviarLoteRpsSincrono":
                        // The fixed values 3 and 1000 are passed through to the plugin unchanged.
                        plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 3, 1000, ref resposta);
                        break;
                    case "ConsultarLoteRps":
                        plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "ConsultarNfseRps":
                        plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "ConsultarNfse":
                        plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "CancelarNfse":
                        plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    default:
                        Console.Error.WriteLine("operacao desconhecida: " + args[0]);
                        return 2;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// Deserializes the whole file as T, so the file's root element must match T's XmlRoot name
        /// and namespace, or XmlSerializer throws InvalidOperationException. The reader is closed
        /// even then.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
