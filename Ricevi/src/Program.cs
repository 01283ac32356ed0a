using OpenPop.Mime;
using OpenPop.Mime.Header;
using OpenPop.Pop3;
using OpenPop.Pop3.Exceptions;
using System;
using System.IO;

namespace Ricevi
{
    class Program
    {
        // Impostare i seguenti parametri relativi all'account da leggere

        private static readonly string ServerPop = Environment.GetEnvironmentVariable("ServerPop") ?? "pop.gmail.com";
        private static readonly int PortaPop = int.Parse(Environment.GetEnvironmentVariable("PortaPop") ?? "995");
        /// <summary>
        /// Port 995 is used together with SSL, because the connection is secure from the start.
        /// </summary>
        private static readonly bool AbilitaSSL = bool.Parse(Environment.GetEnvironmentVariable("AbilitaSSL") ?? "true");
        private static readonly string Account = Environment.GetEnvironmentVariable("Account") ?? "@gmail.com";

        static void Main(string[] args)
        {
            // This stays null until at least one message has been read, and that decides whether
            // the details are shown.
            Message email = null;

            Console.WriteLine("Ricezione della posta elettronica dal server {0}", ServerPop);
            Console.WriteLine();
            Console.Write("Password per l'account {0}: ", Account);
            string password = LeggiPassword();

            Pop3Client pop3 = new Pop3Client();

            try
            {
                // Collegarsi al server POP3
                pop3.Connect(ServerPop, PortaPop, AbilitaSSL);

                // Eseguire l'autenticazione
                pop3.Authenticate(Account, password);

                // Ottenere il numero dei messaggi
                int totMessaggi = pop3.GetMessageCount();
                Console.WriteLine("Numero di messaggi: {0}", totMessaggi);

                // Visualizzare l'oggetto dei messaggi
                for (int i = 1; i <= totMessaggi; i++)
                {
                    // Numbering starts at 1, not 0. After the loop, email holds the last message
                    // fetched, so it stays null when the mailbox is empty.
                    email = pop3.GetMessage(i);
                    Console.WriteLine("{0}. {1}", i, email.Headers.Subject);
                }

                // Visualizzare dettagli del messaggio più recente
                if (email != null)
                {
                    // Message numbers run from 1 to the count, so the highest number is taken as
                    // the newest; it is fetched again to show its details.
                    email = pop3.GetMessage(totMessaggi);
                    Console.WriteLine();
                    Console.WriteLine("Dettagli del messaggio più recente");
                    Console.WriteLine("----------------------------------");
                    Console.WriteLine("Da: {0}", email.Headers.From);
                    Console.Write("A: ");
                    foreach (RfcMailAddress indirizzo in email.Headers.To)
                        Console.Write("{0};", indirizzo);
                    Console.WriteLine();
                    Console.WriteLine("Oggetto: {0}", email.Headers.Subject);
                    MessagePart testo = email.FindFirstPlainTextVersion();
                    // If the message has no plain-text part, an empty body is printed.
                    Console.WriteLine("Corpo del messaggio: {0}", testo != null ? testo.GetBodyAsText() : "");

                    // Salvare eventuali allegati collegati al messaggio
                    foreach (MessagePart parte in email.FindAllAttachments())
                    {
                        // Path.GetFileName keeps only the name part, so every attachment is
                        // written to the current directory; a taken name gets a number in front.
                        string nome = Path.GetFileName(parte.FileName);
                        for (int n = 1; File.Exists(nome); n++)
                            nome = n + "_" + Path.GetFileName(parte.FileName);
                        File.WriteAllBytes(nome, parte.Body);
                        Console.WriteLine("Allegato: {0} (salvato su disco)", nome);
                    }
                }

                // Disconnessione dal server
                pop3.Disconnect();
            }
            catch (Exception e)
            {
                // Errors from connecting, authenticating, reading or saving all end up here. In
                // that case Disconnect is not reached.
                Console.Error.WriteLine("Errore: {0}", e.Message);
            }

        }

        /// <summary>
        /// Consente di leggere la password, visualizzando un asterisco per ogni carattere letto 
        /// (supporto di backspace per modificare il valore). 
        /// </summary>
        /// <returns>La stringa relativa alla password letta.</returns>
        public static string LeggiPassword()
        {
            // Leggere i caratteri fino a quando viene digitato Invio
            string password = "";
            // Passing true keeps the typed key from being echoed, so only asterisks appear.
            ConsoleKeyInfo info = Console.ReadKey(true);
            while (info.Key != ConsoleKey.Enter)
            {
                // Visualizzare un asterisco per ogni carattere letto,
                // supportando l'uso del tasto Backspace per modificare il
                // valore della password
                if (info.Key != ConsoleKey.Backspace)
                {
                    Console.Write("*");
                    password += info.KeyChar;
                }
                else
                    if (info.Key == ConsoleKey.Backspace)
                        if (!string.IsNullOrEmpty(password))
                        {
                            // Rimuovere l'ultimo carattere dalla password
                            password = password.Substring(0, password.Length - 1);
                            // Spostare il cursore indietro di una posizione ecd 
                            // eliminare il corrispondente asterisco
                            int posPrec = Console.CursorLeft;
                            // The cursor goes back one column, a space covers the asterisk, and
                            // the cursor goes back again so the next asterisk takes that place.
                            Console.SetCursorPosition(posPrec - 1, 
                                Console.CursorTop);
                            Console.Write(" ");
                            Console.SetCursorPosition(posPrec - 1, 
                                Console.CursorTop);
                        }
                // Leggere il carattere successivo
                info = Console.ReadKey(true);
            }
            // Mandare a capo il cursore
            Console.WriteLine();
            return password;
        }
    }
}
