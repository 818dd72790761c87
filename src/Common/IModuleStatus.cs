namespace Brimeto.Empower.Common
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The status of one module bay, as the ModMan service reports it. It is an abstract data
    /// contract class rather than an interface because Mono's WCF ignores [ServiceKnownType] on
    /// synchronous operations, and only a class can carry the [KnownType] that it honours.
    /// </summary>
    [DataContract(Namespace = "https://empower.brimeto.com")]
    [KnownType(typeof(ModuleStatusImpl))]
    public abstract class IModuleStatus
    {
        /// <summary>
        /// Gets the index of the module bay.
        /// </summary>
        public abstract uint ModuleBay { get; }

        /// <summary>
        /// Gets a value indicating whether a module is present in the bay.
        /// </summary>
        public abstract bool ModulePresent { get; }

        /// <summary>
        /// Gets a value indicating whether the user has enabled the module.
        /// </summary>
        public abstract bool UserEnabled { get; }

        /// <summary>
        /// Gets the USB details of the module, or null when the bay is empty.
        /// </summary>
        public abstract ModuleUsbDetailsImpl UsbDetails { get; }
    }
}
