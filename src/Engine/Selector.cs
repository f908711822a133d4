/*
 * Tracks one highlighted entry in a list of menu items and reacts to menu input. Add, Select,
 * Unselect and each move call UpdateGraphics, which shows each item's focused actor only at the
 * selected index and its unfocused actor elsewhere. Update is meant to run every frame: it moves
 * the index, fires the optional tick callback after each move, and runs the selected item's
 * confirm, left or right action. An index of -1 means nothing is highlighted.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using static Engine.Input.InputManager;
using static Engine.Input.GameCommand;

namespace Engine
{
    public class Selector
    {
        /// <summary>
        /// Holds -1 when nothing is highlighted. It starts at 0, so the first item added shows as
        /// focused.
        /// </summary>
        private int selected;

        /// <summary>
        /// Optional callback that runs after each move of the highlight.
        /// </summary>
        private Action tickAction;

        private List<SelectorItem> items = new List<SelectorItem>();

        public Selector() {}

        public Selector(Action tickAction)
        {
            this.tickAction = tickAction;
        }

        public void Add(Actor focusedGraphic, Actor unfocusedGraphic, Action action, Action leftAction = null, Action rightAction = null)
        {
            items.Add(new SelectorItem(focusedGraphic, unfocusedGraphic, action, leftAction, rightAction));
            // Refreshing here makes a new item show the right actor at once.
            UpdateGraphics();
        }

        public void Unselect()
        {
            selected = -1;
            UpdateGraphics();
        }

        public void Select(int i)
        {
            // Only the top end is clamped: Select(5) on three items highlights index 2.
            selected = Math.Min(i, items.Count - 1);
            UpdateGraphics();
        }

        /// <summary>
        /// The else-if chain handles at most one command per call, with down checked first. Moves
        /// stop at the list ends and don't wrap.
        /// </summary>
        public void Update()
        {
            if (Ticked(MenuDown))
            {
                // From the unselected state, down jumps to the last item and up jumps to the
                // first.
                if (selected == -1)
                {
                    selected = items.Count - 1;
                    UpdateGraphics();
                    tickAction?.Invoke();
                }
                else if (selected < items.Count - 1)
                {
                    selected++;
                    UpdateGraphics();
                    tickAction?.Invoke();
                }
            }
            else if (Ticked(MenuUp))
            {
                if (selected == -1)
                {
                    selected = 0;
                    UpdateGraphics();
                    tickAction?.Invoke();
                }
                else if (selected > 0)
                {
                    selected--;
                    UpdateGraphics();
                    tickAction?.Invoke();
                }
            }
            else if (JustPressed(MenuConfirm))
            {
                // Confirm uses JustPressed, while moves and left/right use Ticked.
                if (selected != -1)
                    items[selected].Action?.Invoke();
            }
            else if (Ticked(MenuLeft))
            {
                if(selected != -1)
                    items[selected].LeftAction?.Invoke();
            }
            else if (Ticked(MenuRight))
            {
                if (selected != -1)
                    items[selected].RightAction?.Invoke();
            }
        }

        private void UpdateGraphics()
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (i == selected)
                {
                    if (items[i].FocusedGraphic != null )
                        items[i].FocusedGraphic.Visible = true;
                    if (items[i].UnfocusedGraphic != null)
                        items[i].UnfocusedGraphic.Visible = false;
                }
                else
                {
                    if (items[i].FocusedGraphic != null)
                        items[i].FocusedGraphic.Visible = false;
                    if (items[i].UnfocusedGraphic != null)
                        items[i].UnfocusedGraphic.Visible = true;
                }
            }
        }

        /// <summary>
        /// Hides every actor but keeps the index, so the next UpdateGraphics call brings the
        /// focused and unfocused actors back.
        /// </summary>
        public void Hide()
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].UnfocusedGraphic != null)
                    items[i].UnfocusedGraphic.Visible = false;
                if (items[i].FocusedGraphic != null)
                    items[i].FocusedGraphic.Visible = false;
            }
        }

        /// <summary>
        /// When nothing is selected this returns the first item, so the list must not be empty.
        /// </summary>
        public SelectorItem CurrentItem()
        {
            if(selected < 0)
                return items[0];
            return items[selected];
        }

        /// <summary>
        /// Returns 0 in the unselected state, in line with CurrentItem.
        /// </summary>
        public int CurrentIndex()
        {
            if (selected < 0)
                return 0;
            return selected;
        }
    }
}
