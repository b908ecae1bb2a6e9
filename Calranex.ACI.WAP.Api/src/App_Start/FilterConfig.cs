/*
 * Registers HandleErrorAttribute as a global MVC filter, so every controller action gets its
 * exception handling.
 */
using System.Web.Mvc;

namespace Calranex.ACI.WAP.Api
{
    public static class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
