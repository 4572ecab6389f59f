/*
 * Turns a client object's attributed methods into designer verbs and serves them through a
 * menu-command service. The constructor scans the client's public methods for
 * DesignerVerbAttribute, wraps each one in an EventProxy to get an EventHandler, and adds it under
 * its display name or, failing that, its method name. GetService returns this object only for
 * IMenuCommandService, so a host using it as a site can reach the verbs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace QuavaFen {
    //For running delegates referenced via custom attributes
    public class DesignerVerbServer : IMenuCommandService, ISite, IServiceProvider {
        /// <summary>
        /// Stays null until Verbs is first read, which creates it.
        /// </summary>
        protected DesignerVerbCollection _Verbs;

        public DesignerVerbServer(object client) {
            foreach (MethodInfo m in client.GetType().GetMethods()) {
                if (Reflection2.GetCustomAttribute<DesignerVerbAttribute>(m) != null) {
                    EventProxy Link = new EventProxy(client, m);
                    // The EventProxy builds an EventHandler, so the method must take no
                    // parameters, a Control, an EventArgs, a Control and an EventArgs, or an
                    // object and an EventArgs, or the constructor throws.
                    AddVerb(new DesignerVerb(Reflection2.GetDisplayName(m) ?? m.Name, (EventHandler)Link.HandlerDelegate));
                }
            }
        }
        #region ISite Members
        public IComponent Component {
            get { throw new NotImplementedException(); }
        }

        public IContainer Container {
            get { return null; }
        }

        public bool DesignMode {
            get { return false; }
        }

        string ISite.Name {
            get { return "Dynamo"; }
            set { throw new NotImplementedException(); }
        }
        #endregion

        #region IMenuCommandService Members
        public DesignerVerbCollection Verbs {
            get { if (_Verbs == null) _Verbs = new DesignerVerbCollection(); return _Verbs; }
        }

        /// <summary>
        /// Verbs are unique by Text. If two methods share a display name, the first one found is
        /// kept and later ones are ignored.
        /// </summary>
        public void AddVerb(DesignerVerb verb) {
            foreach (object v in Verbs)
                if (((DesignerVerb)v).Text == verb.Text) return;
            Verbs.Add(verb);
        }

        public void RemoveVerb(DesignerVerb verb) {
            Verbs.Remove(verb);
        }

        public bool GlobalInvoke(CommandID commandID) {
            foreach (DesignerVerb v in Verbs) {
                // The first verb whose CommandID is equal wins, and a null commandID matches a
                // verb with a null CommandID.
                if (Equals(v.CommandID, commandID)) {
                    v.Invoke(); return true;
                }
            }
            return false;
        }

        public void AddCommand(System.ComponentModel.Design.MenuCommand command) {
            throw new NotImplementedException();
        }

        public System.ComponentModel.Design.MenuCommand FindCommand(System.ComponentModel.Design.CommandID commandID) {
            throw new NotImplementedException();
        }

        public void RemoveCommand(System.ComponentModel.Design.MenuCommand command) {
            throw new NotImplementedException();
        }

        public void ShowContextMenu(System.ComponentModel.Design.CommandID menuID, int x, int y) {
            throw new NotImplementedException();
        }
        #endregion

        public object GetService(Type serviceType) {
            if (serviceType == typeof(IMenuCommandService))
                return this;
            return null;
        }
    }
}
