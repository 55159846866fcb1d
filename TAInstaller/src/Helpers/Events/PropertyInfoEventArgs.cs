using System;

namespace TAInstaller.Helpers.Events
{
    /// <summary>
    /// property info event arguments
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class PropertyInfoEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public object Value { get; set; }
    }

}
