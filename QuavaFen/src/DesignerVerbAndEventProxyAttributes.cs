/*
 * Two method-level marker attributes. DesignerVerbAttribute carries no data. EventProxyAttribute
 * names an instance and an event, and both are null when left out.
 */
using System;

namespace QuavaFen
{
    [AttributeUsage(AttributeTargets.Method)]
    public class DesignerVerbAttribute : Attribute
    {
        public DesignerVerbAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class EventProxyAttribute : Attribute
    {
        public string InstanceName { get; protected set; }
        public string EventName { get; protected set; }

        /// <summary>
        /// Both arguments are optional, so reading code must handle a null InstanceName or
        /// EventName.
        /// </summary>
        public EventProxyAttribute(string instanceName = null, string eventName = null)
        {
            InstanceName = instanceName;
            EventName = eventName;
        }
    }
}
