using System.Text.Json;

namespace DRABEBEX
{
    /// <summary>A comment kept in the Tag &amp; Leader palette's list: a short code and its text,
    /// stored as one flat JSON object.</summary>
    public class StoredComment
    {
        public int Code { get; set; }
        public string Comment { get; set; } = "";

        public string ToJson() => JsonSerializer.Serialize(this);

        /// <summary>One object, or null when the text is not one.</summary>
        public static StoredComment? FromJson(string json)
        {
            try { return JsonSerializer.Deserialize<StoredComment>(json); }
            catch (JsonException) { return null; }
        }
    }
}
