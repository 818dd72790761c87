namespace Brimeto.Empower.Common
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The module bay status that the ModMan service sends.
    /// </summary>
    [DataContract(Namespace = "https://empower.brimeto.com")]
    public class ModuleStatusImpl : IModuleStatus
    {
        /// <summary>
        /// Gets or sets the index of the module bay.
        /// </summary>
        [DataMember]
        public uint ModuleBayValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a module is present in the bay.
        /// </summary>
        [DataMember]
        public bool ModulePresentValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user has enabled the module.
        /// </summary>
        [DataMember]
        public bool UserEnabledValue { get; set; }

        /// <summary>
        /// Gets or sets the USB details of the module, or null when the bay is empty.
        /// </summary>
        [DataMember]
        public ModuleUsbDetailsImpl UsbDetailsValue { get; set; }

        /// <summary>
        /// Gets the index of the module bay.
        /// </summary>
        public override uint ModuleBay
        {
            get { return this.ModuleBayValue; }
        }

        /// <summary>
        /// Gets a value indicating whether a module is present in the bay.
        /// </summary>
        public override bool ModulePresent
        {
            get { return this.ModulePresentValue; }
        }

        /// <summary>
        /// Gets a value indicating whether the user has enabled the module.
        /// </summary>
        public override bool UserEnabled
        {
            get { return this.UserEnabledValue; }
        }

        /// <summary>
        /// Gets the USB details of the module, or null when the bay is empty.
        /// </summary>
        public override ModuleUsbDetailsImpl UsbDetails
        {
            get { return this.UsbDetailsValue; }
        }
    }
}
