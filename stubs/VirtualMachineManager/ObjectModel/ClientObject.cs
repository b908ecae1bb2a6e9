// Stand-in for the SCVMM SDK base class of VMM objects (Microsoft.SystemCenter.VirtualMachineManager.ClientObject):
// an object is known by its ID, so copies read at different times compare equal (C# ==, PowerShell -eq).
using System;

namespace Microsoft.SystemCenter.VirtualMachineManager
{
    public abstract class ClientObject
    {
        public Guid ID { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ClientObject;
            return other != null && other.GetType() == GetType() && other.ID == ID;
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public static bool operator ==(ClientObject a, ClientObject b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ClientObject a, ClientObject b)
        {
            return !(a == b);
        }
    }
}
