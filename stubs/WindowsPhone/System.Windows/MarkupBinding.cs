// Stand-in for Silverlight's {Binding} (one way, no renderer), DataTemplate and ItemsPanelTemplate.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace System.Windows
{
    // {Binding}, {Binding Path}, {Binding Path=A.B, Mode=...}: keeps a property equal to the path on the inherited DataContext.
    internal sealed class MarkupBinding
    {
        private readonly FrameworkElement target;
        private readonly string[] path;
        private readonly Type type;
        private readonly Action<object> set;
        private readonly List<INotifyPropertyChanged> sources = new List<INotifyPropertyChanged>();

        internal MarkupBinding(FrameworkElement target, string args, Type type, Action<object> set)
        {
            this.target = target;
            this.type = type;
            this.set = set;
            string p = "";
            foreach (string a in args.Split(',').Select(x => x.Trim()))
            {
                int eq = a.IndexOf('=');
                // Only Path, or an argument with no "=", is read, and the last one wins; Mode,
                // ElementName, Source, Converter and the rest are dropped. Every binding here is
                // therefore one way from the DataContext, whereas Silverlight honours those
                // arguments and writes a TwoWay target back to its source.
                if (eq < 0 || a.Substring(0, eq).Trim() == "Path")
                {
                    p = a.Substring(eq + 1).Trim();
                }
            }
            path = p.Length == 0 || p == "." ? new string[0] : p.Split('.');
            target.EffectiveDataContextChanged += (s, e) => Update();
            Update();
        }

        private void Update()
        {
            foreach (INotifyPropertyChanged s in sources)
            {
                s.PropertyChanged -= Changed;
            }
            sources.Clear();
            object v = target.DataContext;
            if (v == null)
            {
                return;
            }
            foreach (string name in path)
            {
                INotifyPropertyChanged n = v as INotifyPropertyChanged;
                if (n != null)
                {
                    n.PropertyChanged += Changed;
                    sources.Add(n);
                }
                PropertyInfo p = MarkupReader.Property(v.GetType(), name);
                v = p == null ? null : p.GetValue(v);
                if (v == null)
                {
                    break;
                }
            }
            object r;
            if (MarkupReader.TryCoerce(v, type, out r))
            {
                set(r);
            }
        }

        private void Changed(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || path.Contains(e.PropertyName))
            {
                Update();
            }
        }
    }

    // The XML of a <DataTemplate>; each LoadContent builds a fresh tree (its own NameScope, events wired to the loading component).
    public class DataTemplate
    {
        private readonly XElement content;
        private readonly object component;
        private readonly string file;
        private readonly object[] scope;

        internal DataTemplate(XElement content, object component, string file, IEnumerable<object> scope)
        {
            this.content = content;
            this.component = component;
            this.file = file;
            this.scope = scope.ToArray();
        }

        public DependencyObject LoadContent()
        {
            return content == null ? null : (DependencyObject)new MarkupReader(component, file, scope).Load(content, null);
        }
    }
}

namespace System.Windows.Controls
{
    // Kept from XAML; panels are not laid out.
    public class ItemsPanelTemplate
    {
    }
}
