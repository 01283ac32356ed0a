/*
 * Runs end-to-end tests of the sending and receiving programs against a local mail server process.
 * Each test instance gets two free loopback ports and a temporary folder, then starts the server
 * with the account io@localhost and password segreta, and Dispose kills it. Esegui runs a program
 * under script so that it has a terminal, types keys into it and returns its whole output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    // Ogni test avvia ServerPosta su porte libere, poi Invia e Ricevi in un terminale
    public class PostaTest : IDisposable
    {
        /// <summary>
        /// Four levels up from the test build output is the repository root, where the server,
        /// Invia and Ricevi builds are looked up.
        /// </summary>
        private static readonly string Radice = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        private readonly int portaSmtp = PortaLibera();
        private readonly int portaPop = PortaLibera();
        private readonly string cartella = Directory.CreateTempSubdirectory().FullName;
        private readonly Process server;

        public PostaTest()
        {
            server = Process.Start(new ProcessStartInfo("dotnet", $"{Radice}/stubs/ServerPosta/bin/Debug/ServerPosta.dll {portaSmtp} {portaPop} io@localhost segreta") { RedirectStandardOutput = true });
            // Blocks until the server prints its first line, so no program starts before that.
            server.StandardOutput.ReadLine();
        }

        public void Dispose() => server.Kill();

        [Fact]
        public void InviaDueVolteERiceviLeggeIlPiuRecente()
        {
            // The typed password appears as seven asterisks, one per character of segreta.
            Assert.Contains("io@localhost: *******\r\nInvio in corso...\r\nMessaggio inviato con successo.", Invia("segreta"));
            Thread.Sleep(1000);
            Assert.Contains("Messaggio inviato con successo.", Invia("segreta"));

            var uscita = Ricevi("segreta");
            Assert.Contains("Numero di messaggi: 2", uscita);
            // Captures the two listed subjects, which must differ.
            var oggetti = Regex.Match(uscita, "1. (.+)\r\n2. (.+)\r\n");
            Assert.NotEqual(oggetti.Groups[1].Value, oggetti.Groups[2].Value);
            // The details shown belong to the message listed second, whose subject is group 2.
            Assert.Contains("Da: io@localhost\r\nA: io@localhost;\r\nOggetto: " + oggetti.Groups[2].Value + "\r\n"
                + "Corpo del messaggio: Messaggio di test inviato al server SMTP 127.0.0.1\r\n"
                + "Allegato: computer.jpg (salvato su disco)", uscita);
            Assert.Equal(File.ReadAllBytes($"{Radice}/Invia/src/computer.jpg"), File.ReadAllBytes($"{cartella}/computer.jpg"));
            // Overwriting the saved file and then receiving again shows that the new copy goes to
            // 1_computer.jpg and leaves the existing file unchanged.
            File.WriteAllText($"{cartella}/computer.jpg", "mio");
            Assert.Contains("Allegato: 1_computer.jpg", Ricevi("segreta"));
            Assert.Equal("mio", File.ReadAllText($"{cartella}/computer.jpg"));
        }

        [Fact]
        public void PasswordErrataECasellaVuota()
        {
            Assert.Contains("Errore: ", Invia("sbagliata"));
            Assert.Contains("Errore: account o password errati", Ricevi("sbagliata"));

            Assert.EndsWith("Numero di messaggi: 0\r\n", Ricevi("segreta"));
        }

        /// <summary>
        /// Enter follows the password, then an x key.
        /// </summary>
        private string Invia(string password) => Esegui(Radice + "/Invia/src/bin/Debug", "Invia.dll", password + "\rx");

        /// <summary>
        /// Ricevi runs in the temporary folder, so attachments are saved there.
        /// </summary>
        private string Ricevi(string password) => Esegui(cartella, Radice + "/Ricevi/src/bin/Debug/Ricevi.dll", password + "\r");

        // Avvia il programma in un terminale (script) con le impostazioni di ServerPosta, gli scrive i tasti e ne legge l'uscita
        private string Esegui(string cartella, string programma, string tasti)
        {
            var impostazioni = $"ServerSmtp=127.0.0.1 PortaSmtp={portaSmtp} ServerPop=127.0.0.1 PortaPop={portaPop} AbilitaSSL=false EmailFrom=io@localhost EmailTo=io@localhost Account=io@localhost";
            // The settings reach the program as environment variables, and /dev/null discards
            // script's own transcript.
            var processo = Process.Start(new ProcessStartInfo("script", $"-qec \"env {impostazioni} dotnet {programma}\" /dev/null") { WorkingDirectory = cartella, RedirectStandardInput = true, RedirectStandardOutput = true });
            processo.StandardInput.Write(tasti);
            processo.StandardInput.Close();
            // Reading starts before the wait, so a full output pipe cannot stall the child. After
            // 30 seconds the whole process tree is killed, and whatever output was read is
            // returned.
            var uscita = processo.StandardOutput.ReadToEndAsync();
            if (!processo.WaitForExit(30000))
                processo.Kill(true);
            return uscita.Result;
        }

        private static int PortaLibera()
        {
            // Port 0 makes the system pick an unused port, and the listener is stopped so the
            // server can bind it.
            var prova = new TcpListener(IPAddress.Loopback, 0);
            prova.Start();
            var porta = ((IPEndPoint)prova.LocalEndpoint).Port;
            prova.Stop();
            return porta;
        }
    }
}
