// Stand-in for System.Management.Automation (Windows PowerShell 5.1), which cannot load under Mono:
// the types that the PowerShell-hosting code (002 PsHelper/IfcProxyCore, 001 PSUtils) uses, with only
// the members it calls. The work is done by a pwsh 7.6.10 child process per runspace (Runspaces.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;

namespace System.Management.Automation
{
    public class PSObject
    {
        readonly object baseObject;
        PSMemberInfoCollection<PSPropertyInfo> properties;

        // A custom object (PSCustomObject) whose properties are all note properties.
        public PSObject()
        {
            baseObject = new PSCustomObject();
        }

        public PSObject(object obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");
            baseObject = obj;
        }

        public object BaseObject
        {
            get { return baseObject is PSObject ? ((PSObject)baseObject).BaseObject : baseObject; }
        }

        public PSMemberInfoCollection<PSPropertyInfo> Properties
        {
            get
            {
                if (properties == null)
                {
                    properties = new PSMemberInfoCollection<PSPropertyInfo>();
                    object o = BaseObject;
                    if (!(o is PSCustomObject))
                    {
                        foreach (PropertyInfo p in o.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                            if (p.GetIndexParameters().Length == 0)
                                properties.Add(new PSProperty(p.Name, o, p));
                        foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                            properties.Add(new PSProperty(f.Name, o, f));
                    }
                }
                return properties;
            }
        }

        public override string ToString()
        {
            if (BaseObject is PSCustomObject)
                return "@{" + string.Join("; ", Properties.Select(p => p.Name + "=" + p.Value)) + "}";
            return BaseObject.ToString();
        }
    }

    public class PSCustomObject
    {
        internal PSCustomObject()
        {
        }

        public override string ToString()
        {
            return "";
        }
    }

    public abstract class PSPropertyInfo
    {
        public string Name { get; protected set; }

        public abstract object Value { get; }
    }

    public class PSNoteProperty : PSPropertyInfo
    {
        readonly object value;

        public PSNoteProperty(string name, object value)
        {
            Name = name;
            this.value = value;
        }

        public override object Value
        {
            get { return value; }
        }
    }

    // A property of the base object, read when asked for.
    public class PSProperty : PSPropertyInfo
    {
        readonly object target;
        readonly MemberInfo member;

        internal PSProperty(string name, object target, MemberInfo member)
        {
            Name = name;
            this.target = target;
            this.member = member;
        }

        public override object Value
        {
            get { return member is PropertyInfo ? ((PropertyInfo)member).GetValue(target, null) : ((FieldInfo)member).GetValue(target); }
        }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        readonly List<T> members = new List<T>();

        internal PSMemberInfoCollection()
        {
        }

        public T this[string name]
        {
            get { return members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// A member whose name matches one already present, ignoring case, replaces it in this
        /// stub; PowerShell's collection throws instead when the name is already taken.
        /// </summary>
        public void Add(T member)
        {
            members.RemoveAll(m => string.Equals(m.Name, member.Name, StringComparison.OrdinalIgnoreCase));
            members.Add(member);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }

        public SecureString Password { get; private set; }
    }

    public class ScriptBlock
    {
        readonly string text;

        ScriptBlock(string text)
        {
            this.text = text;
        }

        public static ScriptBlock Create(string script)
        {
            return new ScriptBlock(script);
        }

        public override string ToString()
        {
            return text;
        }
    }

    // Execution policy does not apply to pwsh outside Windows; the shell id is not used.
    public class AuthorizationManager
    {
        public AuthorizationManager(string shellId)
        {
        }
    }

    public class RuntimeException : SystemException
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    // A non-terminating error of a pipeline, as the text the command wrote.
    public class ErrorRecord
    {
        readonly string message;

        internal ErrorRecord(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message;
        }
    }
}

namespace System.Management.Automation.Language
{
    public static class CodeGeneration
    {
        // Doubles each single-quote character (', and the typographic ones PowerShell also accepts).
        public static string EscapeSingleQuotedStringContent(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                sb.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
