namespace Brimeto.Empower.Manager
{
    using System.Collections.Generic;
    using System.ServiceModel;
    using Brimeto.Empower.Common;

    /// <summary>
    /// Service contract definition for the Module Manager ModuleManager service.
    /// </summary>
    [ServiceContract(Namespace = "https://empower.brimeto.com", CallbackContract = typeof(IModuleManagerCallback))]
    [ServiceKnownType(typeof(ModuleStatusImpl))]
    [ServiceKnownType(typeof(ModuleUsbDetailsImpl))]
    internal interface IModuleManager
    {
        /// <summary>
        /// Query the number of module bays in the dock.
        /// </summary>
        /// <returns>The module bay capcity.</returns>
        [OperationContract]
        uint GetModuleBayCount();

        /// <summary>
        /// Query module bay for a status.
        /// </summary>
        /// <param name="moduleBay">
        ///   Index of module bay to be queried.
        /// </param>
        /// <param name="moduleDetails">
        ///   Properties of a module.
        /// </param>
        /// <returns>Result of the operation.</returns>
        [OperationContract]
        bool GetModuleInformation(uint moduleBay, out IModuleStatus moduleDetails);

        /// <summary>
        /// Request assignment of module bay index for the module with the given device id.
        /// </summary>
        /// <param name="deviceInstanceID">The unique identifier of the device.</param>
        /// <param name="moduleBay">The module bay for the module with the given device ID.</param>
        /// <returns>True if device is found or otherwise false.</returns>
        [OperationContract]
        bool GetModuleBayIndex(string deviceInstanceID, out int moduleBay);

        ///  <summary>
        /// Register notification request for module status change.
        ///  </summary>
        /// <param name="statusNotificationsEnable">Request new state of subscription. True to subscribe. False disable subscription for notifications.</param>
        /// <returns>True if operation succeeds, else false.</returns>
        [OperationContract]
        bool SubscribeStatusNotifications(bool statusNotificationsEnable);

        /// <summary>
        /// Register notification request for module status detail change.
        /// </summary>
        /// <param name="propertiesNotificationsBay">Index of module bay being requested to subscribe</param>
        /// <param name="enable">True to subscribe for module properties updates.</param>
        /// <returns>Operation result</returns>
        [OperationContract]
        bool SubscribePropertiesNotifications(uint propertiesNotificationsBay, bool enable);

        /// <summary>
        /// Query status and module properties change event reception
        /// </summary>
        /// <param name="statusNotifications">Receive indicator.</param>
        /// <param name="propertiesNotificationsBays">Receive module bays which will receive properties changes.</param>
        [OperationContract]
        void GetNotificationsSettings(
          out bool statusNotifications,
          out List<uint> propertiesNotificationsBays);

        /// <summary>
        /// Process for user plug notification.
        /// </summary>
        /// <param name="moduleBay">Module bay to be processed</param>
        /// <param name="enable">User enabled value for module.</param>
        /// <returns>Operational result</returns>
        [OperationContract]
        bool NotifyUserEnable(uint moduleBay, bool enable);

        /// <summary>
        /// Return key/value pairs associated with a module.
        /// </summary>
        /// <param name="moduleBay">Module bay index</param>
        /// <param name="keyValuePairs">Output set of strings that identifies a module</param>
        [OperationContract]
        void GetProperties( uint moduleBay, out Dictionary<string, string> keyValuePairs );
    }

    /// <summary>
    /// Callback definition for the Module Manager OnModuleBayStatus callback.
    /// </summary>
    [ServiceContract(Namespace = "https://empower.brimeto.com")]
    [ServiceKnownType(typeof(ModuleStatusImpl))]
    [ServiceKnownType(typeof(ModuleUsbDetailsImpl))]
    internal interface IModuleManagerCallback
    {
        /// <summary>
        /// Module bay change notification callback from Module Manager.
        /// The host will invoke this callback when a module bay has changed state.
        /// The method delegates decision of what changed from client, and sends
        /// the full set of module details.
        /// </summary>
        /// <param name="status">
        /// Status of module
        /// </param>
        [OperationContract]
        void OnModuleBayStateChange(IModuleStatus status);

        /// <summary>
        /// Module bay change notification callback from Module Manager.
        /// The host will invoke this callback when a module bay has changed state.
        /// The method delegates decision of what changed from client, and sends
        /// the full set of module details.
        /// </summary>
        /// <param name="moduleBay">
        ///   The index of module bay that has the change.
        /// </param>
        /// <param name="keyValuePairChanges">
        ///   Full list of properties that have change.
        /// </param>
        [OperationContract]
        void OnPropertiesChange(uint moduleBay, Dictionary<string, string> keyValuePairChanges);
    }
}
