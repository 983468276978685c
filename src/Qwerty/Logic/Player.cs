/*
 * A tile-based character that players steer through commands. ExecuteCommand remaps each command
 * through commandMap and then walks, ducks, jumps or slays. Walk probes the tiles ahead and either
 * moves, stops at a wall, or starts a spike or hole death. Update runs the frame timers and turns
 * a pending slain flag into the death animation once the player is not mid-action. Update also
 * clears walking at the end of each frame, so commands for a frame should come before its Update;
 * otherwise the idle animation replaces the walk.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Qwerty.Logic
{
    /// <summary>
    /// The numeric values index speeds and walkAnimations through (int)dir: Left 0, Up 1, Right 2,
    /// Down 3.
    /// </summary>
    public enum Direction
    {
        Left,
        Up,
        Right,
        Down
    }

    /// <summary>
    /// The numeric values index commandMap, and the mapped value is cast back to Command.
    /// </summary>
    public enum Command
    {
        WalkLeft,
        WalkRight,
        WalkUp,
        WalkDown,
        Duck,
        Jump,
        Slay
    }

    public class Player
    {
        #region Fields
            // Spatial
            Vector2 position;

            // Animation
            Vector2[] speeds;
            SpriteAnimation[] walkAnimations;
            /// <summary>
            /// Index 0 is the spike death, 1 the hole death, and 2 the death from being slain.
            /// </summary>
            SpriteAnimation[] deathAnimations;
            /// <summary>
            /// Index 0 is slay, 1 idle, 2 duck and 3 jump.
            /// </summary>
            SpriteAnimation[] otherAnimations;
            SpriteAnimation currentAnimation;
            /// <summary>
            /// Milliseconds since currentAnimation started, passed to its Draw; it is reset to 0
            /// whenever an action starts.
            /// </summary>
            int animationTime;

            // Particles
            Texture2D particleSprite;
            /// <summary>
            /// Stays null until a spike death creates it.
            /// </summary>
            ParticleEmitter particleEmitter;

            // Behavior
            bool walking;
            /// <summary>
            /// While frozen, Update does not return to idle. Walking is blocked only by despawning,
            /// not by frozen.
            /// </summary>
            public bool frozen;
            int frozenTimer;
            /// <summary>
            /// Set by another player's Slay; this player's Update turns it into the slain death.
            /// </summary>
            public bool slain;
            public bool despawning;
            /// <summary>
            /// Counts down only while despawning, and starts positive so it reads as not yet
            /// elapsed.
            /// </summary>
            public int despawnTimer = 1;
            /// <summary>
            /// Maps the issued command to the performed one; for example, storing WalkRight at
            /// index WalkLeft swaps the two.
            /// </summary>
            int[] commandMap;
        #endregion

        #region Constructor
            public Player(Vector2 position, int[] commandMap, Vector2[] speeds,
                SpriteAnimation[] walkAnimations,
                SpriteAnimation[] deathAnimations,
                SpriteAnimation[] otherAnimations, 
                Texture2D particleSprite)
        {
            // Tiles are 32 pixels wide, so adding 16 moves the tile's corner to its centre.
            this.position = position + new Vector2(16);
            this.commandMap = commandMap;

            this.speeds = speeds;
            this.walkAnimations = walkAnimations;
            this.deathAnimations = deathAnimations;
            this.otherAnimations = otherAnimations;
            currentAnimation = this.otherAnimations[1];

            this.particleSprite = particleSprite;
        }
        #endregion

        #region Action
            /// <summary>
            /// Non-walk commands fall through to Down; ExecuteCommand only passes walk commands.
            /// </summary>
            private Direction DirFromCommand(Command command)
            {
                switch (command)
                {
                    case Command.WalkLeft: return Direction.Left;
                    case Command.WalkRight: return Direction.Right;
                    case Command.WalkDown: return Direction.Down;
                    case Command.WalkUp: return Direction.Up;
                }
                return Direction.Down;
            }

            public void Walk(Direction dir, TileMap tileMap)
            {
                // The probe point is two steps ahead, but a successful move advances only one
                // step.
                Vector2 nextPosition = position + speeds[(int)dir] * 2;
                // An 8x8 box starting 5 left and 5 below the probe point; with a speed of (-4,0)
                // from (48,48), the probe point is (40,48) and the box spans x 35 to 43 and y 53
                // to 61.
                Rectangle bCheck = new Rectangle((int)nextPosition.X - 5, (int)nextPosition.Y + 5, 8, 8);

                bool stillWalking = true;
                List<CollisionType> result = tileMap.GetCollision(bCheck);
                // Look for a obstacle
                for (int i = 0; i < result.Count; i++)
                {
                    if (result[i] == CollisionType.Hole || result[i] == CollisionType.Spike)
                    {
                        // Spike (1) maps to index 0 and Hole (2) to index 1.
                        currentAnimation = deathAnimations[(int)result[i] - 1];
                        despawning = true;
                        // One full playback: 8 frames at 16 fps gives 8 × 62.5 = 500 ms.
                        despawnTimer = (int)(currentAnimation.frameCount *
                            (1000f / currentAnimation.framesPerSecond));
                        frozenTimer = (int)(currentAnimation.frameCount *
                            (1000f / currentAnimation.framesPerSecond));
                        frozen = true;
                        animationTime = 0;

                        // If the kill is a spike
                        if (result[i] == CollisionType.Spike)
                            tileMap.PlaySound(1);
                        // If the kill is a hole, teleport to the pit
                        if (result[i] == CollisionType.Hole)
                        {
                            // holeID is a row-major tile index: with tilesWidth 20 and holeID 45,
                            // the tile is (5,2) and the pixel position is (176,80).
                            position = new Vector2(tileMap.holeID % tileMap.tilesWidth,
                                tileMap.holeID / tileMap.tilesWidth) * 32 + new Vector2(16);

                            tileMap.PlaySound(0);
                        }
                        else
                        {
                            particleEmitter = new ParticleEmitter(position);
                            particleEmitter.Spawn(Color.Red, 256, 12, 48, 256, 768);
                        }

                        // The loop does not break, so a later hazard in the list reruns this setup
                        // and its kind wins.
                        stillWalking = false;
                    }
                    else if (result[i] == CollisionType.Wall)
                        stillWalking = false;
                }
                // If we didn't find a collision, move
                if (stillWalking)
                {
                    // Walk speed per call; the death checks use double this distance.
                    position += speeds[(int)dir];
                    currentAnimation = walkAnimations[(int)dir];
                    // Keeps Update from resetting to idle at the end of this frame.
                    walking = true;

                    tileMap.PlaySound(2);
                }
            }

            private void Duck()
            {
                // Duck and Jump freeze the player for exactly one playback of their animation.
                animationTime = 0;
                frozen = true;
                currentAnimation = otherAnimations[2];
                frozenTimer = (int)(currentAnimation.frameCount *
                    (1000f / currentAnimation.framesPerSecond));
            }

            private void Jump()
            {
                animationTime = 0;
                frozen = true;
                currentAnimation = otherAnimations[3];
                frozenTimer = (int)(currentAnimation.frameCount *
                    (1000f / currentAnimation.framesPerSecond));
            }

            private void Slay(TileMap tileMap)
            {
                // Every other player whose centre is within 36 pixels, just over one tile, is
                // marked slain; their own Update applies the death.
                for (int i = 0; i < tileMap.Players.Count; i++)
                {
                    if (tileMap.Players[i] != this)
                    {
                        Vector2 diff = position - tileMap.Players[i].position;
                        if (diff.Length() < 36)
                            tileMap.Players[i].slain = true;
                    }
                }
                animationTime = 0;
                currentAnimation = otherAnimations[0];
                frozen = true;
                frozenTimer = (int)(currentAnimation.frameCount *
                    (1000f / currentAnimation.framesPerSecond));

                tileMap.PlaySound(3);
            }

            public void ExecuteCommand(Command command, TileMap tileMap)
            {
                Command order = (Command)commandMap[(int)command];

                switch (order)
                {
                    case Command.WalkLeft:
                    case Command.WalkRight:
                    case Command.WalkUp:
                    case Command.WalkDown:
                        if (!despawning)
                            Walk(DirFromCommand(order), tileMap); break;
                    // Duck, Jump and Slay still run while despawning.
                    case Command.Duck: Duck(); break;
                    case Command.Jump: Jump(); break;
                    case Command.Slay: Slay(tileMap); break;
                }
            }
            
            // Update our internal logic.
            public void Update(GameTime gameTime, TileMap tileMap)
            {
                if (particleEmitter != null)
                    particleEmitter.Update(gameTime);

                // Runs only during a death, so the value stays put at other times.
                if (despawning)
                    despawnTimer -= (int)gameTime.ElapsedGameTime.TotalMilliseconds;

                animationTime += (int)gameTime.ElapsedGameTime.TotalMilliseconds;
                // Keeps dropping below zero even when not frozen; every freeze sets it again.
                frozenTimer -= (int)gameTime.ElapsedGameTime.TotalMilliseconds;
                // A finished action returns to idle, and a slain flag raised during the action
                // starts the death now. The !despawning check keeps a running death from being cut
                // short.
                if (frozen && frozenTimer <= 0 && !despawning)
                {
                    animationTime = 0;
                    currentAnimation = otherAnimations[1];
                    frozen = false;
                    if (slain)
                    {
                        currentAnimation = deathAnimations[2];
                        despawning = true;
                        despawnTimer = (int)(currentAnimation.frameCount *
                            (1000f / currentAnimation.framesPerSecond));
                        frozenTimer = (int)(currentAnimation.frameCount *
                            (1000f / currentAnimation.framesPerSecond));
                        frozen = true;

                        tileMap.PlaySound(1);

                        slain = false;
                    }
                }
                else
                {
                    // Reached while still frozen, during a death, or when not frozen at all.
                    if (slain && !despawning && despawnTimer <= 0)
                    {
                        currentAnimation = deathAnimations[2];
                        despawning = true;
                        despawnTimer = (int)(currentAnimation.frameCount *
                            (1000f / currentAnimation.framesPerSecond));
                        frozenTimer = (int)(currentAnimation.frameCount *
                            (1000f / currentAnimation.framesPerSecond));

                        frozen = true;

                        tileMap.PlaySound(1);
                        slain = false;
                    }
                }


                // While idle, a slain flag takes effect in the same frame.
                if (!walking && !frozen)
                {
                    currentAnimation = otherAnimations[1];
                    if (slain)
                    {
                        currentAnimation = deathAnimations[2];
                        despawning = true;
                        despawnTimer = (int)(currentAnimation.frameCount *
                            (1000f / currentAnimation.framesPerSecond));
                        frozenTimer = (int)(currentAnimation.frameCount *
                            (1000f / currentAnimation.framesPerSecond));

                        frozen = true;

                        tileMap.PlaySound(1);
                        slain = false;
                    }
                }

                // Walk sets this again on the next frame it succeeds; without that, the next
                // Update shows idle.
                walking = false;
            }

            // Render ourselves.
            public void Draw(SpriteBatch spriteBatch)
            {
                // Particles are drawn at depth 0.5 before the body animation.
                if (particleEmitter != null)
                    particleEmitter.Draw(spriteBatch, particleSprite, 0.5f);

                currentAnimation.Draw(spriteBatch, position, animationTime);
            }
        #endregion
    }
}
