/*
 * Runs one game for every test in the "Game" collection on a background thread of its own, fed
 * through a blocking queue of actions. Run posts a test body to that thread, waits for it, and
 * throws any exception again on the caller with its first stack trace. Frames sets the keyboard
 * state by reflection, then steps Update and Draw with 1/60 s GameTimes whose total keeps growing
 * across tests, so timing is the same on every run. Top, Get, Set and Call reach the scene stack
 * and private members through reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Engine;
using TileGame;
using Xunit;

namespace TileGame.Tests
{
    /// <summary>
    /// The game's own start, with its frames driven by the tests at a fixed 1/60 s.
    /// </summary>
    public class TestGame : MainGame
    {
        /// <summary>
        /// Calls the protected Update and Draw once each, so the tests step frames themselves
        /// instead of Game.Run's loop.
        /// </summary>
        public void Frame(GameTime gameTime)
        {
            Update(gameTime);
            Draw(gameTime);
        }
    }

    /// <summary>
    /// One game for the whole run, on a thread of its own: MonoGame stays on the thread that
    /// first touched it. Tests hand their bodies to Run.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly Thread thread;
        private TimeSpan total;

        public TestGame Game { get; private set; }

        public GameFixture()
        {
            // A background thread does not keep the test process alive once the tests end.
            thread = new Thread(Loop) { IsBackground = true };
            thread.Start();
            // The game is built inside Run, so it is made on the worker thread and stays on it.
            Run(() =>
            {
                Directory.SetCurrentDirectory(AppContext.BaseDirectory);
                // With no settings files the game starts from default zoom, volumes and bindings,
                // since Config.LoadConfig returns early when config.json is missing.
                File.Delete("config.json");
                File.Delete("controls.json");
                Game = new TestGame();
                Game.IsFixedTimeStep = false;
                // RunOneFrame runs Initialize and LoadContent, which starts SceneStartup, and then
                // one frame.
                Game.RunOneFrame();
                // The start-up scene loads the content, one file a frame.
                while (!Get<bool>(Top(), "loaded"))
                {
                    Frames(1);
                }
            });
        }

        private void Loop()
        {
            // Blocks while the queue is empty and ends once Dispose calls CompleteAdding.
            foreach (Action action in work.GetConsumingEnumerable())
            {
                action();
            }
        }

        public void Run(Action body)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // The finally sets done even when the body throws, so the Wait below always
                // returns.
                work.Add(() =>
                {
                    try { body(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            // ExceptionDispatchInfo throws the exception again with the stack trace from the game
            // thread.
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Runs frames with the given keys held, as if the player held them.
        /// </summary>
        public void Frames(int count, params Keys[] held)
        {
            // Keyboard.SetKeys is a non-public static MonoGame method; the keys stay held for all
            // count frames, and a call with no keys releases every key.
            typeof(Keyboard).GetMethod("SetKeys", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { new List<Keys>(held) });
            for (int i = 0; i < count; i++)
            {
                // Each frame moves the total on by 1/60 s; 60 frames add one second.
                TimeSpan step = TimeSpan.FromSeconds(1 / 60.0);
                total += step;
                Game.Frame(new GameTime(total, step));
            }
        }

        /// <summary>
        /// Presses and releases each key, a few frames each.
        /// </summary>
        public void Press(params Keys[] keys)
        {
            foreach (Keys key in keys)
            {
                // Two frames held and two released give each key one press and one release;
                // Press(Up, Enter) takes eight frames.
                Frames(2, key);
                Frames(2);
            }
        }

        public IScene Top()
        {
            // The last node of SceneManager's private scenes list is the scene on top.
            LinkedList<IScene> scenes = (LinkedList<IScene>)typeof(SceneManager).GetField("scenes", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            return scenes.Last.Value;
        }

        public static T Get<T>(object owner, string field)
        {
            // GetField on the runtime type does not return private fields declared in base
            // classes.
            return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public static void Set(object owner, string field, object value)
        {
            owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, value);
        }

        public static object Call(object owner, string method, params object[] arguments)
        {
            // Takes the first non-public instance method with that name and number of arguments,
            // whatever their types.
            foreach (MethodInfo info in owner.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (info.Name == method && info.GetParameters().Length == arguments.Length)
                    return info.Invoke(owner, arguments);
            }
            throw new MissingMethodException(method);
        }

        public void Dispose()
        {
            // Ends the worker loop.
            work.CompleteAdding();
        }
    }

    /// <summary>
    /// Tests in the collection share the one fixture and never run at the same time, so they cannot
    /// step the game together.
    /// </summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
