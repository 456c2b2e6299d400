using System;

namespace Newtonsoft.Json
{
    /// <summary>
    /// Specifies how members holding their default value are handled by the <see cref="JsonSerializer"/>.
    /// </summary>
    [Flags]
    public enum DefaultValueHandling
    {
        /// <summary>
        /// Members with default values are written and read as usual.
        /// </summary>
        Include = 0,
        /// <summary>
        /// Members with default values are left out when writing.
        /// </summary>
        Ignore = 1,
        /// <summary>
        /// Members missing from the input are set to their default values when reading.
        /// </summary>
        Populate = 2,
        /// <summary>
        /// Combines <see cref="Ignore"/> and <see cref="Populate"/>.
        /// </summary>
        IgnoreAndPopulate = Ignore | Populate
    }
}
