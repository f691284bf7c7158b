/*
 * Writes a batch of RPS documents to a fixed-width text file rather than returning a service
 * reply. BeltaroEnviarLoteRps opens the file in the url folder, Registro1 writes one header line,
 * and Registro2 writes, for each RPS, a type-2 line followed by its item lines from Registro3 and
 * its customer line from Registro4. The only state they share is the StreamWriter passed down in
 * that order. The alfa, num and valor helpers cut or pad every field to a fixed width. The other
 * interface operations set resposta from Rotinas.OperacaoNaoImplementada and do not touch any
 * file.
 */
using System;
using nfsetipos;
using nfsecomum;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace plugins
{
    public class plugin_rentelor : IPluginSolucao
    {
        
        /// <summary>
        /// VERSAONOVA is what Versao reports to the caller; VERSAO is only appended to the log line
        /// that each record writer emits.
        /// </summary>
        private const string VERSAONOVA = "2";
        private const string VERSAO = "v2 13/12/2017";
        public void Versao(ref string versao) { versao = VERSAONOVA;  }
        /// <summary>
        /// Both outputs receive the same literal; BeltaroEnviarLoteRps uses whatever url it
        /// receives as the folder for the output file.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
            homologacao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
        }

        //Ajusta nos para padrão do manual
        private string alfa(string valor, int tam)
        {
            if (valor == null) valor = "";
            else valor = valor.Trim();

            if (valor.Length > tam)
                return valor.Substring(0, tam);

            return (valor.PadRight(tam, ' '));
        }

        private string num(int valor, int tam)
        {
            return num(valor.ToString(), tam);
        }

        /// <summary>
        /// Numeric field: null becomes empty and the value is trimmed, then padded on the left with
        /// zeros to tam; a longer value keeps its first tam characters. For example, num("123", 12)
        /// is "000000000123" and num("", 4) is "0000".
        /// </summary>
        private string num(string valor, int tam)
        {
            if (valor == null) valor = "";
            else valor = valor.Trim();

            if (valor.Length > tam)
                return valor.Substring(0, tam);

            return (valor.PadLeft(tam, '0'));
        }


        /// <summary>
        /// Year, month and day as eight digits with no separators.
        /// </summary>
        private string data(DateTime valor)
        {
            return valor.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Formats with a fixed count of digits, then strips the separator, whether the current
        /// culture uses a point or a comma. "valor" gives 13+2 digits, so 1234.5 becomes
        /// "000000000123450"; "aliquota" gives 2+2, so 5 becomes "0500"; "4CasasDecimais" gives
        /// 11+4, so 2.5 becomes "000000000025000". Any other tipo yields "00000".
        /// </summary>
        private string valor(decimal valor, string tipo)
        {
            String formatado = "000.00";
            if (tipo.Equals("valor"))
                formatado = valor.ToString("0000000000000.00");
            else
            {
                if (tipo.Equals("aliquota"))
                    formatado = valor.ToString("00.00");
                else
                    if (tipo.Equals("4CasasDecimais"))
                    formatado = valor.ToString("00000000000.0000");
            }

            return formatado.Replace(".", "").Replace(",", "");
        }


        /// <summary>
        /// Removes dots, slashes and dashes and left-pads with zeros to 14 digits; a longer value
        /// is returned as it is, and a null buf throws.
        /// </summary>
        public static string EditaCnpj(string buf)
        {
            buf = buf.Replace("-", "").Replace("/", "").Replace(".", "");

            string prefixo = "00000000000000";
            if (buf.Length < 14)
                buf = prefixo.Substring(0, 14 - buf.Length) + buf;
            return buf;
        }

        /// <summary>
        /// Removes only dots and dashes, then left-pads with zeros to 11 digits; a longer value is
        /// returned unchanged.
        /// </summary>
        public static string EditaCpf(string buf)
        {
            buf = buf.Replace("-", "").Replace(".", "");
            string prefixo = "00000000000";

            if (buf.Length < 11)
                buf = prefixo.Substring(0, 11 - buf.Length) + buf;

            return buf;
        }

        /// <summary>
        /// Strips brackets, dashes, dots and spaces, then parses the rest as a 64-bit integer,
        /// which drops leading zeros: "(011) 3333-4444" becomes "1133334444". Any other character,
        /// or an empty result, makes Convert.ToInt64 throw.
        /// </summary>
        public string EditaTelefone(string buf)
        {
            String aux = buf.Trim();
            aux = aux.Replace("(", "").Replace(")", "").Replace("-", "").Replace(".", "").Replace(" ", "");
            return Convert.ToInt64(aux).ToString();
        }

        /// <summary>
        /// Parses the same way as EditaTelefone, but removes slashes instead of spaces, so a
        /// leading zero of the code is lost.
        /// </summary>
        public string EditaCep(string buf)
        {
            String aux = buf.Trim();
            aux = aux.Replace("(", "").Replace(")", "").Replace("-", "").Replace(".", "").Replace("/", "");
            return Convert.ToInt64(aux).ToString();
        }


        /// <summary>
        /// Carries one RPS's customer fields from Registro2 to Registro4. Every field starts empty,
        /// so an RPS without a Tomador gets a type-4 line that is blank apart from the RPS number.
        /// </summary>
        private class Tomador
        {
            public string cnpjcpf = "";
            public string nome = "";
            public string InscricaoMunicipal = "";
            public string InscricaoEstadual = "";
            public string endereco = "";
            public string municipio = "";
            public string uf = "";
            public string cep = "";
            public string email = "";
            public string bairro = "";
            public string telefone = "";
        }


        /// <summary>
        /// Counts items whose RPS number equals numeroRps by plain string equality, so "12" and
        /// "012" do not match. Registro3 uses the count only to skip its scan when it is zero.
        /// </summary>
        public int quantidadeServicos(BeltaroEnviarLoteRpsEnvio envio, string numeroRps)
        {

            int quantidade = 0;

            for (int i = 0; i < envio.ComplementoServicos.Length; i++)
            {
                if (envio.ComplementoServicos[i].IdentificacaoRps.Numero.Equals(numeroRps))
                {
                    quantidade++;
                }
            }

            return quantidade;
        }


        /// <summary>
        /// Header: "1", layout "001", then the provider's municipal registration unpadded, so the
        /// line's width follows that input.
        /// </summary>
        private void Registro1(StreamWriter txt, string inscricaoMunicipal)
        {

            Log.WriteLine("plugin_rentelor Registro1 "+VERSAO);

            String tipoRegistro = "1";
            String versaoLayout = "001";

            txt.WriteLine(tipoRegistro + versaoLayout + inscricaoMunicipal);

        }

        private void Registro2(StreamWriter txt, BeltaroEnviarLoteRpsEnvio envio)
        {

            Log.WriteLine("plugin_rentelor Registro2 "+VERSAO);

            String tipoRegistro = "2";
            String numRps = "";
            String data = "";
            String tipoTributacao = "";
            String valorRps = "0,00";
            String codigoServico = "";
            String aliquotaISS = "0000";
            String valorIss = "000";
            String valorPis = "000";
            String valorCofins = "000";
            String valorCsll = "000";
            String valorIrrf = "000";
            String valorInss = "000";
            String iss = "";
            String observacao = "";
            // Fixed trailing fields: the deduction is 15 zeros and the works code is 14 spaces.
            // iss is never assigned, so its 8-character field is always spaces.
            String varvalorDeducao = valor(0.00m, "valor");
            String sit = "001";
            String varobraConstrucaoCodigo = alfa("", 14);
            String varcodigoTributacaoMunicipio = "";
            String varvalorReducao = "00001";
            String alvara = "1";
            String valorParcial = "1";


            // Each RPS is written as one type-2 line, then its type-3 item lines, then one type-4
            // customer line. ListaRps and ComplementoRps are read at index i, so they must be
            // aligned. ComplementoServicos need not be: Registro3 finds the items by RPS number.
            for (int i = 0; i < envio.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length; i++)
            {
                Tomador dadosTomador = new Tomador();

                numRps = envio.ComplementoRps[i].IdentificacaoRps.Numero;
                //***   status ***/
                tcInfDeclaracaoPrestacaoServico infDeclaracao = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                int municipiodoPrestador = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                int municipioServico = infDeclaracao.Servico.CodigoMunicipio;

                // The service municipality is compared with the provider's: 1 and 2 mean local, 3
                // and 4 mean elsewhere, and 2 and 4 mean withheld. The withheld flag is the
                // declaration's own IssRetido, as for the ISS value below.
                if (municipiodoPrestador != municipioServico)
                {
                    if (infDeclaracao.Servico.IssRetido == 1)
                    {   //imposto retido fora
                        tipoTributacao = "4";
                    } else tipoTributacao = "3"; //imposto sem retenção fora
                } else
                {
                    if (infDeclaracao.Servico.IssRetido == 1)
                    {   //imposto retido
                        tipoTributacao = "2";
                    } else tipoTributacao = "1"; //imposto sem retenção
                }
                //*** data ***/
                // Only the date part is written, as yyyyMMdd.
                data = infDeclaracao.Rps.DataEmissao.ToString("yyyyMMdd");

                // Net amount is services minus unconditional discount: 1000.00 − 100.00 = 900.00
                // is written as "000000000090000".
                tcValoresDeclaracaoServico valores = infDeclaracao.Servico.Valores;
                decimal XValorRps = valores.ValorServicos - valores.DescontoIncondicionado;
                valorRps = valor(XValorRps, "valor");
                // The ISS amount is written only when withheld; otherwise "0000", which num pads
                // to 15 zeros.
                if (infDeclaracao.Servico.IssRetido == 1)
                {
                    valorIss = valor (valores.ValorIss, "valor");

                }
                else
                {
                    valorIss = "0000";
                }
                // Each tax is reset to zeros for every RPS so values from the previous RPS do not
                // carry over, and is replaced only when it is positive.
                valorPis = "000";
                valorCofins = "000";
                valorCsll = "000";
                valorIrrf = "000";
                valorInss = "000";

                if (valores.ValorPis > 0)
                    valorPis = valor(valores.ValorPis, "valor");
                if (valores.ValorCofins > 0)
                    valorCofins = valor(valores.ValorCofins, "valor");
                if (valores.ValorCsll > 0)
                    valorCsll = valor(valores.ValorCsll, "valor");
                if (valores.ValorIr > 0)
                    valorIrrf = valor(valores.ValorIr, "valor");
                if (valores.ValorInss > 0)
                    valorInss = valor(valores.ValorInss, "valor");

                aliquotaISS = "0000";
                // The rate is written only for types 3 and 4, that is, when the service
                // municipality differs from the provider's.
                if ((tipoTributacao.Equals("3")) || (tipoTributacao.Equals("4")))             
                    aliquotaISS = valor(valores.Aliquota, "aliquota");

                // If there is no item code, the service code is left blank.
                codigoServico = "";
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico != null)
                {
                    codigoServico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico;
                }
                // This field carries the rate only when OptanteSimplesNacional is 1; otherwise
                // "0000".
                varcodigoTributacaoMunicipio = "0000";
                if (infDeclaracao.OptanteSimplesNacional == 1 )
                {
                    varcodigoTributacaoMunicipio = valor(valores.Aliquota, "aliquota");
                }

                // A null observation becomes 255 spaces through alfa, and a longer one is cut at
                // 255 characters.
                observacao = envio.ComplementoRps[i].Observacao;

                if (infDeclaracao.Tomador != null)
                {
                    // A customer with state "EX" gets the literal EXTERIOR instead of a document
                    // number. Otherwise the CpfCnpj choice element picks a 14-digit CNPJ or an
                    // 11-digit CPF, which alfa then pads with spaces to 14.
                    if (infDeclaracao.Tomador.Endereco.Uf == "EX")
                    {
                        dadosTomador.cnpjcpf = "EXTERIOR";
                    } 
                    else
                        if (infDeclaracao.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj)
                        dadosTomador.cnpjcpf = EditaCnpj(infDeclaracao.Tomador.IdentificacaoTomador.CpfCnpj.Item);
                    else
                        dadosTomador.cnpjcpf = EditaCpf(infDeclaracao.Tomador.IdentificacaoTomador.CpfCnpj.Item);
                    dadosTomador.nome = infDeclaracao.Tomador.RazaoSocial;
                    dadosTomador.InscricaoMunicipal = infDeclaracao.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    dadosTomador.InscricaoEstadual = envio.ComplementoRps[i].InscricaoEstadualTomador;
                    dadosTomador.endereco = infDeclaracao.Tomador.Endereco.Endereco;
                    dadosTomador.municipio = envio.ComplementoRps[i].NomeMunicipioTomador;
                    dadosTomador.uf = infDeclaracao.Tomador.Endereco.Uf;
                    dadosTomador.cep = infDeclaracao.Tomador.Endereco.Cep;
                    // Email is null when Contato is absent, and alfa turns it into spaces. The
                    // phone is formatted only when present; a non-digit character in it makes
                    // EditaTelefone throw out of the whole export.
                    dadosTomador.email = infDeclaracao.Tomador.Contato?.Email;
                    dadosTomador.bairro = infDeclaracao.Tomador.Endereco.Bairro;
                    if (infDeclaracao.Tomador.Contato?.Telefone != null)
                        dadosTomador.telefone = EditaTelefone(infDeclaracao.Tomador.Contato.Telefone);
                }

                // When every value fits its width the line is 456 characters. Fields are
                // positional, so changing one width shifts every later field.
                txt.WriteLine(tipoRegistro + num(numRps, 12)
                        + data + num(tipoTributacao, 1) + num(valorRps, 15) + alfa(codigoServico, 5)
                        + num(aliquotaISS, 4)
                        + num(valorIss, 15) + num(valorIrrf, 15) + num(valorPis, 15)
                        + num(valorCofins, 15) + num(valorCsll, 15) + num(valorInss, 15) + alfa(dadosTomador.cnpjcpf, 14) + alfa(iss, 8)
                        + alfa(observacao, 255) + varvalorDeducao + sit + varobraConstrucaoCodigo + num(varcodigoTributacaoMunicipio, 4)
                        + varvalorReducao + alvara + valorParcial
                        );

                // Item and customer lines must follow their type-2 line directly; both are keyed
                // by numRps.
                Registro3(txt, envio, numRps);
                Registro4(txt, dadosTomador, numRps);
            }
        }


        /// <summary>
        /// Item lines are 318 characters: RPS number, quantity, unit "UN", description cut to 255,
        /// unit value, and a total that is always 15 zeros.
        /// </summary>
        private void Registro3(StreamWriter txt, BeltaroEnviarLoteRpsEnvio envio, String referencia)
        {
            Log.WriteLine("plugin_rentelor Registro3 "+VERSAO);

            String tipoRegistro = "3";
            String varquantidade = "";
            String varunidadeMedida = "UN";
            String varnomeSerServico = "";
            String varservico = "";
            String varvalorTotalServico = "0000";


            int xquantidade = quantidadeServicos(envio, referencia);
            if (xquantidade > 0)
            {


                // The loop is a scan for items numbered 1, 2, 3 and so on. After each item found
                // the scan starts over, so the array's order does not matter. An item that skips a
                // number is never written. The scan stops once sequencia passes 10, so at most 10
                // items are written.
                xquantidade = 0;

                int sequencia = 1;
                for (int k = 0; k < envio.ComplementoServicos.Length; k++)
                {
                    if ((envio.ComplementoServicos[k].IdentificacaoRps.Numero.Equals(referencia)) && (envio.ComplementoServicos[k].SeqServico == sequencia.ToString()))
                    {
                        if (sequencia > 10)
                        {
                            break;
                        }
                        sequencia++;

                        // With a discount, quantity is the fixed "10000" (1.0000 in a four-decimal
                        // field) and the item's gross service value goes in the unit-value field.
                        // Without one, the item's own unit price and quantity are used, so
                        // quantity 3 gives "000000000030000".
                        if (envio.ComplementoServicos[k].Servico.Valores.DescontoIncondicionado > 0)
                        {
                            varquantidade = "10000";
                            varservico = valor(envio.ComplementoServicos[k].Servico.Valores.ValorServicos, "4CasasDecimais");
                        }
                        else
                        {
                            varservico = valor(envio.ComplementoServicos[k].ValorUnitario, "4CasasDecimais");
                            varquantidade = valor(envio.ComplementoServicos[k].Quantidade, "4CasasDecimais");
                        }
                        varnomeSerServico = envio.ComplementoServicos[k].Servico.Discriminacao;


                        txt.WriteLine(tipoRegistro + num(referencia, 12)
                                + num(varquantidade, 15) + alfa(varunidadeMedida, 5) + alfa(varnomeSerServico, 255)
                                + num(varservico, 15)
                                + num(varvalorTotalServico, 15));
                        xquantidade++;
                        // Setting k to -1 lets the loop's k++ restart the scan at index 0 for the
                        // next sequence number.
                        k = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Customer line of 339 characters: document, RPS number, name, two registrations, address,
        /// municipality name, state, postal code as given (not passed through EditaCep), email,
        /// district and phone, each cut or padded by alfa.
        /// </summary>
        private void Registro4(StreamWriter txt, Tomador dadosTomador, String referencia)
        {

            Log.WriteLine("plugin_rentelor Registro4 "+VERSAO);

            String tipoRegistro = "4";


            txt.WriteLine(tipoRegistro + alfa(dadosTomador.cnpjcpf, 14) + num(referencia, 12)
                    + alfa(dadosTomador.nome, 50) + alfa(dadosTomador.InscricaoMunicipal, 20) + alfa(dadosTomador.InscricaoEstadual, 20)
                    + alfa(dadosTomador.endereco, 50) + alfa(dadosTomador.municipio, 50) + alfa(dadosTomador.uf, 2) + alfa(dadosTomador.cep, 10)
                    + alfa(dadosTomador.email, 50) + alfa(dadosTomador.bairro, 50) + alfa(dadosTomador.telefone, 10)
                    );

        }



        /// <summary>
        /// The output path is url combined with the trimmed envio.Arquivo. Registro1 must run
        /// before Registro2 so that the header is the first line.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {

            Log.WriteLine("plugin_rentelor BeltaroEnviarLoteRps "+VERSAO);

            String arquivoSaida = Path.Combine(url, envio.Arquivo.Trim());
            // ".txt" is appended only when the file name has no extension.
            if (!Path.HasExtension(arquivoSaida))
                arquivoSaida = arquivoSaida + ".txt";

            // The StreamWriter overwrites any existing file. If a record throws, the file is still
            // closed, partly written, and the exception goes to the host.
            using StreamWriter txt = new StreamWriter(arquivoSaida);

            Registro1(txt, envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.InscricaoMunicipal);

            Registro2(txt, envio);

            txt.Close();

            // This is reached only if every record was written without throwing. It reports code
            // 00 and the full path of the file.
            resposta = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>00</Codigo><Mensagem>Arquivo " + arquivoSaida + " gerado com sucesso</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";

        }


        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            // Sets resposta from Rotinas.OperacaoNaoImplementada with the operation name, as do
            // the consultation and cancellation methods below; none of them writes a file.
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarLoteRps");
        }


        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }


        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfse");
        }

        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfseRps");
        }



        private void ConsultarSituacao(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarSituacao");
        }

    }
}
