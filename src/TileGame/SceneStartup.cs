/*
 * Shows a logo while content loads, then fades in the title art and a bobbing prompt, and moves to
 * SceneMenu on the first input change once loading is done. Loading is driven from Render, one
 * LoadNextContent call per frame, with its progress drawn as a bar along the bottom. timer drives
 * all the fades: the logo is full from the start, and the menu fades in over the second after
 * cutoff.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Engine;
using TileGame.Objects;

namespace TileGame
{
	public class SceneStartup : Scene, IScene 
    {
		/// <summary>
		/// Starting at 1 shows the logo at full alpha at once and lets loading begin on the first
		/// frame after an update.
		/// </summary>
		private double timer = 1;
		private int cutoff = 3;
		
		private Texture2D pixel,logo,menu,anykey;
        
		private bool loaded;
		
		private bool keyWasHeld;
		private bool mouseWasHeld;
		private bool gamepadWasHeld;
		
        public void Start()
        {
			string path;
            if (ResourceManager.LocateResource("textures", "pixel.png", out path))
            	ResourceManager.Textures.Load(path, out pixel);
            if (ResourceManager.LocateResource("textures", "logo-card.png", out path))
            	ResourceManager.Textures.Load(path, out logo);
            if (ResourceManager.LocateResource("textures", "menu0.png", out path))
            	ResourceManager.Textures.Load(path, out menu);
            if (ResourceManager.LocateResource("textures", "pressanykey.png", out path))
            	ResourceManager.Textures.Load(path, out anykey);
            
			// Recording what is already held means a key pressed before this scene doesn't count
			// as input until its state changes.
			keyWasHeld = KeyAnyDown();
			mouseWasHeld = MouseAnyDown();
			gamepadWasHeld = GamepadAnyDown(true);
		}
        
        public void Stop()
        {
			ResourceManager.Fonts.Get("pcsenior").SpriteFont.LineSpacing = 22;
        }
        
        public void Show()
        {}
        
        public void Hide()
        {}
        
		public void Update(GameTime gameTime)
		{
			timer += gameTime.ElapsedGameTime.TotalSeconds;
			
			// All three checks run every frame, not short-circuited, so each stored held state
			// stays current.
			bool didKey = KeyInputChanged();
			bool didMouse = MouseInputChanged();
			bool didGamepad = GamepadInputChanged();
			bool didInput = didKey || didMouse || didGamepad;
			
			if (loaded)
			{
				if (didInput)
				{
					SoundManager.PlaySound("pluck",0.7f);
					SceneManager.Start(new SceneMenu());
				}
			}
		}
		
        public void Render(GameTime gameTime)
        {
			float logoAlpha = Math.Min((float)timer,1);
			float menuAlpha = 0f;
			if (loaded)
				menuAlpha = Math.Min((float)(timer - cutoff),1);
			
			DisplayManager.SpriteBatch.Draw(logo, Vector2.Zero, new Color(logoAlpha,logoAlpha,logoAlpha,logoAlpha));
			if (timer > 1)
			{
				string path = "";
				float progress = 1;
				
				if (!loaded && ResourceManager.LoadNextContent( out path, out progress))
				{
					loaded = true;
					EntityCatalog.Initialize();
					// Clamping to cutoff restarts the menu fade from zero when loading finishes
					// late; if loading finishes early, the timer simply runs on to cutoff.
					if (timer > cutoff)
						timer = cutoff;
					SoundManager.PlayMusic("title",1,true);
				}
				
				// After loading, progress keeps its initial 1, so the bar stays full.
				DisplayManager.SpriteBatch.Draw(pixel, new Rectangle(1,DisplayManager.GameHeight - 5, (int)((DisplayManager.GameWidth-2) * progress),4), Color.Black); //Blacked out progress bar.
			}
			
			
			DisplayManager.SpriteBatch.Draw(menu, Vector2.Zero, new Color(menuAlpha,menuAlpha,menuAlpha,menuAlpha));
			
			var t = (timer - cutoff - 1);
			if (loaded && timer > cutoff + 1)
			{
				DisplayManager.SpriteBatch.Draw(pixel, new Rectangle(0,DisplayManager.GameHeight - 20, DisplayManager.GameWidth, 20), new Color(0.5f,0.5f,0.5f,0.5f));
				
				// Offset runs between 0 and -10 pixels (0 at t=0 and -10 at t=π), so the prompt
				// bobs upward from its rest position.
				var offset = (float)Math.Cos(t)*5f - 5f;
				DisplayManager.SpriteBatch.Draw(anykey, DisplayManager.ToPixel(0, offset), Color.White);
			}
		}
		
		/// <summary>
		/// Reports either a press or a release, since any change from the last state counts, and
		/// updates the stored state.
		/// </summary>
		public bool KeyInputChanged()
		{
			var isHeld = KeyAnyDown();
			if (isHeld != keyWasHeld)
			{
				keyWasHeld = isHeld;
				return true;
			}
			return false;
		}
		public bool KeyAnyDown()
		{
			var keyState = Keyboard.GetState();
			return keyState.GetPressedKeys().Length != 0;
		}
		
		public bool MouseInputChanged()
		{
			var isHeld = MouseAnyDown();
			if (isHeld != mouseWasHeld)
			{
				mouseWasHeld = isHeld;
				return true;
			}
			return false;
		}
		public bool MouseAnyDown()
		{
			var mouseState = Mouse.GetState();
			if (mouseState.LeftButton == ButtonState.Pressed ||
				mouseState.RightButton == ButtonState.Pressed ||
				mouseState.MiddleButton == ButtonState.Pressed ||
				mouseState.XButton1 == ButtonState.Pressed ||
				mouseState.XButton2 == ButtonState.Pressed
				) 
				return true;
			return false;
		}
		
		public bool GamepadInputChanged()
		{
			var isHeld = GamepadAnyDown(true);
			if (isHeld != gamepadWasHeld)
			{
				gamepadWasHeld = isHeld;
				return true;
			}
			return false;
		}
		public bool GamepadAnyDown(bool ignoreThumbsticks)
		{
			var gamepadState = GamePad.GetState(PlayerIndex.One); //Only looking at player one's gamestate.
			
			foreach (Buttons button in Enum.GetValues(typeof(Buttons)))
			{
				if (ignoreThumbsticks)
				{
					// Thumbstick directions are skipped so that moving a stick doesn't count as a
					// press.
					if (button == Buttons.LeftThumbstickUp) continue;
					if (button == Buttons.LeftThumbstickDown) continue;
					if (button == Buttons.LeftThumbstickLeft) continue;
					if (button == Buttons.LeftThumbstickRight) continue;
					
					if (button == Buttons.RightThumbstickUp) continue;
					if (button == Buttons.RightThumbstickDown) continue;
					if (button == Buttons.RightThumbstickLeft) continue;
					if (button == Buttons.RightThumbstickRight) continue;
				}
				
				if (gamepadState.IsButtonDown(button))
					return true;
			}
			
			return false;
		}
    }
}
