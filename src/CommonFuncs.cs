/*
 * Converts objects to and from JSON with one fixed set of converters, prepares and reshapes XML,
 * and finds another application domain through the runtime hosting COM interface. GetJson and
 * ParseJson build the same date, enum, byte array and stream converters. Both install the shared
 * OptOut resolver into the process-wide JsonConvert.DefaultSettings when none is set, so output of
 * one reads back through the other. GetXE protects control character references, parses the XML,
 * then strips names down to local names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace PublicSphere
{
    public class CommonFuncs
    {
        /// <summary>
        /// Matches upper-case hex references to the control characters XML 1.0 rejects (0x00-0x08,
        /// 0x0B, 0x0C, 0x0E-0x1F) and captures the digits; a lower-case reference such as
        /// &amp;#x0b; is not matched.
        /// </summary>
        public const string Pattern = @"\&\#x(?<content>0[0-8B-CE-F]|1[0-F])\;";

        /// <summary>
        /// Wraps the reference in CDATA so it survives parsing as text: &amp;#x1F; becomes
        /// &lt;![CDATA[&amp;#x1F;]]&gt; and the element value then holds the characters &amp;#x1F;.
        /// </summary>
        private const string Replacement = @"<![CDATA[&#x${content};]]>";

        /// <summary>
        /// Returns the first domain in the enumeration whose hash code differs from the current
        /// domain's, or null when the enumeration ends first or any call throws.
        /// </summary>
        public static System.AppDomain GetRemoteAppDomain()
        {
            System.AppDomain domain = null;
            IntPtr dommenum = IntPtr.Zero;
            mscoree.CorRuntimeHost cor_rt_host = new mscoree.CorRuntimeHostClass();
            try
            {
                cor_rt_host.EnumDomains(out dommenum);
                object _domTemp = null;
                do
                {
                    cor_rt_host.NextDomain(dommenum, out _domTemp);
                    // NextDomain yields null at the end; breaking here avoids calling GetHashCode
                    // on null and leaves domain null.
                    if (_domTemp == null)
                    {
                        break;
                    }
                } while (_domTemp.GetHashCode().Equals(AppDomain.CurrentDomain.GetHashCode()));
                domain = (AppDomain)_domTemp;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every path, closing the enumeration and releasing the COM wrapper.
                cor_rt_host.CloseEnum(dommenum);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(cor_rt_host);
            }
            return domain;
        }

        /// <summary>
        /// Closes ParseJson over a runtime type via reflection, so ParseJsonEx(typeof(Foo), json)
        /// equals ParseJson&lt;Foo&gt;(json), except that exceptions arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        public static object ParseJsonEx(Type type, string json)
        {
            return typeof(CommonFuncs).GetMethod("ParseJson").MakeGenericMethod(type).Invoke(null, new object[] { json });
        }

        public static string GetJson<T>(T obj)
        {
            // The ?? keeps any factory already installed, whether by this class or by other code.
            // The setting is static, so it affects every JsonConvert call in the process, and
            // JsonConvert combines it with the converters passed below.
            JsonConvert.DefaultSettings = JsonConvert.DefaultSettings ?? (() =>
            new JsonSerializerSettings { ContractResolver = ShouldDeserializeContractResolver.Instance });
            return JsonConvert.SerializeObject(obj, new JsonConverter[] { new DateTimeConverter(), new StringEnumConverter { AllowIntegerValues = false }, new ByteArrayConverter(), new MemoryStreamArrayConverter() });
        }

        public static XElement GetXE(string xml)
        {
            xml = System.Text.RegularExpressions.Regex.Replace(xml, Pattern, Replacement, System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            return Trans(XElement.Parse(xml));
        }

        /// <summary>
        /// Copies the tree keeping only local names and content, so namespaces and attributes are
        /// dropped and an element with child elements loses its direct text: &lt;p:a
        /// id="1"&gt;&lt;p:b&gt;t&lt;/p:b&gt;&lt;/p:a&gt; becomes
        /// &lt;a&gt;&lt;b&gt;t&lt;/b&gt;&lt;/a&gt;.
        /// </summary>
        private static XElement Trans(XElement xml)
        {
            var name = (XName)xml.Name.LocalName;
            // The XElement constructor enumerates this lazy Select at once, so the children are
            // copied before Trans returns.
            var content = xml.HasElements ? (object)xml.Elements().Select(el => Trans(el)) : xml.Value;
            return new XElement(name, content);
        }


        /// <summary>
        /// Uses Newtonsoft's XML converter: &lt;r&gt;&lt;a&gt;1&lt;/a&gt;&lt;/r&gt; gives
        /// {"r":{"a":"1"}}, and repeated sibling names become an array.
        /// </summary>
        public static string XmlStringToJson(XElement xe)
        {
            JsonConvert.DefaultSettings = JsonConvert.DefaultSettings ?? (() =>
            new JsonSerializerSettings { ContractResolver = ShouldDeserializeContractResolver.Instance });
            return JsonConvert.SerializeXNode(xe);
        }

        public static T ParseJson<T>(string json)
        {
            JsonConvert.DefaultSettings = JsonConvert.DefaultSettings ?? (() =>
            new JsonSerializerSettings { ContractResolver = ShouldDeserializeContractResolver.Instance });
            return JsonConvert.DeserializeObject<T>(json, new JsonConverter[] { new DateTimeConverter(), new StringEnumConverter { AllowIntegerValues = false }, new ByteArrayConverter(), new MemoryStreamArrayConverter() });
        }

        /// <summary>
        /// Forces opt-out member selection, so public members are included unless explicitly
        /// ignored, even where a type's attributes ask for opt-in; the single Instance keeps the
        /// resolver's contract cache shared.
        /// </summary>
        public class ShouldDeserializeContractResolver : DefaultContractResolver
        {
            public static readonly ShouldDeserializeContractResolver Instance = new ShouldDeserializeContractResolver();

            private ShouldDeserializeContractResolver()
            {

            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                return base.CreateProperties(type, MemberSerialization.OptOut);
            }
        }

        protected class ByteArrayConverter : JsonConverter
        {
            public override bool CanConvert(Type type)
            {
                return typeof(byte[]).IsAssignableFrom(type);
            }

            public override object ReadJson(JsonReader reader, Type type, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }
                try
                {
                    // Invalid Base64 becomes null instead of failing deserialization.
                    return Convert.FromBase64String(reader.Value.ToString());
                }
                catch
                {
                    return null;
                }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }
                try
                {
                    var content = (byte[])value;
                    // An empty array is written as null and so reads back as null, not as an empty
                    // array.
                    if (content.Length == 0)
                    {
                        writer.WriteNull();
                        return;
                    }
                    writer.WriteValue(Convert.ToBase64String(content));
                }
                catch
                {
                    writer.WriteNull();
                    return;
                }
            }
        }

        protected class MemoryStreamArrayConverter : JsonConverter
        {
            public override bool CanConvert(Type type)
            {
                return typeof(MemoryStream).IsAssignableFrom(type);
            }

            public override object ReadJson(JsonReader reader, Type type, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }
                try
                {
                    return new MemoryStream(Convert.FromBase64String(reader.Value.ToString()));
                }
                catch
                {
                    return null;
                }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }
                try
                {
                    // ToArray copies all contents whatever the Position, so a stream already read
                    // to its end still serializes fully; an empty stream is written as null.
                    var content = (value as MemoryStream)?.ToArray();
                    if (content != null && content.Length == 0)
                    {
                        writer.WriteNull();
                        return;
                    }
                    writer.WriteValue(Convert.ToBase64String(content));
                }
                catch
                {
                    writer.WriteNull();
                    return;
                }
            }
        }

        /// <summary>
        /// Writes DateTime and DateTime? as yyyy-MM-dd HH:mm:ss.fff, adding " U" for UTC kind.
        /// Local and Unspecified values carry no suffix and both read back as Unspecified, and
        /// sub-millisecond ticks are lost.
        /// </summary>
        protected class DateTimeConverter : JsonConverter
        {
            public static readonly Type DateType = typeof(DateTime);

            const string U = " U";
            string Format(DateTime dt)
            {
                return string.Format("{0}{1}"
                    , dt.ToString("yyyy-MM-dd HH:mm:ss.fff")
                    , dt.Kind == DateTimeKind.Utc ? U : string.Empty);
            }

            DateTime Parse(string dts)
            {
                // Detects the suffix before removing it so the UTC kind can be restored.
                var u = dts.EndsWith(U);
                var dt = DateTime.Parse(dts.Replace(U, string.Empty));
                if (!u)
                {
                    return dt;
                }
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc);

            }

            public override bool CanConvert(Type type)
            {
                return DateType.IsAssignableFrom(type)
                    || (Nullable.GetUnderlyingType(type)?.IsAssignableFrom(DateType) ?? false);
            }

            public override object ReadJson(JsonReader reader, Type type, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }
                try
                {
                    // Unparsable text yields null instead of an error.
                    return Parse(reader.Value.ToString());
                }
                catch
                {
                    return null;
                }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }
                try
                {
                    writer.WriteValue(Format((DateTime)value));
                }
                catch
                {
                    writer.WriteNull();
                    return;
                }
            }


        }


    }
}
