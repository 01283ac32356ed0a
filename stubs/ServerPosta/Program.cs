// Sostituto (stub) dei server SMTP e POP3 dell'account che Invia e Ricevi usano: solo su 127.0.0.1, senza SSL, la posta in memoria.
// Uso: dotnet ServerPosta.dll <portaSmtp> <portaPop> <account> <password>
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Net;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ServerPosta
{
    /// <summary>
    /// Runs two servers on loopback only. The SMTP server stores the raw bytes of each accepted
    /// message under every recipient address in the shared dictionary. The POP3 loop serves the
    /// account's mailbox from that dictionary, with one task per connection. SMTP login only
    /// accepts the account and password given as arguments. POP3 copies the mailbox at a successful
    /// PASS, so mail that arrives later in a session is not listed until the next login.
    /// </summary>
    internal class Program
    {
        // Per indirizzo, i messaggi come i byte ricevuti
        private static readonly ConcurrentDictionary<string, List<byte[]>> Caselle = new ConcurrentDictionary<string, List<byte[]>>();
        private static string Account, Password;

        private static async Task Main(string[] args)
        {
            Account = args[2];
            Password = args[3];
            var pop = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            pop.Start();

            // SMTP: login richiesto (AUTH LOGIN o PLAIN) anche senza SSL
            var opzioni = new SmtpServerOptionsBuilder().ServerName("localhost")
                .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0]))).AuthenticationRequired(true).AllowUnsecureAuthentication(true))
                .Build();
            var servizi = new ServiceProvider();
            servizi.Add(new DelegatingUserAuthenticator((utente, password) => utente == Account && password == Password));
            servizi.Add(new Archivio());
            var ascolto = new EndpointListenerFactory();
            ascolto.EndpointStarted += (s, e) => Console.WriteLine("ServerPosta in ascolto su 127.0.0.1: SMTP {0}, POP3 {1}", args[0], args[1]);
            servizi.Add(ascolto);
            _ = new SmtpServer.SmtpServer(opzioni, servizi).StartAsync(CancellationToken.None);

            while (true)
            {
                var client = await pop.AcceptTcpClientAsync();
                _ = Task.Run(() => SessionePop(client));
            }
        }

        // POP3: USER, PASS, STAT, RETR n, QUIT; -ERR per ogni altro comando
        private static async Task SessionePop(TcpClient client)
        {
            using (client)
            {
                var lettore = new StreamReader(client.GetStream(), Encoding.Latin1);
                var scrittore = new StreamWriter(client.GetStream(), Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
                await scrittore.WriteLineAsync("+OK ServerPosta");
                string utente = null;
                byte[][] casella = null;
                string riga;
                while ((riga = await lettore.ReadLineAsync()) != null)
                {
                    var parti = riga.Split(' ', 2);
                    var argomento = parti.Length > 1 ? parti[1] : "";
                    var risposta = "-ERR comando non valido";
                    switch (parti[0].ToUpperInvariant())
                    {
                        case "USER":
                            utente = argomento;
                            risposta = "+OK";
                            break;
                        case "PASS":
                            risposta = "-ERR account o password errati";
                            if (utente == Account && argomento == Password)
                            {
                                var messaggi = Caselle.GetOrAdd(Account, _ => new List<byte[]>());
                                lock (messaggi)
                                    casella = messaggi.ToArray();
                                risposta = "+OK";
                            }
                            break;
                        case "STAT" when casella != null:
                            risposta = $"+OK {casella.Length} {casella.Sum(m => m.Length)}";
                            break;
                        case "RETR" when casella != null && int.TryParse(argomento, out var n) && n >= 1 && n <= casella.Length:
                            // Un punto in più a inizio riga, poi la riga "."
                            var testo = Encoding.Latin1.GetString(casella[n - 1]);
                            if (!testo.EndsWith("\r\n"))
                                testo += "\r\n";
                            risposta = "+OK\r\n" + (testo.StartsWith(".") ? "." : "") + testo.Replace("\r\n.", "\r\n..") + ".";
                            break;
                        case "QUIT":
                            await scrittore.WriteLineAsync("+OK");
                            return;
                    }
                    await scrittore.WriteLineAsync(risposta);
                }
            }
        }

        // Ogni messaggio accettato va nella casella di ciascun destinatario
        private class Archivio : MessageStore
        {
            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                foreach (var destinatario in transaction.To)
                {
                    var messaggi = Caselle.GetOrAdd(destinatario.AsAddress(), _ => new List<byte[]>());
                    lock (messaggi)
                        messaggi.Add(buffer.ToArray());
                }
                return Task.FromResult(SmtpResponse.Ok);
            }
        }
    }
}
