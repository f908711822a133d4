using Microsoft.Xna.Framework;
using Engine;
using System.Collections.Generic;

namespace TileGame.Objects
{
	/// <summary> The catalog of game entities. Also generates their metadata on initialize. </summary>
	public static class EntityCatalog
	{
		/// <summary>
		/// Template entities; Initialize must run after content loads before any of these are used.
		/// </summary>
		public static Entity MenuHeart { get; set; }
		public static Entity Player { get; set; }
		public static Entity Fuyu { get; set; }
		public static Entity Cirno { get; set; }
		public static Entity Letty { get; set; }
		
		public static Entity PuzzleBlock { get; set; }
		public static Entity HeartBlock { get; set; }
		public static Entity IceBlock { get; set; }
		
		public static Entity Tree { get; set; }
		public static Entity Tree2 { get; set; }
		public static Entity Tree3 { get; set; }
		public static Entity GiantTree { get; set; }
		public static Entity Trap { get; set; }
		
		public static Entity Gate { get; set; }
		public static Entity Barrier { get; set; }
		public static Entity Lamp { get; set; }
		public static Entity Lamp2 { get; set; }
		
		public static Entity Icicle { get; set; }
		public static Entity IceRock { get; set; }
		public static Entity IceShadow { get; set; }
		public static Entity Fan { get; set; }
		public static Entity Flare { get; set; }
		
		private static List<EntityType> entityTypes;
		private static Dictionary<string, EntityType> entityTypesByName;
		private static Dictionary<int, EntityType> entityTypesByID;
		
		public static List<EntityType> EntityTypes
		{
			get { return entityTypes; }
			set { entityTypes = value; }
		}
		
