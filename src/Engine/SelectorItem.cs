using System;

namespace Engine
{
    /// <summary>
    /// One menu entry, holding the graphics for its focused and unfocused states and the actions
    /// for select, left and right.
    /// </summary>
    public class SelectorItem
    {
        /// <summary>
        /// Action to call when element has been selected.
        /// </summary>
        public Action Action { get; set; }
        /// <summary>
        /// Action to call when the user presses left on the element.
        /// </summary>
        public Action LeftAction { get; set; }

        public Action RightAction { get; set; }

        /// <summary>
        /// Graphic to show when the element is focused.
        /// </summary>
        public Actor FocusedGraphic { get; set; }

        /// <summary>
        /// Graphic to show when the element is not in focus.
        /// </summary>
        public Actor UnfocusedGraphic { get; set; }

        /// <summary>
        /// Create a selector item
        /// </summary>
        /// <param name="focusedGraphic"></param>
        /// <param name="unfocusedGraphic"></param>
        /// <param name="action"></param>
        /// <param name="leftAction"></param>
        /// <param name="rightAction"></param>
        public SelectorItem(Actor focusedGraphic, Actor unfocusedGraphic, Action action, Action leftAction = null, Action rightAction = null)
        {
            // Left and right actions default to null, so check them before invoking.
            Action           = action;
            LeftAction       = leftAction;
            RightAction      = rightAction;

            FocusedGraphic   = focusedGraphic;
            UnfocusedGraphic = unfocusedGraphic;
        }
    }
}
