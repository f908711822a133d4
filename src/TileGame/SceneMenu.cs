/*
 * Runs the title menu by building a Selector of sprite buttons plus a clickable title heart, then
 * either forwarding input to it or playing a start transition. Choosing Start sets fadeOut, after
 * which Update fades the music over 1.2 seconds while Render wipes the first prologue card in from
 * the right. When the fade ends, ScenePrologue takes over. Other entries open popups or exit the
 * game.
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
using Engine.Input;
using TileGame.Objects;

namespace TileGame
{
	public class SceneMenu : Scene, IScene 
    {
		/// <summary>
		/// Negative means no transition; from zero it counts the seconds since Start was chosen.
		/// </summary>
		private float fadeOut = -1;
		
        private Selector menu;
        
        public void Start()
        {
			SoundManager.PlayMusic("title",1,true);
            menu = new Selector(ChangeSelection);

			//Main Title
			int menuX = 263;
			int menuY = 104;
			
			Actor title = EntityCatalog.MenuHeart.Actor.Clone()
				.SetPosition(161, 30)
				.SetScene(this)
				.SetAbsolute(true);
			this.ActorList.Add(title);
			// The title is entry 0, with no unfocused actor, and opens the editor when confirmed.
			menu.Add(title, null,StartEditor,null,null);
			
			//Options
			menu.Add(
			NewActor().SetSprite("menu-sm", "start-on").SetAbsolute(true).SetPosition(menuX, menuY),
			NewActor().SetSprite("menu-sm", "start-off").SetAbsolute(true).SetPosition(menuX, menuY),
			StartLevel,null,null);
			menuY += 18;
			menu.Add(
			NewActor().SetSprite("menu-sm", "options-on").SetAbsolute(true).SetPosition(menuX, menuY),
			NewActor().SetSprite("menu-sm", "options-off").SetAbsolute(true).SetPosition(menuX, menuY),
			StartOptions,null,null);
			menuY += 18;
			menu.Add(
			NewActor().SetSprite("menu-sm", "credits-on").SetAbsolute(true).SetPosition(menuX, menuY),
			NewActor().SetSprite("menu-sm", "credits-off").SetAbsolute(true).SetPosition(menuX, menuY),
			StartCredits,null,null);
			menuY += 18;
			menu.Add(
			NewActor().SetSprite("menu-sm", "quit-on").SetAbsolute(true).SetPosition(menuX, menuY),
			NewActor().SetSprite("menu-sm", "quit-off").SetAbsolute(true).SetPosition(menuX, menuY),
			ExitGame,null,null);

            // Starts on the Start button (entry 1) rather than the title heart.
            menu.Select(1);
        }
        
        public void Stop()
        {}
        
        public void Show()
        {
			SoundManager.PlayMusic("title",1,true);
        }
        
        public void Hide()
        {}
        
		public void Update(GameTime gameTime)
		{
			if (fadeOut >= 0)
			{
				fadeOut += (float)gameTime.ElapsedGameTime.TotalSeconds;
				// Example: after 0.5 seconds the volume is 0.5, and it reaches 0 at one second.
				MediaPlayer.Volume = 1 - fadeOut;
				if (fadeOut >= 1.2f)
				{
					SoundManager.StopMusic();
					// Volume is restored so the next music plays at full level.
					MediaPlayer.Volume = 1;
					SceneManager.Start(new ScenePrologue());
				}
			}
			else
			{
				menu.Update();
				
				if (InputManager.JustPressed(GameCommand.MenuCancel))
				{
					SoundManager.PlaySound("tap2");
					// Requests entry 100, far past the five entries added in Start; what an
					// out-of-range index does is up to Selector.
					menu.Select(100);
				}
			}
		}
		
        public void Render(GameTime gameTime)
        {
			DisplayManager.DrawTexture(ResourceManager.Textures.Get("menu0"),0,0);
			
            // Menu actors stay hidden for the whole transition.
            if (fadeOut < 0)
            {
				SortActors();
				RenderActors(gameTime);
			}
			
			if (fadeOut >= 0)
			{
				float alpha = Math.Min(fadeOut,1);
				
				// Offset shrinks from the full width to 0, so card1 is revealed from the right
				// edge. With a width of 320 and alpha 0.25, offset is 240, and only the card's
				// rightmost 80 pixels are drawn, in place.
				var offset = (int)(DisplayManager.GameWidth * (1-alpha));
				DisplayManager.SpriteBatch.Draw(ResourceManager.Textures.Get("card1"), DisplayManager.ToPixel(offset, 0), new Rectangle(offset, 0, DisplayManager.GameWidth - offset, DisplayManager.GameHeight), Color.White);
			}
		}
		
        public void ChangeSelection()
        {
            SoundManager.PlaySound("tap2");
        }
        
        public void StartLevel()
        {
			// Leaving -1 switches Update from menu input to the transition on the next frame.
			fadeOut = 0;
			SoundManager.PlaySound("select");
        }
        
        public void StartEditor()
        {
			SoundManager.PlaySound("select");
            SceneManager.Popup(new SceneEditor());
        }
        
        public void StartOptions()
		{
			SoundManager.PlaySound("select");
            SceneManager.Popup(new SceneConfig());
        }
        
        public void StartCredits()
        {
			SoundManager.PlaySound("select");
            SceneManager.Popup(new SceneEpilogue(null));
        }
        
        public void ExitGame()
        {
            ResourceManager.Game.Exit();
        }

        public SceneMenu()
        {}
    }
}