		/// <summary> Creates the basic entities. Called once the game content has been loaded. </summary>
		public static void Initialize()
		{
			MenuHeart = new Entity(new Actor().SetTexture("buttonhover"));
			
			Player = new Entity(new Actor().SetSprite("kokoro", null).SetLayer(0));
			Player.Collision = true;
			Player.Label = "player";
			
			Fuyu = new Entity(new Actor().SetSprite("fuyu","stand_left").SetLayer(0));
			Cirno = new Entity(new Actor().SetSprite("cirno","stand_down").SetLayer(0));
			Letty = new Entity(new Actor().SetSprite("letty","stand_down").SetLayer(0));
			
			
			// Layer -1 draws below layer-0 objects; traps and shadows sit lower still at -2, the
			// falling ice rock above at 2.
			PuzzleBlock = new Entity(new Actor().SetSprite("environment","puzzleblock").SetLayer(-1)); //Push block.
			PuzzleBlock.Collision = true;
			PuzzleBlock.Solid = true;
			PuzzleBlock.Movable = true;
			PuzzleBlock.Label = "pushblock";

			HeartBlock = new Entity(new Actor().SetSprite("environment","heartblock").SetLayer(-1)); //Movable block.
			HeartBlock.Collision = true;
			HeartBlock.Solid = true;
			HeartBlock.Movable = true;
			// Both blocks share the "pushblock" label, so label checks treat them alike.
			HeartBlock.Label = "pushblock";
			
			IceBlock = new Entity(new Actor().SetSprite("environment","iceblock").SetLayer(0));
			IceBlock.Solid = true;
			IceBlock.Label = "iceblock";
			
			Tree = new Entity(new Actor().SetSprite("environment","tree").SetLayer(0));
			Tree2 = new Entity(new Actor().SetSprite("environment","tree2").SetLayer(0));
			Tree3 = new Entity(new Actor().SetSprite("environment","tree3").SetLayer(0));
			GiantTree = new Entity(new Actor().SetSprite("environment","gianttree").SetLayer(0));
			
			Trap = new Entity(new Actor().SetSprite("environment","trap").SetLayer(-2));
			
			// Gate and barrier keep the actor's default layer.
			Gate = new Entity(new Actor().SetSprite("environment","gate"));
			Barrier = new Entity(new Actor().SetSprite("environment","barrier"));
			
			Lamp = new Entity(new Actor().SetSprite("environment","lamp").SetLayer(0));
			Lamp.Label = "lamp";
			
			Lamp2 = new Entity(new Actor().SetSprite("environment","lamp2").SetLayer(0));
			
			// Projectile entities get labels but no ID, so the editor cannot place them.
			Icicle = new Entity(new Actor().SetSprite("projectiles", "diamond1").SetLayer(0));
			Icicle.Label = "icicle";
			
			IceRock = new Entity(new Actor().SetSprite("projectiles","icerock").SetLayer(2)); //Ice block projectile.
			IceRock.Label = "icerock";
			
			IceShadow = new Entity(new Actor().SetSprite("projectiles","iceshadow").SetLayer(-2));
			IceShadow.Label = "iceshadow";
			IceShadow.Depth = 10;
			
			Fan = new Entity(new Actor().SetSprite("projectiles","fan").SetLayer(0));
			Fan.Label = "fan";
			
			Flare = new Entity(new Actor().SetSprite("projectiles","flare").SetLayer(0));
			Flare.Label = "flare";
			
			entityTypes = new List<EntityType>();
			entityTypesByID = new Dictionary<int, EntityType>();
			entityTypesByName= new Dictionary<string, EntityType>();
			
			// ID 0 has no entity; GetByID(0) returns null.
			AddEntityType("nothing", 0, null); //Used by the editor.
			
			//The characters. Might as well keep these at or near the start of the list.
			AddEntityType("player", 1, Player);
			AddEntityType("fuyu", 7, Fuyu);
			AddEntityType("cirno", 8, Cirno);
			AddEntityType("letty", 9, Letty);
			
			AddEntityType("gianttree", 14, GiantTree);
			
			AddEntityType("tree", 4, Tree);
			AddEntityType("tree2", 10, Tree2);
			AddEntityType("tree3", 11, Tree3);
			
			AddEntityType("puzzle block", 2, PuzzleBlock);
			AddEntityType("heart block", 3, HeartBlock);
			AddEntityType("ice block", 18, IceBlock);
			
			AddEntityType("lamp", 15, Lamp);
			AddEntityType("lamp2", 19, Lamp2);
			
			AddEntityType("trap", 12, Trap);
			
			AddEntityType("gate", 13, Gate);
			AddEntityType("barrier", 17, Barrier);
		}
		
		/// <summary> Adds an entity type to the lists and dictionaries. </summary>
		private static void AddEntityType(string name, int id, Entity entity)
		{
			EntityType entityInfo = new EntityType();
			entityInfo.Name = name;
			entityInfo.ID = id;
			entityInfo.Entity = entity;
			entityTypes.Add(entityInfo);
			
			// A repeated ID or name throws, so each must be unique.
			entityTypesByID.Add(id, entityInfo);
			entityTypesByName.Add(name, entityInfo);
		}
		
		/// <summary> Gets the numeric ID of an entity type by name. Used by the level editor. </summary>
		public static int GetID(string name)
		{
			// Throws KeyNotFoundException for an unknown name.
			return entityTypesByName[name].ID;
		}
		
		/// <summary> Gets an entity type object by numeric ID. Used by the level editor. </summary>
		public static Entity GetByID(int id)
		{
			// Throws KeyNotFoundException for an unknown ID; use TryGetByID to check first.
			return entityTypesByID[id].Entity;
		}
		
		/// <summary> Checks whether an entity type exists for a numeric ID. </summary>
		public static bool TryGetByID(int id)
		{
			EntityType value;
			return entityTypesByID.TryGetValue(id, out value);
		}
		
		/// <summary> Gets an entity type object by numeric ID, if it exists. </summary>
		public static bool TryGetByID(int id, out EntityType value)
		{
			return entityTypesByID.TryGetValue(id, out value);
		}
	}
}
