/*
 * Checks plugins.plugin_rentelor through IPluginSolucao: its version and URL values, the 99 answer
 * from every operation other than the batch send, and the fixed-width text file that the batch
 * send writes, where each line's first character gives its record type. Tomador, Rps and Item
 * build the parts of a batch. Lote assembles them with provider data. Gerar runs the send into a
 * fresh temporary folder and reads the file back. The assertions read fields at fixed column
 * offsets, so they pin the layout: widening any field in the plug-in moves every offset after it.
 * Each test builds its own batch and its own folder.
 */
using System;
using System.IO;
using System.Linq;
using nfsetipos;
using Xunit;

namespace testes
{
    public class plugin_rentelor_testes
    {
        /// <summary>
        /// The first code equals the provider's address municipality set in Lote, and the second
        /// differs from it. An RPS's service municipality is set to one or the other to choose
        /// between service at home and service elsewhere.
        /// </summary>
        private const int MUNICIPIO_PRESTADOR = 4314902;
        private const int OUTRO_MUNICIPIO = 4304606;

        private readonly IPluginSolucao plugin = new plugins.plugin_rentelor();

        /// <summary>
        /// Only the document, its element choice and the UF vary. Name, address and contact are
        /// fixed, and the tests later find them again at fixed columns.
        /// </summary>
        private static tcDadosTomador Tomador(ItemChoiceType tipo, string documento, string uf)
        {
            return new tcDadosTomador
            {
                IdentificacaoTomador = new tcIdentificacaoTomador { CpfCnpj = new tcCpfCnpj { ItemElementName = tipo, Item = documento }, InscricaoMunicipal = "998877" },
                RazaoSocial = "Cliente Exemplo Ltda",
                Endereco = new tcEndereco { Endereco = "Rua A, 10", Bairro = "Centro", Uf = uf, Cep = "90010-000" },
                Contato = new tcContato { Email = "cliente@exemplo.com.br", Telefone = "(51) 3333-4444" }
            };
        }

        /// <summary>
        /// Every RPS has the same values: service 100, unconditional discount 10, ISS 4.5 and rate
        /// 5, so the net value written is 90. Only the service municipality, the withheld flag and
        /// the taker change.
        /// </summary>
        private static tcDeclaracaoPrestacaoServico Rps(int municipioServico, int issRetido, tcDadosTomador tomador)
        {
            return new tcDeclaracaoPrestacaoServico
            {
                InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico
                {
                    Rps = new tcInfRps { DataEmissao = new DateTime(2026, 12, 1, 15, 30, 0) },
                    Servico = new tcDadosServico
                    {
                        CodigoMunicipio = municipioServico,
                        IssRetido = issRetido,
                        ItemListaServico = "0107",
                        Discriminacao = "Suporte",
                        Valores = new tcValoresDeclaracaoServico { ValorServicos = 100m, DescontoIncondicionado = 10m, ValorIss = 4.5m, Aliquota = 5m }
                    },
                    Tomador = tomador
                }
            };
        }

        /// <summary>
        /// ValorServicos is derived from quantity times unit price, so Item("1", "1", 2m, 50m, 10m)
        /// carries 100 with a discount of 10.
        /// </summary>
        private static tcComplementoServico Item(string numero, string seq, decimal quantidade, decimal unitario, decimal desconto)
        {
            return new tcComplementoServico
            {
                IdentificacaoRps = new tcIdentificacaoRps { Numero = numero },
                SeqServico = seq,
                Servico = new tcDadosServico { Discriminacao = "Item " + seq, Valores = new tcValoresDeclaracaoServico { ValorServicos = quantidade * unitario, DescontoIncondicionado = desconto } },
                Quantidade = quantidade,
                ValorUnitario = unitario
            };
        }

