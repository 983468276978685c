/*
 * Keeps a list of particles that all start at one fixed point. Spawn adds a burst of particles in
 * random directions, Update advances each one and drops those whose lifetime has run out, and Draw
 * renders whatever remains.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace Qwerty.Logic
{
    public class ParticleEmitter
    {
        public List<Particle> particles;
        private Vector2 position;
        private Random random;

        public ParticleEmitter(Vector2 position)
        {
            particles = new List<Particle>();
            this.position = position;
            // A fixed seed means every emitter produces the same sequence of directions, speeds
            // and lifetimes.
            random = new Random(420);
        }

        public void Spawn(Color color, int count, int minVelocity, int maxVelocity, int minLifeTime, int maxLifeTime)
        {
            for (int i = 0; i < count; i++)
            {
                // Each component is drawn from -20 to 19, so the direction comes from a square
                // grid of offsets before Normalize scales it to unit length.
                Vector2 direction = new Vector2(random.Next(40) - 20, random.Next(40) - 20);
                direction.Normalize();

                // Random.Next excludes its upper bound, so speed and lifetime fall in [min, max).
                particles.Add(new Particle(color, position, direction, random.Next(minVelocity, maxVelocity), random.Next(minLifeTime, maxLifeTime), minLifeTime));
            }
        }

        public void Update(GameTime gameTime)
        {
            // Walks backwards so that RemoveAt never shifts an unvisited particle into the current
            // index.
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                particles[i].Update(gameTime);
                if (particles[i].LifeTime <= 0) particles.RemoveAt(i);
            }
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D particleSprite, float depth)
        {
            for (int i = 0; i < particles.Count; i++)
                particles[i].Draw(spriteBatch, particleSprite, depth);
        }
    }
}
