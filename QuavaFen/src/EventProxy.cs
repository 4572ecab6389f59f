using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace QuavaFen {
	//Enables the creation of an object from the event handlers of a form or other object using a naming convention
	//object_event, where the handler may consume sender and args, sender only, args only or no parameters at all
	//May be hooked up instead using the EventProxy attribute
	public class EventProxy {
		//The sink defines the target object for handler callbacks
		protected object Sink;
		//The handler is a handler method reflected from the sink object
		protected MethodInfo Handler;
		//Every object has a handler delegate
		//which may be added to other objects
		public Delegate HandlerDelegate;

		/// <summary>
		/// The handler is looked up by name on the sink's runtime type, public or not.
		/// </summary>
		public EventProxy(object source, string eventName, object sink, string handlerName)
			: this(source, eventName, sink, sink.GetType().GetMethod(handlerName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
		}

		public EventProxy(object source, string eventName, object sink, MethodInfo handler) {
			Sink = sink;
			EventInfo e = source.GetType().GetEvent(eventName);
			Handler = handler;
			MethodInfo AddHandler = e.GetAddMethod();
			MethodInfo Invoker = SelectHandler(Handler);
			//Direct invoke if this isn't an unbound EventHandler handler
			if (Invoker == null) {
				// With throwOnBindFailure false a handler that doesn't fit the event's delegate
				// type gives null instead of an exception, so the mismatch is reported below with
				// a clearer message.
				HandlerDelegate = Delegate.CreateDelegate(e.EventHandlerType, Sink, Handler, false);
				if (HandlerDelegate != null)
					AddHandler.Invoke(source, new object[] { HandlerDelegate });
				else
					throw new Exception("Could not create delegate from matching member profile");
			} else {
				// The wrappers take (object, EventArgs). Delegate parameter contravariance lets
				// them bind to EventHandler and to any event whose args derive from EventArgs. The
				// delegate holds this proxy, so the proxy lives as long as the source keeps the
				// handler.
				HandlerDelegate = Delegate.CreateDelegate(e.EventHandlerType, this, Invoker, false);
				AddHandler.Invoke(source, new object[] { HandlerDelegate });
			}
		}

		/// <summary>
		/// Builds HandlerDelegate as a plain EventHandler without subscribing it. The caller adds
		/// it where needed.
		/// </summary>
		public EventProxy(object sink, MethodInfo handler) {
			Sink = sink;
			Handler = handler;
			MethodInfo Invoker = SelectHandler(Handler);
			//Direct invoke if this isn't an unbound EventHandler handler
			if (Invoker == null) {
				HandlerDelegate = Delegate.CreateDelegate(typeof(EventHandler), Sink, Handler, false);
				if (HandlerDelegate == null)
					throw new Exception("Could not create delegate from matching member profile");
			} else {
				HandlerDelegate = Delegate.CreateDelegate(typeof(EventHandler), this, Invoker, false);
			}
		}

		/// <summary>
		/// Maps the handler's parameter shape to a wrapper. It returns null only for (object,
		/// EventArgs-derived), which binds without one.
		/// </summary>
		protected MethodInfo SelectHandler(MethodInfo Handler) {
			ParameterInfo[] Params = Handler.GetParameters();
			string Name;
			switch (Params.Length) {
				case 0:
					Name = "HandlerNoParams";
					break;
				case 1:
					// Control is tested first, so a single parameter is treated as the sender
					// before it is treated as args.
					if (typeof(Control).IsAssignableFrom(Params[0].ParameterType))
						Name = "HandlerSender";
					else if (typeof(EventArgs).IsAssignableFrom(Params[0].ParameterType))
						Name = "HandlerArgs";
					else
						throw new Exception("EventProxy handler parameter must derive from Control or EventArgs");
					break;
				case 2:
					//Support for unwrapped EventHandler handlers
					if (typeof(object) == Params[0].ParameterType && typeof(EventArgs).IsAssignableFrom(Params[1].ParameterType))
						return null;
					if (typeof(Control).IsAssignableFrom(Params[0].ParameterType) && typeof(EventArgs).IsAssignableFrom(Params[1].ParameterType))
						Name = "HandlerSenderArgs";
					else
						throw new Exception("EventProxy handler has invalid parameter types");
					break;
				default:
					throw new Exception("EventProxy handler has too many parameters");
			}
			return GetType().GetMethod(Name, BindingFlags.Instance | BindingFlags.NonPublic);
		}

		//Handlers that get called back
		protected void HandlerNoParams(object sender, EventArgs e) {
			Handler.Invoke(Sink, null);
		}
		protected void HandlerSender(object sender, EventArgs e) {
			Handler.Invoke(Sink, new object[] { sender }); 
		}
		protected void HandlerArgs(object sender, EventArgs e) {
			Handler.Invoke(Sink, new object[] { e });
		}
		protected void HandlerSenderArgs(object sender, EventArgs e) {
			Handler.Invoke(Sink, new object[] { sender, e });
		}

		/// <summary>
		/// Walks the sink's type and its bases. It stops before a type named "Form" or "Control",
		/// so framework methods are not scanned. The match is on the simple name only.
		/// </summary>
		public static void ConnectProxies(object source, object sink) {
			Type o = sink.GetType();
			do {
				//Search all of the event handlers
				ConnectProxies(source, sink, o);
				o = o.BaseType;
			} while (o != null && o.Name != "Form" && o.Name != "Control");
		}

		//Find handlers that follow objectName_EventName convention and attach to them
		private static void ConnectProxies(object source, object sink, Type t) {
			// DeclaredOnly makes each level list only its own methods. Without it, inherited
			// handlers would be hooked again at every level of the walk.
			foreach (MethodInfo Handler in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
				EventProxyAttribute Proxy = Reflection2.GetCustomAttribute<EventProxyAttribute>(Handler);
				if (Proxy != null) {
					string InstanceName = Proxy.InstanceName;
					string EventName = Proxy.EventName;
					// Parts the attribute leaves empty come from the method name. The last '_'
					// part is the event and the rest is the instance, e.g. "ok_Button_Click" gives
					// instance "ok_Button" and event "Click".
					if (String.IsNullOrWhiteSpace(InstanceName) || String.IsNullOrWhiteSpace(EventName)) {
						//Presumably a "XXX_YYY" pattern where XXX is the control and YYY is the event
						string[] NameParts = Handler.Name.Split('_');
						if (NameParts.Length > 1) {
							if (String.IsNullOrWhiteSpace(EventName))
								EventName = NameParts[NameParts.Length - 1];
							if (String.IsNullOrWhiteSpace(InstanceName))
								InstanceName = String.Join("_", NameParts, 0, NameParts.Length - 1);
						}
						//or just the event name only "Click"
						if (NameParts.Length == 1 && String.IsNullOrWhiteSpace(EventName)) {
							EventName = NameParts[0];
						}
						if (String.IsNullOrWhiteSpace(EventName))
							throw new Exception("cannot determine event name");
					}
					// An empty instance name, or the name of the type being scanned, means the
					// event belongs to source itself.
					if (String.IsNullOrWhiteSpace(InstanceName) || InstanceName == t.Name) {
						// The proxy isn't stored, because the source's delegate keeps it
						// reachable.
						EventProxy p = new EventProxy(source, EventName, sink, Handler);
					} else {
						// Matched case-insensitively over the whole field hierarchy of source.
						// Base-class fields come first, so the first match may be an inherited
						// field.
						FieldInfo	FoundField = Helpers.GetAllFields(source.GetType(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
									.FirstOrDefault(i => String.Compare(i.Name, InstanceName, true) == 0);
						if (FoundField == null)
							throw new Exception("cannot find target control");
						EventProxy p = new EventProxy(FoundField.GetValue(source), EventName, sink, Handler);
					}
				}
			}
		}
	}
	
}
