using System;
using System.IO;

namespace nfsecomum
{
    public static class Log
    {
        private static readonly object trava = new object();

        /// <summary>
        /// Appends the line, after the date and time, to nfse.log in the current folder.
        /// </summary>
        public static void WriteLine(string linha)
        {
            lock (trava)
            {
                File.AppendAllText("nfse.log", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + linha + Environment.NewLine);
            }
        }
    }

    public static class Rotinas
    {
        /// <summary>
        /// The answer for an operation that the municipality does not offer, in the shape of the
        /// success answer, with code 99.
        /// </summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Operação " + operacao + " não implementada para este município</Mensagem></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
