using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Engine.Input
{
    /// <summary>
    /// This is our enumerator for gamepad inputs.
    /// </summary>
    public enum GamepadInput
    {
        /// <summary>
        /// [Gamepad A] Interact button - somewhat universal.
        /// </summary>
        A = 1 << 12,
        /// <summary>
        /// [Gamepad B] Cancel or back - somewhat universal.
        /// </summary>
        B = 1 << 13,
        /// <summary>
        /// [Gamepad X] Archive button in Celeste, which might map fine.
        /// </summary>
        X = 1 << 14,
        /// <summary>
        /// [Gamepad Y] Reject button in Celeste, which might map fine.
        /// </summary>
        Y = 1 << 15,
        /// <summary>
        /// [Gamepad LB] Prev tab button.
        /// </summary>
        LB = 1 << 8,
        /// <summary>
        /// [Gamepad RB] Next tab button.
        /// </summary>
        RB = 1 << 9,
        /// <summary>
        /// [Gamepad LT] Heart button.
        /// </summary>
        LT = 1 << 23,
        /// <summary>
        /// [Gamepad RT] Notes button.
        /// </summary>
        RT = 1 << 22,
        /// <summary>
        /// [Gamepad Start]
        /// </summary>
        Start = 1 << 4,
        /// <summary>
        /// [Gamepad Back]
        /// </summary>
        Back = 1 << 5,
        /// <summary>
        /// [Gamepad Big] The big main button in the middle.
        /// </summary>
        Big = 1 << 11,
        /// <summary>
        /// [Gamepad Up]
        /// </summary>
        Up = 1 << 0,
        /// <summary>
        /// [Gamepad Down]
        /// </summary>
        Down = 1 << 1,
        /// <summary>
        /// [Gamepad Left]
        /// </summary>
        Left = 1 << 2,
        /// <summary>
        /// [Gamepad Right]
        /// </summary>
        Right = 1 << 3,
        /// <summary>
        /// [Gamepad LStick] Left-thumbstick button.
        /// </summary>
        LStick = 1 << 6,
        /// <summary>
        /// [Gamepad RStick] Right-thumbstick button.
        /// </summary>
        RStick = 1 << 7,
        /// <summary>
        /// [Gamepad LUp]
        /// </summary>
        LUp = 1 << 28,
        /// <summary>
        /// [Gamepad LDown]
        /// </summary>
        LDown = 1 << 29,
        /// <summary>
        /// [Gamepad LLeft]
        /// </summary>
        LLeft = 1 << 21,
        /// <summary>
        /// [Gamepad LRight]
        /// </summary>
        LRight = 1 << 30,
        /// <summary>
        /// [Gamepad RUp]
        /// </summary>
        RUp = 1 << 24,
        /// <summary>
        /// [Gamepad RDown]
        /// </summary>
        RDown = 1 << 25,
        /// <summary>
        /// [Gamepad RLeft]
        /// </summary>
        RLeft = 1 << 27,
        /// <summary>
        /// [Gamepad RRight]
        /// </summary>
        RRight = 1 << 26,
    }

    /// <summary>
    /// This is our enumerator for mouse inputs.
    /// </summary>
    public enum MouseInput
    {
        /// <summary>
        /// [Mouse Up] Up mouse input.
        /// </summary>
        Up = 0,
        /// <summary>
        /// [Mouse Down] Down mouse input.
        /// </summary>
        Down = 1,
        /// <summary>
        /// [Mouse Left] Left mouse input.
        /// </summary>
        Left = 2,
        /// <summary>
        /// [Mouse Right] Right mouse input.
        /// </summary>
        Right = 3,
        /// <summary>
        /// [Mouse 1] Left mouse button input.
        /// </summary>
        LButton = 4,
        /// <summary>
        /// [Mouse 3] Middle mouse button input.
        /// </summary>
        MButton = 5,
        /// <summary>
        /// [Mouse 2] Right mouse button input.
        /// </summary>
        RButton = 6,
        /// <summary>
        /// [Mouse 4] Extra mouse button input #1.
        /// </summary>
        X1Button = 7,
        /// <summary>
        /// [Mouse 5] Extra mouse button input #2.
        /// </summary>
        X2Button = 8,
        /// <summary>
        /// [Scroll Up] Scroll up input.
        /// </summary>
        ScrollUp = 9,
        /// <summary>
        /// [Scroll Down] Scroll down input.
        /// </summary>
        ScrollDown = 10
    }

    /// <summary>
    /// This is our enumberator for our universal input type.
    /// </summary>
    public enum UniversalInputType
    {
        /// <summary>
        /// Keyboard input.
        /// </summary>
        Keyboard,
        /// <summary>
        /// Mouse input.
        /// </summary>
        Mouse,
        /// <summary>
        /// Gamepad input.
        /// </summary>
        Gamepad
    }
}
