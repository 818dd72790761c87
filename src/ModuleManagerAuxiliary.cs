namespace Brimeto.Empower.Manager
{
  /// <summary>
  /// The auxiliary module manager class definition.
  /// </summary>
  internal class ModuleManagerAuxiliary
  {
    /// <summary>
    /// The address of the ModMan service's named pipe endpoint.
    /// </summary>
    internal const string ServerAddressNamedPipe = "net.pipe://localhost/brimeto/modman/control";

    /// <summary>
    /// The address of the ModMan service's TCP endpoint.
    /// </summary>
    internal const string ServerAddressTcp = "net.tcp://localhost/ModuleManager/ModManControlServer";

    /// <summary>
    /// The name of the event that announces the availablity of ModMan IPC service.
    /// </summary>
    internal const string AvailabilityEventString = @"Global\ModManIPCAvailableEvent";
  }
}
