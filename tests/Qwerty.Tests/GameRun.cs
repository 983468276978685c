using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Qwerty.Logic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Qwerty.Tests
{
    // The game as Program starts it, one frame at a time, keys pressed through MonoGame's own keyboard state
    public sealed class GameRun : IDisposable
    {
        /// <summary>
        /// Instance flags for reading the game's private fields.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        public readonly Game1 Game;

        public GameRun()
        {
            // A disposed game leaves MonoGame's sound shut down but marked initialised: let the next one start it
            FieldInfo sound = typeof(SoundEffect).GetField("_systemState", BindingFlags.NonPublic | BindingFlags.Static);
            sound.SetValue(null, Enum.ToObject(sound.FieldType, 0));
            Game = new Game1();
            // One update a frame, also after a slow one
            Game.MaxElapsedTime = Game.TargetElapsedTime;
            // The first frame runs Initialize and LoadContent, so Map and Players exist before a
            // test reads them.
            Game.RunOneFrame();
        }

        /// <summary>
        /// Read afresh on each call, so after a level load it gives the current map.
        /// </summary>
        public TileMap Map => (TileMap)typeof(Game1).GetField("tileMap", Private).GetValue(Game);
        public List<Player> Players => Map.Players;

        public static Vector2 Position(Player player) =>
            (Vector2)typeof(Player).GetField("position", Private).GetValue(player);

        /// <summary>
        /// Post-decrement: Hold(10) runs ten frames with the keys down, then the one release frame.
        /// </summary>
        public void Hold(int frames, params Keys[] keys) => HoldUntil(() => frames-- == 0, keys);

        // Holds the keys, a frame at a time, until the condition is met, then releases them for a frame
        public void HoldUntil(Func<bool> condition, params Keys[] keys)
        {
            // MonoGame builds Keyboard.GetState from this static list, so keys added here read as
            // pressed. Tests share it, hence no parallel runs.
            var down = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            down.AddRange(keys);
            bool met = false;
            // The condition is checked before each frame, at most 600 frames.
            for (int i = 0; i < 600 && !(met = condition()); i++)
                Game.RunOneFrame();
            down.RemoveAll(key => Array.IndexOf(keys, key) >= 0);
            Game.RunOneFrame();
            // Asserted after the release, so a failure never leaves keys down for the next test.
            Assert.True(met);
        }

        public void Dispose() => Game.Dispose();
    }
}
