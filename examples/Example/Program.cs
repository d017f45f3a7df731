/*
 * Runs each service proxy once, in order, against the configured endpoints. It submits two offers
 * and prints the rejected ones, then records an audit whose value is the same offer list and
 * prints yesterday's audit events. It adds a file, lists its folder, reads the file back and only
 * then deletes it, because the file-manager test expects a read after deletion to throw. It ends
 * by sending an activity event, reading today's events and sending an e-mail.
 */
using Indigo.Sinapsis.Core.Audit;
using Indigo.Sinapsis.Core.Domain.Bidding;
using Indigo.Sinapsis.Core.FileManager;
using Indigo.Sinapsis.Core.Infrastructure;
using Indigo.Sinapsis.Core.Notification;
using Indigo.Sinapsis.Servless.Proxies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Example
{
    public static class Program
    {
        public static async Task Main()
        {
            // One priced and one zero-priced offer: the Ofertar test expects only a zero-priced
            // offer back as an error, so this should print one rejection.
            var offers = new List<BiddinOfferSupplier<Guid>>
            {
                new BiddinOfferSupplier<Guid> { ID = Guid.NewGuid(), ProductSupplierProduct = new ProductSupplierProduct { Price = 120m } },
                new BiddinOfferSupplier<Guid> { ID = Guid.NewGuid(), ProductSupplierProduct = new ProductSupplierProduct { Price = 0m } }
            };
            foreach (var error in await new FxOfferSupplierProxy().Ofertar(offers))
                Console.WriteLine("Oferta rechazada " + error.ID + ": " + error.Error);

            // Action and Fact are left at their enum defaults, Create and Externo, which is the
            // case where the offer-price test expects the stored value to have its prices blanked.
            await new FxAuditProxy(false, offers).RegisterAudit(new AuditLog { Entity = Entity.BiddintOfferSupplier, Email = "proveedor@sinapsis.test" });
            // DateTime.Today is midnight, so this asks for the span from the start of yesterday to
            // the start of today, as the first audit test does.
            foreach (var e in await new FxAuditProxy(false, null).GetEvents(DateTime.Today.AddDays(-1), DateTime.Today))
                Console.WriteLine("Auditoria: " + e.Action + " " + e.Entity + " " + e.Email + " " + e.DateActionDate);

            var files = new FxAzureFileManagerProxy();
            var file = new FileDescriptor { Identifier = Guid.NewGuid(), ContainerName = "docs", IdFolder = Guid.NewGuid(), TypeFile = ".txt", Name = "hola.txt", FileData = Encoding.UTF8.GetBytes("Hola Sinapsis") };
            Console.WriteLine("Archivo agregado: " + await files.Add(file));
            // The listing is chosen by the descriptor's container and folder, so any other file
            // already in that folder is printed too.
            Console.WriteLine("Archivos en la carpeta: " + string.Join(", ", (await files.GetFiles(file)).Select(f => f.Name)));
            Console.WriteLine("Contenido: " + Encoding.UTF8.GetString(await files.GetFile(file)));
            await files.Delete(file);
            Console.WriteLine("Archivo eliminado: " + file.Name);

            var activity = new FxRegActivity();
            await activity.SendMessageNotification(new Event { Action = "Login", App = "WebCustomerExterno", Email = "cliente@sinapsis.test", DateActionDate = DateTime.Now });
            // The activity test expects an 18:00 event back with an upper bound at that day's
            // midnight, so Today to Today should include the login sent just above.
            foreach (var e in await activity.GetEvents(DateTime.Today, DateTime.Today))
                Console.WriteLine("Actividad: " + e.Action + " " + e.Email + " " + e.DateActionDate);

            await new FxEmailNotificationProxy().SendMessageNotification(new MessageNotification { To = "cliente@sinapsis.test", Subject = "Su oferta fue recibida", Body = "Gracias" });
            Console.WriteLine("Notificacion enviada a cliente@sinapsis.test");
        }
    }
}
