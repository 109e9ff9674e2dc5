using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Rallerix.SupportReg
{
    /// <summary>
    /// Saves an object graph to a file and reads it back (binary formatter).
    /// </summary>
    internal class Serializer
    {
        public void Serialize(string path, object graph)
        {
            using (Stream stream = File.Open(path, FileMode.Create))
            {
                new BinaryFormatter().Serialize(stream, graph);
            }
        }

        /// <summary>
        /// Null when there is no file.
        /// </summary>
        public object Deserialize(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            using (Stream stream = File.Open(path, FileMode.Open))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
