/*
 * Abstract commands that input is mapped to, for movement, actions, menus, editing and text.
 */
namespace Engine.Input
{
    public enum GameCommand
    {
		Up, Down, Left, Right,
		Action1, Action2, Action3, Skip,
		MenuUp, MenuDown, MenuLeft, MenuRight, MenuConfirm, MenuCancel,
		Save, Load, New, Edit, Play, Tab, Pause, SafeBack,
		TextLeft, TextRight,
    }
}
