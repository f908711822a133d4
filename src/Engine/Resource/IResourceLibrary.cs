namespace Engine.Resource
{
    /// <summary>
    /// A library that loads assets from the content folder.
    /// </summary>
    public interface IResourceLibrary
    {
        /// <summary>
        /// This loads a asset from the directory using a relative path from the conent folder.
        /// </summary>
        /// <param name="path"> The relative path to your asset, from the Content folder not including that. (spotlight/house_base.png) </param>
        /// <returns>This returns a true or false, if if you got the asset.</returns>
        bool Load(string path);
    }

}
