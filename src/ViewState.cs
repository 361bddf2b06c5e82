using System;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Formatters;
using System.IO.Compression;
using System.Collections.Generic;

namespace Cylerio.Support
{
    /// <summary>
    /// Represents a complex view state. Stores a dictionary of keys and object pairs.
    /// Use the Serialize function to serialize to a given stream.
    /// </summary>
    [Serializable]
    public class ViewState
    {
        /// <summary>
        /// The type of objects to be returned by a Serialize function.
        /// </summary>
        [Serializable]
        public class SData
        {
            /// <summary>
            /// Gets or sets the keys.
            /// </summary>
            public string[] Keys { get; set; }
            /// <summary>
            /// Gets or sets the values.
            /// </summary>
            public object[] Values { get; set; }
        }

        /// <summary>
        /// Create a new instance of the ViewState.
        /// </summary>
        public ViewState()
        {
            this.State = new Dictionary<string, object>();
        }

        /// <summary>
        /// Gets or sets the state variable dictionary
        /// </summary>
        public Dictionary<string, object> State { get; set; }

        /// <summary>
        /// Serializes the specified view state.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="state">The state to serialize.</param>
        public static void Serialize(Stream writer, ViewState state)
        {
            // Closing this DeflateStream writes its final block and also closes writer, so the
            // caller's stream is closed when Serialize returns.
            DeflateStream ds = new DeflateStream(writer, CompressionMode.Compress);
            BinaryFormatter bf = new BinaryFormatter();
            // Simple assembly names omit the version, so a file written by another build still
            // binds.
            bf.AssemblyFormat = FormatterAssemblyStyle.Simple;
            SData sd = new SData();
            sd.Keys = new string[state.State.Count];
            sd.Values = new object[state.State.Count];
            int i = 0;
            // Keys and Values are filled at the same index, which is how Deserialize pairs them
            // again.
            foreach (string s in state.State.Keys)
            {
                sd.Keys[i] = s;
                sd.Values[i] = state.State[s];
                i++;
            }
            bf.Serialize(ds, sd);
            ds.Close();
        }

        /// <summary>
        /// Deserializes the view state from a binary serialized stream.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>The template state that was read from the stream.</returns>
        public static ViewState Deserialize(Stream reader)
        {
            // Closing ds below also closes reader.
            DeflateStream ds = new DeflateStream(reader, CompressionMode.Decompress);
            ViewState state = new ViewState();
            BinaryFormatter bf = new BinaryFormatter();
            bf.AssemblyFormat = FormatterAssemblyStyle.Simple;
            // With this binder, only SData is built from a type name, and any other named type
            // throws SerializationException, which LoadState logs.
            bf.Binder = new SDataBinder();
            SData sd = (SData)bf.Deserialize(ds);
            ds.Close();
            int i = 0;
            foreach (string s in sd.Keys)
            {
                // A duplicate key makes Add throw. LoadState then logs the error and starts from
                // an empty state.
                state.State.Add(s, sd.Values[i]);
                i++;
            }
            return state;
        }

        /// <summary>
        /// Lets a view state stream build no type but SData. Strings, primitives and dates in it are read without
        /// a type name, so a value of any other type is refused.
        /// </summary>
        private class SDataBinder : SerializationBinder
        {
            /// <summary>
            /// Gives SData for its own name and throws a SerializationException for any other type.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the type name is compared and the assembly name is ignored, which matches
                // the Simple format used when writing.
                if (typeName == typeof(SData).FullName)
                {
                    return typeof(SData);
                }
                throw new SerializationException("A view state cannot hold " + typeName + ".");
            }
        }
    }
}
