// Stand-in du moteur Unity : seulement ce que la plug-in et le jeu appellent ; rien n'est rendu.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public record struct Vector2(float x, float y);

    public record struct Vector3Int(int x, int y, int z)
    {
        public static Vector3Int operator +(Vector3Int a, Vector3Int b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public record struct Rect(float x, float y, float width, float height);

    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    public class Object
    {
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);

        /// <summary>Copie le composant sous le parent, ou l'hote le retrouve dans children.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Component
        {
            // This is a shallow copy of the one component. Unity clones the whole GameObject with
            // its children.
            var copy = (T)original.MemberwiseClone();
            copy._transform = null;
            parent.children.Add(copy);
            return copy;
        }
    }

    public class Component : Object
    {
        internal Transform? _transform;

        public Transform transform => _transform ??= this as Transform ?? new Transform();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public readonly List<Component> children = new();
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) => (this.width, this.height) = (width, height);

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Sprite : Object
    {
        public Texture2D? texture { get; private set; }

        /// <summary>
        /// rect and pivot are ignored here; Unity uses them to cut and anchor the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public static class ImageConversion
    {
        /// <summary>Lit la taille dans l'en-tete PNG (IHDR) ; aucun pixel n'est decode.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only the PNG signature is accepted here, while Unity's LoadImage also reads JPG.
            if (data.Length < 24 || data[0] != 0x89 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite? sprite { get; set; }
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
