// Stand-in for the Windows Azure Pack portal framework (Microsoft.Azure.Portal.Configuration): the portal's
// configuration sections as the extensions read them. Each property is read from the portal site's appSettings under
// "<full type name>.<property name>", the names WAP keeps its portal settings under.
using System;
using System.Configuration;

namespace Microsoft.Azure.Portal.Configuration
{
    /// <summary>
    /// One section of the portal's configuration; Instance holds its settings as read from the site's appSettings.
    /// </summary>
    public abstract class ConfigurationBase<T> where T : ConfigurationBase<T>, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get { return instance.Value; }
        }

        protected string GetSetting(string propertyName)
        {
            string key = typeof(T).FullName + "." + propertyName;
            string value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(value))
            {
                throw new ConfigurationErrorsException("The portal setting " + key + " is missing.");
            }

            return value;
        }
    }

    /// <summary>
    /// Settings of the admin portal: where the WAP admin API (service management for administrators) is.
    /// </summary>
    public class OnPremPortalConfiguration : ConfigurationBase<OnPremPortalConfiguration>
    {
        public string RdfeAdminUri
        {
            get { return this.GetSetting("RdfeAdminUri"); }
        }
    }

    /// <summary>
    /// Settings of the tenant portal: where the WAP tenant API (the unified management service) is.
    /// </summary>
    public class AppManagementConfiguration : ConfigurationBase<AppManagementConfiguration>
    {
        public string RdfeUnifiedManagementServiceUri
        {
            get { return this.GetSetting("RdfeUnifiedManagementServiceUri"); }
        }
    }
}
