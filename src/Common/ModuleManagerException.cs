namespace Brimeto.Empower.Common
{
    using System;

    /// <summary>
    /// The exception that ModuleManager throws when the ModMan service fails a request.
    /// </summary>
    public class ModuleManagerException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModuleManagerException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ModuleManagerException(string message)
            : base(message)
        {
        }
    }
}
