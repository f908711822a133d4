using Newtonsoft.Json;

namespace Engine
{
    /// <summary>
    /// A rectangle of the map in pixels, with a tag that runs when the player walks in.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Region
    {
        [JsonProperty]
        public int X { get; set; }
        [JsonProperty]
        public int Y { get; set; }
        [JsonProperty]
        public int Width { get; set; }
        [JsonProperty]
        public int Height { get; set; }
        public Tag Tag { get; private set; }

        [JsonProperty]
        public string Text
        {
            get { return Tag.Text; }
        }

        public Region(string text, int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Tag = new Tag(text, true);
        }

        public void Update(string text)
        {
            Tag.Update(text);
        }
    }
}
