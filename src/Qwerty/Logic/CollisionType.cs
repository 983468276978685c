/*
 * Tile collision kinds; Player.Walk subtracts one from Spike and Hole to index its death
 * animations.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
#endregion

namespace Qwerty.Logic
{
    public enum CollisionType
    {
        Empty = -1,
        Wall = 0,
        Spike = 1,
        Hole = 2 
    }
}
