/*
 * Holds a tileset name and its sprites, which the form lists and draws.
 */
using System.Collections.Generic;

namespace Definer
{
    public class Tileset
    {
        public string Name { get; set; }
        public List<Sprite> Sprites { get; } = new List<Sprite>();

        public Tileset(string strName)
        {
            Name = strName;
        }
    }
}
