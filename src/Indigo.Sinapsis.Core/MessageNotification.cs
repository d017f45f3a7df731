/*
 * An e-mail to send: recipient, subject and body text.
 */
namespace Indigo.Sinapsis.Core.Notification
{
    public class MessageNotification
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}
