using Indigo.Sinapsis.Core.Audit;
using Indigo.Sinapsis.Core.Domain.Bidding;
using Indigo.Sinapsis.Core.FileManager;
using Indigo.Sinapsis.Core.Infrastructure;
using Indigo.Sinapsis.Core.Notification;
using Indigo.Sinapsis.Servless.Proxies;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Npgsql;
using Sinapsis.Functions;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;
using Action = Indigo.Sinapsis.Core.Audit.Action;

namespace Indigo.Sinapsis.Data.Servless.Tests
{
    /// <summary>
    /// Starts the app once for all tests in the class and stops it when the class is done, so the
    /// fixed port is held only while the tests run.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        public Functions Functions = new Functions();
        private readonly WebApplication _app;
        public StandInFixture() => _app = Functions.Start("http://127.0.0.1:7071");
        /// <summary>
        /// Blocks until shutdown completes, releasing the port before another run binds it.
        /// </summary>
        public void Dispose() => _app.StopAsync().Wait();
    }

    public class ProxiesTests : IClassFixture<StandInFixture>
    {
        private readonly Functions _functions;
        public ProxiesTests(StandInFixture fixture) => _functions = fixture.Functions;

        /// <summary>
        /// Single throws on zero or several matches, so this also proves the record was stored
        /// exactly once.
        /// </summary>
        private JsonNode Stored(string store, Guid auditID) => _functions.Store(store).Single(d => d["AuditID"].GetValue<Guid>() == auditID);
        /// <summary>
        /// A missing key gives null, which makes the Guid.Parse calls below throw.
        /// </summary>
        private static string Setting(string key) => ConfigurationManager.AppSettings[key];
        private static BiddinOfferSupplier<Guid> Offer(decimal price) => new BiddinOfferSupplier<Guid> { ID = Guid.NewGuid(), ProductSupplierProduct = new ProductSupplierProduct { Price = price } };

        [Fact]
        public async Task RegisterAudit_LandsInTheCompanysStoreAndReadsBackAsEvents()
        {
            var audit = new AuditLog { Entity = Entity.FileManager, Email = Guid.NewGuid() + "@sinapsis.test" };
            await new FxAuditProxy(false, new FileDescriptor { Name = "a.txt" }).RegisterAudit(audit);
            var events = await new FxAuditProxy(false, null).GetEvents(DateTime.Today.AddDays(-1), DateTime.Today);
            // Entity and Action come back as enum names, and Action was never set, so it reads
            // Create.
            Assert.Contains(events, e => e.Email == audit.Email && e.Entity == "FileManager" && e.Action == "Create");

            // A CompanyID taken from settings must route the record into its own named store
            // instead of the default audit store.
            var jaldalia = new AuditLog { Entity = Entity.FileManager, CompanyID = Guid.Parse(Setting("JaldaliaQXID")) };
            await new FxAuditProxy(false, "x").RegisterAudit(jaldalia);
            Assert.NotNull(Stored("jaldalia", jaldalia.AuditID));
        }

        [Fact]
        public async Task RegisterAudit_BlanksThePricesOfCreatedOffers()
        {
            var audit = new AuditLog { Action = Action.Create, Fact = Fact.Externo, Entity = Entity.BiddintOfferSupplier };
            var offers = new List<BiddinOfferSupplier<Guid>> { Offer(10m), Offer(25.5m) };
            await new FxAuditProxy(false, offers).RegisterAudit(audit);
            // The caller's offers must keep their prices of 10 and 25.5, while the stored
            // Next_Value, read back with Newtonsoft, must hold both offers at 0.
            Assert.Equal(new[] { 10m, 25.5m }, offers.Select(o => o.ProductSupplierProduct.Price));
            var stored = JsonConvert.DeserializeObject<List<BiddinOfferSupplier<Guid>>>((string)Stored("audit", audit.AuditID)["Next_Value"]);
            Assert.Equal(2, stored.Count);
            Assert.All(stored, o => Assert.Equal(0m, o.ProductSupplierProduct.Price));
        }

        [Fact]
        public async Task RegisterAudit_SendsATooLargeValueToTheFileManager()
        {
            var audit = new AuditLog { Entity = Entity.FileManager };
            // A value over a million characters. The ñ makes the check depend on the bytes being
            // decoded as UTF-8.
            var value = "Año " + new string('x', 1000000);
            await new FxAuditProxy(false, value).RegisterAudit(audit);
            // Only the AuditID is kept in Next_Value. The full value is expected as a file named
            // after that ID with a .json extension, in the container and folder given by settings,
            // holding the value JSON-serialized, quotes included.
            Assert.Equal(audit.AuditID.ToString(), (string)Stored("audit", audit.AuditID)["Next_Value"]);
            var file = new FileDescriptor { Name = audit.AuditID + ".json", ContainerName = Setting("ContainerAudit"), IdFolder = Guid.Parse(Setting("FoldertoAudit")) };
            Assert.Contains(await new FxAzureFileManagerProxy().GetFiles(file), f => f.Name == file.Name);
            Assert.Equal(JsonConvert.SerializeObject(value), Encoding.UTF8.GetString(await new FxAzureFileManagerProxy().GetFile(file)));
        }

        [Fact]
        public async Task RegisterAudit_WithAdvanceStoresThePreviousRow()
        {
            var id = Guid.NewGuid();
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Sinapsis"].ConnectionString))
            {
                connection.Open();
                // Positional values, so they must follow the table's column order: ID, then name,
                // then container. A fresh GUID per run keeps rows left from earlier runs from
                // clashing.
                using (var command = new NpgsqlCommand("INSERT INTO \"FileManager\" VALUES (@id, 'before.txt', 'docs')", connection))
                {
                    command.Parameters.AddWithValue("id", id);
                    command.ExecuteNonQuery();
                }
            }
            var audit = new AuditLog { Entity = Entity.FileManager };
            await new FxAuditProxy(true, new FileDescriptor { Identifier = id, Name = "after.txt" }).RegisterAudit(audit);
            // With true passed, Previous_Value must hold the row as it was before the change,
            // keyed by column name.
            var previous = JsonConvert.DeserializeObject<Dictionary<string, string>>((string)Stored("audit", audit.AuditID)["Previous_Value"]);
            Assert.Equal(id.ToString(), previous["ID"]);
            Assert.Equal("before.txt", previous["Name"]);

            var created = new AuditLog { Entity = Entity.FileManager };
            // An Identifier with no row must store the JSON text null rather than leave the field
            // empty.
            await new FxAuditProxy(true, new FileDescriptor { Identifier = Guid.NewGuid() }).RegisterAudit(created);
            Assert.Equal("null", (string)Stored("audit", created.AuditID)["Previous_Value"]);
        }

        [Fact]
        public async Task RegisterAudit_OfAnUnknownCompanyFails()
        {
            // A CompanyID that matches no configured company must surface as an
            // ApplicationException.
            await Assert.ThrowsAsync<ApplicationException>(() => new FxAuditProxy(false, "x").RegisterAudit(new AuditLog { CompanyID = Guid.NewGuid() }));
        }

        [Fact]
        public async Task FileManager_AddsListsGetsAndDeletesFiles()
        {
            var byConfig = new FxAzureFileManagerProxy();
            // Built from the same settings the parameterless constructor reads, so both proxies
            // must reach one file store; that is why files added through one are read through the
            // other.
            var byArgs = new FxAzureFileManagerProxy(Setting("FxGetUrlFileManager"), Setting("FxFileManager"));
            var folder = Guid.NewGuid();
            var first = new FileDescriptor { Identifier = Guid.NewGuid(), ContainerName = "docs", IdFolder = folder, TypeFile = ".txt", Name = "uno.txt", FileData = Encoding.UTF8.GetBytes("uno") };
            var second = new FileDescriptor { Identifier = Guid.NewGuid(), ContainerName = "docs", IdFolder = folder, TypeFile = ".txt", Name = "dos.txt", FileData = Encoding.UTF8.GetBytes("dos") };
            Assert.Equal("uno.txt", await byConfig.Add(first));
            await byArgs.Add(second);
            // Both files share first's container and folder, so listing by first returns both. The
            // names are sorted because the listing order is not fixed.
            Assert.Equal(new[] { "dos.txt", "uno.txt" }, (await byArgs.GetFiles(first)).Select(f => f.Name).OrderBy(n => n));
            Assert.Equal(second.FileData, await byConfig.GetFile(second));
            await byArgs.Delete(first);
            // Reading a deleted file must throw ApplicationException rather than return empty
            // bytes.
            await Assert.ThrowsAsync<ApplicationException>(() => byConfig.GetFile(first));
        }

        [Fact]
        public async Task Ofertar_ReturnsTheOffersWithoutPrice()
        {
            var free = Offer(0m);
            var errors = await new FxOfferSupplierProxy().Ofertar(new List<BiddinOfferSupplier<Guid>> { Offer(12m), free });
            // Assert.Single also fails if the 12-priced offer came back, so only the zero-priced
            // one may be refused.
            Assert.Equal(free.ID, Assert.Single(errors).ID);
        }

        [Fact]
        public async Task RegActivity_SendsEventsAndReadsThemByDate()
        {
            var byConfig = new FxRegActivity();
            var byArgs = new FxRegActivity(Setting("FxGetUrlRegActivation"), Setting("FxGetRegActivation"), Setting("FxGetEvents"));
            // A fixed date far from today keeps these events out of the today-based reads in other
            // tests.
            var day = new DateTime(2001, 3, 10);
            await byConfig.SendMessageNotification(new Event { Action = "Login", DateActionDate = day.AddHours(9) });
            await byArgs.SendMessageNotification(new Event { Action = "Logout", DateActionDate = day.AddDays(1).AddHours(18) });
            // The expected result includes the 18:00 event on the second day, so the upper date
            // counts its whole day.
            Assert.Equal(new[] { "Login", "Logout" }, (await byArgs.GetEvents(day, day.AddDays(1))).Select(e => e.Action).OrderBy(a => a));
            // A week ending the day before must be empty, so the lower side of the range must
            // exclude earlier days.
            Assert.Empty(await byConfig.GetEvents(day.AddDays(-7), day.AddDays(-1)));
        }

        [Fact]
        public async Task EmailNotification_ReachesTheOutbox()
        {
            var message = new MessageNotification { To = "cliente@sinapsis.test", Subject = "Respuesta a su pregunta", Body = "Gracias" };
            await new FxEmailNotificationProxy().SendMessageNotification(message);
            // E-mails have no read-back call, so the outbox queue is inspected directly.
            Assert.Contains(_functions.Outbox, m => (string)m["To"] == message.To && (string)m["Subject"] == message.Subject);
        }
    }
}
