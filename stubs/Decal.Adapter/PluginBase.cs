// Stand-in for Decal's adapter: the host that loads a plug-in inside the game client.
// It loads the plug-in as the host does (view, control references, control events,
// Startup/Shutdown) and lets the caller play the host's and the user's part. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

using Decal.Adapter.Wrappers;

namespace Decal.Adapter {
    [AttributeUsage(AttributeTargets.Class)]
    public class FriendlyNameAttribute : Attribute {
        public FriendlyNameAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ViewAttribute : Attribute {
        public ViewAttribute(string resource) { Resource = resource; }
        public string Resource { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ControlReferenceAttribute : Attribute {
        public ControlReferenceAttribute(string control) { Control = control; }
        public string Control { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ControlEventAttribute : Attribute {
        public ControlEventAttribute(string control, string eventName) { Control = control; EventName = eventName; }
        public string Control { get; }
        public string EventName { get; }
    }

    public abstract class PluginBase {
        protected CoreManager Core { get { return CoreManager.Current; } }
        protected PluginHost Host { get; private set; }

        protected internal abstract void Startup();
        protected internal abstract void Shutdown();

        internal void Attach(PluginHost host) { Host = host; }
    }

    /// <summary>
    /// One loaded plug-in with its view's controls, by name, and the game's actions.
    /// </summary>
    public class PluginHost {
        public PluginBase Plugin { get; }
        public string Name { get; }
        public HostActions Actions { get; } = new HostActions();
        public Dictionary<string, object> Controls { get; } = new Dictionary<string, object>();

        private PluginHost(PluginBase plugin, string name) {
            Plugin = plugin;
            Name = name;
        }

        /// <summary>
        /// Loads a plug-in into a new game session: creates it, opens its view, binds its
        /// [ControlReference] fields and [ControlEvent] methods, then calls Startup.
        /// </summary>
        public static PluginHost Load(Type type) {
            CoreManager.Current = new CoreManager();
            FriendlyNameAttribute friendly = type.GetCustomAttribute<FriendlyNameAttribute>();
            PluginHost host = new PluginHost((PluginBase)Activator.CreateInstance(type), friendly != null ? friendly.Name : type.Name);
            XDocument view;
            using (Stream stream = type.Assembly.GetManifestResourceStream(type.GetCustomAttribute<ViewAttribute>().Resource)) {
                view = XDocument.Load(stream);
            }
            foreach (XElement control in view.Descendants("control").Where(c => c.Attribute("name") != null)) {
                host.Controls[(string)control.Attribute("name")] = NewControl(control);
            }
            const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (FieldInfo field in type.GetFields(members)) {
                ControlReferenceAttribute reference = field.GetCustomAttribute<ControlReferenceAttribute>();
                if (reference != null) {
                    field.SetValue(host.Plugin, host.Control(reference.Control));
                }
            }
            foreach (MethodInfo method in type.GetMethods(members)) {
                foreach (ControlEventAttribute hook in method.GetCustomAttributes<ControlEventAttribute>()) {
                    object control = host.Control(hook.Control);
                    EventInfo controlEvent = control.GetType().GetEvent(hook.EventName);
                    controlEvent.AddEventHandler(control, Delegate.CreateDelegate(controlEvent.EventHandlerType, host.Plugin, method));
                }
            }
            host.Plugin.Attach(host);
            host.Plugin.Startup();
            return host;
        }

        public void Unload() {
            Plugin.Shutdown();
        }

        private object Control(string name) {
            object control;
            if (!Controls.TryGetValue(name, out control)) {
                throw new InvalidOperationException("The view has no control named " + name);
            }
            return control;
        }

        private static object NewControl(XElement control) {
            switch ((string)control.Attribute("progid")) {
                case "DecalControls.List":
                    return new ListWrapper(control.Elements("column").Count());
                case "DecalControls.Checkbox":
                    return new CheckBoxWrapper();
                case "DecalControls.Choice":
                    return new ChoiceWrapper(control.Elements("option").Select(o => (string)o.Attribute("text")));
                case "DecalControls.Slider":
                    return new SliderWrapper();
                case "DecalControls.StaticText":
                    return new StaticWrapper();
                default:
                    throw new NotSupportedException("No control for progid " + (string)control.Attribute("progid"));
            }
        }
    }

    public class ListSelectEventArgs : EventArgs {
        public ListSelectEventArgs(int row, int column) { Row = row; Column = column; }
        public int Row { get; }
        public int Column { get; }
    }

    public class CheckBoxChangeEventArgs : EventArgs { }

    public class IndexChangeEventArgs : EventArgs { }

    public class ContainerOpenedEventArgs : EventArgs {
        public ContainerOpenedEventArgs(int itemGuid) { ItemGuid = itemGuid; }
        public int ItemGuid { get; }
    }

    public class HotkeyEventArgs : EventArgs {
        public HotkeyEventArgs(string title) { Title = title; }
        public string Title { get; }
        public bool Eat { get; set; }
    }
}
