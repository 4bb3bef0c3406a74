// Stand-in for the outside serialization library (Privobex.Serialization): persisted-object XML, string arrays and value encryption.
//
// Persisted-object XML: the root element is the type's full name (XML-encoded, so a nested type's '+' becomes _x002B_)
// with an Assembly attribute holding the assembly's simple name; its one child <Properties> holds one element per
// property marked [Persistent] whose value is not null, named after the property:
//   <My.Namespace.MyType Assembly="MyAssembly">
//     <Properties>
//       <HostName>build01</HostName>                           (strings, numbers, bools, enums, DateTime, Guid, nullable: invariant text)
//       <Names><string>a</string><string>b</string></Names>    (string arrays and other IEnumerable<string> properties)
//       <Password Encrypted="true">BASE64</Password>           ([Persistent(Encrypted = true)] while an encryption key is set)
//       <Inner><Other.Type Assembly="X"><Properties /></Other.Type></Inner>   (any other type: a nested persisted object)
//     </Properties>
//   </My.Namespace.MyType>
// On reading, a plain scalar may also be given as an attribute of <Properties> (<Properties HostName="build01" />);
// elements naming no persistent property are ignored. The type is looked up by full name in the named assembly, then in
// every loaded assembly. An encrypted value is AES (Rijndael, 128-bit block, CBC) with a random 16-byte IV in front of
// the cipher text, in base 64.
//
// String arrays (DeserializeToStringArray): <ArrayOfString><string>first</string><string>second</string></ArrayOfString>;
// null or blank text gives null.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace Privobex.Serialization
{
    /// <summary>
    /// Marks a property whose value is saved in persisted-object XML.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class PersistentAttribute : Attribute
    {
        /// <summary>When true and an encryption mode is set, the value is stored encrypted.</summary>
        public bool Encrypted { get; set; }
    }

    public enum PersistenceEncryptionMode
    {
        None,
        Rijndael
    }

    public static class Persistence
    {
        private static byte[] encryptionKey;

        /// <summary>
        /// Rijndael stores values of encrypted properties encrypted with the key (16, 24 or 32 bytes).
        /// </summary>
        public static void SetEncryptionMode(PersistenceEncryptionMode mode, byte[] key)
        {
            if (mode != PersistenceEncryptionMode.Rijndael)
                throw new ArgumentOutOfRangeException(nameof(mode));
            if (key == null || (key.Length != 16 && key.Length != 24 && key.Length != 32))
                throw new ArgumentException("The key must be 16, 24 or 32 bytes long.", nameof(key));

            encryptionKey = (byte[])key.Clone();
        }

        /// <summary>
        /// The instance properties of <paramref name="type"/> marked [Persistent] that can be written; non-public ones only when asked.
        /// </summary>
        public static IEnumerable<PropertyInfo> GetPersistentProperties(this Type type, bool includeNonPublic)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | (includeNonPublic ? BindingFlags.NonPublic : 0);
            return type.GetProperties(flags)
                .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0 && p.IsDefined(typeof(PersistentAttribute), true))
                .ToList();
        }

        public static string SerializeToPersistedObjectXml(this object obj) => obj == null ? null : ToElement(obj).ToString(SaveOptions.DisableFormatting);

        public static object DeserializeFromPersistedObjectXml(this string xml) => string.IsNullOrWhiteSpace(xml) ? null : FromElement(XElement.Parse(xml));

        public static string[] DeserializeToStringArray(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;

            var root = XElement.Parse(xml);
            if (root.Name.LocalName != "ArrayOfString")
                throw new FormatException("Expected an <ArrayOfString> element, found <" + root.Name.LocalName + ">.");

            return ReadStrings(root);
        }

        private static XElement ToElement(object obj)
        {
            var type = obj.GetType();
            var properties = new XElement("Properties");
            foreach (var property in type.GetPersistentProperties(true))
            {
                var value = property.GetValue(obj);
                if (value == null)
                    continue;

                var element = new XElement(property.Name);
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (value is string || value is SecureString || IsScalar(propertyType))
                {
                    var text = value is SecureString secure ? AH.Unprotect(secure) : ToText(value);
                    if (encryptionKey != null && property.GetCustomAttribute<PersistentAttribute>(true).Encrypted)
                    {
                        element.SetAttributeValue("Encrypted", "true");
                        text = Encrypt(text);
                    }

                    element.Value = text;
                }
                else if (value is IEnumerable<string> strings)
                {
                    element.Add(strings.Select(s => new XElement("string", s)));
                }
                else
                {
                    element.Add(ToElement(value));
                }

                properties.Add(element);
            }

            return new XElement(XmlConvert.EncodeLocalName(type.FullName), new XAttribute("Assembly", type.Assembly.GetName().Name), properties);
        }

        private static object FromElement(XElement root)
        {
            var typeName = XmlConvert.DecodeName(root.Name.LocalName);
            var type = FindType(typeName, (string)root.Attribute("Assembly"))
                ?? throw new InvalidOperationException($"Type {typeName} was not found in any loaded assembly.");

            var obj = Activator.CreateInstance(type, true);
            var properties = root.Element("Properties");
            if (properties == null)
                return obj;

            var byName = type.GetPersistentProperties(true).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var attribute in properties.Attributes())
            {
                if (byName.TryGetValue(attribute.Name.LocalName, out var property))
                    property.SetValue(obj, FromText(attribute.Value, property.PropertyType));
            }

            foreach (var element in properties.Elements())
            {
                if (!byName.TryGetValue(element.Name.LocalName, out var property))
                    continue;

                var propertyType = property.PropertyType;
                var scalarType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
                object value;
                if (propertyType == typeof(string) || propertyType == typeof(SecureString) || IsScalar(scalarType))
                {
                    var text = element.Value;
                    if ((bool?)element.Attribute("Encrypted") == true)
                        text = Decrypt(text);

                    value = FromText(text, propertyType);
                }
                else if (propertyType.IsAssignableFrom(typeof(string[])))
                {
                    value = ReadStrings(element);
                }
                else if (propertyType.IsAssignableFrom(typeof(List<string>)))
                {
                    value = ReadStrings(element).ToList();
                }
                else
                {
                    var inner = element.Elements().FirstOrDefault();
                    value = inner == null ? null : FromElement(inner);
                }

                property.SetValue(obj, value);
            }

            return obj;
        }

        private static Type FindType(string fullName, string assemblyName)
        {
            var loaded = AppDomain.CurrentDomain.GetAssemblies();
            if (!string.IsNullOrEmpty(assemblyName))
            {
                var named = loaded.FirstOrDefault(a => string.Equals(a.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase));
                if (named == null)
                {
                    try
                    {
                        named = Assembly.Load(assemblyName);
                    }
                    catch (IOException)
                    {
                    }
                }

                var type = named?.GetType(fullName, false);
                if (type != null)
                    return type;
            }

            return loaded.Select(a => a.GetType(fullName, false)).FirstOrDefault(t => t != null);
        }

        private static bool IsScalar(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid);

        private static string ToText(object value)
        {
            switch (value)
            {
                case string s:
                    return s;
                case DateTime d:
                    return d.ToString("o", CultureInfo.InvariantCulture);
                case DateTimeOffset d:
                    return d.ToString("o", CultureInfo.InvariantCulture);
                default:
                    return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
            }
        }

        private static object FromText(string text, Type propertyType)
        {
            if (propertyType == typeof(string))
                return text;

            if (propertyType == typeof(SecureString))
            {
                var secure = new SecureString();
                foreach (var c in text)
                    secure.AppendChar(c);

                secure.MakeReadOnly();
                return secure;
            }

            var underlying = Nullable.GetUnderlyingType(propertyType);
            if (underlying != null && string.IsNullOrEmpty(text))
                return null;

            var type = underlying ?? propertyType;
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(DateTimeOffset))
                return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        private static string[] ReadStrings(XElement parent) => parent.Elements("string").Select(e => e.Value).ToArray();

        private static string Encrypt(string text)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = PrivobexLib.UTF8Encoding.GetBytes(text);
                    var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
                }
            }
        }

        private static string Decrypt(string base64)
        {
            var key = encryptionKey ?? throw new InvalidOperationException("An encrypted value was found but no encryption key is set.");
            var data = Convert.FromBase64String(base64);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = data.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                    return PrivobexLib.UTF8Encoding.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }
}
