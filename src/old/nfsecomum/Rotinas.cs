/*
 * Logs the operation and returns a fixed ABRASF error reply whose root element is the operation
 * name followed by Resposta. The reply holds a single MensagemRetorno with code E99 that names the
 * operation.
 */
namespace nfsecomum
{
    public static class Rotinas
    {
        //resposta ABRASF da operacao que o plugin nao oferece
        public static string OperacaoNaoImplementada(string operacao)
        {
            Log.WriteLine("Operacao " + operacao + " nao implementada");
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Operação " + operacao + " não implementada para este município.</Mensagem><Correcao>Utilize outra operação.</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
