using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using com.citrix.netscaler.nitro.resource.config.basic;
using com.citrix.netscaler.nitro.resource.config.lb;

namespace Calranex.ACI.LoadBalancer.DeviceManager.Netscaler
{
    /// <summary>
    /// A wrapper class combining Netscaler lb binding configuration as well
    /// as service configuration in a single configuration unit
    /// </summary>
    class NetscalerConfiguration
    {
        /// <summary>
        /// List of bindings that need to be configured
        /// </summary>
        public List<lbvserver_service_binding> bindingsToAdd;

        /// <summary>
        /// Key is combination of vip and service for avoiding duplicates
        /// </summary>
        public Dictionary<String, lbvserver_service_binding> bindingsToRemove;

        /// <summary>
        /// List of vips to be configured in the Netscaler
        /// </summary>
        public List<lbvserver> vipsToAdd;

        /// <summary>
        /// VIPs to remove from stale device cleanups. Only names are necessary as this list is a superset and nothing is to be configured in this list after inversion.
        /// </summary>
        public List<String> vipsToRemove;

        /// <summary>
        /// Services to be configured in the Netscaler
        /// </summary>
        public List<service> dipsToAdd;

        /// <summary>
        /// DIPs to remove from stale device cleanups. Only names are necessary as this list is a superset and nothing is to be configured in this list after inversion.
        /// </summary>
        public List<String> dipsToRemove;

        /// <summary>
        /// Every collection starts empty. A new instance is therefore empty under IsEmpty, and
        /// callers can add entries without null checks.
        /// </summary>
        public NetscalerConfiguration()
        {
            // initialize all the variables to empty collections
            bindingsToAdd = new List<lbvserver_service_binding>();
            // A binding queued twice for the same vip and service maps to a single entry, so it is
            // removed once.
            bindingsToRemove = new Dictionary<String, lbvserver_service_binding>();
            vipsToAdd = new List<lbvserver>();
            vipsToRemove = new List<String>();
            dipsToAdd = new List<service>();
            dipsToRemove = new List<String>();
        }

        /// <summary>
        /// Utility function to check if all the collections inside of the configuration are empty.
        /// </summary>
        public bool IsEmpty()
        {
            // True only when all six collections are empty.
            return !vipsToAdd.Any() &&
                !vipsToRemove.Any() &&
                !dipsToAdd.Any() &&
                !dipsToRemove.Any() &&
                !bindingsToAdd.Any() &&
                !bindingsToRemove.Any();
        }

        /// <summary>
        /// Calls ToString of all the components of a configuration units.
        /// </summary>
        /// <returns>string representation of the configuration unit</returns>
        public override String ToString()
        {
            // Prints one line per entry in this order: VIPs added, VIPs removed, DIPs added, DIPs
            // removed, bindings added, bindings removed. For example, binding vip "v1" to service
            // "s1" prints "Binding ++ v1:s1".
            var formattedOutput = new StringBuilder();
            foreach (var vip in vipsToAdd)
            {
                formattedOutput.AppendLine(String.Format("VIP ++ {0}", vip.name));
            }
            foreach (var vip in vipsToRemove)
            {
                // Removal lists hold only names, so the name is printed as is.
                formattedOutput.AppendLine("VIP -- " + vip);
            }
            foreach (var service in dipsToAdd)
            {
                formattedOutput.AppendLine("DIP ++ " + service.name);
            }
            foreach (var service in dipsToRemove)
            {
                formattedOutput.AppendLine("DIP -- " + service);
            }
            foreach (var binding in bindingsToAdd)
            {
                formattedOutput.AppendLine("Binding ++ " + binding.name + ":" + binding.servicename);
            }
            // Removed bindings print their dictionary key, not the binding's fields.
            foreach (var binding in bindingsToRemove.Keys)
            {
                formattedOutput.AppendLine("Binding -- " + binding);
            }

            return formattedOutput.ToString();
        }
    }
}
