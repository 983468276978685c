/*
 * Checks that the Tiled levels load with the expected grid, tiles, figures and light, and that a
 * particle emitter drops its particles once they are spent.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Qwerty.Level;
using Qwerty.Logic;
using Xunit;

namespace Qwerty.Tests
{
    public class LevelTests
    {
        [Fact]
        public void LoadFromTmxReadsLevelOne()
        {
            LevelInfo level = LevelInfo.LoadFromTmx("Content/Levels/Level01.tmx");
            Assert.Equal((10, 8), (level.HorizontalTiles, level.VerticalTiles));

            // Wall, floor, the spike (8,2) and the hole (5,5): atlas cells, then collision types
            int[] cells = { 0, 11, 28, 55 };
            // Indices are row-major with width 10: 11 is (1,1), 28 is (8,2) and 55 is (5,5).
            Assert.Equal(new[] { 0, 3, 1, 2 }, cells.Select(i => level.TileLayers.Single()[i].ID));
            Assert.Equal(new[] { CollisionType.Wall, CollisionType.Empty, CollisionType.Spike, CollisionType.Hole },
                cells.Select(i => (CollisionType)level.CollisionTiles[i].ID));
            // 10 by 8 tiles give 80 collision cells.
            Assert.Equal(80, level.CollisionTiles.Length);

            Assert.Equal(new[] { EntityType.Player, EntityType.Enemy, EntityType.Enemy, EntityType.Enemy },
                level.Entities.Select(e => e.EntityType));
            // B's object sits at the top left of tile (3,2), 16 pixels up and to the left of its
            // game position (112, 80).
            Assert.Equal(new Vector2(96, 64), level.Entities[1].Position);
            Assert.Equal(new[] { "0,1,2,3,4,5,6", "1,0,2,3,4,5,4", "1,0,2,3,4,5,4", "0,1,3,2,4,5,4" },
                level.Entities.Select(e => string.Join(",", e.CommandMap)));

            LightInfo light = level.LightInfo.Single();
            // The color's hex digits f0 and d0 appear as 240 and 208 over 255.
            Assert.Equal((new Vector2(160, 128), 200f, new Vector3(1, 240 / 255f, 208 / 255f)), (light.Position, light.Radius, light.Color));
        }

        [Fact]
        public void AllFiveLevelsHaveLevelOnesSizeAndOneRealPlayer()
        {
            for (int i = 1; i <= 5; i++)
            {
                LevelInfo level = LevelInfo.LoadFromTmx($"Content/Levels/Level0{i}.tmx");
                Assert.Equal((10, 8), (level.HorizontalTiles, level.VerticalTiles));
                Assert.Equal(80, level.CollisionTiles.Length);
                // Each level has exactly one Player and at least one other figure.
                Assert.Single(level.Entities, e => e.EntityType == EntityType.Player);
                Assert.True(level.Entities.Count > 1);
            }
        }

        [Fact]
        public void ParticleEmitterDropsSpentParticles()
        {
            var emitter = new ParticleEmitter(Vector2.Zero);
            emitter.Spawn(Color.Red, 256, 12, 48, 256, 768);
            // After one 400 ms update, between 1 and 255 particles remain; after a second update,
            // none remain.
            emitter.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(400)));
            Assert.InRange(emitter.particles.Count, 1, 255);
            emitter.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(400)));
            Assert.Empty(emitter.particles);
        }
    }
}
