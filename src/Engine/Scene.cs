using System.Collections.Generic;
using Engine.Resource;
using Microsoft.Xna.Framework;

namespace Engine
{
    /// <summary>
    /// A base scene that actor live on
    /// </summary>
    public class Scene
    {
        /// <summary>
        /// The position of the Scene.
        /// </summary>
        public Camera Camera { get; set; } = new Camera();

        /// <summary>
        /// Centers the Camera on the Scene.
        /// </summary>
        public bool CameraCentered { get; set; } = true;

        /// <summary>
        /// The list of Scene Actors.
        /// </summary>
        public List<Actor> ActorList { get; set; } = new List<Actor>();

        /// <summary>
        /// Sets the multiplier for the animation player
        /// </summary>
        public float AnimationSpeed { get; set; } = 1;

        /// <summary>
        /// The Map the world takes place in.
        /// </summary>
        public LevelMap LevelMap { get; set; } = null;

        public int SceneCommand { get; set; } = 0;

        public Scene()
        {
        }

        #region Scene Methods

        /// <summary>
        /// Add a new actor to the scene
        /// </summary>
        /// <returns></returns>
        public Actor NewActor()
        {
            // The actor is built with this scene passed in and appended at the end, so it renders
            // last until SortActors runs again.
            Actor newActor = new Actor(this);
            ActorList.Add(newActor);
            return newActor;
        }

        /// <summary>
        /// Clones a given actor and puts it in the scene
        /// </summary>
        /// <param name="actor">The actor to clone</param>
        /// <returns>The cloned and added actor</returns>
        public Actor CloneActor(Actor actor)
        {
            // The clone is attached to this scene before it is added, and the source actor is not
            // removed from any list here.
            Actor newActor = actor.Clone();
            newActor.SetScene(this);
            ActorList.Add(newActor);
            return newActor;
        }

        /// <summary>
        /// Sorts all entities by depth.
        /// </summary>
        public void SortActors()
        {
            // Order only changes here, so call this again after adding actors or changing Layer,
            // Depth, Y or X.
            ActorList.Sort(new DepthSorter());
        }

        /// <summary>
        /// Renders all entities in a scene
        /// </summary>
        public void RenderActors(GameTime gameTime)
        {
            // Actors render in list order, so the last sort decides which is drawn first. Adding
            // or removing actors during Render would throw, since the list is being enumerated.
            foreach (Actor actor in ActorList)
            {
                actor.Render(gameTime);
            }
        }

        #endregion
    }

    /// <summary>
    /// This sorts entities by depth so they draw correctly
    /// </summary>
    public class DepthSorter : IComparer<Actor>
    {
        /// <summary>
        /// Compare two entities for draw order
        /// </summary>
        /// <param name="e1">The first entity to compare</param>
        /// <param name="e2">The second entity to compare</param>
        /// <returns>1, 0 or -1 depending on which is in front and which behind</returns>
        public int Compare(Actor e1, Actor e2)
        {
            // Keys are compared ascending: Layer, then Depth, then Y, then X, then SceneID. For
            // example, two actors on layer 0 at depth 0 with Y 10 and Y 5 put the Y 5 actor first.
            int sort = 0;

            // First sort by Layer
            sort = (e1.Layer).CompareTo( e2.Layer );
            if (sort != 0) return sort;

            // Then sort by ZAxis
            sort = (e1.Depth).CompareTo( e2.Depth );
            if (sort != 0) return sort;
            
            // Then sort by Y
            sort = (e1.Y).CompareTo( e2.Y );
            if (sort != 0) return sort;

            // Then sort by X
            sort = (e1.X).CompareTo( e2.X );
            if (sort != 0) return sort;

            // Finally if everything else fails compare SceneID, which differs between actors
            return (e1.SceneID).CompareTo( e2.SceneID );
        }
    }
}
