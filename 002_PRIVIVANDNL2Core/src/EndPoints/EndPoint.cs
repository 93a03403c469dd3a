/*
 * Finds and calls endpoint-class members by name through reflection, using class-level attributes
 * as the lookup table. QueryEndPointLocation finds the single QueryLocation-tagged static method,
 * calls it with the caller's arguments and returns its endpoint list sorted. QueryEndPointInfo
 * does the same for one endpoint's information. GetEndPointConfiguration reads the tagged
 * app.config section into a name-to-value dictionary. ListenForStateChanges attaches a private
 * static handler to a type's tagged event, and that handler republishes to the static
 * EndPointStateChanged event, so subscribers hear about every registered type in one place.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Reflection;

using PRIVIVAN.DNL2.Core.Config;

#endregion

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    /// <summary>
    /// Reflection front end for endpoint classes. Each class advertises its static query methods,
    /// event and configuration section through the attributes below.
    /// </summary>
    public static class EndPoint
    {
        #region Event Attributes
        /// <summary>
        /// AllowMultiple is left at its default of false, so the compiler rejects a second copy of
        /// this attribute placed directly on the same class.
        /// </summary>
        [System.AttributeUsage(System.AttributeTargets.Class)]
        public class QueryLocationAttribute : System.Attribute
        {
            private string _methodName;

            public string MethodName { get { return _methodName; } }

            /// <summary>
            /// methodName must name a public static method of the tagged class;
            /// QueryEndPointLocation invokes it with the caller's args and expects a
            /// List&lt;EndPointInfo&gt; back.
            /// </summary>
            public QueryLocationAttribute(string methodName)
            {
                _methodName = methodName;
            }
        }

        [System.AttributeUsage(System.AttributeTargets.Class)]
        public class QueryEndPointInfoAttribute : System.Attribute
        {
            private string _methodName;

            public string MethodName { get { return _methodName; } }

            /// <summary>
            /// The named method must be public static and accept a connection string and an
            /// IDictionary&lt;string, string&gt;, because QueryEndPointInfo passes exactly those
            /// two values.
            /// </summary>
            public QueryEndPointInfoAttribute(string methodName)
            {
                _methodName = methodName;
            }
        }

        [System.AttributeUsage(System.AttributeTargets.Class)]
        public class StateChangeEventAttribute : System.Attribute
        {
            private string _eventName;

            public string EventName { get { return _eventName; } }

            /// <summary>
            /// The named event must take an EndPointStateChangeDelegate, because
            /// ListenForStateChanges adds one; any other delegate type makes the reflective add
            /// fail and throw.
            /// </summary>
            public StateChangeEventAttribute(string eventName)
            {
                _eventName = eventName;
            }

        }

        [System.AttributeUsage(System.AttributeTargets.Class)]
        public class ConfigSectionNameAttribute : Attribute
        {
            public string Name { get; set; }

            /// <summary>
            /// Name is the app.config section that GetEndPointConfiguration reads. Unlike the other
            /// attributes, its value has a public setter.
            /// </summary>
            public ConfigSectionNameAttribute(string name)
            {
                Name = name;
            }
        }

        #endregion

        #region EndPoint Types

        public enum EndPointStateChangeReason
        {
            DeviceArrival,
            DeviceRemoval,
        }

        /// <summary>
        /// All three values are set once in the constructor and are read-only to handlers.
        /// </summary>
        public class EndPointStateChangeArg : EventArgs
        {
            public EndPointStateChangeReason Reason { get; private set; }
            public EndPointInfo EndPointInformation { get; private set; }
            public IComEndPoint EndPoint { get; private set; }

            public EndPointStateChangeArg(EndPointStateChangeReason reason, EndPointInfo info, IComEndPoint endPoint)
            {
                Reason = reason;
                EndPointInformation = info;
                EndPoint = endPoint;
            }
        }

        public delegate void EndPointStateChangeDelegate(object sender, EndPointStateChangeArg e);

        #endregion

        #region QueryLocation static method accessor

        /// <summary>
        /// Static, so handlers stay attached for the life of the process unless removed. It fires
        /// only for types that have been passed to ListenForStateChanges.
        /// </summary>
        public static event EndPointStateChangeDelegate EndPointStateChanged;

        /// <summary>
        /// Exactly one QueryLocation attribute is required. With zero or several, this throws, or
        /// returns null when supressNotFoundException is set.
        /// </summary>
        public static List<EndPointInfo> QueryEndPointLocation(Type endPointType, bool supressNotFoundException, params object[] args)
        {
            List<EndPoint.QueryLocationAttribute> attr = DNLReflection.FindAttribute<EndPoint.QueryLocationAttribute>(endPointType);

            // Zero attributes and several attributes are handled the same way.
            if (attr.Count == 0 || attr.Count > 1)
            {
                // supressNotFoundException covers only a missing or ambiguous attribute; a failure
                // inside the invoked method still throws from the catch below.
                if (!supressNotFoundException)
                    throw new InvalidOperationException("QueryDeviceLocation not supported by class " + endPointType.ToString() + "." + Environment.NewLine +
                        "A query method has not been defined with QueryLocationAttribute.");
                else
                    return null;
            }

            try
            {
                // The result must be a List<EndPointInfo>. Any other type gives null here and a
                // NullReferenceException on Sort, which the catch rewraps.
                var list = endPointType.InvokeMember(attr[0].MethodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, args) as List<EndPointInfo>;
                // Sorted by connection string with the current culture, so callers get a stable
                // order across scans.
                list.Sort((x, y) => String.Compare(x.ConnectionString, y.ConnectionString));
                return list;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Unable to execute location query method on " + endPointType.ToString() + Environment.NewLine +
                    "Additional Details: " + e.Message, e);
            }
        }

        /// <summary>
        /// Without the flag, a missing attribute always throws.
        /// </summary>
        public static List<EndPointInfo> QueryEndPointLocation(Type endPointType, params object[] args)
        {
            return QueryEndPointLocation(endPointType, false, args);
        }

        /// <summary>
        /// The generic overloads limit T to classes that implement IComEndPoint; the Type overloads
        /// accept any type and rely on the attribute check alone.
        /// </summary>
        public static List<EndPointInfo> QueryEndPointLocation<T>(params object[] args) where T : class, IComEndPoint
        {
            return QueryEndPointLocation(typeof(T), false, args);
        }

        public static List<EndPointInfo> QueryEndPointLocation<T>(bool supressNotFoundException, params object[] args) where T : class, IComEndPoint
        {
            return QueryEndPointLocation(typeof(T), supressNotFoundException, args);
        }
        #endregion

        #region QueryDeviceInfo static method accessor

        public static EndPointInfo QueryEndPointInfo(Type endPointType, string connectString, IDictionary<string, string> args)
        {
            List<EndPoint.QueryEndPointInfoAttribute> attr = DNLReflection.FindAttribute<EndPoint.QueryEndPointInfoAttribute>(endPointType);

            // There is no suppress option here: zero or several attributes always throw.
            if (attr.Count == 0 || attr.Count > 1)
                throw new InvalidOperationException("QueryDeviceLocation not supported by class " + endPointType.ToString() + "." + Environment.NewLine +
                    "A query method has not been defined with QueryLocationAttribute.");

            try
            {
                // Invoked with exactly two arguments (connection string, args). A mismatched
                // signature surfaces as InvalidOperationException.
                var devInfo = endPointType.InvokeMember(attr[0].MethodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { connectString, args }) as EndPointInfo;
                // A method that returns another type becomes null through 'as' and is returned
                // without an error, so callers must handle null.
                return devInfo;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Unable to execute location query method on " + endPointType.ToString() + Environment.NewLine +
                    "Additional Details: " + e.Message, e);
            }
        }

        #endregion

        #region Configuration static accessor methods
        
        public static IDictionary<string, string> GetEndPointConfiguration(Type endPointType)
        {
            List<EndPoint.ConfigSectionNameAttribute> attr = DNLReflection.FindAttribute<EndPoint.ConfigSectionNameAttribute>(endPointType);
            // Only the first section-name attribute is used, and a missing or wrongly typed
            // section throws.
            if (attr.Count == 0)
                throw new InvalidOperationException("The endpoint type does not define a configuration section: " + endPointType.ToString());

            string sectionName = attr[0].Name;
            // GetSection returns null for an absent section, and 'as' returns null for a section
            // of another type, so both cases end in the exception below.
            EndPointConfigSection section = System.Configuration.ConfigurationManager.GetSection(sectionName) as EndPointConfigSection;

            if (section == null)
                throw new NullReferenceException("The configuration section \"" + sectionName + "\" does not exist in app.config for the selected endpoint \"" + endPointType.ToString() + "\"");

            // A repeated parameter name makes Add throw ArgumentException; a section without
            // parameters yields an empty dictionary.
            Dictionary<string, string> args = new Dictionary<string, string>();
            foreach (ParameterElement param in section.Parameters)
                args.Add(param.Name, param.Value);

            return args;
        }

        public static IDictionary<string, string> GetEndPointConfiguration<T>() where T : IComEndPoint
        {
            return GetEndPointConfiguration(typeof(T));
        }

        #endregion

        #region Event subscription method

        public static void ListenForStateChanges(Type endPointType)
        {
            List<EndPoint.StateChangeEventAttribute> attr = DNLReflection.FindAttribute<EndPoint.StateChangeEventAttribute>(endPointType);

            if (attr.Count == 0 || attr.Count > 1)
                throw new InvalidOperationException("ListenForStateChanges not supported by class " + endPointType.ToString() + "." + Environment.NewLine +
                    "A event has not been defined with StateChangeEventAttribute.");

            try
            {
                // The event has to be private static, as in the endpoint classes, or eventInfo is
                // null and the catch reports it.
                EventInfo eventInfo = endPointType.GetEvent(attr[0].EventName, BindingFlags.NonPublic | BindingFlags.Static);
                // Passing true includes non-public accessors, which the private event requires.
                MethodInfo eventAdd = eventInfo.GetAddMethod(true);
                MethodInfo eventRemove = eventInfo.GetRemoveMethod(true);
                // Each call builds a new delegate, but delegates to the same static method compare
                // equal, so the remove below still finds the one added by an earlier call.
                Delegate handler = new EndPointStateChangeDelegate(ListenEndPointChanged);
                // Removing before adding keeps the handler attached only once, however often this
                // is called for the same type.
                eventRemove.Invoke(null, BindingFlags.NonPublic | BindingFlags.Static, null, new Delegate[] { handler }, System.Globalization.CultureInfo.CurrentCulture);
                eventAdd.Invoke(null, BindingFlags.NonPublic | BindingFlags.Static, null, new Delegate[] { handler }, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Unable to listen for state change event on " + endPointType.ToString() + Environment.NewLine +
                    "Additional Details: " + e.Message, e);
            }
        }

        /// <summary>
        /// Forwards every endpoint type's state change to the one shared EndPointStateChanged
        /// event.
        /// </summary>
        private static void ListenEndPointChanged(object sender, EndPointStateChangeArg e) { if(EndPointStateChanged != null) EndPointStateChanged(sender, e); }

        #endregion

    }
}
