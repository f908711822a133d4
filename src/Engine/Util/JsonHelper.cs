using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace Engine.Util
{
    /// <summary>
    /// This class takes care of taking a json file and turning it into a class.
    /// </summary>
    /// <typeparam name="T">The JSON Class</typeparam>
    public static class JsonHelper<T> where T : class
    {
        /// <summary>
        /// Load a filepath and return the class
        /// </summary>
        /// <param name="path">Filepath to load class from</param>
        /// <returns></returns>
        public static T Load(string path)
        {
            string json;
            // The whole file is read as UTF-8, and a missing file throws instead of returning a
            // value.
            using (StreamReader r = new StreamReader(path, Encoding.UTF8))
            {   
                json = r.ReadToEnd();
            }

            // Properties absent from the JSON keep the values set by the constructor of T.
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Save a file at a filepath
        /// </summary>
        /// <param name="path">Filepath to save to</param>
        /// <param name="item">Class to save</param>
        public static void SaveCompact(string path, T item)
        {
            // Same output as Save but without indentation. The false argument below overwrites any
            // existing file instead of appending.
            string json = JsonConvert.SerializeObject(item);
            // Write that JSON to txt file
            using (StreamWriter file = new StreamWriter(path, false, Encoding.UTF8))
            {   
                file.Write(json);
            }
        }

        /// <summary>
        /// Save a file at a filepath in pretty Json
        /// </summary>
        /// <param name="path">Filepath to save to</param>
        /// <param name="item">Class to save</param>
        public static void Save(string path, T item)
        {
            // Indented output is larger but easier to edit by hand.
            string json = JsonConvert.SerializeObject(item, Formatting.Indented);
            // Write that JSON to txt file
            using (StreamWriter file = new StreamWriter(path, false, Encoding.UTF8))
            {   
                file.Write(json);
            }
        }
    }
}
