/*
 * Appends each line, prefixed with the local day/month/year and time, to integrador.log in the
 * current working directory as UTF-8. The lock serializes writers within one process.
 */
using System;
using System.IO;
using System.Text;

namespace nfsecomum
{
    //log do integrador, na pasta corrente
    public static class Log
    {
        private const string ARQUIVO = "integrador.log";
        private static readonly object trava = new object();

        public static void WriteLine(string linha)
        {
            lock (trava)
            {
                File.AppendAllText(ARQUIVO, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + linha + Environment.NewLine, Encoding.UTF8);
            }
        }
    }
}
