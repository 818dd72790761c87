namespace Brimeto.Empower.Common
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The USB details of a module.
    /// </summary>
    [DataContract(Namespace = "https://empower.brimeto.com")]
    public class ModuleUsbDetailsImpl
    {
        /// <summary>
        /// Gets or sets the device instance id of the module, the id that GetModuleBayIndex looks up.
        /// </summary>
        [DataMember]
        public string DeviceInstanceID { get; set; }
    }
}
