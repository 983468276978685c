/*
 * Sizes the window from level one's tile grid, then builds the sprite batch, the sprite atlas and
 * the TileMap when content loads. Each frame it advances the TileMap, exits once that map's
 * gameOver flag is set, and has the map draw itself with the atlas. The TileMap created in
 * LoadContent is disposed in UnloadContent.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Qwerty.Level;
using Qwerty.Logic;
#endregion

namespace Qwerty
{
    public class Game1 : Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        Texture2D spriteAtlas;
        TileMap tileMap;

        /// <summary>
        /// Level one is read only for its size, at 32 pixels a tile, so its 10 by 8 tiles give a
        /// 320 by 256 back buffer. The sizes are set here, before the graphics device is created.
        /// </summary>
        public Game1()
        {
            // The window is the size of the levels
            LevelInfo level = LevelInfo.LoadFromTmx("Content/Levels/Level01.tmx");
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = level.HorizontalTiles * 32;
            graphics.PreferredBackBufferHeight = level.VerticalTiles * 32;
            Content.RootDirectory = "Content";
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            spriteAtlas = Content.Load<Texture2D>("Sprites/spriteAtlas");
            tileMap = new TileMap(Content, GraphicsDevice);
        }

        protected override void UnloadContent()
        {
            tileMap.Dispose();
        }

        protected override void Update(GameTime gameTime)
        {
            tileMap.Update(gameTime);
            if (tileMap.gameOver)
                Exit();

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            tileMap.Draw(spriteBatch, spriteAtlas, 0);

            base.Draw(gameTime);
        }
    }
}
