/*
 * Wraps XmlSerializer and DataContractJsonSerializer for string round trips, and deep-copies
 * object graphs by reflection. XML deserialization looks at the root element first, so a list of
 * extra types can turn one document into the right subclass of T. Utils.DeserializeToProduct
 * relies on this with its product types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace BelviLix.Plugins
{
    public static class XmlSerializeUtils
    {
        public static string SerializeObject(object obj, Type[] extraTypes = null)
        {
            using (var writer = new StringWriter())
            {
                // The runtime type, not the declared one, sets the root element, so a Fan is
                // written under "fan".
                new XmlSerializer(obj.GetType(), extraTypes ?? Type.EmptyTypes).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        // The root element picks the type: a type from extraTypes whose root name matches it, else T.
        public static T DeserializeObject<T>(string xml, Type[] extraTypes = null)
        {
            extraTypes = extraTypes ?? Type.EmptyTypes;
            string root = XDocument.Parse(xml).Root.Name.LocalName;
            // Example: with the product types from Utils and T as AirDevice, root "fan" selects
            // Fan. A root that matches no listed type falls back to T, and that serializer throws
            // InvalidOperationException if its own root name differs.
            Type type = extraTypes.FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && RootName(t) == root) ?? typeof(T);
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(type, extraTypes).Deserialize(reader);
            }
        }

        public static string RootName(Type type)
        {
            // The attribute is read without inheritance, so a subclass of Fan does not take the
            // name "fan".
            return type.GetCustomAttribute<XmlRootAttribute>(false)?.ElementName ?? type.Name;
        }
    }

    public static class JSonSerializeUtils
    {
        public static string SerializeObject(object obj)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(obj.GetType()).WriteObject(stream, obj);
                // The JSON text is UTF-8 in both directions, matching DeserializeObject.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T DeserializeObject<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}

namespace BelviLix.Plugins.Plugin_Utils
{
    public static class ObjectCloneUtils
    {
        /// <summary>
        /// MemberwiseClone is protected, so it is fetched once by reflection and can then be called
        /// on any object.
        /// </summary>
        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Deep copy: arrays and fields are copied member by member, ICloneable objects (e.g. bitmaps) clone themselves.
        public static object Clone(object source)
        {
            // Strings, primitives, enums and Type objects are returned unchanged, and null stays
            // null.
            if (source == null || source is string || source.GetType().IsPrimitive || source.GetType().IsEnum || source is Type)
            {
                return source;
            }
            if (source is Array array)
            {
                // The array's own Clone gives an array of the right type and length, and its
                // elements are then replaced by their deep copies.
                Array arrayCopy = (Array)array.Clone();
                for (int i = 0; i < array.Length; i++)
                {
                    arrayCopy.SetValue(Clone(array.GetValue(i)), i);
                }
                return arrayCopy;
            }
            if (source is ICloneable cloneable)
            {
                return cloneable.Clone();
            }
            object copy = MemberwiseCloneMethod.Invoke(source, null);
            // Walking up BaseType with DeclaredOnly reaches the private fields of base classes,
            // which GetFields on the derived type alone would miss. No object is remembered
            // between visits, so one reached twice is copied twice.
            for (Type type = source.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(copy, Clone(field.GetValue(source)));
                }
            }
            return copy;
        }
    }
}
