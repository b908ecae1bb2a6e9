using System;
using System.Net;
using System.Web.Mvc;

namespace Calranex.ACI.WAP.Common
{
    /// <summary>
    /// Turns an exception of a portal extension action into the JSON error the portal shows: a PortalException
    /// keeps its message and status, any other exception becomes a generic message with status 500.
    /// </summary>
    public class PortalExceptionHandlerAttribute : HandleErrorAttribute
    {
        public override void OnException(ExceptionContext filterContext)
        {
            Exception exception = filterContext.Exception;
            var aggregateException = exception as AggregateException;
            if (aggregateException != null)
            {
                exception = aggregateException.Flatten().InnerException;
            }

            var portalException = exception as PortalException;
            HttpStatusCode status = portalException != null ? portalException.httpStatusCode : HttpStatusCode.InternalServerError;
            string message = portalException != null ? portalException.Message : "Try again. Contact support if the problem persists.";

            filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
            filterContext.HttpContext.Response.StatusCode = (int)status;
            filterContext.Result = new JsonResult
            {
                JsonRequestBehavior = JsonRequestBehavior.AllowGet,
                Data = new { message = message, ErrorMessage = message, httpStatusCode = status.ToString() }
            };
            filterContext.ExceptionHandled = true;
        }
    }
}
