using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine
{
	/// <summary> A scene is some kind of visual display in the game - anything that takes up the screen. Level, battle scene, ending cutscene, main menu, etc. </summary>
	public interface IScene
	{
		void Start();
		void Show();
		void Stop();
		void Hide();
		
		void Update(GameTime gameTime);
		void Render(GameTime gameTime);
	}
}
