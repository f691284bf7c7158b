// Stand-in for the host program that loads the plug-in, which can't be had here: it does the
// host's part for one operation and no more.
using System;
using System.IO;
using System.Xml.Serialization;
using nfsetipos;

namespace example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            // Exactly three arguments are needed: the operation name, the path of a batch XML file
            // and a folder. Any other count prints the usage line and returns exit code 1 before
            // the plug-in is created.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("uso: dotnet run --project example -- <operacao> <envio.xml> <pasta>");
                return 1;
            }

            IPluginSolucao plugin = new plugins.plugin_rentelor();
            // The plug-in hands its values back through ref parameters, so these locals start as
            // empty strings.
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Console.WriteLine("Versao: " + versao);
            Console.WriteLine("Producao: " + producao + "  Homologacao: " + homologacao);

            BeltaroEnviarLoteRpsEnvio envio;
            // The batch file is read and deserialized for every operation, so even the query and
            // cancel operations need a valid XML file here. A file that doesn't match the type
            // throws.
            using (StreamReader leitor = new StreamReader(args[1]))
            {
                envio = (BeltaroEnviarLoteRpsEnvio)new XmlSerializer(typeof(BeltaroEnviarLoteRpsEnvio)).Deserialize(leitor);
            }

            // The folder is passed as the url parameter, which is where the batch send writes its
            // file.
            string url = args[2];
            string resposta = "";
            switch (args[0])
            {
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    // One attempt with zero interval. No operation receives a certificate.
                    plugin.BeltaroEnviarLoteRpsSincrono(envio, url, null, 1, 0, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    // These request types have no members, so fresh empty objects are all the
                    // plug-in gets.
                    plugin.BeltaroConsultarLoteRps(new BeltaroConsultarLoteRpsEnvio(), url, null, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), url, null, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), url, null, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio(), url, null, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("operacao desconhecida: " + args[0]);
                    return 1;
            }

            // Returns 0 whatever code the answer carries, including 99.
            Console.WriteLine(resposta);
            return 0;
        }
    }
}
