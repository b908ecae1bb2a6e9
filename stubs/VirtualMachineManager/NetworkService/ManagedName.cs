// Stand-in for System.Management.Instrumentation.ManagedNameAttribute (a .NET Framework WMI attribute): SCVMM picks each
// cmdlet of a network-service provider by the operation this attribute names. pwsh 7, where the provider module is
// loaded, does not have the attribute, so the SDK stand-in carries it for providers built against it.
using System;

namespace System.Management.Instrumentation
{
    [AttributeUsage(AttributeTargets.All)]
    public class ManagedNameAttribute : Attribute
    {
        public ManagedNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
