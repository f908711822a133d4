using System.Collections.Generic;
using System.IO;

namespace Engine.Resource
{
    /// <summary>
    /// A library of one kind of asset, keyed by file name without extension.
    /// </summary>
    public abstract class ResourceLibrary<T> : IResourceLibrary
    {
        private Dictionary<string, T> items = new Dictionary<string, T>();

        public abstract bool Load(string path);

        /// <summary>
        /// Throws KeyNotFoundException for a name that was never loaded.
        /// </summary>
        public T Get(string name)
        {
            return items[name];
        }

        /// <summary>
        /// Registers the item under the file name of path, replacing any item of that name.
        /// </summary>
        protected void Add(string path, T item)
        {
            items[Path.GetFileNameWithoutExtension(path)] = item;
        }
    }
}
