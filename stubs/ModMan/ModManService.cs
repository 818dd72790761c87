// Stand-in for the ModMan service: on a real system a program in the system tray that drives
// the dock's module bays and publishes the IModuleManager contract. This one keeps the bays in
// memory, publishes the contract over net.tcp at the URI it writes to the registry, sets the
// availability event, and calls the subscribed clients back when a bay changes. It must run in
// the process that uses ModuleManager, because Mono's named events are local to one process.
// Under Mono a service waits for a callback's reply on the connection that its dispatcher also
// reads, so a callback made outside an operation loses its reply to the dispatcher and times out;
// this stand-in sends its callbacks one-way, and CallbackReplyDiscarder drops the replies.
namespace Brimeto.Empower.ModMan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Remoting;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Threading;
    using Brimeto.Empower.Common;
    using Brimeto.Empower.Manager;
    using Microsoft.Win32;

    /// <summary>
    /// In-memory stand-in for the ModMan service, hosted in the client's own process.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ModManService : IModuleManager
    {
        /// <summary>
        /// The registry key under HKLM that holds the ControlApiUri value.
        /// </summary>
        private const string ModuleManagerConfigurationKey = @"SOFTWARE\Brimeto\EMPOWER\ModMan";

        /// <summary>
        /// Guards the bays and the subscribers.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// The URI the service listens on.
        /// </summary>
        private readonly string ControlApiUri;

        /// <summary>
        /// The status of each module bay.
        /// </summary>
        private readonly ModuleStatusImpl[] Bays;

        /// <summary>
        /// The properties of the module in each bay.
        /// </summary>
        private readonly Dictionary<string, string>[] Properties;

        /// <summary>
        /// The callback channel of each client, by session id. Mono hands out a new callback
        /// object for every call, so a client is known by its session.
        /// </summary>
        private readonly Dictionary<string, IModuleManagerCallback> Clients = new Dictionary<string, IModuleManagerCallback>();

        /// <summary>
        /// The sessions of the clients subscribed to status notifications.
        /// </summary>
        private readonly HashSet<string> StatusSubscribers = new HashSet<string>();

        /// <summary>
        /// The bays each client's session is subscribed to for property notifications.
        /// </summary>
        private readonly Dictionary<string, HashSet<uint>> PropertiesSubscribers = new Dictionary<string, HashSet<uint>>();

        /// <summary>
        /// The named event that announces the service's availability.
        /// </summary>
        private readonly EventWaitHandle AvailableEvent;

        /// <summary>
        /// The host that publishes this instance while started.
        /// </summary>
        private ServiceHost Host;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModManService"/> class with empty bays.
        /// </summary>
        /// <param name="moduleBayCount">The number of module bays in the dock.</param>
        /// <param name="controlApiUri">The localhost net.tcp URI to listen on.</param>
        public ModManService(uint moduleBayCount, string controlApiUri)
        {
            this.ControlApiUri = controlApiUri;
            this.Bays = new ModuleStatusImpl[moduleBayCount];
            this.Properties = new Dictionary<string, string>[moduleBayCount];
            for (uint bay = 0; bay < moduleBayCount; bay++)
            {
                this.Bays[bay] = new ModuleStatusImpl { ModuleBayValue = bay };
                this.Properties[bay] = new Dictionary<string, string>();
            }

            this.AvailableEvent = new EventWaitHandle(false, EventResetMode.ManualReset, ModuleManagerAuxiliary.AvailabilityEventString);
        }

        /// <summary>
        /// Writes the control URI to the registry, publishes the service and sets the availability event.
        /// </summary>
        public void Start()
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.CreateSubKey(ModuleManagerConfigurationKey))
            {
                key.SetValue("ControlApiUri", this.ControlApiUri);
            }

            this.Host = new ServiceHost(this);
            ServiceEndpoint endpoint = this.Host.AddServiceEndpoint(typeof(IModuleManager), new NetTcpBinding(SecurityMode.None), ModuleManagerAuxiliary.ServerAddressTcp, new Uri(this.ControlApiUri));
            endpoint.Behaviors.Add(new CallbackReplyDiscarder());
            this.Host.Open();
            this.AvailableEvent.Set();
        }

        /// <summary>
        /// Resets the availability event, closes the host and forgets the subscribers.
        /// </summary>
        public void Stop()
        {
            this.AvailableEvent.Reset();
            try
            {
                this.Host.Close(TimeSpan.FromSeconds(1));
            }
            catch (Exception)
            {
                this.Host.Abort();
            }

            lock (this.syncRoot)
            {
                this.Clients.Clear();
                this.StatusSubscribers.Clear();
                this.PropertiesSubscribers.Clear();
            }
        }

        /// <summary>
        /// Puts a module into a bay, present and not user enabled.
        /// </summary>
        /// <param name="moduleBay">The bay.</param>
        /// <param name="deviceInstanceID">The module's device instance id.</param>
        /// <param name="properties">The module's properties.</param>
        public void InsertModule(uint moduleBay, string deviceInstanceID, Dictionary<string, string> properties)
        {
            lock (this.syncRoot)
            {
                ModuleStatusImpl status = this.Bays[moduleBay];
                status.ModulePresentValue = true;
                status.UserEnabledValue = false;
                status.UsbDetailsValue = new ModuleUsbDetailsImpl { DeviceInstanceID = deviceInstanceID };
                this.Properties[moduleBay] = new Dictionary<string, string>(properties);
            }

            this.RaiseStatusChange(moduleBay);
        }

        /// <summary>
        /// Takes the module out of a bay.
        /// </summary>
        /// <param name="moduleBay">The bay.</param>
        public void RemoveModule(uint moduleBay)
        {
            lock (this.syncRoot)
            {
                this.Bays[moduleBay] = new ModuleStatusImpl { ModuleBayValue = moduleBay };
                this.Properties[moduleBay].Clear();
            }

            this.RaiseStatusChange(moduleBay);
        }

        /// <summary>
        /// Sets one property of the module in a bay.
        /// </summary>
        /// <param name="moduleBay">The bay.</param>
        /// <param name="key">The property's key.</param>
        /// <param name="value">The property's value.</param>
        public void SetProperty(uint moduleBay, string key, string value)
        {
            List<string> targets;
            lock (this.syncRoot)
            {
                this.Properties[moduleBay][key] = value;
                targets = this.PropertiesSubscribers.Where(pair => pair.Value.Contains(moduleBay)).Select(pair => pair.Key).ToList();
            }

            this.Notify(targets, callback => callback.OnPropertiesChange(moduleBay, new Dictionary<string, string> { { key, value } }));
        }

        /// <summary>
        /// Query the number of module bays in the dock.
        /// </summary>
        /// <returns>The module bay count.</returns>
        public uint GetModuleBayCount()
        {
            return (uint)this.Bays.Length;
        }

        /// <summary>
        /// Query module bay for a status.
        /// </summary>
        /// <param name="moduleBay">Index of module bay to be queried.</param>
        /// <param name="moduleDetails">The bay's status, or null for an unknown bay.</param>
        /// <returns>False for an unknown bay, else true.</returns>
        public bool GetModuleInformation(uint moduleBay, out IModuleStatus moduleDetails)
        {
            moduleDetails = null;
            if (moduleBay >= this.Bays.Length)
            {
                return false;
            }

            moduleDetails = this.CopyStatus(moduleBay);
            return true;
        }

        /// <summary>
        /// Find the bay that holds the module with the given device id.
        /// </summary>
        /// <param name="deviceInstanceID">The unique identifier of the device.</param>
        /// <param name="moduleBay">The bay, or -1 when no module has that id.</param>
        /// <returns>True if the device is found, else false.</returns>
        public bool GetModuleBayIndex(string deviceInstanceID, out int moduleBay)
        {
            lock (this.syncRoot)
            {
                moduleBay = Array.FindIndex(this.Bays, status => status.UsbDetailsValue != null && status.UsbDetailsValue.DeviceInstanceID == deviceInstanceID);
            }

            return moduleBay >= 0;
        }

        /// <summary>
        /// Subscribe or unsubscribe the calling client to status notifications.
        /// </summary>
        /// <param name="statusNotificationsEnable">True to subscribe, false to unsubscribe.</param>
        /// <returns>True.</returns>
        public bool SubscribeStatusNotifications(bool statusNotificationsEnable)
        {
            string client = this.RegisterCallingClient();
            lock (this.syncRoot)
            {
                if (statusNotificationsEnable)
                {
                    this.StatusSubscribers.Add(client);
                }
                else
                {
                    this.StatusSubscribers.Remove(client);
                }
            }

            return true;
        }

        /// <summary>
        /// Subscribe or unsubscribe the calling client to property notifications of a bay.
        /// </summary>
        /// <param name="propertiesNotificationsBay">The bay, or uint.MaxValue for every bay.</param>
        /// <param name="enable">True to subscribe, false to unsubscribe.</param>
        /// <returns>False for another bay at or past the count, else true.</returns>
        public bool SubscribePropertiesNotifications(uint propertiesNotificationsBay, bool enable)
        {
            IEnumerable<uint> bays = new[] { propertiesNotificationsBay };
            if (propertiesNotificationsBay == uint.MaxValue)
            {
                bays = Enumerable.Range(0, this.Bays.Length).Select(bay => (uint)bay);
            }
            else if (propertiesNotificationsBay >= this.Bays.Length)
            {
                return false;
            }

            string client = this.RegisterCallingClient();
            lock (this.syncRoot)
            {
                HashSet<uint> subscribed;
                if (!this.PropertiesSubscribers.TryGetValue(client, out subscribed))
                {
                    subscribed = this.PropertiesSubscribers[client] = new HashSet<uint>();
                }

                if (enable)
                {
                    subscribed.UnionWith(bays);
                }
                else
                {
                    subscribed.ExceptWith(bays);
                }
            }

            return true;
        }

        /// <summary>
        /// Query the calling client's subscriptions.
        /// </summary>
        /// <param name="statusNotifications">Whether the client receives status notifications.</param>
        /// <param name="propertiesNotificationsBays">The bays whose property changes the client receives.</param>
        public void GetNotificationsSettings(out bool statusNotifications, out List<uint> propertiesNotificationsBays)
        {
            string client = OperationContext.Current.SessionId;
            lock (this.syncRoot)
            {
                HashSet<uint> subscribed;
                statusNotifications = this.StatusSubscribers.Contains(client);
                propertiesNotificationsBays = this.PropertiesSubscribers.TryGetValue(client, out subscribed) ? subscribed.OrderBy(bay => bay).ToList() : new List<uint>();
            }
        }

        /// <summary>
        /// Set the user enabled state of the module in a bay.
        /// </summary>
        /// <param name="moduleBay">The bay.</param>
        /// <param name="enable">The user enabled state.</param>
        /// <returns>False for an empty or unknown bay, else true.</returns>
        public bool NotifyUserEnable(uint moduleBay, bool enable)
        {
            bool changed;
            lock (this.syncRoot)
            {
                if (moduleBay >= this.Bays.Length || !this.Bays[moduleBay].ModulePresentValue)
                {
                    return false;
                }

                changed = this.Bays[moduleBay].UserEnabledValue != enable;
                this.Bays[moduleBay].UserEnabledValue = enable;
            }

            if (changed)
            {
                this.RaiseStatusChange(moduleBay);
            }

            return true;
        }

        /// <summary>
        /// Return a copy of the properties of the module in a bay.
        /// </summary>
        /// <param name="moduleBay">The bay.</param>
        /// <param name="keyValuePairs">The properties; empty for an empty or unknown bay.</param>
        public void GetProperties(uint moduleBay, out Dictionary<string, string> keyValuePairs)
        {
            lock (this.syncRoot)
            {
                keyValuePairs = moduleBay < this.Bays.Length ? new Dictionary<string, string>(this.Properties[moduleBay]) : new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Copy a bay's status, so that what is sent does not change under the serializer.
        /// </summary>
        /// <param name="moduleBay">The bay.</param>
        /// <returns>The copy.</returns>
        private ModuleStatusImpl CopyStatus(uint moduleBay)
        {
            lock (this.syncRoot)
            {
                ModuleStatusImpl status = this.Bays[moduleBay];
                return new ModuleStatusImpl
                {
                    ModuleBayValue = status.ModuleBayValue,
                    ModulePresentValue = status.ModulePresentValue,
                    UserEnabledValue = status.UserEnabledValue,
                    UsbDetailsValue = status.UsbDetailsValue,
                };
            }
        }

        /// <summary>
        /// Send a bay's status to every client subscribed to status notifications.
        /// </summary>
        /// <param name="moduleBay">The bay.</param>
        private void RaiseStatusChange(uint moduleBay)
        {
            List<string> targets;
            lock (this.syncRoot)
            {
                targets = this.StatusSubscribers.ToList();
            }

            ModuleStatusImpl status = this.CopyStatus(moduleBay);
            this.Notify(targets, callback => callback.OnModuleBayStateChange(status));
        }

        /// <summary>
        /// Record the calling client's callback channel, made one-way, under its session id.
        /// </summary>
        /// <returns>The client's session id.</returns>
        private string RegisterCallingClient()
        {
            OperationContext context = OperationContext.Current;
            IModuleManagerCallback callback = context.GetCallbackChannel<IModuleManagerCallback>();

            // Mono builds each callback channel from its own copy of the contract, which the
            // channel keeps behind its proxy; marking that copy's operations one-way makes the
            // channel send its callbacks without waiting for a reply.
            object proxy = RemotingServices.GetRealProxy(callback);
            object channel = proxy.GetType().GetField("channel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(proxy);
            ContractDescription contract = (ContractDescription)channel.GetType().GetProperty("Contract").GetValue(channel);
            foreach (OperationDescription operation in contract.Operations)
            {
                typeof(OperationDescription).GetProperty("IsOneWay").SetValue(operation, true);
            }

            lock (this.syncRoot)
            {
                this.Clients[context.SessionId] = callback;
            }

            return context.SessionId;
        }

        /// <summary>
        /// Call each client back outside the lock, dropping a client whose callback throws.
        /// </summary>
        /// <param name="targets">The sessions of the clients to call.</param>
        /// <param name="call">The callback to make.</param>
        private void Notify(List<string> targets, Action<IModuleManagerCallback> call)
        {
            foreach (string client in targets)
            {
                IModuleManagerCallback callback;
                lock (this.syncRoot)
                {
                    this.Clients.TryGetValue(client, out callback);
                }

                try
                {
                    call(callback);
                }
                catch (Exception)
                {
                    lock (this.syncRoot)
                    {
                        this.Clients.Remove(client);
                        this.StatusSubscribers.Remove(client);
                        this.PropertiesSubscribers.Remove(client);
                    }
                }
            }
        }
    }
}