        /// <summary>
        /// Each RPS complement is numbered by its position from 1, so an item's numero "2" refers
        /// to the second RPS in listaRps. Arquivo stays "lote" because Gerar reads lote.txt.
        /// </summary>
        private static BeltaroEnviarLoteRpsEnvio Lote(tcDeclaracaoPrestacaoServico[] listaRps, params tcComplementoServico[] itens)
        {
            return new BeltaroEnviarLoteRpsEnvio
            {
                Arquivo = "lote",
                ComplementoLote = new tcComplementoLote
                {
                    DadosPrestador = new tcDadosPrestador
                    {
                        IdentificacaoPrestador = new tcIdentificacaoPrestador { InscricaoMunicipal = "12345" },
                        Endereco = new tcEndereco { CodigoMunicipio = MUNICIPIO_PRESTADOR }
                    }
                },
                EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio { LoteRps = new tcLoteRps { ListaRps = listaRps } },
                ComplementoRps = listaRps.Select((rps, i) => new tcComplementoRps
                {
                    IdentificacaoRps = new tcIdentificacaoRps { Numero = (i + 1).ToString() },
                    Observacao = "Obs " + (i + 1),
                    InscricaoEstadualTomador = "IE" + (i + 1),
                    NomeMunicipioTomador = "Porto Alegre"
                }).ToArray(),
                ComplementoServicos = itens
            };
        }

        /// <summary>
        /// Writes the batch into a new folder whose name has a dot, as the host does, and returns
        /// the lines of the file and the answer.
        /// </summary>
        private string[] Gerar(BeltaroEnviarLoteRpsEnvio envio, out string arquivo, out string resposta)
        {
            // Each call gets its own new folder, so files from earlier runs or other tests never
            // mix into the lines read back.
            string pasta = Directory.CreateTempSubdirectory("saida.v2_").FullName;
            arquivo = Path.Combine(pasta, "lote.txt");
            resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, pasta, null, ref resposta);
            // If the send writes no file, this throws, and the test fails here rather than at an
            // assertion.
            return File.ReadAllLines(arquivo);
        }

        private string[] Registros(BeltaroEnviarLoteRpsEnvio envio, char tipo)
        {
            return Gerar(envio, out _, out _).Where(linha => linha[0] == tipo).ToArray();
        }

