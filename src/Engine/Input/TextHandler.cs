using System.Text;

namespace Engine.Input
{
    /// <summary>
    /// Collects the characters the window reports as typed. Enter arrives as '\r', Backspace as
    /// '\b' and Delete as (char)127.
    /// </summary>
    public static class TextHandler
    {
        private static StringBuilder typed = new StringBuilder();

        /// <summary>
        /// The characters typed between the last two calls of DumpBuffer.
        /// </summary>
        public static string TextBuffer { get; private set; } = "";

        /// <summary>
        /// Called for each character the window reports.
        /// </summary>
        public static void Add(char character)
        {
            typed.Append(character);
        }

        /// <summary>
        /// Moves what was typed since the last call into TextBuffer.
        /// </summary>
        public static void DumpBuffer()
        {
            TextBuffer = typed.ToString();
            typed.Clear();
        }

        /// <summary>
        /// Drops everything typed so far, so a new prompt starts empty.
        /// </summary>
        public static void Reset()
        {
            typed.Clear();
            TextBuffer = "";
        }
    }
}
