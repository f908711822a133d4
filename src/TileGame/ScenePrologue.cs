/*
 * Shows three story cards that the player pages through before the first level, with a pause menu
 * and an optional controls prompt layered on top. pauseMode decides who gets input: -1 routes it
 * to the controls prompt, 1 to the pause menu, and 0 to card paging. Paging past the third card
 * starts SceneLevel.
 */
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using Engine;
using Engine.Input;

using TileGame.Objects;

namespace TileGame
{
	public class ScenePrologue : Scene, IScene
	{
		private int pauseMode;
		private ConfirmBox pauseMenu;
		private ConfirmBox bindMenu;
		
		public void Start()
		{
			SoundManager.StopMusic();
			
			pauseMenu = new ConfirmBox(this)
				.AddOption("Resume", Unpause)
				.AddOption("Options", ShowOptions)
				.AddOption("Leave to Main Menu", MainMenu);
			bindMenu = new ConfirmBox(this)
				.AddMessage("Configure controls?")
				.AddOption("Yes", StartControlConfig)
				.AddOption("No", CloseBoxes);
			
			// While controls haven't been configured, the prompt appears before any card paging.
			if (InputManager.AskSetControls)
			{
				pauseMode = -1;
			}
		}
		
		public void Stop()
		{
			SoundManager.StopSound("wind1");
		}
		
		public void Show()
		{
			// Runs on return from a popup such as the key setup; the prompt closes only once
			// AskSetControls has been cleared.
			if (pauseMode == -1 && !InputManager.AskSetControls)
			{
				pauseMode = 0;
			}
		}
		
		public void Hide()
		{}
		
		private int step;
				
		public void Update(GameTime gameTime)
		{
			if (pauseMode == -1)
			{
				bindMenu.Update();
				return;
			}
			if (pauseMode == 1)
			{
				// Pause and cancel both close the menu before the menu itself sees the press.
				if (InputManager.JustPressed(GameCommand.Pause) || InputManager.JustPressed(GameCommand.MenuCancel))
				{
					Unpause();
					return;
				}
				
				pauseMenu.Update();
				return;
			}
			
			if (InputManager.JustPressed(GameCommand.Pause))
			{
				SoundManager.PlaySound("select");
				pauseMode = 1;
				pauseMenu.Reset();
				return;
			}
			
			// Skip is checked with Held, so holding it advances one card per frame and reaches
			// SceneLevel within three frames.
			if (InputManager.JustPressed(GameCommand.MenuConfirm) || InputManager.JustPressed(GameCommand.MenuRight) || InputManager.Held(GameCommand.Skip))
			{
				step += 1;
				if (step >= 3) //We're done.
				{
					SceneManager.Start(new SceneLevel());
					return;
				}
				SoundManager.PlaySound("Throw2");
			}
			if (InputManager.JustPressed(GameCommand.MenuCancel) || InputManager.JustPressed(GameCommand.MenuLeft))
			{
				if (step > 0)
				{
					SoundManager.PlaySound("Throw2");
					step-=1;
				}
			}
        }
        
        public void Render(GameTime gameTime)
        {
			// The clear color matches ConfirmBox's focused text color.
			DisplayManager.Game.GraphicsDevice.Clear(new Color(84,107,116));
			if (step == 0) DisplayManager.DrawTexture(ResourceManager.Textures.Get("card1"),0,0);
			if (step == 1) DisplayManager.DrawTexture(ResourceManager.Textures.Get("card2"),0,0);
			if (step == 2) DisplayManager.DrawTexture(ResourceManager.Textures.Get("card3"),0,0);
			
			SortActors();
			RenderActors(gameTime);
			
			if (pauseMode == 1)
			{
				pauseMenu.Render(gameTime);
			}
			
			if (pauseMode == -1)
			{
				bindMenu.Render(gameTime);
			}
        }
        
        public void ChangeSelection()
        {
            SoundManager.PlaySound("tap2");
        }
		
		private void Unpause()
		{
			SoundManager.PlaySound("Throw2");
			pauseMode = 0;
		}
		private void ShowOptions()
		{
			SoundManager.PlaySound("select");
			SceneManager.Popup(new SceneConfig());
		}
		private void MainMenu()
		{
			SoundManager.PlaySound("select");
			SceneManager.Start(new SceneMenu());
		}
        
		public void StartControlConfig()
		{
			SoundManager.PlaySound("select");
			SceneManager.Popup(new SceneConfigKeys());
		}
		
		public void CloseBoxes()
		{
			SoundManager.PlaySound("Throw2");
			// Clearing and saving the flag keeps later Starts from opening the prompt again.
			InputManager.AskSetControls = false;
			InputManager.SaveConfig();
			pauseMode = 0;
		}
	}
}
