/*
 * Builds the kernel's object model from an XML configuration: each Device node and its Component
 * nodes become instances of the classes named by their Class attribute, found by reflection in
 * this assembly. LoadConfiguration runs in fixed phases: create and read XML, build sub-objects,
 * hardware init of devices, Init of components, hardware init of components, then
 * FinishInitialization. Because every component exists before any Init runs, Init can resolve
 * other components by ID. Failed hardware inits are logged and remembered by ID, and loading goes
 * on. Sub-objects get their constructor arguments from attributes named like the constructor's
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;
using log4net;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Root of the kernel: creates the devices, components and their sub-objects from an MTB configuration
    /// on the CAN port its host hands it, and initializes them.
    /// </summary>
    public class MTBCtrlRoot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string ClassNamespace = "ZENLELIO.MTB.MicControl.";

        private readonly IPort m_CanPort;
        private readonly List<MTBCtrlDevice> m_Devices = new List<MTBCtrlDevice>();
        private readonly List<MTBCtrlComponent> m_Components = new List<MTBCtrlComponent>();
        private readonly HashSet<string> m_FailedHardwareInits = new HashSet<string>();

        /// <summary>
        /// Creates the root on the CAN port of the CAN server.
        /// </summary>
        public MTBCtrlRoot(IPort canPort)
        {
            m_CanPort = canPort;
        }

        /// <summary>
        /// Port of the CAN server.
        /// </summary>
        public IPort CanPort
        {
            get { return m_CanPort; }
        }

        /// <summary>
        /// The devices created from the configuration.
        /// </summary>
        public IList<MTBCtrlDevice> Devices
        {
            get { return m_Devices.AsReadOnly(); }
        }

        /// <summary>
        /// The components created from the configuration.
        /// </summary>
        public IList<MTBCtrlComponent> Components
        {
            get { return m_Components.AsReadOnly(); }
        }

        /// <summary>
        /// Loads the configuration: creates every device and component, initializes them from the
        /// configuration and from the hardware and finishes their initialization.
        /// </summary>
        /// <param name="configuration">The MTB configuration.</param>
        public void LoadConfiguration(XmlDocument configuration)
        {
            // Sub-objects are built only after every component exists, because their
            // reference-type constructor arguments are looked up among all components by ID.
            List<KeyValuePair<XmlNode, MTBCtrlComponent>> subObjectOwners = new List<KeyValuePair<XmlNode, MTBCtrlComponent>>();

            foreach (XmlNode deviceNode in configuration.DocumentElement.SelectNodes("Device"))
            {
                MTBCtrlDevice device = (MTBCtrlDevice)CreateInstance(deviceNode, this);
                device.InitFromXML(deviceNode, new MTBCtrlIdent(deviceNode));
                m_Devices.Add(device);

                foreach (XmlNode componentNode in deviceNode.SelectNodes("Component"))
                {
                    MTBCtrlComponent component = (MTBCtrlComponent)CreateInstance(componentNode, device);
                    component.InitFromXML(componentNode, new MTBCtrlIdent(componentNode));
                    m_Components.Add(component);

                    // Only child elements with a Class attribute become sub-objects; other
                    // children are skipped here.
                    foreach (XmlNode subNode in componentNode.SelectNodes("*[@Class]"))
                        subObjectOwners.Add(new KeyValuePair<XmlNode, MTBCtrlComponent>(subNode, component));
                }
            }

            foreach (KeyValuePair<XmlNode, MTBCtrlComponent> subObject in subObjectOwners)
                CreateSubObject(subObject.Key, subObject.Value);

            // Device hardware init runs before component Init, which runs before component
            // hardware init; Init is where, for example, the objective correction controller
            // resolves its servos and objective by ID.
            foreach (MTBCtrlDevice device in m_Devices)
                InitFromHardware(device.ID, device.InitFromHardware);

            foreach (MTBCtrlComponent component in m_Components)
                component.Init();

            foreach (MTBCtrlComponent component in m_Components)
                InitFromHardware(component.ID, component.InitFromHardware);

            foreach (MTBCtrlComponent component in m_Components)
                component.FinishInitialization();
        }

        /// <summary>
        /// Returns the component with the ID, or null.
        /// </summary>
        public MTBCtrlComponent GetComponentFullConfig(string id)
        {
            // Linear search with ordinal string equality; with duplicate IDs the first component
            // added wins, and a null or unknown ID yields null.
            return m_Components.Find(delegate(MTBCtrlComponent component) { return component.ID == id; });
        }

        /// <summary>
        /// Tells whether the hardware init of the device or component with the ID succeeded.
        /// </summary>
        public bool IsInitializedFromHardware(string id)
        {
            // Any ID not recorded as failed counts as initialized, including unknown IDs and IDs
            // queried before LoadConfiguration.
            return !m_FailedHardwareInits.Contains(id);
        }

        /// <summary>
        /// Value of an attribute of a configuration node, or null.
        /// </summary>
        public static string GetAttribute(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];

            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// Value of a number attribute (decimal or hex "0x..") of a configuration node.
        /// </summary>
        public static int GetNumberAttribute(XmlNode node, string name, int defaultValue)
        {
            string value = GetAttribute(node, name);

            return value == null ? defaultValue : ParseNumber(value);
        }

        /// <summary>
        /// Accepts decimal or a 0x/0X hex prefix: " 0x1A " trims to "0x1A" and gives 26, "42" gives
        /// 42, and "0xFFFFFFFF" gives -1 because base-16 conversion wraps into the sign bit;
        /// malformed text throws FormatException.
        /// </summary>
        private static int ParseNumber(string value)
        {
            value = value.Trim();

            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return Convert.ToInt32(value.Substring(2), 16);

            return int.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A false result is logged as a warning and an exception as an error, and both add the ID
        /// to the failed set; success returns early, so the ID is not added.
        /// </summary>
        private void InitFromHardware(string id, Func<bool> initFromHardware)
        {
            try
            {
                if (initFromHardware())
                    return;

                log.WarnFormat("Init from hardware of {0} failed", id);
            }
            catch (Exception ex)
            {
                log.Error("Init from hardware of " + id + " failed", ex);
            }

            m_FailedHardwareInits.Add(id);
        }

        private static Type GetClass(XmlNode node)
        {
            string className = GetAttribute(node, "Class");
            // Classes are resolved only in this assembly under the fixed namespace, so a Class of
            // "MTBCtrlServo" looks for ZENLELIO.MTB.MicControl.MTBCtrlServo; a missing Class
            // attribute yields the bare namespace and throws the same way.
            Type type = typeof(MTBCtrlRoot).Assembly.GetType(ClassNamespace + className);

            if (type == null)
                throw new MTBException(MTBResource.Instance.GetResString("errConfigClass"), MTBExceptionCode.InitializationFromConfigFailed, className);

            return type;
        }

        private static object CreateInstance(XmlNode node, object owner)
        {
            // Non-public constructors are included so they may be protected; the single argument
            // is the owner, this root for devices and the device for components.
            return Activator.CreateInstance(GetClass(node), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                            null, new object[] { owner }, null);
        }

        private void CreateSubObject(XmlNode node, MTBCtrlComponent owner)
        {
            Type type = GetClass(node);

            // The first constructor whose first parameter accepts the owner is used;
            // GetConstructors returns no set order, so with several matching constructors the
            // choice is not fixed.
            foreach (ConstructorInfo constructor in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                ParameterInfo[] parameters = constructor.GetParameters();

                if (parameters.Length == 0 || !parameters[0].ParameterType.IsInstanceOfType(owner))
                    continue;

                object[] args = new object[parameters.Length];
                args[0] = owner;

                for (int i = 1; i < parameters.Length; i++)
                    args[i] = GetParameter(node, parameters[i]);

                object subObject = constructor.Invoke(args);

                // Only sub-objects whose owner sits on a CAN-port device are registered for
                // messages; otherwise the sub-object is kept only by what its own constructor
                // links it to, as a focus map assigns itself to its axis.
                MTBCtrlCanPortDevice device = owner.Device as MTBCtrlCanPortDevice;

                if (device != null)
                    device.RegisterForMessages(subObject);

                return;
            }

            // Reached when no constructor takes the owner as its first argument.
            throw new MTBException(MTBResource.Instance.GetResString("errConfigClass"), MTBExceptionCode.InitializationFromConfigFailed, type.Name);
        }

        private object GetParameter(XmlNode node, ParameterInfo parameter)
        {
            // The attribute is looked up by the constructor parameter's own name, so renaming a
            // parameter changes which configuration attribute it reads.
            string value = GetAttribute(node, parameter.Name);
            Type type = parameter.ParameterType;

            if (value == null)
                throw new MTBException(MTBResource.Instance.GetResString("errConfigParameter"), MTBExceptionCode.InitializationFromConfigFailed,
                                       parameter.Name, GetAttribute(node, "Class"));

            // Reference-type parameters are component IDs and become null when unknown; value-type
            // parameters are parsed as numbers and converted, so "0x10" for a short gives 16, and
            // a value out of the target's range throws OverflowException.
            if (!type.IsValueType)
                return GetComponentFullConfig(value);

            return Convert.ChangeType(ParseNumber(value), type);
        }
    }
}
