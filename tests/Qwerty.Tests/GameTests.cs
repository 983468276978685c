/*
 * Each test starts a fresh game through GameRun, holds keys for some frames, and checks figure
 * positions, kills, freezing and level changes. Tile (x, y) has its center at (32x + 16, 32y +
 * 16).
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Qwerty.Level;
using Qwerty.Logic;
using Xunit;

namespace Qwerty.Tests
{
    // Level 1: the player P at (2,2), B at (3,2) and D at (6,2) walk mirrored left and right and duck for Slay,
    // C at (6,4) walks mirrored up and down; a spike at (8,2), holes at (5..7,5)
    public class GameTests
    {
        [Fact]
        public void StartLoadsLevelOneAndDrawsIt()
        {
            using var run = new GameRun();
            // P at (2,2) gives (80, 80) and C at (6,4) gives (208, 144); the list keeps the map's
            // figure order, with P first.
            Assert.Equal(new[] { new Vector2(80), new Vector2(112, 80), new Vector2(208, 80), new Vector2(208, 144) },
                run.Players.Select(GameRun.Position));
        }

        [Fact]
        public void WalkFollowsEachCommandMapAndWallsStop()
        {
            using var run = new GameRun();
            Player p = run.Players[0], b = run.Players[1], d = run.Players[2], c = run.Players[3];
            run.Hold(10, Keys.D);
            // Holding D moves P right, B and D the same distance left, and C the same distance
            // right.
            float moved = GameRun.Position(p).X - 80;
            Assert.True(moved > 0);
            Assert.Equal(new Vector2(112 - moved, 80), GameRun.Position(b));
            Assert.Equal(new Vector2(208 - moved, 80), GameRun.Position(d));
            Assert.Equal(new Vector2(208 + moved, 144), GameRun.Position(c));

            run.Hold(90, Keys.A);
            // P stops at x 38, against the wall column that ends at x 32.
            Assert.Equal(new Vector2(38, 80), GameRun.Position(p));
        }

        [Fact]
        public void SpikesAndHolesKillAndRemove()
        {
            using var run = new GameRun();
            Player d = run.Players[2], c = run.Players[3];

            // Held W takes C down into the hole row: cell (6,5) has index 5 * 10 + 6 = 56, and its
            // center is at y 176.
            run.HoldUntil(() => c.despawning, Keys.W);
            Assert.Equal(56, run.Map.holeID);
            Assert.Equal(new Vector2(208, 176), GameRun.Position(c));

            run.HoldUntil(() => d.despawning, Keys.A);
            // Held A walks D right, mirrored, into the spike that starts at x 256.
            Assert.True(GameRun.Position(d).X > 250);
            // Despawning figures stay in the list for a while; this waits until both have gone.
            run.HoldUntil(() => !run.Players.Contains(c) && !run.Players.Contains(d));
            Assert.Equal(2, run.Players.Count);
        }

        [Fact]
        public void SlayKillsOnlyFiguresWithin36Pixels()
        {
            using var run = new GameRun();
            Player b = run.Players[1];
            // B's center is 32 pixels from P's, within 36, while D is 128 away and C about 143.
            run.Hold(1, Keys.Space);
            Assert.True(run.Players[0].frozen);
            Assert.Equal(new[] { true, false, false }, run.Players.Skip(1).Select(f => f.slain || f.despawning));
            run.HoldUntil(() => !run.Players.Contains(b));
            Assert.Equal(3, run.Players.Count);
        }

        [Fact]
        public void JumpAndDuckFreezeForTheirAnimation()
        {
            using var run = new GameRun();
            Player p = run.Players[0];
            // Up and then Down each freeze P: held D does not move P until the freeze ends.
            foreach (Keys key in new[] { Keys.Up, Keys.Down })
            {
                run.Hold(1, key);
                Assert.True(p.frozen);
                Vector2 start = GameRun.Position(p);
                run.Hold(20, Keys.D);
                Assert.Equal(start, GameRun.Position(p));
                run.HoldUntil(() => !p.frozen);
            }
            run.Hold(5, Keys.D);
            Assert.True(GameRun.Position(p).X > 80);
        }

        [Fact]
        public void WinningLoadsTheNextLevelAndTheLastEndsTheGame()
        {
            using var run = new GameRun();
            Player p = run.Players[0], c = run.Players[3];
            run.Hold(1, Keys.Space);
            run.HoldUntil(() => c.despawning, Keys.W);
            // With B slain and C in the hole, held A walks D into the spike and leaves P alone.
            run.HoldUntil(() => run.Players.Count == 1, Keys.A);
            Assert.Same(p, run.Players[0]);

            // Enter after clearing level one loads level two, which has two figures.
            run.Hold(1, Keys.Enter);
            Assert.Equal(2, run.Players.Count);

            // F5 loads level five; after F8, Enter on the last level sets gameOver instead of
            // loading another level.
            run.Hold(1, Keys.F5);
            run.Hold(1, Keys.F8);
            Assert.False(run.Map.gameOver);
            run.Hold(1, Keys.Enter);
            Assert.True(run.Map.gameOver);
        }

        [Fact]
        public void LosingTheRealPlayerStopsTheLevelAndEnterRestartsIt()
        {
            using var run = new GameRun();
            Player p = run.Players[0];
            run.HoldUntil(() => !run.Players.Contains(p), Keys.D);
            Assert.Equal(3, run.Players.Count);

            Vector2 c = GameRun.Position(run.Players[2]);
            // With P gone, index 2 is C, and S no longer moves it.
            run.Hold(5, Keys.S);
            Assert.Equal(c, GameRun.Position(run.Players[2]));

            run.Hold(1, Keys.Enter);
            // Enter rebuilds the level with all four figures and puts P back at (80, 80).
            Assert.Equal(4, run.Players.Count);
            Assert.Equal(new Vector2(80), GameRun.Position(run.Players[0]));
        }

        [Fact]
        public void LevelKeysLoadWinAndRestart()
        {
            using var run = new GameRun();
            Keys[] keys = { Keys.F1, Keys.F2, Keys.F3, Keys.F4, Keys.F5 };
            // Levels are loaded from five down to one, so each key replaces a different level and
            // level one is current at the end.
            for (int i = 4; i >= 0; i--)
            {
                run.Hold(1, keys[i]);
                LevelInfo level = LevelInfo.LoadFromTmx($"Content/Levels/Level0{i + 1}.tmx");
                // Each figure's position is its Tiled object position plus 16, which is half a
                // tile.
                Assert.Equal(level.Entities.Select(e => e.Position + new Vector2(16)), run.Players.Select(GameRun.Position));
            }

            run.Hold(10, Keys.D);
            run.Hold(1, Keys.Escape);
            Assert.Equal(new Vector2(80), GameRun.Position(run.Players[0]));

            run.Hold(1, Keys.F8);
            run.Hold(1, Keys.Enter);
            Assert.Equal(2, run.Players.Count);
        }

        [Fact]
        public void GetCollisionCountsOnlyOverlappingTiles()
        {
            using var run = new GameRun();
            // The wall column 0 ends at x 32, the spike (8,2) starts at x 256, the hole (5,5) at (160,160)
            Assert.DoesNotContain(CollisionType.Wall, run.Map.GetCollision(new Rectangle(32, 40, 8, 8)));
            // x 31 with width 8 covers pixel 31, the wall's last column; x 32 starts just past it.
            Assert.Contains(CollisionType.Wall, run.Map.GetCollision(new Rectangle(31, 40, 8, 8)));
            Assert.DoesNotContain(CollisionType.Spike, run.Map.GetCollision(new Rectangle(248, 72, 8, 8)));
            Assert.Contains(CollisionType.Spike, run.Map.GetCollision(new Rectangle(249, 72, 8, 8)));
            // The rectangle covers pixels 150 to 161, which touch cells (4,4) to (5,5); holeID
            // ends as 5 * 10 + 5 = 55, the hole at (5,5).
            run.Map.GetCollision(new Rectangle(150, 150, 12, 12));
            Assert.Equal(55, run.Map.holeID);
        }
    }
}
