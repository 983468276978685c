/*
 * Reads a Tiled map file into plain level data: the grid size, one tile array per layer with the
 * layer named Collision kept apart, and the map's objects split into lights and figures. Tile IDs
 * are stored relative to their tileset, with -1 for an empty cell. Arrays are row-major, so cell
 * (x, y) sits at y * HorizontalTiles + x.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace Qwerty.Level
{
    public enum EntityType
    {
        Player,
        Enemy
    }

    /// <summary>
    /// ID is a tile's index within its tileset, or -1 for no tile.
    /// </summary>
    public struct TileInfo
    {
        public int ID;
    }

    public class EntityInfo
    {
        public EntityType EntityType;
        public Vector2 Position;
        public int[] CommandMap;
    }

    public class LightInfo
    {
        public Vector2 Position;
        public float Radius;
        public Vector3 Color;
    }

    public class LevelInfo
    {
        #region Members
        public int HorizontalTiles;
        public int VerticalTiles;
        public List<TileInfo[]> TileLayers = new List<TileInfo[]>();
        /// <summary>
        /// Stays null when the map has no layer named Collision; if there are several, the last one
        /// read wins.
        /// </summary>
        public TileInfo[] CollisionTiles;
        public List<EntityInfo> Entities = new List<EntityInfo>();
        public List<LightInfo> LightInfo = new List<LightInfo>();
        #endregion

        // Reads a Tiled map: orthogonal, CSV layer data
        public static LevelInfo LoadFromTmx(string path)
        {
            XElement map;
            using (var stream = TitleContainer.OpenStream(path))
                map = XDocument.Load(stream).Root;

            LevelInfo level = new LevelInfo();
            level.HorizontalTiles = (int)map.Attribute("width");
            level.VerticalTiles = (int)map.Attribute("height");
            // A tile's global ID is matched to the tileset with the largest firstgid not above it:
            // with firstgids 1 and 50, gid 53 gives 3 and gid 12 gives 11. A nonzero gid below
            // every firstgid makes Max throw.
            int[] firstGids = map.Elements("tileset").Select(t => (int)t.Attribute("firstgid")).ToArray();

            // Tile layers, the layer named Collision apart
            foreach (XElement layer in map.Elements("layer"))
            {
                TileInfo[] tiles = layer.Element("data").Value
                    .Split(new[] { ',', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(int.Parse)
                    .Select(gid => new TileInfo { ID = gid == 0 ? -1 : gid - firstGids.Where(f => f <= gid).Max() })
                    .ToArray();

                if ((string)layer.Attribute("name") == "Collision")
                    level.CollisionTiles = tiles;
                else
                    level.TileLayers.Add(tiles);
            }

            // Objects: the lights have a radius, the figures a command map
            foreach (XElement obj in map.Descendants("object"))
            {
                Vector2 position = new Vector2((float)obj.Attribute("x"), (float)obj.Attribute("y"));
                // A repeated property name makes ToDictionary throw.
                Dictionary<string, string> properties = obj.Descendants("property")
                    .ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));

                // An object with a Radius property is a light. Any other object must have a type
                // attribute naming an EntityType and a CommandMap property, or the parse throws.
                if (properties.ContainsKey("Radius"))
                {
                    // Only the last six hex digits count, so a leading # or alpha byte is dropped:
                    // fff0d0 gives 255, 240, 208, stored as (1, 0.94, 0.82).
                    int rgb = Convert.ToInt32(properties["Color"].Substring(properties["Color"].Length - 6), 16);
                    level.LightInfo.Add(new LightInfo
                    {
                        Position = position,
                        Radius = float.Parse(properties["Radius"], CultureInfo.InvariantCulture),
                        Color = new Color((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255).ToVector3()
                    });
                }
                else
                    level.Entities.Add(new EntityInfo
                    {
                        EntityType = (EntityType)Enum.Parse(typeof(EntityType), (string)obj.Attribute("type")),
                        Position = position,
                        CommandMap = properties["CommandMap"].Split(',').Select(int.Parse).ToArray()
                    });
            }
            return level;
        }
    }
}
