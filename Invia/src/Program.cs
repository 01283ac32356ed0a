using System;
using System.Net;
using System.Net.Mail;

namespace Invia
{
    internal class Program
    {
        // server SMTP
        private static readonly string ServerSmtp = Environment.GetEnvironmentVariable("ServerSmtp") ?? "smtp.gmail.com";
        // porta SMTP
        private static readonly int PortaSmtp = int.Parse(Environment.GetEnvironmentVariable("PortaSmtp") ?? "587");
        // usare SSL?
        private static readonly bool AbilitaSSL = bool.Parse(Environment.GetEnvironmentVariable("AbilitaSSL") ?? "true");

        // indirizzo email mittente
        private static readonly string EmailFrom = Environment.GetEnvironmentVariable("EmailFrom") ?? "@gmail.com";
        // indirizzo email destinatario
        private static readonly string EmailTo = Environment.GetEnvironmentVariable("EmailTo") ?? "@gmail.com";

        private static void Main(string[] args)
        {
            Console.WriteLine("Invio della posta elettronica al server {0}", ServerSmtp);
            Console.WriteLine();

            Console.Write("Password per l'account {0}: ", EmailFrom);
            var password = LeggiPassword();

            var messaggio = new MailMessage();
            messaggio.From = new MailAddress(EmailFrom);
            messaggio.To.Add(EmailTo);
            messaggio.Subject = string.Format("Messaggio di test - {0}", DateTime.Now);
            messaggio.Body = string.Format("Messaggio di test inviato al server SMTP {0}", ServerSmtp);
            messaggio.IsBodyHtml = false;
            messaggio.Attachments.Add(new System.Net.Mail.Attachment(@"../../computer.jpg"));

            var client = new SmtpClient(ServerSmtp, PortaSmtp);

            try
            {
                Console.WriteLine("Invio in corso...");

                client.Credentials = new NetworkCredential(EmailFrom, password);
                client.EnableSsl = AbilitaSSL;
                client.Send(messaggio);

                Console.WriteLine("Messaggio inviato con successo.");
#if DEBUG || TEST
                while (Console.ReadKey().Key != ConsoleKey.X) { }
#endif
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Errore: {0}", ex.Message);
#if DEBUG || TEST
                while (Console.ReadKey().Key != ConsoleKey.X) { }
#endif
            }
        }

        public static string LeggiPassword()
        {
            var password = "";
            var info = Console.ReadKey(true);
            while (info.Key != ConsoleKey.Enter)
            {
                if (info.Key != ConsoleKey.Backspace)
                {
                    Console.Write("*");
                    password += info.KeyChar;
                }
                else if (info.Key == ConsoleKey.Backspace)
                {
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = password.Substring(0, password.Length - 1);
                        var pos = Console.CursorLeft;
                        Console.SetCursorPosition(pos - 1, Console.CursorTop);
                        Console.Write(" ");
                        Console.SetCursorPosition(pos - 1, Console.CursorTop);
                    }
                }
                info = Console.ReadKey(true);
            }
            Console.WriteLine();
            return password;
        }
    }
}
