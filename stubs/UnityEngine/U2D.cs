// Stand-in for UnityEngine.U2D's SpriteAtlas: a named set of sprites, looked up by name.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        readonly List<Sprite> sprites = new List<Sprite>();

        /// <summary>An atlas of these sprites (the engine loads atlases from assets; the host makes them here).</summary>
        public SpriteAtlas(string name, params Sprite[] sprites)
        {
            this.name = name;
            if (sprites != null) this.sprites.AddRange(sprites);
        }

        public int spriteCount => sprites.Count;

        /// <summary>The sprite of that name, or null.</summary>
        public Sprite GetSprite(string name)
        {
            var found = sprites.FirstOrDefault(s => s != null && s.name == name);
            return found;
        }

        public int GetSprites(Sprite[] into)
        {
            int n = System.Math.Min(into.Length, sprites.Count);
            for (int i = 0; i < n; i++) into[i] = sprites[i];
            return n;
        }
    }
}
