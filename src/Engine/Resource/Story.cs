using System.Collections.Generic;

namespace Engine.Resource
{
    /// <summary>
    /// A dialogue, read from one JSON file a story.
    /// </summary>
    public class Story
    {
        public List<StoryLine> Lines { get; set; } = new List<StoryLine>();
    }

    /// <summary>
    /// One line of a story. Tag and Command are used on the last line: the tag is set and the
    /// command is run when the story ends.
    /// </summary>
    public class StoryLine
    {
        public string Message { get; set; }
        public string Tag { get; set; }
        public string Command { get; set; }
        public string LeftSpeaker { get; set; }
        public string RightSpeaker { get; set; }
        public string LeftExpression { get; set; }
        public string RightExpression { get; set; }
        /// <summary>
        /// "left" or "right"; any other value shows both speakers inactive.
        /// </summary>
        public string ActiveSpeaker { get; set; }
        /// <summary>
        /// Up to three options to choose from; null for a plain line.
        /// </summary>
        public List<StoryAction> Actions { get; set; }
    }

    public class StoryAction
    {
        public string Option { get; set; }
        public string Tag { get; set; }
        public string Command { get; set; }
    }
}
