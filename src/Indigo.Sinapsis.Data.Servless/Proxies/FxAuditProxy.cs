/*
 * Builds an audit record for one object, posts it as JSON to an audit endpoint chosen by company,
 * and reads logged events back for a date range. RegisterAudit sets the order of steps.
 * MakeAuditObject stamps an id and a time and serializes the constructor's object into Next_Value.
 * ValidateAuditObject replaces an oversized Next_Value with a file in blob storage,
 * GetPreviousValue optionally adds the stored prior state from the DAO, and RegisterInMongoDB
 * sends the result. The object and the advance flag are fixed at construction and shared by every
 * call, and failures in RegisterAudit and GetEvents come out as an ApplicationException that wraps
 * the cause.
 */
using Indigo.Standard.Data;
using Indigo.Sinapsis.Core.Audit;
using Newtonsoft.Json;
using Indigo.Sinapsis.DAO.Audit;
using System;
using System.Linq;
using System.Collections.Generic;
using Indigo.Sinapsis.Core.Domain.Bidding;
using System.Configuration;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Text;
using Indigo.Sinapsis.Core.FileManager;
using Action = Indigo.Sinapsis.Core.Audit.Action;

namespace Indigo.Sinapsis.Servless.Proxies
{
    public sealed class FxAuditProxy
    {
        private bool _AuditAdvance;
        private IData<AuditResponse<Guid>, Guid> _data;
        private object _MyObject;
        private FxAzureFileManagerProxy _manager;

        /// <summary>
        /// These are parsed from AppSettings when the instance is created, and they pick the
        /// company-specific URL in FxGetUrlAudit. A missing key makes ToString throw, so
        /// construction fails before the constructor body runs.
        /// </summary>
        Guid JaldaliaQXID = Guid.Parse(ConfigurationManager.AppSettings["JaldaliaQXID"].ToString());
        Guid CynoliaID = Guid.Parse(ConfigurationManager.AppSettings["CynoliaID"].ToString());
        Guid NorbevelID = Guid.Parse(ConfigurationManager.AppSettings["NorbevelID"].ToString());

