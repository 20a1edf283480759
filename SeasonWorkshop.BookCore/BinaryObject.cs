using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SeasonWorkshop.BookCore {
    /// <summary>
    /// An object that reads BinaryFormatter bytes back into an object
    /// </summary>
    [Serializable]
    public abstract class BinaryObject {
        public object Deserialize(byte[] pData) {
            using (MemoryStream ms = new MemoryStream(pData)) {
                return new BinaryFormatter().Deserialize(ms);
            }
        }
    }
}