        [Fact]
        public void VersaoERetornaURLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);

            // All three values come back through the ref arguments. Both URLs are the same
            // placeholder text.
            Assert.Equal("2", versao);
            Assert.Equal("PASTA_COMPARTILHADA_NO_SERVIDOR", producao);
            Assert.Equal("PASTA_COMPARTILHADA_NO_SERVIDOR", homologacao);
        }

        [Fact]
        public void EnviarLoteRpsGravaOArquivoNaPastaEResponde00()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(new[] { Rps(MUNICIPIO_PRESTADOR, 0, Tomador(ItemChoiceType.Cnpj, "12.345.678/0001-95", "RS")) },
                Item("1", "1", 2m, 50m, 0m));

            string[] linhas = Gerar(envio, out string arquivo, out string resposta);

            // A success answer has code 00 and names the full path of the written file.
            Assert.Equal("<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>00</Codigo><Mensagem>Arquivo " + arquivo + " gerado com sucesso</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>", resposta);
            // With one RPS and one item, the expected file holds exactly one record of each type,
            // 1 to 4, in that order.
            Assert.Equal(new[] { '1', '2', '3', '4' }, linhas.Select(linha => linha[0]));
            // The first record ends with the provider's municipal registration 12345 set in Lote.
            Assert.Equal("100112345", linhas[0]);
            // RPS number, date, taxation type, net value (100 - 10) and service code.
            Assert.Equal("2000000000001202612011000000000009000" + "0107 ", linhas[1].Substring(0, 42));
            // Record 4 starts with type '4', the CNPJ cut down to its 14 digits, the 12-digit RPS
            // number and then the taker's name: 1 + 14 + 12 + 20 = 47 characters.
            Assert.Equal("412345678000195000000000001Cliente Exemplo Ltda", linhas[3].Substring(0, 47));
            // The phone ends the record as digits only, with its brackets, space and dash removed.
            Assert.Equal("5133334444", linhas[3].Substring(linhas[3].Length - 10));
        }

        [Fact]
        public void AsOutrasOperacoesRespondemQueNaoEstaoImplementadas()
        {
            // Each array element is passed by ref, so each operation writes its answer into its
            // own slot.
            string[] respostas = new string[5];
            plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), "", null, 1, 1, ref respostas[0]);
            plugin.BeltaroConsultarLoteRps(new BeltaroConsultarLoteRpsEnvio(), "", null, ref respostas[1]);
            plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), "", null, ref respostas[2]);
            plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), "", null, ref respostas[3]);
            plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio(), "", null, ref respostas[4]);

            // The order here matches the calls above, so respostas[i] belongs to operacoes[i].
            string[] operacoes = { "EnviarLoteRpsSincrono", "ConsultarLoteRps", "CancelarNfse", "ConsultarNfse", "ConsultarNfseRps" };
            for (int i = 0; i < operacoes.Length; i++)
            {
                Assert.StartsWith("<" + operacoes[i] + "Resposta><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo>", respostas[i]);
                Assert.Contains("<Mensagem>Operação " + operacoes[i] + " não implementada", respostas[i]);
                Assert.EndsWith("</" + operacoes[i] + "Resposta>", respostas[i]);
            }
        }

        [Fact]
        public void EditoresDeixamSoOsDigitos()
        {
            // EditaCnpj and EditaCpf are called on the class, but EditaTelefone and EditaCep are
            // called on an instance, so one is created.
            plugins.plugin_rentelor editor = new plugins.plugin_rentelor();

            Assert.Equal("12345678000195", plugins.plugin_rentelor.EditaCnpj("12.345.678/0001-95"));
            // After non-digits are removed, a CNPJ is left-padded with zeros to 14 digits and a
            // CPF to 11. For example, "1234" becomes ten zeros followed by 1234.
            Assert.Equal("00000000001234", plugins.plugin_rentelor.EditaCnpj("1234"));
            Assert.Equal("12345678909", plugins.plugin_rentelor.EditaCpf("123.456.789-09"));
            Assert.Equal("00001234567", plugins.plugin_rentelor.EditaCpf("1234567"));
            // Surrounding spaces are dropped along with the punctuation.
            Assert.Equal("5133334444", editor.EditaTelefone(" (51) 3333-4444 "));
            Assert.Equal("90010000", editor.EditaCep("90.010-000"));
        }

        [Fact]
        public void TipoDeTributacaoVemDaDeclaracaoDeCadaRps()
        {
            tcDadosTomador tomador = Tomador(ItemChoiceType.Cpf, "123.456.789-09", "RS");
            // The four RPS cover every pairing of service municipality (home, elsewhere) with
            // withheld flag (0, 1), in that order.
            BeltaroEnviarLoteRpsEnvio envio = Lote(new[]
            {
                Rps(MUNICIPIO_PRESTADOR, 0, tomador),
                Rps(MUNICIPIO_PRESTADOR, 1, tomador),
                Rps(OUTRO_MUNICIPIO, 0, tomador),
                Rps(OUTRO_MUNICIPIO, 1, tomador)
            },
                Item("1", "1", 1m, 40m, 0m), Item("1", "2", 1m, 60m, 0m), Item("2", "1", 1m, 100m, 0m));

            string[] registros2 = Registros(envio, '2');

            // The expected taxation types are 1 at home not withheld, 2 at home withheld, 3
            // elsewhere not withheld and 4 elsewhere withheld.
            Assert.Equal("1234", string.Concat(registros2.Select(linha => linha[21])));
            // The ISS rate goes only with service elsewhere; the ISS value only when withheld.
            Assert.Equal(new[] { "0000", "0000", "0500", "0500" }, registros2.Select(linha => linha.Substring(42, 4)));
            // Traced: a rate of 5 gives "0500" (4 digits, two implied decimals), and an ISS of 4.5
            // gives 450 padded to 15 digits.
            Assert.Equal(new[] { "000000000000000", "000000000000450", "000000000000000", "000000000000450" }, registros2.Select(linha => linha.Substring(46, 15)));
        }

        [Fact]
        public void ItensDoRegistro3ComESemDesconto()
        {
            // The items are given out of order, with RPS 2's item first. The assertions expect
            // record 3 lines ordered by RPS number and then by sequence.
            BeltaroEnviarLoteRpsEnvio envio = Lote(new[] { Rps(MUNICIPIO_PRESTADOR, 0, null), Rps(MUNICIPIO_PRESTADOR, 0, null) },
                Item("2", "1", 3m, 5m, 0m), Item("1", "1", 2m, 50m, 10m), Item("1", "2", 2.5m, 40m, 0m));

            string[] registros3 = Registros(envio, '3');

            Assert.Equal(3, registros3.Length);
            // With a discount: quantity 1.0000 and the full service value as the unit price.
            Assert.Equal("3000000000001000000000010000UN   Item 1", registros3[0].Substring(0, 39).TrimEnd());
            // The unit price here is 100.0000, the full 2 × 50, in 15 digits with four implied
            // decimals, followed by 15 zeros.
            Assert.Equal("000000001000000000000000000000", registros3[0].Substring(288));
            // With no discount, the real quantity 2.5 is kept as 25000, and the unit price 40
            // appears below as 400000.
            Assert.Equal("3000000000001000000000025000UN   Item 2", registros3[1].Substring(0, 39).TrimEnd());
            Assert.Equal("000000000400000000000000000000", registros3[1].Substring(288));
            Assert.StartsWith("3000000000002000000000030000UN   Item 1", registros3[2]);
        }

        [Fact]
        public void TomadorAusenteNoExteriorComCnpjOuCpfOuSemContato()
        {
            tcDadosTomador semContato = Tomador(ItemChoiceType.Cpf, "123.456.789-09", "RS");
            semContato.Contato = null;
            BeltaroEnviarLoteRpsEnvio envio = Lote(new[]
            {
                Rps(MUNICIPIO_PRESTADOR, 0, null),
                Rps(MUNICIPIO_PRESTADOR, 0, Tomador(ItemChoiceType.Cnpj, "00.000.000/0001-00", "EX")),
                Rps(MUNICIPIO_PRESTADOR, 0, Tomador(ItemChoiceType.Cnpj, "12.345.678/0001-95", "RS")),
                Rps(MUNICIPIO_PRESTADOR, 0, Tomador(ItemChoiceType.Cpf, "123.456.789-09", "RS")),
                Rps(MUNICIPIO_PRESTADOR, 0, semContato)
            });

            string[] linhas = Gerar(envio, out _, out _);
            string[] registros2 = linhas.Where(linha => linha[0] == '2').ToArray();
            string[] registros4 = linhas.Where(linha => linha[0] == '4').ToArray();

            // The document column is 14 characters, left-aligned and padded with spaces. It is
            // blank with no taker and reads EXTERIOR when the UF is "EX", even though that taker
            // has a CNPJ. Otherwise it holds the digits of the CNPJ or CPF.
            string[] documentos = { "              ", "EXTERIOR      ", "12345678000195", "12345678909   ", "12345678909   " };
            Assert.Equal(documentos, registros2.Select(linha => linha.Substring(136, 14)));
            Assert.Equal(documentos, registros4.Select(linha => linha.Substring(1, 14)));
            // With no taker, record 4 is still written: a blank document, the RPS number, and 312
            // spaces, for 339 characters in all.
            Assert.Equal("4" + new string(' ', 14) + "000000000001" + new string(' ', 312), registros4[0]);
            Assert.Equal("4EXTERIOR      000000000002Cliente Exemplo Ltda", registros4[1].Substring(0, 47));
            // With no contact, the email and phone are blank.
            Assert.Equal(new string(' ', 50) + "Centro" + new string(' ', 54), registros4[4].Substring(registros4[4].Length - 110));
        }
    }
}
