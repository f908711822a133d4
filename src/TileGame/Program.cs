using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Engine;
using Engine.Input;

namespace TileGame
{
    public static class Program
    {
        /// <summary>
        /// Runs from the program's own folder, where Credits.txt and the saved settings live.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            using (MainGame game = new MainGame())
            {
                game.Run();
            }
        }
    }

    /// <summary>
    /// Joins the managers together: 270x180 game pixels drawn at Config.Zoom, settings and
    /// bindings read at start, input read each frame before the scenes update, and SceneStartup
    /// first.
    /// </summary>
    public class MainGame : Game
    {
        public MainGame()
        {
            new GraphicsDeviceManager(this);
            Content.RootDirectory = ResourceManager.ContentDirectory;
            Window.Title = ResourceManager.GameName;
            DisplayManager.Game = this;
            ResourceManager.Game = this;
        }

        protected override void Initialize()
        {
            Config.LoadConfig();
            InputManager.LoadConfig();
            Window.TextInput += (sender, e) => TextHandler.Add(e.Character);
            base.Initialize();
        }

        protected override void LoadContent()
        {
            DisplayManager.SpriteBatch = new SpriteBatch(GraphicsDevice);
            DisplayManager.GameScale = Config.Zoom;
            DisplayManager.SetBase(270, 180);
            if (Config.Fullscreen)
                DisplayManager.SetFullscreen(true);
            SceneManager.Start(new SceneStartup());
        }

        protected override void Update(GameTime gameTime)
        {
            InputManager.Update(gameTime);
            DisplayManager.Update();
            SceneManager.Update(gameTime);
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            DisplayManager.StartDrawing();
            SceneManager.Render(gameTime);
            DisplayManager.EndDrawing();
            base.Draw(gameTime);
        }
    }
}
