/*
 * Draws one frame of a looping animation cut from a sheet whose frames run left to right, row by
 * row. The frame is picked from the elapsed time, and the sprite is centered on the given point.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Qwerty.Logic
{
    public class SpriteAnimation
    {
        Texture2D spriteSheet;
        int spritesPerLine;
        public int spriteWidth;
        public int spriteHeight;
        public int frameCount;
        public float framesPerSecond;

        public SpriteAnimation(Texture2D spriteSheet, int spriteWidth, int spriteHeight, int frameCount, float framesPerSecond)
        {
            this.spriteSheet = spriteSheet;
            this.spriteWidth = spriteWidth;
            this.spriteHeight = spriteHeight;
            // Integer division, so any leftover width narrower than one frame is ignored.
            spritesPerLine = this.spriteSheet.Width / this.spriteWidth;
            this.frameCount = frameCount;
            this.framesPerSecond = framesPerSecond;
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 position, int animationTime)
        {
            // 1000 / framesPerSecond is milliseconds per frame. For example, 10 fps and
            // animationTime 250 give 250 / 100 = 2.5, truncated to frame 2, and the modulo wraps
            // the index back to 0.
            int currentFrame = (int)(animationTime / (1000 / framesPerSecond)) % frameCount;

            Rectangle drawPosition = new Rectangle((int)(position.X - spriteWidth / 2), (int)(position.Y - spriteHeight / 2), spriteWidth, spriteHeight);
            // With 64-pixel frames on a 256-wide sheet there are 4 frames per line, so frame 5 is
            // read from (64, 64).
            Rectangle spriteAsset = new Rectangle(currentFrame % spritesPerLine * spriteWidth, currentFrame / spritesPerLine * spriteHeight, spriteWidth, spriteHeight);

            spriteBatch.Draw(spriteSheet, drawPosition, spriteAsset, Color.White);
        }
    }
}
