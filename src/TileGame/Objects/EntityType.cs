using Engine;

namespace TileGame.Objects
{
	/// <summary> Backend info on an entity type. Mainly used for the level editor. </summary>
	public class EntityType
	{
		public string Name { get; set; }
		public int ID { get; set; }
		public Entity Entity { get; set; }
	}
}
