namespace Engine
{
	/// <summary> Alignment of an actor relative to its own position. </summary>
	public enum Align
	{
		TopLeft, TopCenter, TopRight, CenterLeft, Center, CenterRight, BottomLeft, BottomCenter, BottomRight
	}
}
