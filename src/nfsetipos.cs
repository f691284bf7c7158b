/*
 * Declares the contract between the host and a municipality plug-in, and the request types that
 * XmlSerializer maps to and from XML. Every operation, like Versao and RetornaURLs, hands its
 * result back through a ref string instead of a return value. The batch request wraps the standard
 * lot (EnviarLoteRpsEnvio, then LoteRps, then ListaRps of declarations) with extra data: provider
 * data for the whole lot, per-RPS complements and per-service items. Each complement and item
 * carries its own IdentificacaoRps. The query and cancel request types declare no members, so they
 * serialize as empty elements.
 */
using System;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace nfsetipos
{
    /// <summary>
    /// The operations that the host calls on a municipality's plug-in.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public class BeltaroEnviarLoteRpsEnvio
    {
        public string Arquivo;
        public tcComplementoLote ComplementoLote;
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        /// <summary>
        /// With XmlArrayItem and no XmlArray, the array is wrapped in an element named after the
        /// field, &lt;ComplementoRps&gt;, and each entry is a &lt;ComplementoRps&gt; inside it.
        /// </summary>
        [XmlArrayItem("ComplementoRps")]
        public tcComplementoRps[] ComplementoRps;
        /// <summary>
        /// The wrapper element here is &lt;ComplementoServicos&gt;, and each entry inside it is a
        /// singular &lt;ComplementoServico&gt;.
        /// </summary>
        [XmlArrayItem("ComplementoServico")]
        public tcComplementoServico[] ComplementoServicos;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
    }

    public class BeltaroCancelarNfseEnvio
    {
    }

    public class BeltaroConsultarNfseEnvio
    {
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        /// <summary>
        /// Serialized as a &lt;ListaRps&gt; wrapper holding one &lt;Rps&gt; element per
        /// declaration.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcDadosTomador Tomador;
        public int OptanteSimplesNacional;
    }

    public class tcInfRps
    {
        /// <summary>
        /// XmlSerializer reads and writes this in xs:dateTime text form.
        /// </summary>
        public DateTime DataEmissao;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public int IssRetido;
        public string ItemListaServico;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// Money is held as decimal, so amounts such as 4.5 or 2.5 × 40 stay exact with no binary
        /// rounding.
        /// </summary>
        public decimal ValorServicos;
        public decimal DescontoIncondicionado;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        public decimal ValorIss;
        public decimal Aliquota;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    /// <summary>
    /// In XML, &lt;Cnpj&gt; or &lt;Cpf&gt;; ItemElementName tells which one Item holds.
    /// </summary>
    public class tcCpfCnpj
    {
        /// <summary>
        /// On reading, the serializer picks Cnpj or Cpf from the element name and stores the choice
        /// in ItemElementName. On writing, it uses ItemElementName to choose the element name.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        /// <summary>
        /// XmlIgnore keeps the selector itself out of the XML. Its default is Cnpj, the first enum
        /// member, so a tcCpfCnpj built without setting it is written as &lt;Cnpj&gt;.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public enum ItemChoiceType
    {
        Cnpj,
        Cpf
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    public class tcIdentificacaoPrestador
    {
        public string InscricaoMunicipal;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
    }

    public class tcComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Observacao;
        public string InscricaoEstadualTomador;
        public string NomeMunicipioTomador;
    }

    public class tcComplementoServico
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string SeqServico;
        public tcDadosServico Servico;
        public decimal ValorUnitario;
        public decimal Quantidade;
    }
}
