/*
 * Holds one row of exactly COLUMN_COUNT tiles. Tiles is kept out of JSON, and the five Tile_0x
 * properties read and write its slots, so each tile is serialized as its own property. The
 * constructor creates the array that those setters fill.
 */
using Newtonsoft.Json;
using System;
using static DoDaWord.Common.Model.Tile;

namespace DoDaWord.Common.Model
{
    public class TileRow : Item
    {
        public const int COLUMN_COUNT = 5;
        public Tile Tile_00 { get { return Tiles[0]; } set { Tiles[0] = value; } }
        public Tile Tile_01 { get { return Tiles[1]; } set { Tiles[1] = value; } }
        public Tile Tile_02 { get { return Tiles[2]; } set { Tiles[2] = value; } }
        public Tile Tile_03 { get { return Tiles[3]; } set { Tiles[3] = value; } }
        public Tile Tile_04 { get { return Tiles[4]; } set { Tiles[4] = value; } }

        public int Index { get; set; }

        [JsonIgnore]
        public Tile[] Tiles { get; set; }
        public TileRow()
        {
            Tiles = new Tile[COLUMN_COUNT];
        }
    }
}
