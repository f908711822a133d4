using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Engine
{
    /// <summary>
    /// The game draws into a render target at the base size (GameWidth x GameHeight), which is
    /// then drawn scaled to fill the window. Pointer values are in game pixels.
    /// </summary>
    public static class DisplayManager
    {
        private static RenderTarget2D target;
        private static MouseState mouse;
        private static MouseState oldMouse;

        public static Game Game { get; set; }
        public static SpriteBatch SpriteBatch { get; set; }

        public static int GameWidth { get; private set; } = 270;
        public static int GameHeight { get; private set; } = 180;
        public static int CenterX { get { return GameWidth / 2; } }
        public static int CenterY { get { return GameHeight / 2; } }
        /// <summary>
        /// Window pixels per game pixel. SetBase and SetZoom resize the window to the base size
        /// times this.
        /// </summary>
        public static float GameScale { get; set; } = 1;
        public static bool EditorMode { get; set; }

        public static float PointerX { get; private set; }
        public static float PointerY { get; private set; }
        /// <summary>
        /// The wheel's change in this frame, not its running total.
        /// </summary>
        public static int PointerZ { get; private set; }

        private static GraphicsDeviceManager Graphics
        {
            get { return (GraphicsDeviceManager)Game.Services.GetService(typeof(IGraphicsDeviceManager)); }
        }

        /// <summary>
        /// Reads the mouse once a frame. The pointer is scaled from the back buffer to game pixels.
        /// </summary>
        public static void Update()
        {
            oldMouse = mouse;
            mouse = Mouse.GetState();
            PointerZ = mouse.ScrollWheelValue - oldMouse.ScrollWheelValue;
            Viewport viewport = Game.GraphicsDevice.Viewport;
            PointerX = mouse.X * GameWidth / (float)viewport.Width;
            PointerY = mouse.Y * GameHeight / (float)viewport.Height;
        }

        public static bool LeftMouseButtonHeld()
        {
            return mouse.LeftButton == ButtonState.Pressed;
        }

        public static bool LeftMouseButtonJustPressed()
        {
            return mouse.LeftButton == ButtonState.Pressed && oldMouse.LeftButton == ButtonState.Released;
        }

        public static bool LeftMouseButtonJustReleased()
        {
            return mouse.LeftButton == ButtonState.Released && oldMouse.LeftButton == ButtonState.Pressed;
        }

        public static bool RightMouseButtonHeld()
        {
            return mouse.RightButton == ButtonState.Pressed;
        }

        public static bool RightMouseButtonJustPressed()
        {
            return mouse.RightButton == ButtonState.Pressed && oldMouse.RightButton == ButtonState.Released;
        }

        /// <summary>
        /// Floors to a whole game pixel, so -1.5 gives -2.
        /// </summary>
        public static Vector2 ToPixel(float x, float y)
        {
            return new Vector2(Camera.ToPixel(x), Camera.ToPixel(y));
        }

        public static Rectangle ToPixel(float x, float y, int width, int height)
        {
            return new Rectangle(Camera.ToPixel(x), Camera.ToPixel(y), width, height);
        }

        public static void DrawTexture(Texture2D texture, float x, float y)
        {
            SpriteBatch.Draw(texture, ToPixel(x, y), Color.White);
        }

        /// <summary>
        /// Repeats the texture over the whole screen, shifted by x and y. Example: a 64 wide
        /// texture at x = -70 starts at -6, then 58, 122 and so on.
        /// </summary>
        public static void DrawWrapped(Texture2D texture, float x, float y)
        {
            int startX = Camera.ToPixel(x) % texture.Width;
            int startY = Camera.ToPixel(y) % texture.Height;
            if (startX > 0) startX -= texture.Width;
            if (startY > 0) startY -= texture.Height;
            for (int xx = startX; xx < GameWidth; xx += texture.Width)
            {
                for (int yy = startY; yy < GameHeight; yy += texture.Height)
                {
                    SpriteBatch.Draw(texture, new Vector2(xx, yy), Color.White);
                }
            }
        }

        /// <summary>
        /// Sets the game's size in game pixels and sizes the window to it times GameScale.
        /// </summary>
        public static void SetBase(int width, int height)
        {
            GameWidth = width;
            GameHeight = height;
            target?.Dispose();
            target = new RenderTarget2D(Game.GraphicsDevice, width, height);
            ApplyWindowSize();
        }

        public static void SetZoom(int zoom)
        {
            GameScale = zoom;
            ApplyWindowSize();
        }

        public static void SetFullscreen(bool fullscreen)
        {
            Graphics.IsFullScreen = fullscreen;
            Graphics.ApplyChanges();
        }

        private static void ApplyWindowSize()
        {
            Graphics.PreferredBackBufferWidth = (int)(GameWidth * GameScale);
            Graphics.PreferredBackBufferHeight = (int)(GameHeight * GameScale);
            Graphics.ApplyChanges();
        }

        /// <summary>
        /// Points drawing at the game's render target, clears it and begins the batch. A scene
        /// that ended the batch to draw elsewhere, before drawing anything else, calls this to
        /// carry on.
        /// </summary>
        public static void StartDrawing()
        {
            Game.GraphicsDevice.SetRenderTarget(target);
            Game.GraphicsDevice.Clear(Color.Black);
            SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        }

        /// <summary>
        /// Ends the batch and draws the game's render target scaled to fill the window.
        /// </summary>
        public static void EndDrawing()
        {
            SpriteBatch.End();
            Game.GraphicsDevice.SetRenderTarget(null);
            Game.GraphicsDevice.Clear(Color.Black);
            SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp);
            SpriteBatch.Draw(target, Game.GraphicsDevice.Viewport.Bounds, Color.White);
            SpriteBatch.End();
        }
    }
}