        /// <summary>
        /// Advance turns on the previous-value lookup in RegisterAudit. MyObject is what gets
        /// serialized as Next_Value, and its first property supplies the ObjectID.
        /// </summary>
        public FxAuditProxy(bool Advance, object MyObject)
        {
            _MyObject = MyObject;
            _AuditAdvance = Advance;
        }
        private AuditLog MakeAuditObject(AuditLog auditLog)
        {
            auditLog.AuditID = Guid.NewGuid();
            // Stores local time moved back five hours. ConvertDocument sends this same value both
            // as the ActionDate text and as DateActionDate.
            auditLog.ActionDate = DateTime.Now.AddHours(-5);
            auditLog = GetNextValue(auditLog, _MyObject);
            return auditLog;
        }
        private AuditLog GetNextValue(AuditLog auditLog, object MyObject)
        {
            // Only a Create of an Externo fact on the BiddintOfferSupplier entity goes through
            // price masking. Every other combination stores the object serialized as it is.
            if (auditLog.Action.Equals(Action.Create) && auditLog.Fact.Equals(Fact.Externo) && auditLog.Entity.Equals(Entity.BiddintOfferSupplier))
                auditLog.Next_Value = DeleteDataSensitive(MyObject);
            else
                auditLog.Next_Value = SerializeObject(MyObject);
            return auditLog;
        }
        private string DeleteDataSensitive(object MyObject)
        {
            try
            {
                // The cast throws if the object is not exactly this list type, and that error ends
                // up as the ApplicationException below.
                List<Core.Domain.Bidding.BiddinOfferSupplier<Guid>> list = (List<Core.Domain.Bidding.BiddinOfferSupplier<Guid>>)MyObject;
                // Round-tripping through JSON gives a separate copy, so zeroing prices below
                // leaves the caller's objects as they were.
                list = JsonConvert.DeserializeObject<List<Core.Domain.Bidding.BiddinOfferSupplier<Guid>>>(SerializeObject(list));
                // ToList forces the lazy Select to run, which sets each element's
                // ProductSupplierProduct.Price to 0 in place. The list ToList returns is discarded
                // because the elements themselves were changed.
                list.Select(c => { c.ProductSupplierProduct.Price = 0; return c; }).ToList();
                return SerializeObject(list);
            }
            catch (Exception ex)
            {

                throw new ApplicationException("Audit Error: Deleting DataSensitive " + ex);
            }

        }
        private string SerializeObject(object MyObject) => JsonConvert.SerializeObject(MyObject);
        private Guid  GetID(object MyObject)
        {
            try
            {
               // Takes the value of whichever property reflection lists first and parses its text
               // as a Guid. A null value, a type with no properties, or text that is not a Guid
               // all throw, and the message includes the object's JSON.
               return Guid.Parse(MyObject.GetType().GetProperties()[0].GetValue(MyObject).ToString());
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Audit Error: Getting Previuos Guid " + ex.Message + JsonConvert.SerializeObject(MyObject));
               
            }
        }
        private AuditLog GetPreviousValue(AuditLog audit) 
        {
            try
            {
                _data = new DAOAudit<AuditResponse<Guid>>();
                audit.ObjectID = GetID(_MyObject);
                // Looks up the stored state for this entity and object id. Whatever the DAO
                // returns is serialized, and a null result becomes the text null.
                var response = ((DAOAudit<AuditResponse<Guid>>)_data).GetPreviousValue(audit.Entity, audit.ObjectID);
                audit.Previous_Value = SerializeObject(response);
                return audit;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Audit Error: Getting Previuos Value " + ex);
            }

        }
        public async Task RegisterAudit(AuditLog audit)
        {          
            try
            {
                // The order matters here: the AuditID and Next_Value set in this step are needed
                // by the size check and by the blob upload, which names the file after AuditID.
                audit = MakeAuditObject(audit);
                audit = ValidateAuditObject(audit);
                if (_AuditAdvance)
                    GetPreviousValue(audit);
                await RegisterInMongoDB(audit);
                _manager = null;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Audit Error: Register Audit " + ex);
            }
        }
        private async Task RegisterInMongoDB(AuditLog audit)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // The base URL depends on CompanyID. An id that matches none of the configured
                    // ones yields an empty string, the Uri constructor then throws, and the catch
                    // wraps that error.
                    client.BaseAddress = new Uri(FxGetUrlAudit(audit.CompanyID));
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));             
                    // ReferenceLoopHandling.Ignore drops self-references instead of failing. The
                    // body is the flattened AuditResponse, not the AuditLog itself.
                    var jsonsender = JsonConvert.SerializeObject(ConvertDocument(audit), Formatting.None, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
                    var newBody = new StringContent(jsonsender, Encoding.UTF8, "application/json");                        
                    HttpResponseMessage response = await client.PostAsync(FxGetAPIAudit,newBody);
                    // Only 200 counts as success; any other status, including other 2xx codes,
                    // throws.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new ApplicationException("Se presento un error al enviar la notificación, codigo de error" + response.StatusCode.ToString());
                    }
                    else
                    {
                        await response.Content.ReadAsStringAsync();
                     
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Audit Error: Error Register in MongoDB", ex);
            }
        }
        /// <summary>
        /// Flattens the record for sending. Enum fields become their names, and ActionDate is sent
        /// twice, once as text and once as a DateTime.
        /// </summary>
        private AuditResponse<Guid> ConvertDocument(AuditLog record) => new AuditResponse<Guid>()
            {
                AuditID = record.AuditID,
                Action = record.Action.ToString(),
                App = record.App.ToString(),
                Entity = record.Entity.ToString(),
                Fact = record.Fact.ToString(),
                ActionDate = record.ActionDate.ToString(),
                Next_Value = record.Next_Value,
                Previous_Value = record.Previous_Value,
                Email = record.Email,
                DateActionDate = record.ActionDate
            };
        private AuditLog ValidateAuditObject(AuditLog auditLog)
        {
            // When the value is over the limit, the full JSON goes to blob storage and Next_Value
            // keeps only the AuditID, which is also the file name.
            if (ValidateSizeofDocument(auditLog))
            {
                var id = PutFileonAzureBlobStorage(auditLog);
                auditLog.Next_Value = id.ToString();
            }
            return auditLog;
        }

        private Boolean ValidateSizeofDocument(AuditLog auditLog)
        {
            var overlimit = false;
            // Length counts UTF-16 chars and is doubled to approximate bytes. For example,
            // 1,000,001 chars gives 2,000,002, which is over the limit, while exactly 1,000,000
            // chars gives 2,000,000, which is not.
            if (auditLog.Next_Value.Length * 2 > 2000000)
                overlimit = true;
            return overlimit;
        }
        private Guid PutFileonAzureBlobStorage(AuditLog auditLog)
        {
            Guid IDAuditFile = auditLog.AuditID;
            // All four settings are read at call time. A missing one throws, and through
            // RegisterAudit it becomes an Audit Error.
            Guid IDFileStore = Guid.Parse(ConfigurationManager.AppSettings["FoldertoAudit"].ToString());
            String Container = ConfigurationManager.AppSettings["ContainerAudit"].ToString();
            string fxGetAPIFileManager = ConfigurationManager.AppSettings["FxGetUrlFileManager"].ToString();
            string fxFileManager = ConfigurationManager.AppSettings["FxFileManager"].ToString();
            _manager = new FxAzureFileManagerProxy(fxGetAPIFileManager, fxFileManager);         
            AuditLog log = new AuditLog() { App = App.WebCustomerExterno };
            log.SetValues(log,Entity.FileManager,Action.Create, Fact.Externo,"Create-Blob-Audit");
            var fileDescription = new FileDescriptor()
            {
                ContainerName = Container,
                IdFolder = IDFileStore,
                TypeFile = ".json",
                Name = auditLog.AuditID.ToString() + ".json",
                FileData = Encoding.UTF8.GetBytes(auditLog.Next_Value),
                Identifier = auditLog.AuditID
            };//file name IDAudit
            // Wait blocks this thread until the upload finishes, so the id is returned only after
            // the file is stored. A failed upload comes out as an AggregateException.
            _manager.Add(fileDescription).Wait();
            return IDAuditFile;
        }
        public async Task<IEnumerable<Core.Infrastructure.Event>> GetEvents(DateTime StartDate, DateTime FinalDate)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // Guid.Empty selects the default FxGetUrlAudit endpoint.
                    client.BaseAddress = new Uri(FxGetUrlAudit(Guid.Empty));
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // Builds FxGetEvents/startT00:00:00/endT23:59:59 from the date parts only, so
                    // both end days are covered in full whatever times are passed in.
                    HttpResponseMessage response = await client.GetAsync(FxGetEvents + "/" + StartDate.ToString("yyyy-MM-dd") + "T00:00:00/" + FinalDate.ToString("yyyy-MM-dd") + "T23:59:59");
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new ApplicationException("Se presento un error al enviar la notificación, codigo de error" + response.StatusCode.ToString());
                    return JsonConvert.DeserializeObject<IEnumerable<Core.Infrastructure.Event>>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {

                throw new ApplicationException("Problems with report error to RegEvent", ex);
            }
        }
        /// <summary>
        /// The checks run in sequence, and the last match wins. Guid.Empty maps to the default URL,
        /// each configured company id maps to its own URL, and anything else maps to an empty
        /// string.
        /// </summary>
        private string FxGetUrlAudit(Guid CompanyID)
        {
            string UrlReturn= string.Empty;
            if (CompanyID.Equals(Guid.Empty))
                UrlReturn=ConfigurationManager.AppSettings["FxGetUrlAudit"].ToString();
            if (CompanyID.Equals(JaldaliaQXID))
                UrlReturn = ConfigurationManager.AppSettings["FxGetUrlAuditJaldalia"].ToString();
            if (CompanyID.Equals(CynoliaID))
                UrlReturn = ConfigurationManager.AppSettings["FxGetUrlAuditCynolia"].ToString();
            if (CompanyID.Equals(NorbevelID))
                UrlReturn = ConfigurationManager.AppSettings["FxGetUrlAuditNorbevel"].ToString();
            return UrlReturn;          
        }

        /// <summary>
        /// Read on each access. A missing key makes ToString throw, and that exception is rethrown
        /// as an ApplicationException with the cause attached.
        /// </summary>
        private string FxGetAPIAudit
        {
            get
            {
                try
                {
                    return ConfigurationManager.AppSettings["FxGetAPIAudit"].ToString();
                }
                catch (Exception ex)
                {

                    throw new ApplicationException("Se tiene problemas con la configuarion del endpoint" , ex);
                }
            }
        }
        private string FxGetEvents
        {
            get
            {
                try
                {
                    return ConfigurationManager.AppSettings["FxGetEvents"].ToString();
                }
                catch (Exception ex)
                {

                    throw new ApplicationException("Se tiene problemas con la configuarion del endpoint" , ex);
                }
            }
        }
    }
}
