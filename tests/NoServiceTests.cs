/*
 * Runs the assembly's tests one at a time, then checks ModuleManager's singleton while no ModMan
 * service runs: queries give empty values, and calls that need the service throw
 * ModuleManagerException. Starting the service raises APIAvailable, whose handler reads the bay
 * count and disposes the manager.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Brimeto.Empower.Manager.Tests
{
    using System.Threading;
    using Brimeto.Empower.Common;
    using Brimeto.Empower.ModMan;
    using Xunit;

    /// <summary>
    /// The rules that ModuleManager keeps while no ModMan service is there.
    /// </summary>
    public class NoServiceTests
    {
        /// <summary>
        /// Without a service the manager reports nothing and refuses what must throw; once the
        /// service starts it raises APIAvailable, whose handler can query and dispose the manager.
        /// </summary>
        [Fact]
        public void WithoutServiceTheManagerIsUnavailable()
        {
            ModuleManager manager = ModuleManager.Instance;
            ModManService service = null;
            try
            {
                Assert.False(manager.IsAPIAvailable());
                Assert.Equal(0u, manager.ModuleBayCount);
                Assert.Null(manager.GetModuleStatus(0));
                Assert.Equal(-1, manager.GetModuleBayIndex("x"));
                Assert.False(manager.NotifyUserEnable(0, true));
                Assert.Throws<ModuleManagerException>(() => manager.GetProperties(0));
                Assert.Throws<ModuleManagerException>(() => manager.PropertiesChangeEventEnable[0]);
                Assert.Throws<ModuleManagerException>(() => manager.PropertiesChangeEventEnable[0] = true);

                uint moduleBayCount = 0;
                // The event lets the test block until the handler has run, for at most
                // EventTimeout.
                ManualResetEvent available = new ManualResetEvent(false);
                manager.APIAvailable += (sender, e) =>
                {
                    // The count is read before Dispose, since afterwards the manager no longer
                    // reports the API as available.
                    moduleBayCount = manager.ModuleBayCount;
                    manager.Dispose();
                    available.Set();
                };
                service = ModuleManagerTests.StartService();
                Assert.True(available.WaitOne(ModuleManagerTests.EventTimeout));
                Assert.Equal(4u, moduleBayCount);
                Assert.False(manager.IsAPIAvailable());
            }
            finally
            {
                // This also runs when the handler has already disposed the manager, so a second
                // Dispose must be accepted.
                manager.Dispose();
                if (service != null)
                {
                    service.Stop();
                }
            }

            // Once disposed, Instance hands out a fresh manager rather than the old one.
            ModuleManager next = ModuleManager.Instance;
            Assert.NotSame(manager, next);
            next.Dispose();
        }
    }
}
