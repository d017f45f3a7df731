/*
 * Reports events to a registration service and reads them back for a date range. As in
 * FxAzureFileManagerProxy, the constructor used decides where the base URL, post path and events
 * path come from. The parameterless one reads AppSettings on every access, and the three-string
 * one keeps the given values. Both calls wrap any failure, whether from configuration, the network
 * or a non-200 status, in an ApplicationException with the cause attached.
 */
using Indigo.Sinapsis.Core;
using Indigo.Sinapsis.Core.Infrastructure;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Indigo.Sinapsis.Servless.Proxies
{
    public sealed class FxRegActivity
    {
        private bool _isNetCore;
        string _fxGetUrlRegActivation;
        string _fxGetRegActivation;
        string _fxGetEvents;


        /// <summary>
        /// With this constructor, all three endpoints come from AppSettings at the time of each
        /// call.
        /// </summary>
        public FxRegActivity()
        {
            _isNetCore = false;

        }
        /// <summary>
        /// The values are stored as given. A null base URL makes new Uri throw inside each call,
        /// which then surfaces as the wrapped error.
        /// </summary>
        public FxRegActivity(
            string fxGetUrlRegActivation,
            string fxGetRegActivation,
            string fxGetEvents)
        {
            _fxGetUrlRegActivation = fxGetUrlRegActivation;
            _fxGetRegActivation = fxGetRegActivation;
            _fxGetEvents = fxGetEvents;
            _isNetCore = true;

        }
        public async Task SendMessageNotification(Event eventReg)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(FxGetUrlRegActivation);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // Reference loops in the event graph are skipped instead of failing
                    // serialization.
                    var jsonsender = JsonConvert.SerializeObject(eventReg, Formatting.None, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
                    var newBody = new StringContent(jsonsender);
                    HttpResponseMessage response = await client.PostAsync(FxGetRegActivation, newBody);
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        // The error body is read but not included in the exception, which carries
                        // only the status code.
                        await response.Content.ReadAsStringAsync();
                        throw new ApplicationException("Se presento un error al enviar la notificación, codigo de error" + response.StatusCode.ToString());
                    }

                }
            }
            catch (Exception ex)
            {

                // Errors are wrapped a second time here, so a non-200 status appears as the inner
                // ApplicationException.
                throw new ApplicationException("Problems with report error to RegEvent", ex);
            }            
        }
        public async Task<IEnumerable<Event>> GetEvents(DateTime StartDate, DateTime FinalDate)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(FxGetUrlRegActivation);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));                   
                    // Only the date parts are used. The range runs from midnight on StartDate to
                    // 23:59:59 on FinalDate, written into the path with no time zone suffix.
                    HttpResponseMessage response = await client.GetAsync(FxGetEvents+"/" + StartDate.ToString("yyyy-MM-dd") + "T00:00:00/" + FinalDate.ToString("yyyy-MM-dd") + "T23:59:59");
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new ApplicationException("Se presento un error al enviar la notificación, codigo de error" + response.StatusCode.ToString());
                    // The body is deserialized as a sequence of events, and JSON null yields null.
                    return JsonConvert.DeserializeObject<IEnumerable<Event>>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {

                throw new ApplicationException("Problems with report error to RegEvent", ex);
            }
        }
        private string FxGetUrlRegActivation
        {
            get
            {
                try
                {
                    // In the parameterless case, a missing key throws on ToString and is rethrown
                    // as a configuration error.
                    if (!_isNetCore)
                    {
                        return ConfigurationManager.AppSettings["FxGetUrlRegActivation"].ToString();
                    }
                    else
                    {
                        return _fxGetUrlRegActivation;
                    }
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Se tiene problemas con la configuarion del endpoint", ex);
                }
               
            }
        }
        private string FxGetRegActivation
        {
            get
            {
                try
                {
                    if (!_isNetCore)
                    {
                        return ConfigurationManager.AppSettings["FxGetRegActivation"].ToString();
                    }
                    else
                    {
                        return _fxGetRegActivation;
                    }
                }
                catch (Exception ex)
                {

                    throw new ApplicationException("Se tiene problemas con la configuarion del endpoint", ex);
                }
            }
        }
        private string FxGetEvents
        {
            get
            {
                try
                {
                    if (!_isNetCore)
                    {
                        return ConfigurationManager.AppSettings["FxGetEvents"].ToString();
                    }
                    else
                    {
                        return _fxGetEvents;
                    }
                }
                catch (Exception ex)
                {

                    throw new ApplicationException("Se tiene problemas con la configuarion del endpoint", ex);
                }
            }
        }
    }
}
