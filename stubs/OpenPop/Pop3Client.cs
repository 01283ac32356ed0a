// Sostituto (stub) di OpenPop.NET, che qui non si può avere: passa il lavoro a MailKit.
using MailKit;
using MailKit.Security;
using OpenPop.Mime;
using OpenPop.Pop3.Exceptions;
using System;
using System.Text;

namespace OpenPop.Pop3
{
    public class Pop3Client
    {
        private readonly UltimaRisposta risposta = new UltimaRisposta();
        private readonly MailKit.Net.Pop3.Pop3Client client;

        public Pop3Client() => client = new MailKit.Net.Pop3.Pop3Client(risposta);

        public void Connect(string hostname, int port, bool useSsl)
        {
            client.Connect(hostname, port, useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
        }

        public void Authenticate(string username, string password)
        {
            try
            {
                client.Authenticate(username, password);
            }
            catch (AuthenticationException e)
            {
                throw new InvalidLoginException(risposta.Testo.Replace("-ERR", "").Trim(), e);
            }
        }

        public int GetMessageCount() => client.Count;

        // Numerati da 1; MailKit conta da 0
        public Message GetMessage(int messageNumber) => new Message(client.GetMessage(messageNumber - 1));

        public void Disconnect() => client.Disconnect(true);

        // Ricorda l'ultima risposta del server, che dice perché rifiuta il login
        private class UltimaRisposta : IProtocolLogger
        {
            public string Testo = "";
            public IAuthenticationSecretDetector AuthenticationSecretDetector { get; set; }
            public void LogConnect(Uri uri) { }
            public void LogClient(byte[] buffer, int offset, int count) { }
            public void LogServer(byte[] buffer, int offset, int count) => Testo = Encoding.UTF8.GetString(buffer, offset, count);
            public void Dispose() { }
        }
    }
}

namespace OpenPop.Pop3.Exceptions
{
    // Il server ha rifiutato il login; Message ne dà il motivo
    public class InvalidLoginException(string message, Exception innerException) : Exception(message, innerException);
}
