/*
 * Holds one shared JSON serializer setup: non-ASCII letters are written unescaped, property names
 * match case-sensitively, and null properties are left out.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace LorraRel
{
    public static class Constants
    {
        public static JsonSerializerOptions SerializeOption = new JsonSerializerOptions()
        {
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
            PropertyNameCaseInsensitive = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
    }
}
