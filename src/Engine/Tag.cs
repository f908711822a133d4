using System.Collections.Generic;
using Newtonsoft.Json;

namespace Engine
{
    /// <summary>
    /// A label with commands, on a map cell or a region, typed in the editor as
    /// <c>[!]name: command param param; command param</c>. A leading "!" on the name sets Not, a
    /// "!" before a parameter negates it, and "1*" before a command runs it only once. Text with
    /// no ':' is a name alone.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Tag
    {
        [JsonProperty]
        public string Text { get; private set; }
        public string Name { get; private set; }
        public bool Not { get; private set; }
        public List<TagCommand> Commands { get; private set; }
        public bool IsRegion { get; private set; }
        /// <summary>
        /// The cell of a grid tag.
        /// </summary>
        [JsonProperty]
        public int I { get; set; }
        [JsonProperty]
        public int J { get; set; }
        /// <summary>
        /// The tile and entity the cell held when the level started, which "close" puts back.
        /// </summary>
        public int TileID { get; set; }
        public int EntityID { get; set; }
        /// <summary>
        /// The index of the walk or talk command the tag is waiting on.
        /// </summary>
        public int Bookmark { get; set; }
        public bool ConditionCheck { get; set; }

        public Tag(string text, bool isRegion)
        {
            IsRegion = isRegion;
            Update(text);
        }

        /// <summary>
        /// Replaces the text and parses it again, which also restores every command's Repeat.
        /// </summary>
        public void Update(string text)
        {
            Text = text ?? "";
            string name = Text;
            Commands = new List<TagCommand>();
            int colon = Text.IndexOf(':');
            if (colon >= 0)
            {
                name = Text.Substring(0, colon);
                foreach (string command in Text.Substring(colon + 1).Split(';'))
                {
                    string[] words = command.Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 0)
                        Commands.Add(new TagCommand(words));
                }
            }
            name = name.Trim();
            Not = name.StartsWith("!");
            Name = name.TrimStart('!');
            Bookmark = 0;
            ConditionCheck = true;
        }

        /// <summary>
        /// Undoes what a run changed: Repeat counts, Bookmark and ConditionCheck.
        /// </summary>
        public void Reset()
        {
            Update(Text);
        }
    }

    /// <summary>
    /// One command of a tag: its word and parameters. Not holds, for each parameter, whether it
    /// was written with a leading "!".
    /// </summary>
    public class TagCommand
    {
        public string Name { get; set; }
        public List<string> Parameters { get; set; } = new List<string>();
        public List<bool> Not { get; set; } = new List<bool>();
        /// <summary>
        /// 0 never runs again, 1 runs once and then becomes 0, anything else always runs.
        /// </summary>
        public int Repeat { get; set; } = -1;

        /// <summary>
        /// Builds the command from its words. "3*open" gives Repeat 3 and the name "open".
        /// </summary>
        public TagCommand(string[] words)
        {
            Name = words[0];
            int star = Name.IndexOf('*');
            int repeat;
            if (star > 0 && int.TryParse(Name.Substring(0, star), out repeat))
            {
                Repeat = repeat;
                Name = Name.Substring(star + 1);
            }
            for (int i = 1; i < words.Length; i++)
            {
                Not.Add(words[i].StartsWith("!"));
                Parameters.Add(words[i].TrimStart('!'));
            }
        }
    }
}
