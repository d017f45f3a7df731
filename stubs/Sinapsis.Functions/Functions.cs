// Stand-in for the Sinapsis serverless functions (audit, activity, file manager, offers, e-mail),
// which can't be had here: it keeps in memory what it is sent and answers from that.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Sinapsis.Functions
{
    public class Functions
    {
        public ConcurrentDictionary<string, ConcurrentQueue<JsonNode>> Stores = new ConcurrentDictionary<string, ConcurrentQueue<JsonNode>>();
        public ConcurrentDictionary<string, JsonNode> Files = new ConcurrentDictionary<string, JsonNode>();
        public ConcurrentQueue<JsonNode> Offers = new ConcurrentQueue<JsonNode>();
        public ConcurrentQueue<JsonNode> Outbox = new ConcurrentQueue<JsonNode>();

        public static void Main(string[] args) => new Functions().Start(args.Length > 0 ? args[0] : "http://127.0.0.1:7071").WaitForShutdown();

        public ConcurrentQueue<JsonNode> Store(string name) => Stores.GetOrAdd(name, _ => new ConcurrentQueue<JsonNode>());

        private static async Task<JsonNode> Read(HttpRequest request) => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());

        private static string FileKey(object container, object name) => container + "/" + name;

        public WebApplication Start(string url)
        {
            var app = WebApplication.Create();
            app.Urls.Add(url);
            app.MapPost("/{store}/api/Audit", async (string store, HttpRequest request) => Store(store).Enqueue(await Read(request)));
            app.MapPost("/{store}/api/RegActivation", async (string store, HttpRequest request) => Store(store).Enqueue(await Read(request)));
            app.MapGet("/{store}/api/Events/{from}/{to}", (string store, DateTime from, DateTime to) =>
                Store(store).Where(d => d["DateActionDate"].GetValue<DateTime>() >= from && d["DateActionDate"].GetValue<DateTime>() <= to).ToArray());
            app.MapPost("/api/FileManager/Add", async (HttpRequest request) =>
            {
                var file = await Read(request);
                Files[FileKey(file["ContainerName"], file["Name"])] = file;
                return file["Name"].GetValue<string>();
            });
            app.MapGet("/api/FileManager/GetFile", (string Name, string Container) =>
                Files.TryGetValue(FileKey(Container, Name), out var file) ? Results.Bytes(Convert.FromBase64String(file["FileData"].GetValue<string>())) : Results.NotFound());
            app.MapGet("/api/FileManager/DeleteFile", (string Name, string Container) =>
                Files.TryRemove(FileKey(Container, Name), out _) ? Results.Ok() : Results.NotFound());
            app.MapGet("/api/FileManager/GetFiles", (Guid Folder, string Container) =>
                Files.Values.Where(f => (string)f["ContainerName"] == Container && f["IdFolder"].GetValue<Guid>() == Folder).ToArray());
            app.MapPost("/api/Offer", async (HttpRequest request) =>
            {
                var errors = new JsonArray();
                foreach (var offer in (await Read(request)).AsArray())
                {
                    if ((offer["ProductSupplierProduct"]?["Price"]?.GetValue<decimal>() ?? 0) > 0)
                        Offers.Enqueue(offer);
                    else
                        errors.Add(new JsonObject { ["ID"] = offer["ID"]?.DeepClone(), ["Error"] = "El precio de la oferta debe ser mayor a cero" });
                }
                return errors;
            });
            app.MapPost("/api/EmailNotification", async (HttpRequest request) =>
            {
                var message = await Read(request);
                Outbox.Enqueue(message);
                Console.WriteLine("E-mail to " + message["To"] + ": " + message["Subject"]);
            });
            app.Start();
            return app;
        }
    }
}
