// Stands in for the message classes of ActiveUp.Net.Mail (MailSystem.NET), which no registry
// serves: only the members DMail's AccountInfo uses, built on MimeKit.
using System.Collections.Generic;
using System.IO;
using MimeKit;

namespace ActiveUp.Net.Mail
{
    public class Address
    {
        public string Email { get; set; }
    }

    public class AddressCollection : List<string>
    {
    }

    public class MimeBody
    {
        public string Text { get; set; }
    }

    public class AttachmentCollection
    {
        private List<MimeEntity> m_entities = new List<MimeEntity>();

        internal List<MimeEntity> Entities { get { return m_entities; } }

        public int Count { get { return m_entities.Count; } }

        /// <summary>Attaches the file at path; AccountInfo passes false (no Content-ID).</summary>
        public void Add(string path, bool contentId)
        {
            m_entities.Add(new MimeKit.AttachmentCollection().Add(path));
        }

        /// <summary>Writes each attachment into folder under its own file name, numbered when it is taken.</summary>
        public void StoreToFolder(string folder)
        {
            foreach (MimeEntity entity in m_entities)
            {
                MimePart part = entity as MimePart;
                string name = Path.GetFileName((part != null ? part.FileName : entity.ContentDisposition?.FileName) ?? "message.eml");
                string path = Path.Combine(folder, name);
                // a name already taken gets a number: "message (1).eml"
                for (int n = 1; File.Exists(path); n++)
                    path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
                using (FileStream stream = File.Create(path))
                {
                    if (part != null)
                        part.Content.DecodeTo(stream);
                    else
                        ((MessagePart)entity).Message.WriteTo(stream);
                }
            }
        }
    }

    public class Message
    {
        private Address m_from = new Address();
        private AddressCollection m_to = new AddressCollection();
        private MimeBody m_bodyText = new MimeBody();
        private AttachmentCollection m_attachments = new AttachmentCollection();

        public Address From { get { return m_from; } }
        public AddressCollection To { get { return m_to; } }
        public string Subject { get; set; }
        public MimeBody BodyText { get { return m_bodyText; } }
        public AttachmentCollection Attachments { get { return m_attachments; } }

        public Message()
        {
        }

        /// <summary>A received message; only its attachments are read by DMail.</summary>
        internal Message(MimeMessage mime)
        {
            m_attachments.Entities.AddRange(mime.Attachments);
        }

        internal MimeMessage ToMime()
        {
            MimeMessage mime = new MimeMessage();
            mime.From.Add(MailboxAddress.Parse(m_from.Email));
            foreach (string to in m_to)
                mime.To.Add(MailboxAddress.Parse(to));
            mime.Subject = Subject ?? "";
            BodyBuilder builder = new BodyBuilder { TextBody = m_bodyText.Text };
            foreach (MimeEntity entity in m_attachments.Entities)
                builder.Attachments.Add(entity);
            mime.Body = builder.ToMessageBody();
            return mime;
        }
    }
}
