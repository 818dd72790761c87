/*
 * Runs a tour of ModuleManager against an in-process ModManService with four bays: it starts the
 * service, fills bays 0 and 2, queries the manager, then drives changes from both sides. Each
 * event handler prints its line and signals EventArrived, which Main waits on after each change
 * that should raise an event. The manager is taken only after Start has published the service, and
 * it is disposed before the service stops.
 */
namespace Brimeto.Empower.Example
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Brimeto.Empower.Common;
    using Brimeto.Empower.Manager;
    using Brimeto.Empower.ModMan;

    /// <summary>
    /// Shows each job of ModuleManager against the stand-in ModMan service in this process.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Signalled by each event that arrives.
        /// </summary>
        private static readonly AutoResetEvent EventArrived = new AutoResetEvent(false);

        /// <summary>
        /// Starts the stand-in service, uses the manager, then disposes it and stops the service.
        /// </summary>
        public static void Main()
        {
            ModManService service = new ModManService(4, "net.tcp://localhost:8765/ModMan");
            service.Start();
            // The manager does not exist yet, so the service has no subscribers and these inserts
            // raise no events; bays 1 and 3 stay empty.
            service.InsertModule(0, "USB\\VID_1234&PID_0001\\A1", new Dictionary<string, string> { { "Name", "Camera" }, { "Firmware", "1.2" } });
            service.InsertModule(2, "USB\\VID_1234&PID_0002\\B2", new Dictionary<string, string> { { "Name", "Scanner" }, { "Firmware", "3.4" } });

            ModuleManager manager = ModuleManager.Instance;
            manager.StatusChanged += (sender, e) => Report("StatusChanged: " + Describe(e.Status));
            manager.PropertiesChanged += (sender, e) => Report("PropertiesChanged: bay " + e.ModuleBay + " " + string.Join(", ", e.KeyValuePairChanges));
            manager.APIAvailable += (sender, e) => Report("APIAvailable");
            manager.APIUnavailable += (sender, e) => Report("APIUnavailable");

            Console.WriteLine("IsAPIAvailable: " + manager.IsAPIAvailable());
            Console.WriteLine("ModuleBayCount: " + manager.ModuleBayCount);
            for (uint bay = 0; bay < manager.ModuleBayCount; bay++)
            {
                Console.WriteLine("GetModuleStatus: " + Describe(manager.GetModuleStatus(bay)));
            }

            Console.WriteLine("GetModuleBayIndex(known): " + manager.GetModuleBayIndex("USB\\VID_1234&PID_0002\\B2"));
            // The service's FindIndex finds no bay with this id, so this prints -1.
            Console.WriteLine("GetModuleBayIndex(unknown): " + manager.GetModuleBayIndex("USB\\NONE"));
            Console.WriteLine("GetProperties(0): " + string.Join(", ", manager.GetProperties(0)));

            // Bay 0 goes from not enabled to enabled, so the service sends a status change, which
            // arrives as StatusChanged.
            Console.WriteLine("NotifyUserEnable(0, true): " + manager.NotifyUserEnable(0, true));
            // WaitOne returns false after the timeout instead of throwing, so the tour goes on
            // even if no event comes.
            EventArrived.WaitOne(TimeSpan.FromSeconds(10));

            // With bay 0 switched off, only the bay 2 change should raise PropertiesChanged and
            // release the wait below.
            manager.PropertiesChangeEventEnable[0] = false;
            Console.WriteLine("PropertiesChangeEventEnable[0]: " + manager.PropertiesChangeEventEnable[0]);
            service.SetProperty(0, "Firmware", "1.3");
            service.SetProperty(2, "Firmware", "3.5");
            EventArrived.WaitOne(TimeSpan.FromSeconds(10));

            // The bay gets a fresh status with no USB details, so the event prints present False
            // and device none.
            service.RemoveModule(2);
            EventArrived.WaitOne(TimeSpan.FromSeconds(10));

            manager.Dispose();
            service.Stop();
            Console.WriteLine("Disposed and stopped");
        }

        /// <summary>
        /// Prints what an event brought and signals its arrival.
        /// </summary>
        /// <param name="line">What arrived.</param>
        private static void Report(string line)
        {
            Console.WriteLine(line);
            // Setting only after printing makes Main's wait end once the line is out.
            EventArrived.Set();
        }

        /// <summary>
        /// Describes a module bay's status on one line.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>The description.</returns>
        private static string Describe(IModuleStatus status)
        {
            // An empty bay has null UsbDetails, so the check keeps this from throwing.
            return "bay " + status.ModuleBay + " present " + status.ModulePresent + " user enabled " + status.UserEnabled
                + " device " + (status.UsbDetails == null ? "none" : status.UsbDetails.DeviceInstanceID);
        }
    }
}
