/*
 * Sends a notification message as JSON to an email service whose base URL and path both come from
 * AppSettings, read again on every call. The body goes out as StringContent without a media type,
 * so it is typed text/plain. Only a 200 response counts as success, and its body is read and
 * dropped.
 */
using Indigo.Sinapsis.Core;
using Indigo.Sinapsis.Core.Notification;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Indigo.Sinapsis.Servless.Proxies
{
    public sealed class FxEmailNotificationProxy
    {
        public async Task SendMessageNotification(MessageNotification message)
        {
            var client = new HttpClient { BaseAddress = new Uri(GetUrlNotification) };
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var jsonsender = JsonConvert.SerializeObject(message);
            var newBody = new StringContent(jsonsender);
            HttpResponseMessage response = await client.PostAsync(FxGetEmailNotification, newBody);
            // Any other status, even another 2xx code, throws with the status code in the message.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new ApplicationException("Se presento un error al enviar la notificación, codigo de error" + response.StatusCode.ToString());
            await response.Content.ReadAsStringAsync();
        }
        private string GetUrlNotification
        {
            get
            {
                try
                {
                    // A missing key makes ToString throw, and the catch rethrows it as a
                    // configuration error with the cause attached.
                    return ConfigurationManager.AppSettings["FxGetUrlNotification"].ToString();
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Se tiene problemas con la configuarion del endpoint", ex);
                }
            }
        }
        private string FxGetEmailNotification
        {
            get
            {
                try
                {
                    return ConfigurationManager.AppSettings["FxEmailNotification"].ToString();
                }
                catch (Exception ex)
                {

                    throw new ApplicationException("Se tiene problemas con la configuarion del endpoint", ex);
                }
            }
        }
       
    }
}
