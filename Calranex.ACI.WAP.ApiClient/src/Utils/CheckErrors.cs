namespace Calranex.ACI.WAP.ApiClient.Utils
{
    using System.Net.Http;
    using System.Threading.Tasks;
    using Calranex.ACI.Utils.Logger;

    /// <summary>
    /// The error rule of the ACIClient calls: a failed reply becomes an HttpRequestException whose message is
    /// the error text of the reply body (the Web API error body &lt;Error&gt;&lt;Message&gt;…&lt;/Message&gt;&lt;/Error&gt;
    /// stripped to its message), or the HTTP status when the body is empty.
    /// </summary>
    public static class CheckErrors
    {
        /// <summary>
        /// A success status returns at once without reading the body, so only failed replies are
        /// logged or throw.
        /// </summary>
        public static async Task CheckForResponseErrorsAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            // A reply with no content object is treated like an empty body and falls through to
            // the status-code message.
            string err = response.Content == null ? null : await response.Content.ReadAsStringAsync();
            if (!string.IsNullOrEmpty(err))
            {
                // Only this exact wrapper is stripped: "<Error><Message>Tenant not
                // found</Message></Error>" becomes "Tenant not found"; any other body is kept as
                // it stands.
                err = err.Replace("<Error><Message>", "").Replace("</Message></Error>", "");
            }
            else
            {
                // An empty body on a 404 gives " Request failed with Http Status Code: NotFound",
                // and ". Not Found" is added when a reason phrase is present.
                err = " Request failed with Http Status Code: " + response.StatusCode;
                if (!string.IsNullOrEmpty(response.ReasonPhrase))
                {
                    err = err + ". " + response.ReasonPhrase;
                }
            }

            Logger.Writeline("CheckForResponseErrorsAsync Error: {0}", err);
            throw new HttpRequestException(err);
        }
    }
}
