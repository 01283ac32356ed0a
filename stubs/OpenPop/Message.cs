// Sostituto (stub) di OpenPop.NET, che qui non si può avere: passa il lavoro a MimeKit (con MailKit).
// Contiene solo i membri che Ricevi usa.
using MimeKit;
using OpenPop.Mime.Header;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenPop.Mime
{
    public class Message
    {
        private readonly MimeMessage messaggio;

        public Message(MimeMessage messaggio)
        {
            this.messaggio = messaggio;
            Headers = new MessageHeader(messaggio);
        }

        public MessageHeader Headers { get; }

        // null se il messaggio non ha una parte di solo testo
        public MessagePart FindFirstPlainTextVersion()
        {
            var testo = messaggio.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsPlain && !p.IsAttachment);
            return testo != null ? new MessagePart(testo) : null;
        }

        public List<MessagePart> FindAllAttachments()
        {
            return messaggio.Attachments.OfType<MimePart>().Select(p => new MessagePart(p)).ToList();
        }
    }

    public class MessagePart
    {
        private readonly MimePart parte;

        public MessagePart(MimePart parte)
        {
            this.parte = parte;
        }

        public string FileName => parte.FileName;

        // Il contenuto decodificato (per esempio da base64)
        public byte[] Body
        {
            get
            {
                var flusso = new MemoryStream();
                parte.Content.DecodeTo(flusso);
                return flusso.ToArray();
            }
        }

        public string GetBodyAsText()
        {
            return ((TextPart)parte).Text;
        }
    }
}

namespace OpenPop.Mime.Header
{
    public class MessageHeader
    {
        public MessageHeader(MimeMessage messaggio)
        {
            Subject = messaggio.Subject;
            From = messaggio.From.Count > 0 ? new RfcMailAddress(messaggio.From[0]) : null;
            To = messaggio.To.Select(a => new RfcMailAddress(a)).ToList();
        }

        public string Subject { get; }
        public RfcMailAddress From { get; }
        public List<RfcMailAddress> To { get; }
    }

    public class RfcMailAddress
    {
        private readonly InternetAddress indirizzo;

        public RfcMailAddress(InternetAddress indirizzo)
        {
            this.indirizzo = indirizzo;
        }

        // L'indirizzo come lo dà il messaggio
        public override string ToString()
        {
            return indirizzo.ToString();
        }
    }
}
