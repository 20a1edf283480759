using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace SeasonWorkshop.BookCore {
    /// <summary>
    /// An object that reads BinaryFormatter bytes back into an object
    /// </summary>
    [Serializable]
    public abstract class BinaryObject {
        public object Deserialize(byte[] pData) {
            using (MemoryStream ms = new MemoryStream(pData)) {
                return new BinaryFormatter { Binder = new BookTypesBinder() }.Deserialize(ms);
            }
        }
    }

    /// <summary>
    /// Lets a BinaryFormatter make only the types that a book and its items hold: the classes of the SeasonWorkshop
    /// assemblies and of System.Drawing, plain values, and arrays and System.Collections.Generic collections of these
    /// </summary>
    public sealed class BookTypesBinder : SerializationBinder {
        private static readonly Type[] _Values = { typeof(object), typeof(string), typeof(decimal), typeof(DateTime), typeof(TimeSpan), typeof(Guid) };

        public override Type BindToType(string assemblyName, string typeName) {
            Type type = Type.GetType(typeName + ", " + assemblyName, false);
            if (null == type || !IsBookType(type)) throw new SerializationException("A book holds no " + typeName + ".");
            return type;
        }

        private static bool IsBookType(Type pType) {
            if (pType.IsArray) return IsBookType(pType.GetElementType());
            if (pType.IsGenericType)
                return (pType.Namespace == "System.Collections.Generic" || pType.GetGenericTypeDefinition() == typeof(Nullable<>))
                    && Array.TrueForAll(pType.GetGenericArguments(), IsBookType);
            return pType.IsPrimitive || pType.IsEnum || Array.IndexOf(_Values, pType) >= 0
                || pType.Assembly == typeof(System.Drawing.Color).Assembly || pType.Assembly.GetName().Name.StartsWith("SeasonWorkshop.");
        }
    }
}
