/*
 * Builds a small centered dialog of stacked text rows over a talk box and lets a Selector move
 * between its options. Messages and options are added in call order, each row 13 pixels below the
 * last, so callers chain AddMessage and AddOption before using the box. Update forwards input to
 * the selector, and Render draws every visible actor in insertion order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Engine;
using Engine.Input;

namespace TileGame.Objects
{
	/// <summary>Creates a selector of simple options. Used primarily for yes/no confirmation windows.</summary>
	public class ConfirmBox
	{
		private List<Actor> actorList;
		private Selector selector;
		
		private Actor text;
		private Color focusColor;
		private Color unfocusColor;
		
		private int menuX;
		private int menuY;

		public ConfirmBox( Scene scene)
		{
			actorList = new List<Actor >();
			
			menuX = DisplayManager.CenterX;
			// Rows start 22 pixels above screen center, and the talk box top sits 13 pixels above
			// the first row.
			menuY = DisplayManager.CenterY - 22;
			
			Actor talkBox = new Actor(scene).SetTexture("talk_box").SetAbsolute(true);
			talkBox.SetPosition(menuX, menuY - 13).SetAlignment(Align.TopCenter);
			actorList.Add(talkBox);
			
			text = new Actor(scene).SetFont("pcsenior").SetAbsolute(true).SetAlignment(Align.Center);
			focusColor = new Color(84, 107, 116);
			unfocusColor = new Color(189, 214, 216);
			
			selector = new Selector(ChangeSelection);
		}
		
		public ConfirmBox AddMessage(string message)
		{
			actorList.Add(text.Clone().SetText(message).SetPosition(menuX, menuY).SetColor(Color.Black));
			menuY += 13;
			return this;
		}
		
		public ConfirmBox AddOption(string message, System.Action action)
		{
			// Index of the focused label; the unfocused label follows at focusedIndex+1.
			var focusedIndex = actorList.Count;
			// This local shadows the text field, so the template actor is reached as this.text
			// below.
			string text;
			if (message == "")
				text = ""; //Save space.
			else
				text = "> " + message + " <";
			actorList.Add(this.text.Clone().SetText(text).SetPosition(menuX, menuY).SetColor(focusColor));
			actorList.Add(this.text.Clone().SetText(message).SetPosition(menuX, menuY).SetColor(unfocusColor));
			// Only options reach the selector, so Reset(0) picks the first option even when
			// messages were added before it.
			selector.Add(actorList[focusedIndex], actorList[focusedIndex+1], action,null,null);
			
			menuY += 13;
			return this;
		}
		
		public void Reset(int n = 0)
		{
			selector.Select(n);
		}
		
		public void Update()
		{
			selector.Update();
		}
        
		public void Render(GameTime gameTime)
		{
			for (int i = 0; i < actorList.Count; i += 1)
			{
				Actor actor = actorList[i];
				if (actor.Visible)
					actor.Render(gameTime);
			}
		}
		
		private void ChangeSelection()
		{
			SoundManager.PlaySound("tap2");
		}
	}
}
