using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Engine.Input
{
    /// <summary>
    /// One or more keyboard keys, mouse inputs and gamepad buttons that count as pressed while all
    /// of them are down. Its text form, Value, joins the inputs with '+', each written as type and
    /// name: "Keyboard.LeftControl+Keyboard.S", "Mouse.LButton", "Gamepad.A".
    /// </summary>
    public class UniversalInputCombo
    {
        private List<Tuple<UniversalInputType, int>> inputs = new List<Tuple<UniversalInputType, int>>();
        /// <summary>
        /// Mouse movement and the wheel are changes, measured from what was seen last time.
        /// </summary>
        private MouseState lastMouse;

        public UniversalInputCombo()
        {
        }

        public UniversalInputCombo(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Setting it parses the text form; an unknown type or name throws.
        /// </summary>
        public string Value
        {
            get
            {
                return string.Join("+", inputs.Select(input => input.Item1 + "." + InputName(input.Item1, input.Item2)));
            }
            set
            {
                inputs = new List<Tuple<UniversalInputType, int>>();
                foreach (string part in value.Split('+'))
                {
                    string[] typeAndName = part.Split('.');
                    UniversalInputType type = (UniversalInputType)Enum.Parse(typeof(UniversalInputType), typeAndName[0]);
                    inputs.Add(new Tuple<UniversalInputType, int>(type, (int)Enum.Parse(InputEnum(type), typeAndName[1])));
                }
                Reset();
            }
        }

        /// <summary>
        /// Two combos conflict when they are made of the same inputs, in any order.
        /// </summary>
        public bool Conflict(UniversalInputCombo other)
        {
            return inputs.Count == other.inputs.Count && inputs.All(other.inputs.Contains);
        }

        /// <summary>
        /// Takes the mouse as it is now, so movement and the wheel count from here.
        /// </summary>
        public void Reset()
        {
            lastMouse = Mouse.GetState();
        }

        public bool GetPressedState()
        {
            KeyboardState keyboard = Keyboard.GetState();
            MouseState mouse = Mouse.GetState();
            GamePadState gamePad = GamePad.GetState(PlayerIndex.One);
            bool pressed = inputs.Count > 0;
            foreach (Tuple<UniversalInputType, int> input in inputs)
            {
                if (input.Item1 == UniversalInputType.Keyboard)
                    pressed &= keyboard.IsKeyDown((Keys)input.Item2);
                else if (input.Item1 == UniversalInputType.Gamepad)
                    pressed &= gamePad.IsButtonDown((Buttons)input.Item2);
                else
                    pressed &= MouseDown((MouseInput)input.Item2, mouse);
            }
            lastMouse = mouse;
            return pressed;
        }

        private bool MouseDown(MouseInput input, MouseState mouse)
        {
            switch (input)
            {
                case MouseInput.Up: return mouse.Y < lastMouse.Y;
                case MouseInput.Down: return mouse.Y > lastMouse.Y;
                case MouseInput.Left: return mouse.X < lastMouse.X;
                case MouseInput.Right: return mouse.X > lastMouse.X;
                case MouseInput.LButton: return mouse.LeftButton == ButtonState.Pressed;
                case MouseInput.MButton: return mouse.MiddleButton == ButtonState.Pressed;
                case MouseInput.RButton: return mouse.RightButton == ButtonState.Pressed;
                case MouseInput.X1Button: return mouse.XButton1 == ButtonState.Pressed;
                case MouseInput.X2Button: return mouse.XButton2 == ButtonState.Pressed;
                case MouseInput.ScrollUp: return mouse.ScrollWheelValue > lastMouse.ScrollWheelValue;
                default: return mouse.ScrollWheelValue < lastMouse.ScrollWheelValue;
            }
        }

        private static Type InputEnum(UniversalInputType type)
        {
            if (type == UniversalInputType.Keyboard) return typeof(Keys);
            if (type == UniversalInputType.Mouse) return typeof(MouseInput);
            return typeof(GamepadInput);
        }

        private static string InputName(UniversalInputType type, int input)
        {
            return Enum.GetName(InputEnum(type), input);
        }
    }
}
