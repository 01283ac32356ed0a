// Sostituto (stub) di OpenPop.NET, che qui non si può avere: passa il lavoro a MimeKit (con MailKit).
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
            Headers = new MessageHeader
            {
                Subject = messaggio.Subject,
                From = messaggio.From.Select(a => new RfcMailAddress(a)).FirstOrDefault(),
                To = messaggio.To.Select(a => new RfcMailAddress(a)).ToList()
            };
        }

        public MessageHeader Headers { get; }

        // null se il messaggio non ha una parte di solo testo
        public MessagePart FindFirstPlainTextVersion()
        {
            return messaggio.BodyParts.OfType<TextPart>().Where(p => p.IsPlain && !p.IsAttachment).Select(p => new MessagePart(p)).FirstOrDefault();
        }

        public List<MessagePart> FindAllAttachments()
        {
            return messaggio.Attachments.OfType<MimePart>().Select(p => new MessagePart(p)).ToList();
        }
    }

    public class MessagePart(MimePart parte)
    {
        public string FileName => parte.FileName;

        // Il contenuto decodificato
        public byte[] Body
        {
            get
            {
                var flusso = new MemoryStream();
                parte.Content.DecodeTo(flusso);
                return flusso.ToArray();
            }
        }

        public string GetBodyAsText() => ((TextPart)parte).Text;
    }
}

namespace OpenPop.Mime.Header
{
    public class MessageHeader
    {
        public string Subject;
        public RfcMailAddress From;
        public List<RfcMailAddress> To;
    }

    // ToString() è l'indirizzo come lo dà il messaggio
    public class RfcMailAddress(InternetAddress indirizzo)
    {
        public override string ToString() => indirizzo.ToString();
    }
}
