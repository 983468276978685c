/*
 * Runs one level of a tile-based game: it loads five levels from TMX files, keeps the current
 * level's tile layers, collision grid, players and point lights, and moves between levels as each
 * is won or lost. Each frame, Update turns held keys into commands sent to every non-frozen
 * player, updates and removes players, decides win or loss, and handles Enter, debug and reset
 * keys on the frame they are first pressed. Draw renders the tiles and players into three render
 * targets at once, builds a one-row shadow map and an additive light buffer, then combines them
 * onto the back buffer and overlays the controls or result screen. Players call back into
 * GetCollision and PlaySound while they update, so both need a loaded level and loaded sounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Qwerty.Level;

namespace Qwerty.Logic
{
    /// <summary>
    /// Owns the level data, the players and every GPU resource used for lighting; LoadLevel must
    /// have run before Update, Draw or GetCollision are called, which the constructor ensures.
    /// </summary>
    public class TileMap
    {
        #region Members

        /// <summary>
        /// Edge in pixels of one tile and of the default player frame; tile indices are multiplied
        /// by it to get pixel positions.
        /// </summary>
        private const int SpriteSize = 32;

        // Tiles
        private int[,] tiles;
        /// <summary>
        /// One collision value per cell in row-major order: cell i is at column i % tilesWidth and
        /// row i / tilesWidth; GetCollision casts each value to CollisionType.
        /// </summary>
        private int[] collisionTiles;
        /// <summary>
        /// Grid size in tiles, taken from the first level in the constructor and used for every
        /// level loaded afterwards.
        /// </summary>
        public int tilesWidth;
        public int tilesHeight;

        // Players
        public List<Player> Players
        {
            // Returns the live list, so callers see players being added by LoadLevel and removed
            // by Update.
            get { return players; }
        }
        /// <summary>
        /// Holds every player of the level, including realPlayer; win and loss are decided by which
        /// of these remain.
        /// </summary>
        private List<Player> players = new List<Player>();
        /// <summary>
        /// The player built from the entity of type Player; Update compares list entries to it by
        /// reference.
        /// </summary>
        private Player realPlayer;

        // Render Targets
        private RenderTarget2D sceneTarget;
        /// <summary>
        /// Receives normals during the G-buffer pass and is read as NormalTexture in the light
        /// pass.
        /// </summary>
        private RenderTarget2D normalTarget;
        private RenderTarget2D lightTarget;
        /// <summary>
        /// Third G-buffer output; the shadow pass reads it to find what casts shadows.
        /// </summary>
        private RenderTarget2D shadowObjectsTarget;
        /// <summary>
        /// Intermediate 512 x 512 image drawn by the shadow effect, later collapsed row by row into
        /// shadowMapTarget.
        /// </summary>
        private RenderTarget2D shadowRoundTarget;
        /// <summary>
        /// A single 512-pixel row that keeps, per column, the minimum over all rows of
        /// shadowRoundTarget; passed to the combine effect as ShadowMap.
        /// </summary>
        private RenderTarget2D shadowMapTarget;

        // Effect
        private Texture2D normalTexture, occlusionTexture;
        private Effect wobbleEffect;
        private Effect mrtEffect, mrtEffectPlayer;
        private Effect lightEffect;
        private Effect combineEffect;
        private Effect shadowEffect;

        // Lights
        private List<PointLight> lights = new List<PointLight>();

        // Graphics System
        private GameTime gameTime;

        // Textures
        SpriteAnimation[] spriteAnimations;
        SpriteAnimation[] deathAnimations;
        SpriteAnimation[] otherAnimations;
        Texture2D whitePixel;

        // Levels
        Vector2[] speeds;
        /// <summary>
        /// One entry per level, in play order; currentLevel indexes it.
        /// </summary>
        LevelInfo[] levelInfos;
        /// <summary>
        /// Index of the level being played; reaching levelInfos.Length means the last level was
        /// won.
        /// </summary>
        int currentLevel;

        // Win and Lose
        bool hasWon = false;
        /// <summary>
        /// hasWon and hasLost freeze input and player updates while true; Enter clears the matching
        /// flag by reloading.
        /// </summary>
        bool hasLost = false;
        /// <summary>
        /// Set only after Enter is pressed on the win screen of the last level; this class never
        /// clears it.
        /// </summary>
        public bool gameOver = false;
        Texture2D screenLost;
        Texture2D screenWon;
        Texture2D controls;
        /// <summary>
        /// Keyboard state from the previous Update, so a key counts as pressed only on the first
        /// frame it is down.
        /// </summary>
        public KeyboardState oldKeyboardState;
        /// <summary>
        /// Index into collisionTiles of the last hole tile GetCollision found overlapping a
        /// rectangle; stays at its old value when no hole is hit.
        /// </summary>
        public int holeID;

        // Sound Effects
        SoundEffectInstance aaaahh;
        SoundEffectInstance death;
        SoundEffectInstance footStep;
        SoundEffectInstance sword;
        SoundEffectInstance winningSound;
        SoundEffectInstance music;
        #endregion
        /// <summary>
        /// Loads all assets and levels, creates the render targets at the current back buffer size
        /// and starts level 0.
        /// </summary>
        public TileMap(ContentManager content, GraphicsDevice graphics)
        {
            music = content.Load<SoundEffect>("Sounds/Music").CreateInstance();

            // Levels
            levelInfos = new LevelInfo[5];

            // All five levels are parsed up front, so switching levels later needs no file access.
            levelInfos[0] = LevelInfo.LoadFromTmx("Content/Levels/Level01.tmx");
            levelInfos[1] = LevelInfo.LoadFromTmx("Content/Levels/Level02.tmx");
            levelInfos[2] = LevelInfo.LoadFromTmx("Content/Levels/Level03.tmx");
            levelInfos[3] = LevelInfo.LoadFromTmx("Content/Levels/Level04.tmx");
            levelInfos[4] = LevelInfo.LoadFromTmx("Content/Levels/Level05.tmx");


            // Width and height come from level 0 only; LoadLevel sizes its arrays from these for
            // every level.
            tilesWidth = levelInfos[0].HorizontalTiles;
            tilesHeight = levelInfos[0].VerticalTiles;
            

            // The scene, normal, light and shadow-object targets match the back buffer, so they
            // can be drawn at Vector2.Zero to cover the screen.
            sceneTarget = new RenderTarget2D(graphics,
                graphics.PresentationParameters.BackBufferWidth, graphics.PresentationParameters.BackBufferHeight,
                false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);

            normalTarget = new RenderTarget2D(graphics,
                graphics.PresentationParameters.BackBufferWidth, graphics.PresentationParameters.BackBufferHeight,
                false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);

            lightTarget = new RenderTarget2D(graphics,
                graphics.PresentationParameters.BackBufferWidth, graphics.PresentationParameters.BackBufferHeight,
                false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);

            shadowObjectsTarget = new RenderTarget2D(graphics,
                graphics.PresentationParameters.BackBufferWidth, graphics.PresentationParameters.BackBufferHeight,
                false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);

            // Fixed 512 x 512 size; its Height is handed to the shadow effect and its rows are
            // counted when building the shadow map.
            shadowRoundTarget = new RenderTarget2D(graphics,
                512, 512,
                false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);

            // One pixel high: every row of shadowRoundTarget is blended onto this single row.
            shadowMapTarget = new RenderTarget2D(graphics,
                512, 1,
                false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            
            // Sprite Animations
            spriteAnimations = new SpriteAnimation[4];
            // Indices are 0 left, 1 up, 2 right, 3 down, the same order as speeds, so a direction
            // index selects both an animation and a velocity.
            spriteAnimations[0] = new SpriteAnimation(content.Load<Texture2D>("Sprites/Player/player_walk_left"), SpriteSize, SpriteSize, 4, 8);
            spriteAnimations[2] = new SpriteAnimation(content.Load<Texture2D>("Sprites/Player/player_walk_right"), SpriteSize, SpriteSize, 4, 8);
            spriteAnimations[3] = new SpriteAnimation(content.Load<Texture2D>("Sprites/Player/player_walk_down"), SpriteSize, SpriteSize, 2, 8);
            spriteAnimations[1] = new SpriteAnimation(content.Load<Texture2D>("Sprites/Player/player_walk_up"), SpriteSize, SpriteSize, 2, 8);

            // Frame sizes differ between sheets, for example 48 wide for the spike death and 64 x
            // 64 for the attack, so each sheet is given its own frame size.
            deathAnimations = new SpriteAnimation[3];
            deathAnimations[0] = new SpriteAnimation(content.Load<Texture2D>("Sprites/Player/player_death_spike"),48,
                                                SpriteSize, 10, 16);
            deathAnimations[1] = new SpriteAnimation(content.Load<Texture2D>("Sprites/Player/player_death_hole"),
                                                SpriteSize, SpriteSize, 14, 12);
            deathAnimations[2] = new SpriteAnimation(content.Load<Texture2D>("Sprites/Player/player_death_slain"),
                                                SpriteSize, SpriteSize, 13, 12);


            
            otherAnimations = new SpriteAnimation[4];
            otherAnimations[0] = new SpriteAnimation(content.Load<Texture2D>("Sprites/Player/player_attack"), 64,
                                                64, 14, 22);
            otherAnimations[1] = new SpriteAnimation(content.Load<Texture2D>("Sprites/Player/player_idle"),
                                                SpriteSize, SpriteSize, 2, 4);
            otherAnimations[2] = new SpriteAnimation(content.Load<Texture2D>("Sprites/Player/player_duck"),
                                                SpriteSize, SpriteSize, 7, 11);
            otherAnimations[3] = new SpriteAnimation(content.Load<Texture2D>("Sprites/Player/player_jump"),
                                                SpriteSize, 88, 8, 11);
            
            // Sound Effects
            aaaahh = content.Load<SoundEffect>("Sounds/Aaaahh").CreateInstance();
            death = content.Load<SoundEffect>("Sounds/Death").CreateInstance();
            footStep = content.Load<SoundEffect>("Sounds/Footstep").CreateInstance();
            sword = content.Load<SoundEffect>("Sounds/Sword").CreateInstance();
            winningSound = content.Load<SoundEffect>("Sounds/WinningSound").CreateInstance();

            // Velocities
            speeds = new Vector2[4];
            // Unit direction vectors indexed like spriteAnimations: 0 (-1,0), 1 (0,-1), 2 (1,0), 3
            // (0,1), with y growing downward.
            speeds[0] = new Vector2(-1, 0);
            speeds[2] = new Vector2(1, 0);
            speeds[1] = new Vector2(0, -1);
            speeds[3] = new Vector2(0, 1);
            
            // Effects
            wobbleEffect = content.Load<Effect>("Effects/WobbleEffect");

            mrtEffect = content.Load<Effect>("Effects/MrtEffect");
            mrtEffectPlayer = content.Load<Effect>("Effects/MrtEffectPlayer");
            lightEffect = content.Load<Effect>("Effects/LightEffect");
            combineEffect = content.Load<Effect>("Effects/CombineEffect");
            shadowEffect = content.Load<Effect>("Effects/ShadowEffect");

            // Textures
            whitePixel = content.Load<Texture2D>("Sprites/whitePixel");
            normalTexture = content.Load<Texture2D>("Sprites/spriteAtlas_normal");
            occlusionTexture = content.Load<Texture2D>("Sprites/spriteAtlas_Occlusion");
            screenLost = content.Load<Texture2D>("Sprites/Screens/screenLost");
            screenWon = content.Load<Texture2D>("Sprites/Screens/screenWon");
            controls = content.Load<Texture2D>("Sprites/controls");
            // Seeds the previous state so keys already held at start-up are not seen as new
            // presses on the first Update.
            oldKeyboardState = Keyboard.GetState();
            

            // Starts at the first level; currentLevel is still 0 here.
            LoadLevel(0);
        }

        /// <summary>
        /// Maps 0 to aaaahh, 1 to death, 2 to footStep and 3 to sword; any other number plays
        /// nothing.
        /// </summary>
        public void PlaySound(int sound)
        {
            switch (sound)
            {
                case 0:
                    // Each sound starts only when stopped, so calls made every frame while it
                    // plays do not restart it from the beginning.
                    if (aaaahh.State == SoundState.Stopped)
                        aaaahh.Play();
                    break;
                case 1:
                    if (death.State == SoundState.Stopped)
                        death.Play();
                    break;
                case 2:
                    if (footStep.State == SoundState.Stopped)
                        footStep.Play();
                    break;
                case 3:
                    if (sword.State == SoundState.Stopped)
                        sword.Play();
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the level at index from its parsed data, discarding all players and lights of
        /// the previous level; also used to restart the same level.
        /// </summary>
        private void LoadLevel(int index)
        {
            // Clear the data members
            players.Clear();
            lights.Clear();

            // Transform the tiles
            tiles = new int[levelInfos[index].TileLayers.Count, tilesWidth * tilesHeight];

            // Copies tile IDs layer by layer into a [layer, cell] array; a cell with ID -1 is
            // skipped when drawing.
            for (int l = 0; l < levelInfos[index].TileLayers.Count; l++)
                for (int i = 0; i < tiles.GetLength(1); i++)
                    tiles[l, i] = levelInfos[index].TileLayers[l][i].ID;

            // Transform the collision tiles
            collisionTiles = new int[tilesWidth * tilesHeight];

            // Collision IDs are copied into a flat array of tilesWidth * tilesHeight cells, in the
            // same order as the tile layers.
            for (int i = 0; i < collisionTiles.Length; i++)
                collisionTiles[i] = levelInfos[index].CollisionTiles[i].ID;

            // Load the entities
            foreach (EntityInfo info in levelInfos[index].Entities)
            {
                // Every entity becomes a Player with its own command map; only the Player entity
                // is also remembered as realPlayer, which is added to the same list.
                if (info.EntityType != EntityType.Player)
                    players.Add(new Player(info.Position, info.CommandMap, speeds, spriteAnimations, deathAnimations, otherAnimations, whitePixel));
                else
                {
                    // realPlayer is replaced on each load, so the reference compared in Update
                    // always belongs to the current level's list.
                    realPlayer = new Player(info.Position, info.CommandMap, speeds, spriteAnimations, deathAnimations, otherAnimations, whitePixel);
                    players.Add(realPlayer);
                }
            }

            // Load the lights
            foreach (LightInfo info in levelInfos[index].LightInfo)
                lights.Add(new PointLight(new Vector3(info.Position, -100), info.Radius, info.Color));
        }

        /// <summary>
        /// Releases the six render targets created in the constructor.
        /// </summary>
        public void Dispose()
        {
            sceneTarget.Dispose();
            normalTarget.Dispose();
            lightTarget.Dispose();
            shadowObjectsTarget.Dispose();
            shadowRoundTarget.Dispose();
            shadowMapTarget.Dispose();
        }

        /// <summary>
        /// Tests rect against every cell of the collision grid and returns the type of each
        /// overlapped cell; a rect over two cells yields two entries, repeated types included, and
        /// none yields an empty list.
        /// </summary>
        public List<CollisionType> GetCollision(Rectangle rect)
        {
            List<CollisionType> CollisionList = new List<CollisionType>();

            // Check the collisions
            for (int i = 0; i < collisionTiles.Length; i++)
            {
                // Cell i covers pixels from ((i % tilesWidth) * 32, (i / tilesWidth) * 32) with
                // size 32; with tilesWidth 20, cell 45 starts at (160, 64).
                Rectangle tileRectangle = new Rectangle((i % tilesWidth) * SpriteSize,
                                               (i / tilesWidth) * SpriteSize, SpriteSize, SpriteSize);

                if (rect.Intersects(tileRectangle)) {
                    CollisionType Type = (CollisionType)collisionTiles[i];
                    CollisionList.Add(Type);
                    // Cells are scanned in index order, so when several holes overlap rect, holeID
                    // ends up as the highest index.
                    if (Type == CollisionType.Hole) 
                        holeID = i;
                }
            }
            // Callers get types only; positions are not returned apart from holeID.
            return CollisionList;
        }

        /// <summary>
        /// Sends the same command to every player that is not frozen, so one key press drives all
        /// players at once.
        /// </summary>
        private void ExecuteCommand(Command command)
        {
            foreach (Player player in players)
                if (!player.frozen)
                    player.ExecuteCommand(command, this);
        }

        /// <summary>
        /// Reads the keyboard once, applies input and player updates only while the level is
        /// undecided, then handles the edge-triggered keys and updates oldKeyboardState last.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // Update the game time member
            this.gameTime = gameTime;

            // Change the command of the player
            KeyboardState newKeyboardState = Keyboard.GetState();

            // Keys are checked independently, so holding several keys sends several commands in
            // the same frame.
            if(!hasWon && !hasLost)
            {
                if (newKeyboardState.IsKeyDown(Keys.A))
                    ExecuteCommand(Command.WalkLeft);

                if (newKeyboardState.IsKeyDown(Keys.D))
                    ExecuteCommand(Command.WalkRight);

                if (newKeyboardState.IsKeyDown(Keys.W))
                    ExecuteCommand(Command.WalkUp);

                if (newKeyboardState.IsKeyDown(Keys.S))
                    ExecuteCommand(Command.WalkDown);

                if (newKeyboardState.IsKeyDown(Keys.Space))
                    ExecuteCommand(Command.Slay);

                if (newKeyboardState.IsKeyDown(Keys.Up))
                    ExecuteCommand(Command.Jump);

                if (newKeyboardState.IsKeyDown(Keys.Down))
                    ExecuteCommand(Command.Duck);
            }

            if (!hasLost && !hasWon)
            {
                
                // Iterates backwards so RemoveAt(i) does not skip the player that moves into slot
                // i.
                for (int i = players.Count - 1; i >= 0; i--)
                {
                    players[i].Update(gameTime, this);

                    // If player is dead remove from list    
                    if (players[i].despawnTimer <= 0)
                        players.RemoveAt(i);
                }

                // Win condition
                if (players.Count == 1)
                {
                    // Exactly one survivor wins only if it is realPlayer; a single other survivor
                    // loses, and with no players left the else branch below finds realPlayer
                    // missing and also loses.
                    if (players[0] == realPlayer)
                    {
                        hasWon = true;
                        if (winningSound.State == SoundState.Stopped)
                            winningSound.Play();
                    }

                    else
                        hasLost = true;
                }

                // Lose condition
                else if (!players.Contains(realPlayer))
                    hasLost = true;
            }

            
            // If the level has been lost
            if (hasLost && newKeyboardState.IsKeyDown(Keys.Enter) && !oldKeyboardState.IsKeyDown(Keys.Enter))
            {
                // Enter on the lose screen restarts the same level; the check against
                // oldKeyboardState keeps a held Enter from restarting it every frame.
                LoadLevel(currentLevel);
                hasLost = false;
            }

            // If the level has been won
            else if (hasWon)
            {
                // Enter on the win screen advances the level, or sets gameOver after the last one.
                if (newKeyboardState.IsKeyDown(Keys.Enter) && !oldKeyboardState.IsKeyDown(Keys.Enter))
                {
                    currentLevel++;
                    // When currentLevel reaches 5, LoadLevel is not called because 5 is outside
                    // the five-entry levelInfos, and hasWon stays true.
                    if (currentLevel == levelInfos.Length)
                    {
                        gameOver = true;
                    }
                    else
                    {
                        LoadLevel(currentLevel);
                        hasWon = false;
                    }
                }
            }

            // Test Keys
            if (newKeyboardState.IsKeyDown(Keys.F1) && !oldKeyboardState.IsKeyDown(Keys.F1))
            {
                // F1 to F5 jump straight to levels 0 to 4 on the frame the key is first pressed.
                currentLevel = 0;
                LoadLevel(currentLevel);
            }

            if (newKeyboardState.IsKeyDown(Keys.F2) && !oldKeyboardState.IsKeyDown(Keys.F2))
            {
                currentLevel = 1;
                LoadLevel(currentLevel);
            }

            if (newKeyboardState.IsKeyDown(Keys.F3) && !oldKeyboardState.IsKeyDown(Keys.F3))
            {
                currentLevel = 2;
                LoadLevel(currentLevel);
            }

            if (newKeyboardState.IsKeyDown(Keys.F4) && !oldKeyboardState.IsKeyDown(Keys.F4))
            {
                currentLevel = 3;
                LoadLevel(currentLevel);
            }
            if (newKeyboardState.IsKeyDown(Keys.F5) && !oldKeyboardState.IsKeyDown(Keys.F5))
            {
                currentLevel = 4;
                LoadLevel(currentLevel);
            }

            if (newKeyboardState.IsKeyDown(Keys.F8) && !oldKeyboardState.IsKeyDown(Keys.F8))
            {
                // F8 marks the level as won, so the next Enter advances to the following level.
                hasWon = true;
            }


            // Escape reloads the current level, restoring all players and lights.
            if (newKeyboardState.IsKeyDown(Keys.Escape) && !oldKeyboardState.IsKeyDown(Keys.Escape))
            {
                LoadLevel(currentLevel);
            }
            // Must stay after every key check; moving it earlier would make the edge checks
            // compare the new state with itself.
            oldKeyboardState = newKeyboardState;

            // Restarting music whenever it has stopped makes it loop for as long as Update runs.
            if (music.State == SoundState.Stopped)
                music.Play();
        }

        /// <summary>
        /// Renders one frame through a G-buffer pass, a shadow pass, a light pass and a combine
        /// pass, then draws the overlay straight to the back buffer; spriteAtlas supplies tile
        /// frames and the quad drawn for each light.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D spriteAtlas, float depth)
        {
            // Determine the matrix
            Matrix world = Matrix.CreateOrthographicOffCenter(0, spriteBatch.GraphicsDevice.Viewport.Width,
                spriteBatch.GraphicsDevice.Viewport.Height, 0, 0, 1);

            // Shifts geometry half a pixel up and left; it is multiplied with world, an
            // orthographic projection that maps pixel coordinates with (0,0) at the top left and y
            // growing downward.
            Matrix transform = Matrix.CreateTranslation(-0.5f, -0.5f, 0);

            Vector2 position;
            Rectangle rectangle;
            Vector2 viewportSize = new Vector2(spriteBatch.GraphicsDevice.Viewport.Width, spriteBatch.GraphicsDevice.Viewport.Height);
            // The shaders receive exactly three light slots: only the first three lights are
            // passed, and unused slots stay at radius 0.
            Vector2[] lightPositions = new Vector2[3];
            float[] lightRadii = new float[3];
            for (int i = 0; i < lightPositions.Length; i++)
            {
                // Positions are divided by the viewport size, so a light at (320, 240) on a 640 x
                // 480 viewport is passed as (0.5, 0.5); empty slots go to (-1000, -1000), far
                // outside that range.
                if (i < lights.Count)
                {
                    lightPositions[i] = new Vector2(lights[i].Position.X, lights[i].Position.Y) / viewportSize;
                    lightRadii[i] = lights[i].Radius;
                }
                else
                    lightPositions[i] = new Vector2(-1000, -1000);
            }

            // -----------------------------------------------------------------------------
            // --------------------------- GENERATE GBUFFER --------------------------------
            // -----------------------------------------------------------------------------

            spriteBatch.GraphicsDevice.SetRenderTargets(sceneTarget, normalTarget, shadowObjectsTarget);
            // Clears all three bound targets to white before the tiles are drawn.
            spriteBatch.GraphicsDevice.Clear(ClearOptions.Target, Color.White, 1, 0);

            // mrtEffect writes the bound targets at once; normals and occlusion come from atlases
            // laid out like the sprite atlas.
            mrtEffect.Parameters["World"].SetValue(Matrix.Identity);
            mrtEffect.Parameters["Projection"].SetValue(transform * world);
            mrtEffect.Parameters["NormalTexture"].SetValue(normalTexture);
            mrtEffect.Parameters["OcclusionTexture"].SetValue(occlusionTexture);
            mrtEffect.Parameters["LightPositions"].SetValue(lightPositions);

            // Immediate mode applies the effect parameters just set to every draw that follows.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied,
                SamplerState.PointWrap, null, null, mrtEffect, Matrix.Identity);

            // Floor
            for (int l = 0; l < tiles.GetLength(0); l++)
            {
                for (int i = 0; i < tiles.GetLength(1); i++)
                {
                    // -1 marks an empty cell in a layer, so lower layers show through.
                    if (tiles[l, i] == -1) continue;
                    // Cell index to pixel position: with tilesWidth 20, cell 45 is drawn at (5, 2)
                    // * 32 = (160, 64).
                    position = new Vector2(i % tilesWidth, i / tilesWidth) * SpriteSize;
                    // Source frame from tile ID: with a 256-pixel-wide atlas there are 8 tiles per
                    // row, so ID 10 reads the 32 x 32 frame at (64, 32).
                    rectangle = new Rectangle((tiles[l, i] % (spriteAtlas.Width / SpriteSize)) * SpriteSize,
                        (tiles[l, i] / (spriteAtlas.Width / SpriteSize)) * SpriteSize, SpriteSize, SpriteSize);
                    spriteBatch.Draw(spriteAtlas, position, rectangle, Color.White, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                }
            }

            spriteBatch.End();

            // Player
            mrtEffectPlayer.Parameters["World"].SetValue(Matrix.Identity);
            // Players use their own effect but the same projection, textures and light positions
            // as the tiles, and draw into the same targets.
            mrtEffectPlayer.Parameters["Projection"].SetValue(transform * world);
            mrtEffectPlayer.Parameters["NormalTexture"].SetValue(normalTexture);
            mrtEffectPlayer.Parameters["OcclusionTexture"].SetValue(occlusionTexture);
            mrtEffectPlayer.Parameters["LightPositions"].SetValue(lightPositions);

            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied,
                SamplerState.PointWrap, null, null, mrtEffectPlayer, Matrix.Identity);

            // Players draw after the tiles with blending, so they appear on top of the floor.
            foreach (Player player in players)
                player.Draw(spriteBatch);

            spriteBatch.End();
            
            // ---------------------------------------------------------------------------
            // --------------------------- LIGHT PASS ------------------------------------
            // ---------------------------------------------------------------------------

            spriteBatch.GraphicsDevice.SetRenderTarget(shadowRoundTarget);
            // Black is the starting value of the shadow image before the shadow effect draws into
            // it.
            spriteBatch.GraphicsDevice.Clear(ClearOptions.Target, Color.Black, 1, 0);

            // Uses world without the half-pixel shift; TextureHeight tells the effect how many
            // rows it is filling.
            shadowEffect.Parameters["Projection"].SetValue(world);
            shadowEffect.Parameters["TextureHeight"].SetValue(shadowRoundTarget.Height);
            shadowEffect.Parameters["LightPositions"].SetValue(lightPositions);

            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied,
                SamplerState.PointWrap, null, null, shadowEffect, Matrix.Identity);

            // The whole shadow-object image is drawn once; the effect decides what lands in each
            // pixel.
            spriteBatch.Draw(shadowObjectsTarget, Vector2.Zero, Color.White);

            spriteBatch.End();

            // Maps x from 0 to 512 and y from 0 to 1, so every source row is drawn onto the single
            // target row.
            Matrix shadowTransform = Matrix.CreateOrthographicOffCenter(
                0, shadowRoundTarget.Width, 1, 0, 0, 1);

            mrtEffect.Parameters["World"].SetValue(Matrix.Identity);
            mrtEffect.Parameters["Projection"].SetValue(transform * shadowTransform);

            // Min for colour and alpha with both factors One keeps, per channel, the smaller of
            // the stored and incoming values.
            BlendState minimum = new BlendState();
            minimum.BlendFactor = new Color(1, 1, 1, 1);
            minimum.AlphaBlendFunction = BlendFunction.Min;
            minimum.AlphaDestinationBlend = Blend.One;
            minimum.AlphaSourceBlend = Blend.One;
            minimum.ColorBlendFunction = BlendFunction.Min;
            minimum.ColorDestinationBlend = Blend.One;
            minimum.ColorSourceBlend = Blend.One;
            minimum.ColorWriteChannels = ColorWriteChannels.All;

            spriteBatch.GraphicsDevice.SetRenderTarget(shadowMapTarget);
            // Cleared to white, the highest value, so the first row drawn under Min blending is
            // kept as is.
            spriteBatch.GraphicsDevice.Clear(Color.White);

            spriteBatch.Begin(SpriteSortMode.Immediate, minimum,
                SamplerState.PointWrap, null, null, mrtEffect, Matrix.Identity);

            // Draws all 512 rows of shadowRoundTarget onto the same one-pixel row; afterwards each
            // column holds the minimum of that column over every row.
            for (int i = 0; i < shadowRoundTarget.Height; i++)
                    spriteBatch.Draw(shadowRoundTarget, new Rectangle(0, 0, shadowRoundTarget.Width, 1),
                        new Rectangle(0, i, shadowRoundTarget.Width, 1), Color.White);

            spriteBatch.End();

            // Switches to the light buffer; normalTarget from the G-buffer pass is now bound as a
            // texture in the light effect.
            spriteBatch.GraphicsDevice.SetRenderTargets(lightTarget);

            lightEffect.Parameters["World"].SetValue(Matrix.Identity);
            lightEffect.Parameters["Projection"].SetValue(transform * world);
            // Reading normalTarget here is possible only because it is no longer bound as a render
            // target.
            lightEffect.Parameters["NormalTexture"].SetValue(normalTarget);

            spriteBatch.GraphicsDevice.Clear(ClearOptions.Target, Color.Black, 1, 0);

            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive,
                SamplerState.PointWrap, null, null, lightEffect, Matrix.Identity);

            // Additive blending sums overlapping lights; each light sets its own position and
            // radius before its quad is drawn, and every light is drawn here, including any beyond
            // the first three.
            foreach (PointLight light in lights)
            {
                lightEffect.Parameters["LightPosition"].SetValue(light.Position);
                lightEffect.Parameters["LightRadius"].SetValue(light.Radius);
                Rectangle r = new Rectangle();
                // The quad is a square centred on the light: at (200, 150) with radius 64 it
                // covers (136, 86, 128, 128); the radius is truncated before doubling, so 64.7
                // also gives 128.
                r.X = (int)(light.Position.X - light.Radius);
                r.Y = (int)(light.Position.Y - light.Radius);
                r.Width = (int)light.Radius * 2;
                r.Height = (int)light.Radius * 2;
                // The light colour is passed as the tint of the quad.
                spriteBatch.Draw(spriteAtlas, r, new Color(light.Color.X, light.Color.Y, light.Color.Z));
            }
            spriteBatch.End();

            // --------------------------------------------------------------------------
            // --------------------------- COMBINE PASS ---------------------------------
            // --------------------------------------------------------------------------

            spriteBatch.GraphicsDevice.SetRenderTargets(null);

            // The combine pass draws the scene colour once to the back buffer, with the light
            // buffer, shadow map and light data as shader inputs.
            combineEffect.Parameters["World"].SetValue(Matrix.Identity);
            combineEffect.Parameters["Projection"].SetValue(transform * world);
            combineEffect.Parameters["LightTexture"].SetValue(lightTarget);
            // The same three-slot light positions and radii used earlier are passed again for
            // shadow lookups.
            combineEffect.Parameters["ShadowMap"].SetValue(shadowMapTarget);
            combineEffect.Parameters["LightPositions"].SetValue(lightPositions);
            combineEffect.Parameters["LightRadius"].SetValue(lightRadii);

            // Opaque blending lets the full-screen scene replace whatever was in the back buffer.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque,
                SamplerState.PointWrap, null, null, combineEffect, Matrix.Identity);

            spriteBatch.Draw(sceneTarget, Vector2.Zero, Color.White);

            spriteBatch.End();

            // Default SpriteBatch settings, no effect: the overlay is drawn unlit above the
            // combined image.
            spriteBatch.Begin();
            if(!hasLost && !hasWon)
                spriteBatch.Draw(controls, Vector2.Zero, Color.White);
            // The controls are drawn only while the level is undecided; a loss screen takes
            // precedence over a win screen if both flags are set.
            if (hasLost)
                spriteBatch.Draw(screenLost, Vector2.Zero, Color.White);
            else if (hasWon)
                spriteBatch.Draw(screenWon, Vector2.Zero, Color.White);

            spriteBatch.End();
        }
    }
}
