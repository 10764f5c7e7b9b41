using System;
using System.IO;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;

namespace MTBServer
{
    /// <summary>
    /// Host example: starts the kernel on the CAN server stand-in's port from a configuration file
    /// and prints what it created.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Loads the configuration given on the command line (default: MTBConfig.xml beside the program).
        /// </summary>
        public static int Main(string[] args)
        {
            string fileName = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MTBConfig.xml");

            XmlDocument configuration = new XmlDocument();
            configuration.Load(fileName);

            MTBCtrlRoot root = new MTBCtrlRoot(new Port());
            root.LoadConfiguration(configuration);

            foreach (MTBCtrlDevice device in root.Devices)
                Console.WriteLine("Device {0} ({1}): {2}, hardware init {3}", device.ID, device.Name, device.GetType().Name,
                                  root.IsInitializedFromHardware(device.ID) ? "succeeded" : "failed");

            foreach (MTBCtrlComponent component in root.Components)
                Console.WriteLine("Component {0} ({1}) on {2}: {3}, hardware init {4}", component.ID, component.Name, component.Device.ID,
                                  component.GetType().Name, root.IsInitializedFromHardware(component.ID) ? "succeeded" : "failed");

            return 0;
        }
    }
}
