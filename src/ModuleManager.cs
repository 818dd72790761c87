namespace Brimeto.Empower.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Security.Permissions;
    using System.Security.Principal;
    using System.Security.AccessControl;
    using Microsoft.Win32;
    using Brimeto.Empower.Common;

    /// <summary>
    /// The delegate type for the listener function of the availability event.
    /// </summary>
    public delegate void APIAvailableEventHandler(object sender, EventArgs eventArgs);
    public delegate void APIUnavailableEventHandler(object sender, EventArgs eventArgs);

    /// <summary>
    /// Argument structure of module manager property change handler.
    /// </summary>
    public class PropertiesChangeEventArgs : EventArgs
    {
      /// <summary>
      /// The set of key/value pairs that have changed.
      /// </summary>
      public Dictionary<string, string> KeyValuePairChanges;

      /// <summary>
      /// The index of the module bay where the property changed occurred.
      /// </summary>
      public uint ModuleBay;

      /// <summary>
      /// Object constructor.
      /// </summary>
      /// <param name="moduleBayIndex">The index of the module bay where the property change occurred.</param>
      /// <param name="keyValuePairChanges">The set of key/value pairs that have changed.</param>
      public PropertiesChangeEventArgs(uint moduleBayIndex, Dictionary<string, string> keyValuePairChanges)
      {
        this.ModuleBay = moduleBayIndex;
        this.KeyValuePairChanges = keyValuePairChanges;
      }
    }

    /// <summary>
    /// Argument structure of module manager status change handler.
    /// </summary>
    public class StatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Object constructor.
        /// </summary>
        /// <param name="status">Module status</param>
        public StatusChangedEventArgs(IModuleStatus status)
        {
            this.Status = status;
        }

        /// <summary>
        /// Gets the module status.
        /// </summary>
        public IModuleStatus Status { get; private set; }
    }

    /// <summary>
    /// Delegate type for the Module Manager notification of module
    /// property changes.
    /// </summary>
    /// <param name="sender">The originator of the property change notification.</param>
    /// <param name="eventArgs">The module bay index and the changed key/value pairs.</param>
    public delegate void PropertiesChangeEventHandler(object sender, PropertiesChangeEventArgs eventArgs);

    /// <summary>
    /// Delegate type for the Module Manager notification of module
    /// status changes.
    /// </summary>
    /// <param name="sender">The originator of the status change notification.</param>
    /// <param name="eventArgs">The new module status.</param>
    public delegate void StatusChangedEventHandler( object sender, StatusChangedEventArgs eventArgs );

    /// <summary>
    /// ModuleManager API class implemented as a singleton.  The single instance
    /// is returned by the Instance property.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class ModuleManager : IModuleManagerCallback, IDisposable
    {
        /// <summary>
        /// The configuration key for the Module Manager configuration parameters.
        /// </summary>
        private const string ModuleManagerConfigurationKey = @"SOFTWARE\Brimeto\EMPOWER\ModMan";

        /// <summary>
        /// The Singleton instantiation of the ModuleManager
        /// </summary>
        private static volatile ModuleManager instance;

        #region Fields
        /// <summary>
        /// Object used for synchronizing disposal.
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// Describes the number of APIUnavailable notifications pending.
        /// </summary>
        private int APIUnavailableNotificationCount = 0;

        /// <summary>
        /// Enables or disable threads that generate notifications.
        /// </summary>
        private bool SuppressAvailabilityEvent = true;

        /// <summary>
        /// Flag to indicate that the ModuleManager's channels are connected.
        /// </summary>
        private bool IsConnected;

        /// <summary>
        /// Reference to the proxied object for the service implementation.
        /// </summary>
        private IModuleManager ModuleManagerControl;

        /// <summary>
        /// Reference to the event wait handle that will be set by the 
        /// presence of ModMan IPC availability.
        /// </summary>
        private EventWaitHandle ModManIPCAvailableEvent;

        /// <summary>
        /// Reference to the event wait handle that will be set dispose.
        /// </summary>
        private EventWaitHandle APIDisposingEvent;

        /// <summary>
        /// Flag indicating that the AvailableThread is running.
        /// </summary>
        private bool AvailableThreadRunning = false;

        /// <summary>
        /// Flag indicating that the UnavailableThread is running.
        /// </summary>
        private bool UnavailableThreadRunning = false;

        /// <summary>
        /// Disposal guard
        /// </summary>
        private bool Disposed = false;

        /// <summary>
        /// Set on a thread while it runs the available worker, so that Dispose called from an
        /// APIAvailable handler does not wait for its own worker.
        /// </summary>
        [ThreadStatic]
        private static bool onAvailableWorker;

        /// <summary>
        /// Set on a thread while it runs the unavailable worker, so that Dispose called from an
        /// APIUnavailable handler does not wait for its own worker.
        /// </summary>
        [ThreadStatic]
        private static bool onUnavailableWorker;
        #endregion

        /// <summary>
        /// Prevents a default instance of the <see cref="ModuleManager"></see> class from being created.
        /// </summary>
        /// <returns>Instance of class created. </returns>
        private ModuleManager()
        {
            // Every worker queued during construction captures this flag as true. The first
            // APIAvailable or APIUnavailable from the constructor's Connect is therefore never
            // raised.
            SuppressAvailabilityEvent = true;

            // LocalService gets full control so the service side can set and reset the shared
            // availability event.
            EventWaitHandleAccessRule localServiceRule = new EventWaitHandleAccessRule(
              new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
              EventWaitHandleRights.FullControl,
              AccessControlType.Allow);

            // Authenticated users get full control so a client in any user session can create or
            // open the event with these rights.
            EventWaitHandleAccessRule normalUserRule = new EventWaitHandleAccessRule(
              new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
              EventWaitHandleRights.FullControl,
              AccessControlType.Allow);

            EventWaitHandleSecurity accessControl = new EventWaitHandleSecurity();
            accessControl.AddAccessRule(localServiceRule);
            accessControl.AddAccessRule(normalUserRule);

            bool createdNew;
            // Named Global\ event that the service keeps set while its IPC endpoint is published.
            // It is manual-reset, so it stays signaled for every waiter until it is reset.
            // Creating it opens the existing event if one is already there. The access rules let
            // both the service and user sessions use the same object.
            this.ModManIPCAvailableEvent = new EventWaitHandle(false, EventResetMode.ManualReset, 
                                                               ModuleManagerAuxiliary.AvailabilityEventString,
                                                               out createdNew, accessControl);
            this.APIDisposingEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            this.PropertiesChangeEventEnable = new PropertiesChangedEventEnableIndexer(this);

            // If the service is not up yet, Connect fails and queues the unavailable worker. That
            // worker waits for the availability event and then reconnects.
            this.Connect();
        }

        /// <summary>
        /// Release all connections with Module Manager connected host.
        /// </summary>
        ~ModuleManager()
        {
            this.Dispose();
        }

        /// <summary>
        /// The ModuleManager "Singleton" class indexer.  Returns the single available
        /// instance of the class.
        /// </summary>
        public static ModuleManager Instance
        {
            get
            {
                // 
                // Remember that the Singleton pattern calls for this property to PUBLISH the 
                // instance created earlier.
                // 
                if (instance == null)
                {
                    // Double-checked lock on the volatile field, so only one thread runs the
                    // constructor.
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new ModuleManager();
                            // Only after construction are notifications delivered, because later
                            // workers capture false.
                            instance.SuppressAvailabilityEvent = false;
                        }
                    }
                }

                // Each access retries a dropped connection. This only succeeds while the
                // availability event is signaled.
                if (!instance.IsConnected)
                {
                    instance.Connect();
                }

                return instance;
            }
        }

        /// <summary>
        /// Gets the number of module bays, or zero if unavailable.
        /// </summary>
        public uint ModuleBayCount
        {
            get
            {
                uint moduleBayCount = 0;

                if (this.IsConnected)
                {
                    try
                    {
                        // Any failure is absorbed. The channel is torn down, a reconnect wait
                        // starts and the count reads 0.
                        moduleBayCount = this.ModuleManagerControl.GetModuleBayCount();
                    }
                    catch (Exception)
                    {
                        this.CleanupChannels( false );
                    }
                }

                return moduleBayCount;
            }
        }

        /// <summary>
        /// For example, PropertiesChangeEventEnable[2] = true subscribes bay 2. Both get and set
        /// throw ModuleManagerException when the service call fails.
        /// </summary>
        public PropertiesChangedEventEnableIndexer PropertiesChangeEventEnable;

        /// <summary>
        /// Register notification request for module manager status detail change.
        /// </summary>
        /// <param name="moduleBay">The index of the module bay for which the subscription
        /// setting applies.</param>
        /// <param name="enable">True if event notification is to be enabled, else false.</param>
        /// <returns>True if operation succeeds, else false.</returns>
        private bool SetPropertiesEventEnable(uint moduleBay, bool enable)
        {
          bool result = false;

          try
          {
              // IsConnected is not checked. When disconnected the proxy is null, and the exception
              // is handled like a service failure, returning false. A rejected subscribe returns
              // false too.
              result = this.ModuleManagerControl.SubscribePropertiesNotifications(moduleBay, enable);
          }
          catch (Exception)
          {
              this.CleanupChannels( false );
          }

          return result;
        }

        /// <summary>
        /// Get notification request for module manager status detail change.
        /// </summary>
        /// <param name="moduleBay">The index of the module bay for which the subscription
        /// setting is required.</param>
        /// <param name="enable">True if event notification is enabled, else false.</param>
        /// <returns>True if operation succeeds, else false.</returns>
        private bool GetPropertiesEventEnable(uint moduleBay, out bool enable)
        {
            bool result = false;
            enable = false;

            try
            {
                bool dummy;
                List<uint> propertiesNotificationsBays;
                // A bay counts as enabled only if it appears in the returned list. A null list
                // throws and is treated as a service failure.
                this.ModuleManagerControl.GetNotificationsSettings( out dummy, out propertiesNotificationsBays);
                if (propertiesNotificationsBays.Contains(moduleBay))
                {
                    enable = true;
                }

                result = true;
            }
            catch (Exception)
            {
                this.CleanupChannels( false );
            }

            return result;
        }

        /// <summary>
        /// Dispose the ModuleManager instance, releasing its channels and
        /// event handles.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                if (!this.Disposed)
                {
                    // Set first, so a worker that reconnects while Dispose waits for it gives up.
                    this.Disposed = true;
                    this.SuppressAvailabilityEvent = true;

                    if (this.APIDisposingEvent != null)
                    {
                        // Set before Disconnect so a worker blocked in WaitAny wakes on index 1
                        // and exits without reconnecting.
                        this.APIDisposingEvent.Set();
                    }

                    // Disconnect passes disposing as true, so no new unavailable worker is queued
                    // during disposal.
                    this.Disconnect();

                    // Polls every 10 ms until the workers clear their flags, releasing the lock
                    // meanwhile because a worker's Connect takes it. A worker that called Dispose
                    // from its handler is not waited for. The wait handles are released below only
                    // after that, because the workers still read them.
                    while ((this.AvailableThreadRunning && !onAvailableWorker) || (this.UnavailableThreadRunning && !onUnavailableWorker))
                    {
                        Monitor.Wait(syncRoot, 10);
                    }

                    if (this.ModManIPCAvailableEvent != null)
                    {
                        this.ModManIPCAvailableEvent.Dispose();
                        this.ModManIPCAvailableEvent = null;
                    }

                    if (this.APIDisposingEvent != null)
                    {
                        this.APIDisposingEvent.Dispose();
                        this.APIDisposingEvent = null;
                    }

                    // Clearing the static lets the next Instance access build a fresh manager.
                    instance = null;
                }
            }
        }

        public bool IsAPIAvailable()
        {
            return this.IsConnected;
        }

        /// <summary>
        /// Queries information associated with a specific module bay within the dock.
        /// </summary>
        /// <param name="moduleBayIndex">The index of the module bay to be queried.</param>
        /// <returns>Interface instance if operation succeeded, else null.</returns>
        public IModuleStatus GetModuleStatus(uint moduleBayIndex)
        {
            IModuleStatus status = null;

            if (this.IsConnected)
            {
                try
                {
                    // A false return, as for an unknown bay, gives null and keeps the channel. When
                    // disconnected the result is null with no exception.
                    if (!this.ModuleManagerControl.GetModuleInformation(moduleBayIndex, out status))
                    {
                        status = null;
                    }
                }
                catch (Exception)
                {
                    this.CleanupChannels( false );
                    throw new ModuleManagerException("Module Manager Service is unavailable");
                }
            }

            return status;
        }

        /// <summary>
        /// Query the module manager for the index of a module bay containing a device, by
        /// a unique identifier of device.  This unique identifier can be retrieved
        /// by interrogating the properties of the system programming library node
        /// associated with the device.
        /// </summary>
        /// <param name="deviceInstanceID">The unique identifier of the requested device.</param>
        /// <returns>Module bay index if operation succeeded, else -1.</returns>
        public int GetModuleBayIndex( string deviceInstanceID )
        {
            int moduleBay = -1;

            if (this.IsConnected)
            {
                try
                {
                    // -1 means not found, and also disconnected. Only a failed service call
                    // throws.
                    if (!this.ModuleManagerControl.GetModuleBayIndex(deviceInstanceID, out moduleBay))
                    {
                        moduleBay = -1;
                    }
                }
                catch (Exception)
                {
                    this.CleanupChannels( false );
                    throw new ModuleManagerException("Module Manager Service is unavailable");
                }
            }

            return moduleBay;
        }

        /// <summary>
        /// Notify state change of the user enabled state associated with a module bay within the dock.
        /// </summary>
        /// <param name="moduleBayIndex">The index of the module bay to be queried.</param>
        /// <param name="enable">State of user enable.</param>
        /// <returns>True if operation succeeded, else false.</returns>
        public bool NotifyUserEnable(uint moduleBayIndex, bool enable)
        {
            bool result = false;

            if (this.IsConnected)
            {
                try
                {
                    // Returns false without throwing when disconnected.
                    result = this.ModuleManagerControl.NotifyUserEnable(moduleBayIndex, enable);
                }
		        catch (Exception)
		        {
		          this.CleanupChannels( false );
		          throw new ModuleManagerException("Module Manager Service is unavailable");
		        }
            }

            return result;
        }

        /// <summary>
        /// Query the key/value properties associated with a module bay within the dock.
        /// </summary>
        /// <param name="moduleBayIndex">The index of the module bay to be queried.</param>
        /// <returns>The set of key/value pairs of the module.</returns>
        public Dictionary<String, String> GetProperties(uint moduleBayIndex)
        {
          // This empty dictionary is replaced by the out value. Unlike the other queries, a
          // disconnected state throws here.
          Dictionary<String, String> returnValue = new Dictionary<string, string>();

          if (this.IsConnected)
          {
              try
              {
                  this.ModuleManagerControl.GetProperties(moduleBayIndex, out returnValue);
              }
              catch (Exception)
              {
                  this.CleanupChannels( false );
                  throw new ModuleManagerException("Module Manager Service is unavailable");
              }
          }
          else
          {
              throw new ModuleManagerException("Module Manager Service is unavailable");
          }

          return returnValue;
        }

        /// <summary>
        /// Delegate event handler for the Module Manager.
        /// </summary>
        public event StatusChangedEventHandler StatusChanged;

        /// <summary>
        /// Delegate event handler for the Module Manager.
        /// </summary>
        public event APIAvailableEventHandler APIAvailable;

        /// <summary>
        /// Delegate event handler for the Module Manager.
        /// </summary>
        public event APIAvailableEventHandler APIUnavailable;

        /// <summary>
        /// Delegate event handler for the Module Manager.
        /// </summary>
        public event PropertiesChangeEventHandler PropertiesChanged;

        #region Server Callback

        /// <summary>
        /// Status handler delegated callback from the Module Manager.  The host
        /// invokes this callback within a separate thread when a change in Module 
        /// status occurs.
        /// </summary>
        /// <param name="status">
        /// IModuleStatus interface that describes the complete state and details of the
        /// module.
        /// </param>
        void IModuleManagerCallback.OnModuleBayStateChange(IModuleStatus status)
        {
            // The callback class allows concurrent calls with no synchronization context.
            // StatusChanged and PropertiesChanged handlers may therefore run on WCF threads,
            // concurrently, and not on the UI thread.
            if (this.StatusChanged != null)
            {
                this.StatusChanged.Invoke(this, new StatusChangedEventArgs(status));
            }
        }

        /// <summary>
        /// Module bay change notification callback from Module Manager.
        /// The host will invoke this callback when a module bay has changed state.
        /// The method delegates decision of what changed from client, and sends
        /// the full set of module details.
        /// </summary>
        /// <param name="moduleBay">
        ///   The index of module bay that had the change.
        /// </param>
        /// <param name="keyValuePairChanges">
        ///   Full list of properties that have change
        /// </param>
        void IModuleManagerCallback.OnPropertiesChange(uint moduleBay, Dictionary<string, string> keyValuePairChanges)
        {
            if (this.PropertiesChanged != null)
            {
                this.PropertiesChanged.Invoke(this, new PropertiesChangeEventArgs(moduleBay, keyValuePairChanges));
            }
        }

        #endregion Server Callback

        /// <summary>
        /// Query the Module Manager configuration key in the Registry hive, and retrieve
        /// the control API uri value.
        /// </summary>
        /// <returns>Uri as a string</returns>
        private string GetControlApiUri()
        {
            string result = "";

            RegistryKey moduleManagerConfigurationKey = null;
            RegistryKey hklm = null;

            try
            {
                // The 64-bit view is read so a 32-bit process sees the same key as a 64-bit one.
                hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                moduleManagerConfigurationKey = hklm.OpenSubKey(ModuleManagerConfigurationKey, false);

                if (moduleManagerConfigurationKey != null)
                {
                    // A missing value yields null. A non-string value throws inside the try and
                    // leaves "".
                    result = (string)moduleManagerConfigurationKey.GetValue("ControlApiUri");
                    moduleManagerConfigurationKey.Close();
                }
            }
            catch (Exception)
            {
            }

            // Closed outside the try so the base key is released even when the lookup failed.
            if (hklm != null)
            {
                hklm.Close();
            }

            return result;
        }

        /// <summary>
        /// Create a connection (channel) with the Module Manager provider service host instance.
        /// </summary>
        /// <returns>True if channel is created</returns>
        private bool Connect()
        {
            bool result = false;

            lock (syncRoot)
            {
                if (this.Disposed)
                {
                    return false;
                }
            }

            // Wait event handles set when IPC service published
            if (this.ModManIPCAvailableEvent.WaitOne(0))
            {
                // Reached only when the availability event is already signaled. WaitOne(0) never
                // blocks, so without it no channel is attempted.
                try
                {
                  // Connect and subscribe to status by obtaining proxy
                  Binding binding;
                  EndpointAddress serverAddress;

                  binding = new NetNamedPipeBinding( NetNamedPipeSecurityMode.None);
                  serverAddress = new EndpointAddress(ModuleManagerAuxiliary.ServerAddressNamedPipe);

                  // Service is not hosted on a service host, instead it
                  // hosted in the system tray within the Module Manager executable.
                  this.ModuleManagerControl = null;

                  try
                  {
                      // InstanceContext(this) routes the service's callbacks to this object's
                      // IModuleManagerCallback methods.
                      this.ModuleManagerControl = new DuplexChannelFactory<IModuleManager>(new InstanceContext(this), binding, serverAddress).CreateChannel();
                  }
                  catch (Exception)
                  {
                  }

                  // If null, then we failed to connect to the named pipe interface.  Perhaps a remote machine.
                  // Try to connect via the tcp interface
                  if (this.ModuleManagerControl == null)
                  {
                      binding = new NetTcpBinding(SecurityMode.None);
                      serverAddress = new EndpointAddress(ModuleManagerAuxiliary.ServerAddressTcp);
                      // The TCP fallback runs only when creating the pipe channel threw. The
                      // message goes via the registry URI. A missing value gives null and an empty
                      // one gives "", and either makes the Uri constructor throw, which the outer
                      // catch turns into a failed connect.
                      this.ModuleManagerControl = new DuplexChannelFactory<IModuleManager>(new InstanceContext(this), binding).CreateChannel(serverAddress, new Uri(GetControlApiUri()));
                  }

                  ((IClientChannel)this.ModuleManagerControl).Faulted += new EventHandler(this.ModuleManager_Faulted);

                  // These subscriptions are the first calls made on the channel, so an unreachable
                  // endpoint shows up here as an exception and leaves result false.
                  this.ModuleManagerControl.SubscribeStatusNotifications(true);
                  // CleanupChannels passes the same uint.MaxValue bay when it unsubscribes.
                  this.ModuleManagerControl.SubscribePropertiesNotifications(uint.MaxValue, true);
                  result = true;
                }
                catch (Exception)
                {
                }
            }

            // Set only after both subscriptions succeeded.
            this.IsConnected = result;

            if (!this.IsConnected)
            {
                // The failure path fires the unavailable worker, which is what keeps waiting for
                // the service and retries.
                this.CleanupChannels( false );
            }
            else
            {
                this.FireAPIAvailable();
            }

            return result;
        }

        /// <summary>
        /// Process faulted events when the service end-point faults for any reason.
        /// This is the fail safe vehicle for properly cleaning and re-establishing
        /// the Module Manager host instance, and that the connection status is fully
        /// up to date.
        /// </summary>
        /// <param name="sender">The instance sender the fault has occurred on.</param>
        /// <param name="e">The message content provided with the fault.</param>
        private void ModuleManager_Faulted(object sender, EventArgs e)
        {
            this.CleanupChannels( false );
        }

        /// <summary>
        /// Disconnect the channel.
        /// </summary>
        /// <returns>True if operation is successful</returns>
        private bool Disconnect()
        {
            this.CleanupChannels( /* disposing */ true );
            return true;
        }

        /// <summary>
        /// Runs on every service error, on channel fault and on disposal. With disposing false it
        /// also queues the unavailable worker that drives reconnection.
        /// </summary>
        private void CleanupChannels( bool disposing = false )
        {
            lock ( syncRoot )
            {
                if ( this.ModuleManagerControl != null )
                {
                    try
                    {
                        // Unsubscribes are best effort, since the channel may already be broken.
                        this.ModuleManagerControl.SubscribeStatusNotifications(false);
                    }
                    catch
                    {
                    }

                    try
                    {
                        this.ModuleManagerControl.SubscribePropertiesNotifications(uint.MaxValue, false);
                    }
                    catch
                    {
                    }

                    // Faulted is unhooked before closing so a fault raised by Close does not
                    // re-enter this method. The close is bounded because a duplex channel's
                    // close can wait out the whole close timeout (it always does under Mono);
                    // Abort is the fallback when Close throws. Dispose closes the channel once
                    // more, so it runs only after a clean close and never on an aborted channel.
                    try
                    {
                        (( IClientChannel )this.ModuleManagerControl).Faulted -= this.ModuleManager_Faulted;
                        (( IClientChannel )this.ModuleManagerControl).Close(TimeSpan.FromSeconds(1));
                        (( IDisposable )this.ModuleManagerControl).Dispose();
                    }
                    catch( Exception )
                    {
                        (( IClientChannel )this.ModuleManagerControl).Abort();
                    }

                    this.ModuleManagerControl = null;
                }
            }

            // Let connect create the object
            this.IsConnected = false;

            // On disposal neither APIUnavailable nor the reconnect wait is started.
            if ( !disposing )
            {
                this.FireAPIUnavailable();
            }
       }

        #region Event Notification

        /// <summary>
        /// Worker for API Unavailable notifications.
        /// </summary>
        /// <param name="obj">WorkerSettings object.</param>
        private void APIUnavailableWorker(object obj)
        {
            onUnavailableWorker = true;
            // Handlers run on a thread-pool thread.
            if (!(obj as WorkerSettings).SuppressNotification && this.APIUnavailable != null)
            {
                this.APIUnavailable.Invoke(this, new EventArgs());
            }

            if ((this.ModManIPCAvailableEvent != null) && (this.APIDisposingEvent != null))
            {
                // Blocks this pool thread until the service announces itself (index 0) or the
                // manager is disposed (index 1).
                WaitHandle[] waitOnFirst = new EventWaitHandle[] { this.ModManIPCAvailableEvent, this.APIDisposingEvent };

                // Avoid chasing the notification ball around forever, let the
                // connection state go free
                if ( WaitHandle.WaitAny(waitOnFirst) == 0)
                {
                    // A successful Connect raises APIAvailable through its own worker.
                    this.Connect();
                }
            }

            // Decrement the "queue depth" counter, which was being used to
            // suppress notification processing
            lock (this)
            {
                // Back to zero, so the next failure can queue a new worker.
                this.APIUnavailableNotificationCount--;
            }

            // Cleared last, after the handles are no longer used, because Dispose waits on this
            // flag.
            this.UnavailableThreadRunning = false;
            onUnavailableWorker = false;
        }

        /// <summary>
        /// Fire the API Unavailable event handler on behalf of the library.
        /// </summary>
        private void FireAPIUnavailable()
        {
            // Start a thread to fire the notification event.
            lock (this)
            {
                // At most one unavailable worker is outstanding. Further calls while it waits undo
                // their increment and return, so repeated failures raise a single notification.
                this.APIUnavailableNotificationCount++;

                if (this.APIUnavailableNotificationCount > 1)
                {
                    this.APIUnavailableNotificationCount--;
                    return;
                }


                this.UnavailableThreadRunning = true;
                // The suppression flag is captured now, not when the worker runs.
                ThreadPool.QueueUserWorkItem(this.APIUnavailableWorker, new WorkerSettings(this.SuppressAvailabilityEvent));
            }
        }

        /// <summary>
        /// Worker thread for API available notifications.
        /// </summary>
        /// <param name="obj">WorkerSettings object.</param>
        private void APIAvailableWorker(object obj)
        {
            onAvailableWorker = true;
            if (!(obj as WorkerSettings).SuppressNotification && this.APIAvailable != null)
            {
                this.APIAvailable.Invoke(this, new EventArgs());
            }

            this.AvailableThreadRunning = false;
            onAvailableWorker = false;
        }

        /// <summary>
        /// Fire the API Available event handler on behalf of the library.
        /// </summary>
        private void FireAPIAvailable()
        {
            // Start a thread to fire the notification event.
            this.AvailableThreadRunning = true;
            // Each call queues its own worker, with no coalescing as there is for the unavailable
            // side.
            ThreadPool.QueueUserWorkItem(this.APIAvailableWorker, new WorkerSettings(this.SuppressAvailabilityEvent));
        }

        /// <summary>
        /// Indexer that gets or sets the subscription to property change
        /// notifications for a module bay.
        /// </summary>
        public class PropertiesChangedEventEnableIndexer
        {
            /// <summary>
            /// The module manager that owns this indexer.
            /// </summary>
            private ModuleManager Parent;

            /// <summary>
            /// Initialize a new instance of the PropertiesChangedEventEnableIndexer class.
            /// </summary>
            /// <param name="parent">The owning module manager.</param>
            internal PropertiesChangedEventEnableIndexer(ModuleManager parent)
            {
                this.Parent = parent;
            }

            /// <summary>
            /// Gets or sets whether property change notifications are enabled for a module bay.
            /// </summary>
            /// <param name="moduleBay">The index of the module bay.</param>
            public bool this[uint moduleBay]
            {
                get
                {
                    bool enable;
                    // The getter reports a failed query as an exception, not as false.
                    if (!this.Parent.GetPropertiesEventEnable(moduleBay, out enable))
                    {
                        throw new ModuleManagerException("Module Manager Service is unavailable");
                    }

                    return enable;
                }

                set
                {
                    // A rejected subscribe surfaces as ModuleManagerException.
                    if (!this.Parent.SetPropertiesEventEnable(moduleBay, value))
                    {
                        throw new ModuleManagerException("Module Manager Service is unavailable");
                    }
                }
            }
        }

        /// <summary>
        /// Arguments structure for the FireAPIxxx worker threads.
        /// </summary>
        private class WorkerSettings
        {
            /// <summary>
            /// Initialize a new instance of the WorkerSettings structure.
            /// </summary>
            /// <param name="suppressNotification"></param>
            public WorkerSettings( bool suppressNotification)
            {
                this.SuppressNotification = suppressNotification;
            }

            /// <summary>
            /// Flag that can suppress notification of availability state.
            /// </summary>
            public bool SuppressNotification;
        }
        #endregion Event Notification
    }
}
