// Stand-in for System.Management.Automation (PowerShell hosting inside Mono): the wire format between
// this replacement assembly and the pwsh 7.6.10 child process that does the work (PwshHost.ps1).
// The same file is compiled inside pwsh by Add-Type, so it uses only members that both the real
// System.Management.Automation and this replacement have. One message is one line: base64 of XML.
// Objects travel by their fields and come back as instances of the same .NET type, found by assembly
// name among the loaded assemblies, next to the program, or at the path the other side reports.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace Calranex.PwshHost
{
    internal static class Wire
    {
        public static string Pack(XElement x)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(x.ToString(SaveOptions.DisableFormatting)));
        }

        public static XElement Unpack(string line)
        {
            return XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(line)), LoadOptions.PreserveWhitespace);
        }

        // <run><c s="isScript" t="text"><p n="name">value</p>...</c>...</run>
        public static XElement Commands(IEnumerable<Command> commands)
        {
            var w = new WireWriter();
            var x = new XElement("run");
            foreach (Command c in commands)
            {
                var cx = new XElement("c", new XAttribute("s", c.IsScript), w.Str("t", c.CommandText));
                foreach (CommandParameter p in c.Parameters)
                {
                    var px = new XElement("p", new XAttribute("n", p.Name ?? ""));
                    if (p.Value != null)
                        px.Add(w.Value(p.Value));
                    cx.Add(px);
                }
                x.Add(cx);
            }
            x.Add(w.Assemblies());
            return x;
        }

        public static List<Command> ReadCommands(XElement x)
        {
            var r = new WireReader(x);
            var commands = new List<Command>();
            foreach (XElement cx in x.Elements("c"))
            {
                var c = new Command(r.Str(cx.Element("t")), (bool)cx.Attribute("s"), false);
                foreach (XElement px in cx.Elements("p"))
                {
                    XElement vx = px.Elements().FirstOrDefault();
                    c.Parameters.Add(vx == null ? new CommandParameter((string)px.Attribute("n")) : new CommandParameter((string)px.Attribute("n"), r.Value(vx, typeof(object))));
                }
                commands.Add(c);
            }
            return commands;
        }

        // <result><o>output...</o><e>error text...</e><x t="exception type">message</x></result>
        public static XElement Result(IEnumerable output, IEnumerable errors, Exception fault)
        {
            var w = new WireWriter();
            var x = new XElement("result");
            var o = new XElement("o");
            if (output != null)
                foreach (object item in output)
                    o.Add(w.Value(item));
            x.Add(o);
            if (errors != null)
                foreach (object e in errors)
                    x.Add(w.Str("e", e.ToString()));
            if (fault != null)
                x.Add(new XElement("x", new XAttribute("t", fault.GetType().FullName), w.Str("m", fault.Message)));
            x.Add(w.Assemblies());
            return x;
        }

        public static Collection<PSObject> ReadResult(XElement x, List<string> errors, out string faultType, out string faultMessage)
        {
            var r = new WireReader(x);
            var output = new Collection<PSObject>();
            foreach (XElement vx in x.Element("o").Elements())
            {
                object v = r.Value(vx, typeof(object));
                output.Add(v == null ? null : v as PSObject ?? new PSObject(v));
            }
            foreach (XElement ex in x.Elements("e"))
                errors.Add(r.Str(ex));
            XElement fx = x.Element("x");
            faultType = fx == null ? null : (string)fx.Attribute("t");
            faultMessage = fx == null ? null : r.Str(fx.Element("m"));
            return output;
        }

        // The other side's assemblies (not the framework's) are made known here, so that scripts can name
        // their types (New-Object) and their dependencies load from the same folders.
        // An assembly that pwsh ships, or that a module on PSModulePath brings itself, is left to them.
        public static void Preload(XElement x, string skipDir, string moduleDirs)
        {
            var modules = moduleDirs.Split(Path.PathSeparator).Where(Directory.Exists).ToList();
            var dirs = new List<string>();
            foreach (XElement ax in x.Elements("asm"))
            {
                string path = ax.Value;
                if (!File.Exists(path))
                    continue;
                dirs.Add(Path.GetDirectoryName(path));
                string name = Path.GetFileNameWithoutExtension(path);
                if (Loaded(name) != null || (skipDir != null && File.Exists(Path.Combine(skipDir, name + ".dll")))
                    || modules.Any(m => Directory.EnumerateFiles(m, name + ".dll", SearchOption.AllDirectories).Any()))
                    continue;
                try { Assembly.LoadFrom(path); } catch (Exception) { }
            }
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string name = new AssemblyName(e.Name).Name;
                foreach (string dir in dirs)
                    foreach (string ext in new[] { ".dll", ".exe" })
                        if (File.Exists(Path.Combine(dir, name + ext)))
                            return Assembly.LoadFrom(Path.Combine(dir, name + ext));
                return null;
            };
        }

        public static XElement Open()
        {
            var x = new XElement("open");
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a != typeof(Wire).Assembly && !IsFramework(a))
                    x.Add(new XElement("asm", a.Location));
            return x;
        }

        public static bool IsFramework(Assembly a)
        {
            if (a.IsDynamic || string.IsNullOrEmpty(a.Location))
                return true;
            string n = a.GetName().Name;
            return a == typeof(object).Assembly || a.GlobalAssemblyCache || n == "mscorlib" || n == "netstandard" || n == "System"
                || n.StartsWith("System.") || n.StartsWith("Microsoft.PowerShell") || n.StartsWith("Microsoft.Management.")
                || string.Equals(Path.GetDirectoryName(a.Location), Path.GetDirectoryName(typeof(object).Assembly.Location), StringComparison.OrdinalIgnoreCase);
        }

        internal static Assembly Loaded(string name)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (!a.IsDynamic && a.GetName().Name == name)
                    return a;
            return null;
        }

        // The user types' fields, most derived class first, up to the first framework base class.
        internal static List<Type> Levels(Type t)
        {
            var levels = new List<Type>();
            for (; t != null && !IsFramework(t.Assembly); t = t.BaseType)
                levels.Add(t);
            return levels;
        }

        internal const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static readonly Dictionary<string, Func<string, object>> Simple = new Dictionary<string, Func<string, object>>
        {
            { "Boolean", s => bool.Parse(s) }, { "Char", s => (char)int.Parse(s) },
            { "SByte", s => sbyte.Parse(s, CultureInfo.InvariantCulture) }, { "Byte", s => byte.Parse(s, CultureInfo.InvariantCulture) },
            { "Int16", s => short.Parse(s, CultureInfo.InvariantCulture) }, { "UInt16", s => ushort.Parse(s, CultureInfo.InvariantCulture) },
            { "Int32", s => int.Parse(s, CultureInfo.InvariantCulture) }, { "UInt32", s => uint.Parse(s, CultureInfo.InvariantCulture) },
            { "Int64", s => long.Parse(s, CultureInfo.InvariantCulture) }, { "UInt64", s => ulong.Parse(s, CultureInfo.InvariantCulture) },
            { "Single", s => float.Parse(s, CultureInfo.InvariantCulture) }, { "Double", s => double.Parse(s, CultureInfo.InvariantCulture) },
            { "Decimal", s => decimal.Parse(s, CultureInfo.InvariantCulture) }, { "Guid", s => new Guid(s) },
            { "DateTime", s => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) },
            { "DateTimeOffset", s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) },
            { "TimeSpan", s => TimeSpan.Parse(s, CultureInfo.InvariantCulture) }, { "Version", s => new Version(s) },
            { "Uri", s => new Uri(s, UriKind.RelativeOrAbsolute) }, { "IPAddress", s => IPAddress.Parse(s) },
        };

        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        internal static Type FindType(string name, Dictionary<string, string> paths)
        {
            lock (types)
            {
                Type t;
                if (!types.TryGetValue(name, out t) || t == null)
                    types[name] = t = Type.GetType(name, an => FindAssembly(an, paths), (a, n, ic) => (a == null ? null : a.GetType(n)) ?? AnyLoaded(n), false);
                return t;
            }
        }

        static Assembly FindAssembly(AssemblyName an, Dictionary<string, string> paths)
        {
            string path;
            if (an.Name == "mscorlib" || an.Name == "System.Private.CoreLib" || an.Name == "netstandard")
                return typeof(object).Assembly;
            Assembly a = Loaded(an.Name);
            if (a != null)
                return a;
            try { return Assembly.Load(an); } catch (Exception) { }
            if (paths.TryGetValue(an.Name, out path) && File.Exists(path))
                try { return Assembly.LoadFrom(path); } catch (Exception) { }
            return typeof(object).Assembly;
        }

        static Type AnyLoaded(string fullName)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.IsDynamic ? null : a.GetType(fullName);
                if (t != null)
                    return t;
            }
            return null;
        }
    }

    internal sealed class WireWriter
    {
        readonly Dictionary<object, int> ids = new Dictionary<object, int>(new SameObject());
        readonly Dictionary<string, string> asms = new Dictionary<string, string>();

        public XElement Assemblies()
        {
            return new XElement("asms", asms.Select(a => new XElement("a", new XAttribute("n", a.Key), a.Value)));
        }

        public XElement Str(string name, string s)
        {
            foreach (char c in s)
                if (!(c >= 0x20 && c < 0xD800 || c == '\n' || c == '\t' || c >= 0xE000 && c <= 0xFFFD))
                    return new XElement(name, new XAttribute("b", true), Convert.ToBase64String(Encoding.UTF8.GetBytes(s)));
            return new XElement(name, s);
        }

        string TypeName(Type t)
        {
            if (t.HasElementType)
                TypeName(t.GetElementType());
            if (t.IsGenericType)
                foreach (Type a in t.GetGenericArguments())
                    TypeName(a);
            if (!Wire.IsFramework(t.Assembly))
                asms[t.Assembly.GetName().Name] = t.Assembly.Location;
            return t.AssemblyQualifiedName;
        }

        XElement Node(string kind, object v, Type t)
        {
            var x = new XElement(kind, new XAttribute("t", TypeName(t)));
            if (!v.GetType().IsValueType)
            {
                x.Add(new XAttribute("i", ids.Count));
                ids[v] = ids.Count;
            }
            return x;
        }

        public XElement Value(object v)
        {
            if (v == null || v is Delegate || v is MemberInfo || v is Assembly || v is IntPtr || v is UIntPtr || v is Pointer)
                return new XElement("n");
            int id;
            if (!v.GetType().IsValueType && ids.TryGetValue(v, out id))
                return new XElement("r", new XAttribute("i", id));
            var pso = v as PSObject;
            if (pso != null && !(pso.BaseObject is PSCustomObject))
                return Value(pso.BaseObject);
            if (pso != null)
            {
                var cx = new XElement("c", new XAttribute("i", ids.Count));
                ids[v] = ids.Count;
                foreach (PSPropertyInfo p in pso.Properties)
                {
                    object pv;
                    try { pv = p.Value; } catch (Exception) { pv = null; }
                    cx.Add(new XElement("m", new XAttribute("n", p.Name), Value(pv)));
                }
                return cx;
            }
            if (v is ScriptBlock)
                return Str("sb", v.ToString());
            var cred = v as PSCredential;
            if (cred != null)
                return new XElement("cr", new XAttribute("u", cred.UserName ?? ""), Str("p", new NetworkCredential("", cred.Password).Password ?? ""));
            if (v is SecureString)
                return Str("ss", new NetworkCredential("", (SecureString)v).Password);
            if (v is string)
                return Str("s", (string)v);
            if (v is byte[])
                return new XElement("b", Convert.ToBase64String((byte[])v));
            Type t = v.GetType();
            if (t.IsEnum)
                return new XElement("e", new XAttribute("t", TypeName(t)), Convert.ToString(Convert.ChangeType(v, Enum.GetUnderlyingType(t)), CultureInfo.InvariantCulture));
            if (Wire.Simple.ContainsKey(t.Name) && Wire.IsFramework(t.Assembly))
            {
                string s = v is char ? ((int)(char)v).ToString() : v is DateTime ? ((DateTime)v).ToString("o") : v is DateTimeOffset ? ((DateTimeOffset)v).ToString("o")
                    : v is double ? ((double)v).ToString("R", CultureInfo.InvariantCulture) : v is float ? ((float)v).ToString("R", CultureInfo.InvariantCulture)
                    : v is Uri ? ((Uri)v).OriginalString : Convert.ToString(v, CultureInfo.InvariantCulture);
                return new XElement("v", new XAttribute("t", t.Name), s);
            }
            if (t == typeof(object))
                return new XElement("obj");
            List<Type> levels = Wire.Levels(t);
            Type frameworkBase = levels.Count == 0 ? t : levels[levels.Count - 1].BaseType;
            if (v is IEnumerable && frameworkBase != typeof(object) && frameworkBase != typeof(ValueType))
            {
                var array = v as Array;
                XElement x = array != null ? Node("a", v, t.GetElementType()) : Node(v is IDictionary ? "d" : "l", v, t);
                if (v is IDictionary)
                {
                    foreach (DictionaryEntry de in (IDictionary)v)
                    {
                        x.Add(Value(de.Key));
                        x.Add(Value(de.Value));
                    }
                }
                else
                {
                    foreach (object item in (IEnumerable)v)
                        x.Add(Value(item));
                }
                return x;
            }
            if (levels.Count == 0)
                return Str("s", v.ToString());
            XElement o = Node("o", v, t);
            for (int level = 0; level < levels.Count; level++)
            {
                foreach (FieldInfo f in levels[level].GetFields(Wire.Fields))
                {
                    if (!f.IsNotSerialized)
                        o.Add(new XElement("f", new XAttribute("n", f.Name), new XAttribute("l", level), Value(f.GetValue(v))));
                }
            }
            return o;
        }

        sealed class SameObject : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object a, object b) { return ReferenceEquals(a, b); }
            int IEqualityComparer<object>.GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }
    }

    internal sealed class WireReader
    {
        readonly Dictionary<int, object> objects = new Dictionary<int, object>();
        readonly Dictionary<string, string> paths = new Dictionary<string, string>();

        static readonly Func<Type, object> NewObject = (Func<Type, object>)Delegate.CreateDelegate(typeof(Func<Type, object>),
            typeof(RuntimeHelpers).GetMethod("GetUninitializedObject", new[] { typeof(Type) })
            ?? Type.GetType("System.Runtime.Serialization.FormatterServices").GetMethod("GetUninitializedObject", new[] { typeof(Type) }));

        public WireReader(XElement message)
        {
            XElement asms = message.Element("asms");
            if (asms != null)
                foreach (XElement a in asms.Elements("a"))
                    paths[(string)a.Attribute("n")] = a.Value;
        }

        public string Str(XElement x)
        {
            return x.Attribute("b") == null ? x.Value : Encoding.UTF8.GetString(Convert.FromBase64String(x.Value));
        }

        static SecureString Secure(string s)
        {
            return new NetworkCredential("", s).SecurePassword;
        }

        object Keep(XElement x, object v)
        {
            if (x.Attribute("i") != null)
                objects[(int)x.Attribute("i")] = v;
            return v;
        }

        Type TypeOf(XElement x)
        {
            return Wire.FindType((string)x.Attribute("t"), paths);
        }

        // The type to build a collection as: the one sent if it fits, else the declared one, else a default.
        static Type Concrete(Type sent, Type want, Type fallback)
        {
            if (sent != null && !sent.IsAbstract && !sent.IsInterface && want.IsAssignableFrom(sent))
                return sent;
            if (!want.IsAbstract && !want.IsInterface && !want.IsArray && want != typeof(object))
                return want;
            if (want.IsGenericType)
            {
                Type[] args = want.GetGenericArguments();
                Type c = args.Length == 1 ? typeof(List<>).MakeGenericType(args) : args.Length == 2 ? typeof(Dictionary<,>).MakeGenericType(args) : null;
                if (c != null && want.IsAssignableFrom(c))
                    return c;
            }
            return fallback;
        }

        static bool Fits(Type t, object v)
        {
            return v == null ? !t.IsValueType || Nullable.GetUnderlyingType(t) != null : t.IsInstanceOfType(v);
        }

        public object Value(XElement x, Type want)
        {
            object o;
            switch (x.Name.LocalName)
            {
                case "n": return null;
                case "r": return objects.TryGetValue((int)x.Attribute("i"), out o) ? o : null;
                case "s": return Str(x);
                case "b": return Convert.FromBase64String(x.Value);
                case "sb": return ScriptBlock.Create(Str(x));
                case "cr": return new PSCredential((string)x.Attribute("u"), Secure(Str(x.Element("p"))));
                case "ss": return Secure(Str(x));
                case "obj": return new object();
                case "v": return Wire.Simple[(string)x.Attribute("t")](x.Value);
                case "e":
                {
                    Type t = TypeOf(x);
                    return t != null && t.IsEnum ? Enum.ToObject(t, Convert.ChangeType(x.Value, Enum.GetUnderlyingType(t), CultureInfo.InvariantCulture)) : (object)long.Parse(x.Value, CultureInfo.InvariantCulture);
                }
                case "c":
                {
                    var pso = new PSObject();
                    Keep(x, pso);
                    foreach (XElement m in x.Elements("m"))
                        pso.Properties.Add(new PSNoteProperty((string)m.Attribute("n"), Value(m.Elements().First(), typeof(object))));
                    return pso;
                }
                case "a":
                {
                    Type et = TypeOf(x) ?? (want.IsArray ? want.GetElementType() : typeof(object));
                    List<XElement> items = x.Elements().ToList();
                    Array a = Array.CreateInstance(et, items.Count);
                    Keep(x, a);
                    for (int i = 0; i < items.Count; i++)
                    {
                        object item = Value(items[i], et);
                        if (Fits(et, item))
                            a.SetValue(item, i);
                    }
                    return a;
                }
                case "d":
                case "l":
                {
                    bool dict = x.Name.LocalName == "d";
                    Type t = Concrete(TypeOf(x), want, dict ? typeof(Hashtable) : typeof(List<object>));
                    object c;
                    try { c = Activator.CreateInstance(t, true); }
                    catch (Exception) { c = Activator.CreateInstance(t = dict ? typeof(Hashtable) : typeof(List<object>)); }
                    Keep(x, c);
                    List<XElement> items = x.Elements().ToList();
                    MethodInfo add = c is IList || c is IDictionary ? null : t.GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);
                    Type[] args = t.IsGenericType ? t.GetGenericArguments() : new Type[0];
                    for (int i = 0; i < items.Count; i++)
                    {
                        try
                        {
                            if (dict)
                                ((IDictionary)c)[Value(items[i], args.Length == 2 ? args[0] : typeof(object))] = Value(items[++i], args.Length == 2 ? args[1] : typeof(object));
                            else if (c is IList)
                                ((IList)c).Add(Value(items[i], args.Length == 1 ? args[0] : typeof(object)));
                            else if (add != null)
                                add.Invoke(c, new[] { Value(items[i], add.GetParameters()[0].ParameterType) });
                        }
                        catch (Exception) { }
                    }
                    return c;
                }
                case "o":
                {
                    Type t = TypeOf(x);
                    if (t == null)
                        return null;
                    o = Keep(x, NewObject(t));
                    List<Type> levels = Wire.Levels(t);
                    foreach (XElement fx in x.Elements("f"))
                    {
                        int level = (int)fx.Attribute("l");
                        FieldInfo f = level < levels.Count ? levels[level].GetField((string)fx.Attribute("n"), Wire.Fields) : null;
                        if (f == null)
                            continue;
                        object v = Value(fx.Elements().First(), f.FieldType);
                        if (Fits(f.FieldType, v))
                            f.SetValue(o, v);
                    }
                    return o;
                }
            }
            return null;
        }
    }
}
