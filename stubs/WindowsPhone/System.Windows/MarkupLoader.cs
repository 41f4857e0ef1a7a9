// Stand-in for Silverlight's XAML reader (Application.LoadComponent): builds an embedded .xaml's element tree onto its component.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows
{
    public partial class Application
    {
        // "/Assembly;component/Path.xaml": the embedded resource "Path.xaml" of that assembly.
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string s = resourceLocator.OriginalString.TrimStart('/');
            int i = s.IndexOf(";component/", StringComparison.Ordinal);
            if (i < 0)
            {
                throw new ArgumentException("Not a component Uri: " + resourceLocator);
            }
            string name = s.Substring(0, i), file = s.Substring(i + 11);
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.Load(name);
            XElement root;
            using (Stream st = asm.GetManifestResourceStream(file))
            {
                if (st == null)
                {
                    throw new InvalidOperationException("No embedded XAML " + file + " in " + name);
                }
                root = XDocument.Load(st).Root;
            }
            new MarkupReader(component, file, null).Load(root, component);
        }
    }

    // Reads one tree: elements, attributes, events (wired to the component), names, resources, {StaticResource} and {Binding}.
    internal sealed class MarkupReader
    {
        private const string X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private static readonly string[] DefaultNamespaces =
        {
            "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows", "System.Windows.Media"
        };
        private static readonly ConcurrentDictionary<string, Type> types = new ConcurrentDictionary<string, Type>();

        // What was skipped (unknown properties, missing resources); also printed to stderr when XAML_DEBUG is set.
        internal static readonly List<string> Skipped = new List<string>();

        private readonly object component;
        private readonly string file;
        private readonly List<object> scope;
        private Dictionary<string, object> names;

        internal MarkupReader(object component, string file, IEnumerable<object> ancestors)
        {
            this.component = component;
            this.file = file;
            scope = ancestors == null ? new List<object>() : new List<object>(ancestors);
        }

        // Builds e onto target (the component), or a new element when target is null, with its own NameScope.
        internal object Load(XElement e, object target)
        {
            object o = target ?? Create(e);
            FrameworkElement fe = o as FrameworkElement;
            if (fe != null)
            {
                names = fe.NameScope ?? (fe.NameScope = new Dictionary<string, object>());
            }
            Build(o, e);
            return o;
        }

        private object Element(XElement e)
        {
            object o = Create(e);
            // Templates keep their XML; styles are not applied (no renderer).
            if (!(o is Style || o is DataTemplate || o is ItemsPanelTemplate))
            {
                Build(o, e);
            }
            return o;
        }

        private object Create(XElement e)
        {
            Type t = Resolve(e.Name.NamespaceName, e.Name.LocalName);
            if (t == null)
            {
                // Silverlight reports an unknown element with a XamlParseException; this stub
                // throws InvalidOperationException here, as it also does for content it can't
                // place or add and for an event handler it can't find.
                throw new InvalidOperationException(file + ": unknown element type " + e.Name.LocalName + " (" + e.Name.NamespaceName + ")");
            }
            if (t == typeof(DataTemplate))
            {
                return new DataTemplate(e.Elements().FirstOrDefault(), component, file, scope);
            }
            return Activator.CreateInstance(t);
        }

        private void Build(object o, XElement e)
        {
            scope.Add(o);
            foreach (XAttribute a in e.Attributes())
            {
                Attribute(o, a);
            }
            foreach (XNode n in e.Nodes())
            {
                XElement c = n as XElement;
                if (c == null)
                {
                    XText t = n as XText;
                    if (t != null && t.Value.Trim().Length > 0)
                    {
                        AddChild(o, t.Value.Trim(), e);
                    }
                }
                else if (c.Name.LocalName.IndexOf('.') > 0)
                {
                    PropertyElement(o, c);
                }
                else
                {
                    AddChild(o, Element(c), c);
                }
            }
            scope.RemoveAt(scope.Count - 1);
        }

        private void Attribute(object o, XAttribute a)
        {
            string ns = a.Name.NamespaceName, name = a.Name.LocalName, v = a.Value;
            if (a.IsNamespaceDeclaration || (ns == X && name != "Name"))
            {
                return;
            }
            if (name == "Name")
            {
                if (names != null)
                {
                    names[v] = o;
                }
                PropertyInfo np = Property(o.GetType(), "Name");
                if (np != null && np.CanWrite)
                {
                    Set(o, np, v);
                }
                return;
            }
            int dot = name.IndexOf('.');
            if (dot > 0)
            {
                MethodInfo m = AttachedSetter(ns.Length == 0 ? Presentation : ns, name, dot);
                if (m != null)
                {
                    Apply(o, v, m.GetParameters()[1].ParameterType, x => Invoke(m, null, o, x), name);
                }
                return;
            }
            if (ns.Length > 0)
            {
                return;
            }
            EventInfo ev = o.GetType().GetEvent(name);
            if (ev != null)
            {
                Wire(o, ev, v);
                return;
            }
            PropertyInfo p = Property(o.GetType(), name);
            if (p == null || !p.CanWrite)
            {
                // Silverlight rejects an attribute that names no settable property with a
                // XamlParseException; this stub only records it through Skip and goes on with the
                // next attribute.
                Skip(o.GetType().Name + "." + name);
                return;
            }
            Apply(o, v, p.PropertyType, x => Set(o, p, x), name);
        }

        // A string or a markup extension: {StaticResource K}, {Binding Path}, {x:Null}; others are skipped.
        private void Apply(object o, string v, Type type, Action<object> set, string what)
        {
            object r;
            if (v.StartsWith("{}", StringComparison.Ordinal))
            {
                v = v.Substring(2);
            }
            else if (v.StartsWith("{", StringComparison.Ordinal))
            {
                string body = v.Trim('{', '}', ' ');
                int sp = body.IndexOf(' ');
                string kind = sp < 0 ? body : body.Substring(0, sp), arg = sp < 0 ? "" : body.Substring(sp + 1).Trim();
                // When a StaticResource key is not found, Silverlight throws, but here the case
                // falls through to Skip and the property keeps its value. Nested extensions and
                // kinds such as {TemplateBinding} or {RelativeSource} are also only skipped here,
                // where Silverlight evaluates them.
                if (kind == "StaticResource" && Lookup(arg, out r) && TryCoerce(r, type, out r))
                {
                    set(r);
                }
                else if (kind == "Binding" && o is FrameworkElement)
                {
                    new MarkupBinding((FrameworkElement)o, arg, type, set);
                }
                else if (kind == "x:Null")
                {
                    set(null);
                }
                else
                {
                    Skip(o.GetType().Name + "." + what + "=" + v);
                }
                return;
            }
            if (TryCoerce(v, type, out r))
            {
                set(r);
            }
            else
            {
                Skip(o.GetType().Name + "." + what + "=" + v);
            }
        }

        // <Type.Prop>: sets the property, or adds to its collection; <Owner.Prop> of another type calls Owner.SetProp(element, value).
        private void PropertyElement(object o, XElement c)
        {
            string name = c.Name.LocalName;
            int dot = name.IndexOf('.');
            PropertyInfo p = Property(o.GetType(), name.Substring(dot + 1));
            if (p == null)
            {
                MethodInfo m = AttachedSetter(c.Name.NamespaceName, name, dot);
                XElement v = c.Elements().FirstOrDefault();
                if (m != null && v != null)
                {
                    Invoke(m, null, o, Element(v));
                }
                else
                {
                    Skip(o.GetType().Name + "." + name);
                }
                return;
            }
            if (!c.HasElements && c.Value.Trim().Length > 0 && p.CanWrite)
            {
                Apply(o, c.Value.Trim(), p.PropertyType, x => Set(o, p, x), name);
                return;
            }
            object current = p.GetValue(o);
            foreach (XElement i in c.Elements())
            {
                object v = Element(i);
                if (p.CanWrite && p.PropertyType.IsInstanceOfType(v))
                {
                    Set(o, p, v);
                }
                else
                {
                    Add(current, v, i);
                }
            }
        }

        // Content of an element: Children, Items, Content or Child, whichever the parent has; keyed into a ResourceDictionary.
        private void AddChild(object parent, object child, XElement c)
        {
            Type t = parent.GetType();
            if (parent is ResourceDictionary)
            {
                Add(parent, child, c);
                return;
            }
            // Silverlight finds an element's content property through its ContentProperty
            // attribute; this stub instead tries Children and Items, then Content, Child and Text,
            // by name only.
            PropertyInfo p = Property(t, "Children") ?? Property(t, "Items");
            if (p != null && !(child is string))
            {
                Add(p.GetValue(parent), child, c);
                return;
            }
            p = Property(t, "Content") ?? Property(t, "Child") ?? Property(t, "Text");
            if (p == null || !p.CanWrite)
            {
                throw new InvalidOperationException(file + ": " + t.Name + " can't hold " + c.Name.LocalName);
            }
            Set(parent, p, child);
        }

        private void Add(object collection, object item, XElement e)
        {
            ResourceDictionary rd = collection as ResourceDictionary;
            if (rd != null)
            {
                string key = (string)e.Attribute(XName.Get("Key", X));
                if (key != null)
                {
                    rd[key] = item;
                }
                return;
            }
            IList list = collection as IList;
            if (list != null)
            {
                list.Add(item);
                return;
            }
            MethodInfo m = collection == null ? null : collection.GetType().GetMethods().FirstOrDefault(
                x => x.Name == "Add" && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType.IsInstanceOfType(item));
            if (m == null)
            {
                throw new InvalidOperationException(file + ": can't add " + e.Name.LocalName + " to " + e.Parent.Name.LocalName);
            }
            Invoke(m, collection, item);
        }

        // Owner.Prop: the owner's static SetProp(element, value); null for layout-only ones (Grid.Row, ScrollViewer.*).
        private MethodInfo AttachedSetter(string xmlns, string name, int dot)
        {
            Type owner = Resolve(xmlns, name.Substring(0, dot));
            MethodInfo m = owner == null ? null : owner.GetMethod("Set" + name.Substring(dot + 1), BindingFlags.Public | BindingFlags.Static);
            return m != null && m.GetParameters().Length == 2 ? m : null;
        }

        // The component's instance method (private too) as the event's handler type; parameters may be base types.
        private void Wire(object o, EventInfo ev, string method)
        {
            for (Type t = component.GetType(); t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Delegate d = m.Name == method && !m.IsGenericMethodDefinition
                        ? Delegate.CreateDelegate(ev.EventHandlerType, component, m, false) : null;
                    if (d != null)
                    {
                        ev.AddEventHandler(o, d);
                        return;
                    }
                }
            }
            throw new InvalidOperationException(file + ": no method " + method + " on " + component.GetType().Name + " for " + ev.Name);
        }

        // The element's and its ancestors' Resources, then the application's (the phone theme).
        private bool Lookup(string key, out object value)
        {
            for (int i = scope.Count - 1; i >= 0; i--)
            {
                FrameworkElement fe = scope[i] as FrameworkElement;
                Application app = scope[i] as Application;
                ResourceDictionary rd = fe != null ? fe.Resources : app != null ? app.Resources : null;
                if (rd != null && rd.TryGetValue(key, out value))
                {
                    return true;
                }
            }
            value = null;
            return Application.Current != null && Application.Current.Resources != null
                && Application.Current.Resources.TryGetValue(key, out value);
        }

        private Type Resolve(string xmlns, string name)
        {
            string k = xmlns + "|" + name;
            Type t;
            if (types.TryGetValue(k, out t))
            {
                return t;
            }
            // Only these four CLR namespaces back the presentation xmlns, so presentation types in
            // other namespaces, such as System.Windows.Shapes, are not found. For a clr-namespace
            // mapping, the assembly= part is ignored and every loaded assembly is searched, where
            // Silverlight loads the named assembly.
            IEnumerable<string> full = xmlns == Presentation ? DefaultNamespaces.Select(n => n + "." + name)
                : xmlns.StartsWith("clr-namespace:", StringComparison.Ordinal)
                ? new[] { xmlns.Substring(14).Split(';')[0].Trim() + "." + name } : new string[0];
            IEnumerable<Assembly> asms = new[] { typeof(Application).Assembly, component.GetType().Assembly }
                .Concat(AppDomain.CurrentDomain.GetAssemblies()).Distinct();
            t = full.SelectMany(n => asms.Select(a => a.GetType(n))).FirstOrDefault(x => x != null);
            return t == null ? null : types.GetOrAdd(k, t);
        }

        private void Skip(string what)
        {
            what = file + ": " + what;
            lock (Skipped)
            {
                if (Skipped.Contains(what))
                {
                    return;
                }
                Skipped.Add(what);
            }
            if (Environment.GetEnvironmentVariable("XAML_DEBUG") != null)
            {
                Console.Error.WriteLine("XAML skipped " + what);
            }
        }

        internal static PropertyInfo Property(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0)
                {
                    return p;
                }
            }
            return null;
        }

        private static void Set(object o, PropertyInfo p, object v)
        {
            p.SetValue(o, v, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        private static void Invoke(MethodInfo m, object target, params object[] args)
        {
            m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        // Plain conversion of a string (or a resource or bound value) to the target type; false when there is none.
        internal static bool TryCoerce(object v, Type t, out object r)
        {
            // Only the types handled below are converted. TypeConverter attributes and
            // Silverlight's other built-in conversions, such as Point or CornerRadius from a
            // string, are not consulted, so those values go to Skip.
            r = v;
            Type u = Nullable.GetUnderlyingType(t) ?? t;
            if (v == null)
            {
                return !t.IsValueType || u != t;
            }
            if (u.IsInstanceOfType(v))
            {
                return true;
            }
            if (u == typeof(string))
            {
                r = v.ToString();
                return true;
            }
            string s = v as string;
            bool brush = typeof(Brush).IsAssignableFrom(u) && u.IsAssignableFrom(typeof(SolidColorBrush));
            if (v is Color && brush)
            {
                r = new SolidColorBrush((Color)v);
                return true;
            }
            if (s == null)
            {
                if (!(v is IConvertible) || !(u.IsPrimitive || u.IsEnum))
                {
                    return false;
                }
                s = Convert.ToString(v, CultureInfo.InvariantCulture);
            }
            s = s.Trim();
            r = null;
            try
            {
                if (u.IsEnum)
                {
                    return Enum.TryParse(u, s, true, out r);
                }
                if (u.IsPrimitive || u == typeof(decimal))
                {
                    r = Convert.ChangeType(s, u, CultureInfo.InvariantCulture);
                }
                else if (u == typeof(Thickness))
                {
                    double[] d = s.Split(',', ' ').Where(x => x.Length > 0).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    r = d.Length == 1 ? new Thickness(d[0]) : d.Length == 2 ? new Thickness(d[0], d[1], d[0], d[1])
                        : new Thickness(d[0], d[1], d[2], d[3]);
                }
                else if (u == typeof(GridLength))
                {
                    r = s.Equals("Auto", StringComparison.OrdinalIgnoreCase) ? GridLength.Auto
                        : s.EndsWith("*", StringComparison.Ordinal) ? new GridLength(s.Length == 1 ? 1 : double.Parse(s.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star)
                        : new GridLength(double.Parse(s, CultureInfo.InvariantCulture));
                }
                else if (u == typeof(Color))
                {
                    r = ParseColor(s);
                }
                else if (brush)
                {
                    r = new SolidColorBrush(ParseColor(s));
                }
                else if (typeof(ImageSource).IsAssignableFrom(u) && u.IsAssignableFrom(typeof(BitmapImage)))
                {
                    r = new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
                }
                else if (u == typeof(Uri))
                {
                    r = new Uri(s, UriKind.RelativeOrAbsolute);
                }
                else if (u == typeof(InputScope))
                {
                    r = new InputScope { Names = { new InputScopeName { NameValue = (InputScopeNameValue)Enum.Parse(typeof(InputScopeNameValue), s, true) } } };
                }
                else if (u == typeof(FontFamily))
                {
                    r = new FontFamily(s);
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is IndexOutOfRangeException)
            {
                return false;
            }
            return r != null;
        }

        // "#AARRGGBB", "#RRGGBB" or a Colors name.
        private static Color ParseColor(string s)
        {
            if (s.StartsWith("#", StringComparison.Ordinal))
            {
                uint n = uint.Parse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return Color.FromArgb(s.Length == 7 ? (byte)255 : (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n);
            }
            PropertyInfo p = typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (p == null)
            {
                throw new FormatException("Unknown color " + s);
            }
            return (Color)p.GetValue(null);
        }
    }
}
