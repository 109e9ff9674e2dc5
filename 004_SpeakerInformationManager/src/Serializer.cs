using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace SpeakerInformationManager
{
    /// <summary>
    /// Important - The serializer used currently is binary for general purpose. If this becomes an issue with regards to cross platform support it should be refactored to use XML serialization.
    /// </summary>
    internal static class Serializer
    {
        /// <summary>
        /// Constant key value for DES encryption
        /// </summary>
        private static readonly byte[] Key = { 1, 2, 3, 4, 5, 6, 7, 8 };

        /// <summary>
        /// Constant Initialisation vector for DES encryption
        /// </summary>
        private static readonly byte[] Iv = { 24, 17, 12, 31, 9, 1, 25, 27 };

        private static readonly DESCryptoServiceProvider Des = new DESCryptoServiceProvider();
        private static readonly BinaryFormatter BinaryFormatter = new BinaryFormatter();


        /// <summary>
        /// Serialize method which uses binary serialization and DES for encrypting.
        /// </summary>
        /// <param name="fileName">This is the full path of the file you wish to save to. On Windows desktops this will need to include the hard drive path.</param>
        /// <param name="value">This the object you wish to serialize</param>
        public static void Serialize(string fileName, object value)
        {
            Des.Key = Key;
            Des.IV = Iv;
            using (Stream stream = File.Open(fileName, FileMode.Create))
            using (CryptoStream cstream = new CryptoStream(stream, Des.CreateEncryptor(), CryptoStreamMode.Write))
            {
                BinaryFormatter.Serialize(cstream, value);
            }
        }

        /// <summary>
        /// Deserialize method which uses binary serialization and DES for decrypting
        /// </summary>
        /// <param name="fileName">This is the full path of the file you wish to open. On Windows desktops this will need to include the hard drive path.</param>
        /// <returns>This will return the object which is returned. Please cast as is required in your own code</returns>
        public static object Deserialize(string fileName)
        {
            if (File.Exists(fileName) == false)
            {
                return null;
            }
            Des.Key = Key;
            Des.IV = Iv;
            using (Stream stream = File.Open(fileName, FileMode.Open))
            using (CryptoStream cstream = new CryptoStream(stream, Des.CreateDecryptor(), CryptoStreamMode.Read))
            {
                return BinaryFormatter.Deserialize(cstream);
            }
        }
    }
}
