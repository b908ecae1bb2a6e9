/*
 * Web API quota endpoints. The default quota lookup always answers 404 and UpdateQuota echoes back
 * the subscription ids it receives. When asked to validate only, ValidateQuota reads ACI plan JSON
 * from the first base quota setting and hands it to ACIAdminApiController.UpdateACIPlanEx, turning
 * any failure there into a 400 response.
 */
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.Contracts;
using Calranex.ACI.WAP.Contracts.DataContracts;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Utils=Calranex.ACI.WAP.Api.Utils;

namespace Calranex.ACI.WAP.Api.Controllers
{
    public class QuotaController : ApiController
    {
        [HttpGet]
        public List<string> GetDefaultQuota()
        {
            // Always ends with 404 Not Found; no default quota list is ever produced.
            throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.NotFound));
        }

        [HttpPut]
        public QuotaUpdateResultBatch UpdateQuota(QuotaUpdateBatch quotaUpdateBatch)
        {
            Logger.Writeline("Update Quota");

            IList<string> quotaUpdateSubIds = quotaUpdateBatch.SubscriptionIdsToUpdate;
            // A missing or empty id list is rejected with 412 Precondition Failed. Otherwise the
            // same ids are reported as updated with no further work.
            if (quotaUpdateSubIds == null || quotaUpdateSubIds.Count == 0)
            {
                Logger.Writeline("UpdateQuota: Exception");
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.PreconditionFailed));
            }

            Logger.Writeline("UpdateQuota: Return");
            QuotaUpdateResultBatch quotaUpdateResult = new QuotaUpdateResultBatch()
            {
                UpdatedSubscriptionIds = quotaUpdateSubIds,
            };

            return quotaUpdateResult;
        }

        [HttpPut]
        public HttpResponseMessage ValidateQuota(QuotaUpdateBatch quotaUpdateBatch, bool validateOnly)
        {
            Logger.Writeline("ValidateQuota:{0}", validateOnly);
            // With validateOnly false nothing is checked, and the batch is still returned with 200
            // OK.
            if (validateOnly)
            {
                // Only the first base quota entry is examined, and its value is parsed as an
                // ACIPlan only when its key is exactly "aciPlanData".
                if (quotaUpdateBatch.BaseQuota != null && quotaUpdateBatch.BaseQuota.Count > 0)
                {
                    var orchQuotaSetting = quotaUpdateBatch.BaseQuota[0];
                    Logger.Writeline("Quota Key {0} Value {1}", orchQuotaSetting.Key, orchQuotaSetting.Value);
                    if (orchQuotaSetting.Key == "aciPlanData")
                    {
                        WAP.ApiClient.DataContracts.ACIPlan plan = null;
                        try
                        {
                            plan = Utils.JsonDeserializeFromString<WAP.ApiClient.DataContracts.ACIPlan>(orchQuotaSetting.Value);
                            if (plan == null)
                            {
                                Logger.Writeline("Failed to deserialize plan data json string");
                            }
                            else
                            {
                                Logger.Writeline("Success deserialize plan data json string");
                            }
                        }
                        catch (System.Exception e)
                        {
                            Logger.Writeline("Exception in serializing plan data json string {0}", e);
                            throw e;
                        }
                        // Any exception from UpdateACIPlanEx becomes a 400 Bad Request whose body
                        // and reason phrase are the exception message. Deserialization errors
                        // above are rethrown as they are.
                        try
                        {
                            ACIAdminApiController.UpdateACIPlanEx(plan);
                        }
                        catch(System.Exception e)
                        {
                            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent(e.Message), ReasonPhrase = e.Message };
                            throw new HttpResponseException(response);
                        }
                    }
                }

                // Add-on quotas are only counted in the log, never validated.
                if (quotaUpdateBatch.AddOnQuotas != null && quotaUpdateBatch.AddOnQuotas.Count > 0)
                {
                    Logger.Writeline("Total number of addOnQuotas {0}", quotaUpdateBatch.AddOnQuotas.Count);
                }
            }
            else
            {
                Logger.Writeline("ValidateQuota: Exception3");
            }

            Logger.Writeline("ValidateQuota: return");
            // On success the request batch is echoed back unchanged with 200 OK.
            return Request.CreateResponse(HttpStatusCode.OK, quotaUpdateBatch);
        }
    }
}
