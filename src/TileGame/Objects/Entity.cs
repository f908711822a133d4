/*
 * Wraps an engine Actor in a game object whose position, depth and visibility live on that Actor,
 * and adds collision-aware movement, cloning and projectile motion. MoveTo breaks a move into
 * unit-length StepTo calls so that each step is checked against the scene's level map. Clone
 * copies every field but gives the copy its own Actor, optionally registered with a scene.
 * StepProjectile integrates velocity and position once per frame and reports when the projectile
 * should die.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Engine;

namespace TileGame.Objects
{
    public class Entity
    {
        public bool Collision { get; set; }
        public bool Solid { get; set; }

        public float X
        {
            get
            {
                return actor.X;
            }
            set
            {
                actor.X = value;
            }
        }

        public float Y
        {
            get
            {
                return actor.Y;
            }
            set
            {
                actor.Y = value;
            }
        }

        public float Depth
        {
            get
            {
                return actor.Depth;
            }
            set
            {
                actor.Depth = value;
            }
        }

        public bool Visible
        {
            get
            {
                return actor.Visible;
            }
            set
            {
                actor.Visible = value;
            }
        }

        public float OldX { get; set; }
        public float OldY { get; set; }

        public bool Movable { get; set; }
        public float MoveX { get; set; }
        public float MoveY { get; set; }

        public bool Pushing { get; set; }
        public bool Moving { get; set; }
        public float MoveDistance { get; set; }

        public string Label { get; set; }
        public bool Snowpile { get; set; }

        public bool Walking { get; set; }
        public int WalkMode { get; set; }
        public Vector2 WalkTarget { get; set; }
        public bool Following { get; set; }

        public float Age { get; set; }
        public float Lifespan { get; set; }
        public float Travel { get; set; }
        public float TravelSpan { get; set; }
        public float VX { get; set; }
        public float VY { get; set; }
        public float AX { get; set; }
        public float AY { get; set; }
        public string Pattern { get; set; }
        public Entity Catcher { get; set; }
        public Entity Target { get; set; }
        public double Theta { get; set; }

        public int TileI { get; set; }
        public int TileJ { get; set; }

        /// <summary>
        /// Backing Actor that X, Y, Depth and Visible read and write.
        /// </summary>
        private Actor actor;
        public Actor Actor
        {
            get
            {
                return actor;
            }
            set
            {
                actor = value;
            }
        }

        public Entity()
        {
            actor = new Actor();
        }

        public Entity(Actor actor)
        {
            this.actor = actor;
        }

        /// <summary>
        /// Moves toward (newX, newY) in steps of length 1 plus a final fractional step, and stops
        /// at the first blocked step, leaving the entity there and returning false.
        /// </summary>
        public bool MoveTo(float newX, float newY)
        {
            bool result = true;
            float dx;
            float dy;
            float distance;
            float cnt;
            float adx;
            float ady;

            dx = newX - actor.X;
            dy = newY - actor.Y;
            distance = (float)Math.Sqrt(dx * dx + dy * dy);
            // Moves over 100 units take one collision-checked step, and the result is reported as
            // true even if that step was blocked.
            if (distance > 100) {
                    StepTo(newX, newY);
                    return true;
            }

            // Example: a distance of 2.5 gives two unit steps, with cnt going 2.5, then 1.5, then
            // 0.5, and then a final step of 0.5. At zero distance adx and ady are NaN, but no step
            // runs and the result is true.
            cnt = distance;

            // Now handles going over tile boundaries
            adx = dx / cnt;
            ady = dy / cnt;
            while (cnt > 1)
            {
                if (!StepTo(actor.X + adx,
                    actor.Y + ady))
                {
                    result = false;
                    // Setting cnt to 0 ends the loop and, after the decrement makes it -1, also
                    // skips the final step.
                    cnt = 0;
                }

                cnt -= 1;
            }

            if (cnt > 0)
            {
                result = StepTo(actor.X + adx * cnt,
                            actor.Y + ady * cnt);
            }

            return result;
        }

        /// <summary>
        /// Collision is checked only when Collision is on and the actor has a sprite, a scene and a
        /// level map. Otherwise the position is set directly.
        /// </summary>
        private bool StepTo(float newX, float newY)
        {
            if (!Collision)
            {
                actor.X = newX;
                actor.Y = newY;
                return true;
            }

            if (actor.Sprite == null)
            {
                actor.X = newX;
                actor.Y = newY;
                return true;
            }

            if (actor.Scene == null)
            {
                actor.X = newX;
                actor.Y = newY;
                return true;
            }

            if (actor.Scene.LevelMap == null)
            {
                actor.X = newX;
                actor.Y = newY;
                return true;
            }

            // Collision check
            if (actor.Scene.LevelMap.IsCollision(this, newX, newY))
            {
                return false;
            }

            // No collision
            actor.X = newX;
            actor.Y = newY;

            return true;
        }

        public Entity Clone()
        {
            Entity clone;

            // The copy is shallow, so Catcher, Target and the strings are shared with the
            // original. Only Actor is replaced with its own clone.
            clone = (Entity)MemberwiseClone();
            clone.Age = 0;
            clone.Actor = Actor.Clone();

            return clone;
        }

        public Entity Clone(Scene scene)
        {
            Entity clone;

            clone = (Entity)MemberwiseClone();
            clone.Age = 0;
            clone.Actor = Actor.Clone();
            clone.Actor.Scene = scene;

            // The cloned actor is added to the scene's actor list, so it is part of that scene as
            // soon as it is returned.
            scene.ActorList.Add(clone.Actor);

            return clone;
        }

        /// <summary>
        /// Advances the projectile by one frame and returns true once it should die.
        /// </summary>
        public bool StepProjectile(GameTime gameTime)
        {
            Age += (float)gameTime.ElapsedGameTime.TotalSeconds;

            double startX = this.X;
            double startY = this.Y;

            // Velocity is updated before position, so the new velocity moves it this frame. With a
            // 0.5 s frame, VX 10 and AX 4, VX becomes 12 and X grows by 6.
            this.VX = this.VX + (float)gameTime.ElapsedGameTime.TotalSeconds * this.AX;
            this.VY = this.VY + (float)gameTime.ElapsedGameTime.TotalSeconds * this.AY;
            
            this.X = this.X + (float)gameTime.ElapsedGameTime.TotalSeconds * this.VX;
            this.Y = this.Y + (float)gameTime.ElapsedGameTime.TotalSeconds * this.VY;

            double endX = this.X;
            double endY = this.Y;
            double dX = endX - startX;
            double dY = endY - startY;
            
            // Travel adds up the path length frame by frame, not the straight-line distance from
            // the start.
            this.Travel += (float)Math.Sqrt(dX * dX + dY * dY);

            bool kill = false;

            // Kill timed out projectiles
            if (Age >= Lifespan)
                kill = true;

            // Kill projectiles that travel too far
            if (Travel >= TravelSpan && TravelSpan != 0)
                kill = true;

            // Catches shootable things, also
            if (Catcher != null && Y >= Catcher.Y - 4)
            {
                kill = true;
                Catcher.Age = 99999;
                Catcher.Visible = false;
            }

            if (kill)
            {
                // A killed projectile is only hidden and stopped here, and it stays in its scene.
                this.Visible = false;
                this.VX = 0;
                this.VY = 0;
            }

            return kill;
        }
    }
}
