/*
 * Checks CommonFuncs' JSON conversion of dates, enums, byte arrays and streams in both directions,
 * the lenient handling of bad input by its converters, and the reduction of XML to plain elements
 * and its conversion to JSON.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PublicSphere;
using Xunit;

namespace PublicSphere.Tests
{
    public enum Shade { Light, Dark }

    public class Sample
    {
        public DateTime Utc { get; set; }
        public DateTime Local { get; set; }
        public Shade Shade { get; set; }
        public byte[] Data { get; set; }
        public MemoryStream Stream { get; set; }
    }

    public class JsonXmlTests
    {
        [Fact]
        public void JsonRoundTrip()
        {
            var utc = new DateTime(2024, 2, 29, 23, 59, 58, 123, DateTimeKind.Utc);
            var local = new DateTime(2024, 3, 1, 8, 0, 1, 5, DateTimeKind.Local);
            var json = CommonFuncs.GetJson(new Sample
            {
                Utc = utc,
                Local = local,
                Shade = Shade.Dark,
                Data = new byte[] { 1, 2, 255 },
                Stream = new MemoryStream(new byte[] { 9, 8 })
            });
            // UTC times are written as date and time with milliseconds plus a trailing U; local
            // times, on the next line, carry no suffix.
            Assert.Contains("\"2024-02-29 23:59:58.123 U\"", json);
            Assert.Contains("\"2024-03-01 08:00:01.005\"", json);
            Assert.Contains("\"Dark\"", json);

            var back = CommonFuncs.ParseJson<Sample>(json);
            Assert.Equal(utc, back.Utc);
            Assert.Equal(DateTimeKind.Utc, back.Utc.Kind);
            // Only the ticks of the local value are compared, not its Kind.
            Assert.Equal(local.Ticks, back.Local.Ticks);
            Assert.Equal(Shade.Dark, back.Shade);
            Assert.Equal(new byte[] { 1, 2, 255 }, back.Data);
            Assert.Equal(new byte[] { 9, 8 }, back.Stream.ToArray());

            // ParseJsonEx takes the target type at run time and gives the same result as the
            // generic call.
            var runtime = (Sample)CommonFuncs.ParseJsonEx(typeof(Sample), json);
            Assert.Equal(utc, runtime.Utc);
            Assert.Equal(new byte[] { 9, 8 }, runtime.Stream.ToArray());
        }

        [Fact]
        public void ConverterRules()
        {
            // An empty byte array is written as null.
            Assert.Contains("\"Data\":null", CommonFuncs.GetJson(new Sample { Data = new byte[0] }));
            var bad = CommonFuncs.ParseJson<Sample>("{\"Data\":\"not base64!\",\"Stream\":\"%%\"}");
            Assert.Null(bad.Data);
            Assert.Null(bad.Stream);
            Assert.Null(CommonFuncs.ParseJson<DateTime?>("\"yesterday\""));
            // Enums are read only from their names, so the number 1 is rejected.
            Assert.Throws<JsonSerializationException>(() => CommonFuncs.ParseJson<Sample>("{\"Shade\":1}"));
        }

        [Fact]
        public void XmlIsReducedAndConverted()
        {
            var xe = CommonFuncs.GetXE("<p:root xmlns:p=\"urn:test\" id=\"7\"><p:item>a&#x1F;b</p:item></p:root>");
            // Namespace prefixes and attributes are dropped, and the character reference is kept
            // as literal text, so its ampersand is escaped again on output and the value reads
            // back unchanged.
            Assert.Equal("<root><item>a&amp;#x1F;b</item></root>", xe.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            Assert.Equal("a&#x1F;b", xe.Elements().Single().Value);

            var json = CommonFuncs.XmlStringToJson(CommonFuncs.GetXE("<r><a>1</a><a>2</a><b>3</b></r>"));
            // Repeated sibling elements become an array while a single one stays a string, with
            // all values written as strings.
            Assert.Equal("{\"r\":{\"a\":[\"1\",\"2\"],\"b\":\"3\"}}", json);
        }
    }
}
