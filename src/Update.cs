using System;
using System.Xml.Serialization;
using System.IO;

namespace Cylerio.Support
{
    /// <summary>
    /// Represents an update entry to be read from a remote server.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(Version))]
    public class Update
    {
        /// <summary>
        /// Create a new update object.
        /// </summary>
        public Update()
        {
        }

        /// <summary>
        /// Gets or sets the release date.
        /// </summary>
        /// <value>The release date.</value>
        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the release notes.
        /// </summary>
        /// <value>The release notes.</value>
        public string ReleaseNotes { get; set; }

        /// <summary>
        /// Gets or sets the URL for the web site with more instructions.
        /// </summary>
        /// <value>The URL.</value>
        public string URL { get; set; }

        /// <summary>
        /// Reconstructs an update object from a stream holding its XML.
        /// </summary>
        /// <param name="s">The stream.</param>
        /// <returns>The update that was read.</returns>
        public static Update Deserialize(Stream s)
        {
            // XmlSerializer needs the public parameterless constructor and the public setters
            // above. CheckUpdates builds its own serializer for the same type, so both readers
            // accept the same XML.
            XmlSerializer xs = new XmlSerializer(typeof(Update));
            return (Update)xs.Deserialize(s);
        }

        /// <summary>
        /// Serializes this update object to stream as XML.
        /// </summary>
        /// <param name="s">The stream.</param>
        public void Serialize(Stream s)
        {
            // This writes the format that Deserialize and CheckUpdates read. Version stays a
            // string here and is parsed only when compared.
            XmlSerializer xs = new XmlSerializer(typeof(Update));
            xs.Serialize(s, this);
        }
    }
}
