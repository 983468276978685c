/*
 * A single fading particle that drifts in a straight line and counts down its remaining life in
 * milliseconds. Update moves it at a speed of velocity units per second along direction and
 * subtracts the elapsed frame time from lifeTime. Once lifeTime drops below blendTime, Draw lowers
 * its alpha, so the particle fades out over its final blendTime milliseconds.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
#endregion

namespace Qwerty.Logic
{
    public class Particle
    {
        #region Fields

            private Color color;
            private Vector2 position;
            private Vector2 direction;
            private float velocity;
            /// <summary>
            /// Milliseconds left; Update lowers it by whole milliseconds each frame.
            /// </summary>
            private int lifeTime;
            /// <summary>
            /// Fade window in milliseconds; the particle stays fully opaque until lifeTime falls
            /// below this.
            /// </summary>
            private int blendTime;

        #endregion

        #region Properties

            public int LifeTime
            {
                get { return lifeTime; }
            }

        #endregion

        #region Constructor

            public Particle(Color color, Vector2 position, Vector2 direction,
                float velocity, int lifeTime, int blendTime)
            {
                this.color = color;
                this.position = position;
                this.direction = direction;
                this.velocity = velocity;
                this.lifeTime = lifeTime;
                this.blendTime = blendTime;
            }

        #endregion

        #region Update and Draw

            public void Update(GameTime gameTime)
            {
                lifeTime -= (int)gameTime.ElapsedGameTime.TotalMilliseconds;
                // The factor 1 / (1000 / ms) equals ms / 1000, so velocity is in units per second:
                // at 16 ms and velocity 48 the step is 0.768 along direction. At 0 ms the factor
                // works out to 1 / infinity, which is 0, so the particle does not move.
                position += direction * velocity * 
                    (1 / (1000f / (int)gameTime.ElapsedGameTime.TotalMilliseconds));
            }

            public void Draw(SpriteBatch spriteBatch, Texture2D particleSprite, float depth)
            {
                byte alpha = 255;
                if (lifeTime < blendTime)
                    alpha = (byte)(1.0f / (blendTime / lifeTime) * 255);
                
                spriteBatch.Draw(particleSprite, position,
                    new Rectangle((int)position.X, (int)position.Y, 2, 2),
                    new Color(color.R, color.G, color.B, alpha), 0.0f,
                    new Vector2(), 1.0f, SpriteEffects.None, depth);
            }

        #endregion
    }
}
