using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace JalveVel.Core
{
    internal static class Extensions
    {
        /// <summary>Serializes the object as its own type inside an element named after T.</summary>
        internal static XElement ToXElement<T>(this T obj, Type[] extraTypes)
        {
            var doc = new XDocument();
            using (var writer = doc.CreateWriter())
                new XmlSerializer(obj.GetType(), extraTypes).Serialize(writer, obj);
            return new XElement(typeof(T).Name, doc.Root);
        }

        /// <summary>Reads an element written by ToXElement: its name picks T or one of the extra types.</summary>
        internal static T FromXElement<T>(this XElement element, Type[] extraTypes)
        {
            var type = extraTypes.Append(typeof(T)).First(t => t.Name == element.Name.LocalName);
            using (var reader = element.CreateReader())
                return (T)new XmlSerializer(type, extraTypes).Deserialize(reader);
        }

        /// <summary>Base64 of the UTF-8 text.</summary>
        internal static string Encode(this string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }
}
