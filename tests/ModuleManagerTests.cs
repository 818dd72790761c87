namespace Brimeto.Empower.Manager.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using Brimeto.Empower.Common;
    using Brimeto.Empower.ModMan;
    using Xunit;

    /// <summary>
    /// One test a job of ModuleManager, against the stand-in ModMan service in this process.
    /// </summary>
    public class ModuleManagerTests
    {
        /// <summary>
        /// How long a test waits for an event.
        /// </summary>
        internal const int EventTimeout = 10000;

        /// <summary>
        /// The port of the next stand-in service, so that no service reuses another's port.
        /// </summary>
        private static int nextPort = 18700;

        /// <summary>
        /// Starts a four-bay stand-in service on a localhost port of its own.
        /// </summary>
        /// <returns>The started service.</returns>
        internal static ModManService StartService()
        {
            ModManService service = new ModManService(4, "net.tcp://localhost:" + nextPort++ + "/ModMan");
            service.Start();
            return service;
        }

        /// <summary>
        /// With the service started first, the manager connects and reports the bay count.
        /// </summary>
        [Fact]
        public void ConnectsAndCountsBays()
        {
            WithService((service, manager) =>
            {
                Assert.True(manager.IsAPIAvailable());
                Assert.Equal(4u, manager.ModuleBayCount);
            });
        }

        /// <summary>
        /// Occupied and empty bays report their status; a bay past the count gives null and
        /// keeps the channel.
        /// </summary>
        [Fact]
        public void ReportsModuleStatus()
        {
            WithService((service, manager) =>
            {
                IModuleStatus occupied = manager.GetModuleStatus(0);
                Assert.Equal(0u, occupied.ModuleBay);
                Assert.True(occupied.ModulePresent);
                Assert.False(occupied.UserEnabled);
                Assert.Equal("USB\\A", occupied.UsbDetails.DeviceInstanceID);
                IModuleStatus empty = manager.GetModuleStatus(1);
                Assert.False(empty.ModulePresent);
                Assert.Null(empty.UsbDetails);

                Assert.Null(manager.GetModuleStatus(9));
                Assert.True(manager.IsAPIAvailable());
            });
        }

        /// <summary>
        /// A known device id gives its bay, an unknown one -1.
        /// </summary>
        [Fact]
        public void FindsBayIndexByDeviceId()
        {
            WithService((service, manager) =>
            {
                Assert.Equal(2, manager.GetModuleBayIndex("USB\\B"));
                Assert.Equal(-1, manager.GetModuleBayIndex("USB\\NONE"));
            });
        }

        /// <summary>
        /// A user enable on an occupied bay is accepted and announced; on an empty bay it is refused.
        /// </summary>
        [Fact]
        public void NotifiesUserEnable()
        {
            WithService((service, manager) =>
            {
                BlockingCollection<IModuleStatus> statuses = RecordStatuses(manager);

                Assert.True(manager.NotifyUserEnable(0, true));
                IModuleStatus status;
                Assert.True(statuses.TryTake(out status, EventTimeout));
                Assert.Equal(0u, status.ModuleBay);
                Assert.True(status.UserEnabled);
                Assert.True(manager.GetModuleStatus(0).UserEnabled);
                Assert.False(manager.NotifyUserEnable(1, true));
            });
        }

        /// <summary>
        /// An occupied bay gives its module's properties, an empty bay none.
        /// </summary>
        [Fact]
        public void GetsProperties()
        {
            WithService((service, manager) =>
            {
                Assert.Equal(new Dictionary<string, string> { { "Name", "Camera" }, { "Firmware", "1" } }, manager.GetProperties(0));
                Assert.Empty(manager.GetProperties(1));
            });
        }

        /// <summary>
        /// A bay whose property subscription is turned off raises no PropertiesChanged; another does.
        /// A subscription the service rejects throws.
        /// </summary>
        [Fact]
        public void SubscribesToPropertiesPerBay()
        {
            WithService((service, manager) =>
            {
                BlockingCollection<PropertiesChangeEventArgs> changes = new BlockingCollection<PropertiesChangeEventArgs>();
                manager.PropertiesChanged += (sender, e) => changes.Add(e);

                Assert.True(manager.PropertiesChangeEventEnable[0]);
                manager.PropertiesChangeEventEnable[0] = false;
                Assert.False(manager.PropertiesChangeEventEnable[0]);
                Assert.Throws<ModuleManagerException>(() => manager.PropertiesChangeEventEnable[9] = true);

                service.SetProperty(0, "Firmware", "2");
                service.SetProperty(2, "Firmware", "3");
                PropertiesChangeEventArgs change;
                Assert.True(changes.TryTake(out change, EventTimeout));
                Assert.Equal(2u, change.ModuleBay);
                Assert.Equal(new Dictionary<string, string> { { "Firmware", "3" } }, change.KeyValuePairChanges);
            });
        }

        /// <summary>
        /// Inserting and removing a module raise StatusChanged with the bay's new status.
        /// </summary>
        [Fact]
        public void RaisesStatusChanges()
        {
            WithService((service, manager) =>
            {
                BlockingCollection<IModuleStatus> statuses = RecordStatuses(manager);
                IModuleStatus status;

                service.InsertModule(1, "USB\\C", new Dictionary<string, string>());
                Assert.True(statuses.TryTake(out status, EventTimeout));
                Assert.Equal(1u, status.ModuleBay);
                Assert.True(status.ModulePresent);
                Assert.Equal("USB\\C", status.UsbDetails.DeviceInstanceID);

                service.RemoveModule(1);
                Assert.True(statuses.TryTake(out status, EventTimeout));
                Assert.Equal(1u, status.ModuleBay);
                Assert.False(status.ModulePresent);
            });
        }

        /// <summary>
        /// Dispose of a connected manager returns well inside the close timeout, and the next
        /// Instance is a new, connected manager.
        /// </summary>
        [Fact]
        public void DisposesQuicklyAndReconnects()
        {
            WithService((service, manager) =>
            {
                Stopwatch watch = Stopwatch.StartNew();
                manager.Dispose();
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Dispose took " + watch.Elapsed);
                Assert.False(manager.IsAPIAvailable());

                ModuleManager next = ModuleManager.Instance;
                try
                {
                    Assert.NotSame(manager, next);
                    Assert.True(next.IsAPIAvailable());
                }
                finally
                {
                    next.Dispose();
                }
            });
        }

        /// <summary>
        /// Runs a test against a started service whose bays 0 and 2 hold a module, then disposes
        /// the manager and stops the service, whatever the test did.
        /// </summary>
        /// <param name="test">The test, given the service and the manager.</param>
        private static void WithService(Action<ModManService, ModuleManager> test)
        {
            ModManService service = StartService();
            ModuleManager manager = null;
            try
            {
                service.InsertModule(0, "USB\\A", new Dictionary<string, string> { { "Name", "Camera" }, { "Firmware", "1" } });
                service.InsertModule(2, "USB\\B", new Dictionary<string, string> { { "Name", "Scanner" } });
                manager = ModuleManager.Instance;
                test(service, manager);
            }
            finally
            {
                if (manager != null)
                {
                    manager.Dispose();
                }

                service.Stop();
            }
        }

        /// <summary>
        /// Records the statuses that StatusChanged brings.
        /// </summary>
        /// <param name="manager">The manager.</param>
        /// <returns>The statuses, in the order they came.</returns>
        private static BlockingCollection<IModuleStatus> RecordStatuses(ModuleManager manager)
        {
            BlockingCollection<IModuleStatus> statuses = new BlockingCollection<IModuleStatus>();
            manager.StatusChanged += (sender, e) => statuses.Add(e.Status);
            return statuses;
        }
    }
}
