using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Engine
{
    /// <summary>
    /// This holds a list of scenes and can handle switching scenes
    /// </summary>
    public static class SceneManager
    {
        /// <summary>
        /// The current scene list
        /// </summary>
        private static LinkedList<IScene> scenes = new LinkedList<IScene>();

        /// <summary>
        /// Start a new scene
        /// </summary>
        /// <param name="scene"></param>
        public static void Start(IScene scene)
        {
            // Every open scene, including covered pop-ups, is stopped before the list is replaced
            // by one holding only the new scene.
            foreach (IScene oldScene in scenes)
            {
                oldScene.Stop();
            }
            scenes         = new LinkedList<IScene>();
            scenes.AddLast(scene);
            scene.Start();
        }

        /// <summary>
        /// Pop open a scene
        /// </summary>
        /// <param name="scene"></param>
        public static void Popup(IScene scene)
        {
            if (scenes.Count > 0)
            {
                // The covered scene is only hidden, not stopped, so Close can show it again.
                scenes.Last.Value.Hide();
            }

            scenes.AddLast(scene);
            scene.Start();
        }

        /// <summary>
        /// Close the scene
        /// </summary>
        public static void Close()
        {
            // With no open scenes this does nothing. Once the top is removed, the scene below is
            // shown again.
            if (scenes.Count > 0)
            {
                scenes.Last.Value.Stop();
                scenes.RemoveLast();
            }

            if (scenes.Count > 0)
            {
                scenes.Last.Value.Show();
            }
        }

        /// <summary>
        /// Close the scene
        /// </summary>
        public static void Close(IScene scene)
        {
            // The scene below is shown only if the closed scene was on top, so closing a covered
            // scene leaves the visible one alone.
            bool isLast = false;

            if (scenes.Count > 0)
            {
                isLast = scenes.Last.Value.Equals(scene);
                scene.Stop();
                scenes.Remove(scene);
            }

            if (isLast && scenes.Count > 0)
            {
                scenes.Last.Value.Show();
            }
        }

        /// <summary>
        /// Update the scene
        /// </summary>
        /// <param name="gameTime"></param>
        public static void Update(GameTime gameTime)
        {
            // Only the top scene is updated and drawn, and covered scenes get neither.
            if (scenes.Count > 0)
            {
                scenes.Last.Value.Update(gameTime);
            }
        }

        /// <summary>
        /// Draw our scene in screen
        /// </summary>
        /// <param name="gameTime"></param>
        public static void Render(GameTime gameTime)
        {
            if (scenes.Count > 0)
            {
                scenes.Last.Value.Render(gameTime);
            }
        }
    }
}
