/*
 * Checks that Json keeps object key order and each number's original text through parse and write.
 * Also checks that ParseObject rejects malformed or non-object input with JsonException.
 */
using Jaldarel.Core;
using Xunit;

namespace Jaldarel.Testid
{
    public class JsonTestid
    {
        [Fact]
        public void EdasiTagasiHoiabJarjekorraJaToorarvud()
        {
            string sisse = "{ \"b\": 1.50, \"a\": [1e3, -0, \"x\\u00e4\\n\\\"\\\\\\/\\t\\u0001\"], \"c\": {}, \"d\": [], \"e\": true, \"f\": null }";
            JsonObject o = Json.ParseObject(sisse);
            Assert.Equal(new[] { "b", "a", "c", "d", "e", "f" }, o.Keys);
            Assert.Equal("1.50", ((JsonNumber)o["b"]).Raw);
            Assert.Same(JsonBool.True, o["e"]);
            Assert.Same(JsonNull.Instance, o["f"]);
            Assert.Equal("{\"b\":1.50,\"a\":[1e3,-0,\"xä\\n\\\"\\\\/\\t\\u0001\"],\"c\":{},\"d\":[],\"e\":true,\"f\":null}",
                Json.Write(o, pretty: false, trailingNewline: false));
            Assert.Equal("{\n  \"a\": [\n    1\n  ],\n  \"b\": {}\n}\n",
                Json.Write(Json.Parse("{\"a\":[1],\"b\":{}}"), pretty: true, trailingNewline: true));
        }

        /// <summary>
        /// The cases cover empty input, a trailing comma, missing separators, an unterminated
        /// string, bad escapes, a leading zero, a bare decimal point, a truncated literal, trailing
        /// text, and a valid array that is still not an object.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1,}")]
        [InlineData("[1 2]")]
        [InlineData("{\"a\" 1}")]
        [InlineData("\"lõpuni")]
        [InlineData("\"\\x\"")]
        [InlineData("\"\\u12G4\"")]
        [InlineData("01")]
        [InlineData("1.")]
        [InlineData("tru")]
        [InlineData("{} x")]
        [InlineData("[1]")]
        public void ViganeSisendOnJsonException(string tekst)
        {
            Assert.Throws<JsonException>(() => Json.ParseObject(tekst));
        }
    }
}
