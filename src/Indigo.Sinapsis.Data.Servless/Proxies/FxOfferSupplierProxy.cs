/*
 * Posts a list of supplier bids as JSON to an offer service configured in AppSettings and returns
 * the per-bid errors the service reports. The base URL and path are read on every call, and each
 * call creates its own HttpClient. Any status other than 200 throws an ApplicationException
 * carrying the code.
 */
using Indigo.Sinapsis.Core.Domain.Bidding;
using Indigo.Sinapsis.Core.OfferSupplier;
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
    public sealed class FxOfferSupplierProxy
    {
        public async Task<List<ErroresOfertar>> Ofertar(List<BiddinOfferSupplier<Guid>> ListOfertas)
        {
            var client = new HttpClient { BaseAddress = new Uri(GetUrlOffer) };
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The list is serialized with its prices as they are, unlike the masked copy
            // FxAuditProxy builds for audit.
            var jsonsender = JsonConvert.SerializeObject(ListOfertas);
            var newBody = new StringContent(jsonsender);
            HttpResponseMessage response = await client.PostAsync(FxGetAPIOffer, newBody);
            if (response.StatusCode == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<List<ErroresOfertar>>(await response.Content.ReadAsStringAsync());
            else
                throw new ApplicationException("Se presento un error al enviar la notificación, codigo de error" + response.StatusCode.ToString());
        }
        private string GetUrlOffer
        {
            get
            {
                try
                {
                    // A missing key makes ToString throw, and that exception is rethrown as a
                    // configuration error.
                    return ConfigurationManager.AppSettings["FxUrlOffer"].ToString();
                }
                catch (Exception ex)
                {

                    throw new ApplicationException("Se tiene problemas con la configuarion del endpoint" , ex);
                }
            }
        }
        private string FxGetAPIOffer
        {
            get
            {
                try
                {
                    return ConfigurationManager.AppSettings["FxAPIOffer"].ToString();
                }
                catch (Exception ex)
                {

                    throw new ApplicationException("Se tiene problemas con la configuarion del endpoint" , ex);
                }
            }
        }

    }
}
