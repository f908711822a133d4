/*
 * Parses each story JSON file into a Story and adds it under its path, returning true.
 */
using Engine.Util;

namespace Engine.Resource
{
    public class StoryLibrary : ResourceLibrary<Story>
    {
        public override bool Load(string path)
        {
            Add(path, JsonHelper<Story>.Load(path));
            return true;
        }
    }
}
