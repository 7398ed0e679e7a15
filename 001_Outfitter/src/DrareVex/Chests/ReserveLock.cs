using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>The padlock a backpack's reserve is drawn in, made procedurally: a rounded shackle over a body, a keyhole,
    /// anti-aliased over a dark backing of its own, with a closed and an open face.</summary>
    internal static class ReserveLock
    {
        /// <summary>Width and height of the texture in pixels.</summary>
        internal const int Size = 32;

        private static Sprite closed;
        private static Sprite open;

        internal static Sprite Closed => closed != null ? closed : (closed = Make(true));
        internal static Sprite Open => open != null ? open : (open = Make(false));

        private static Sprite Make(bool shut)
        {
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = shut ? "DrareVex_ReserveLock_Closed" : "DrareVex_ReserveLock_Open" };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;

            texture.SetPixels(Pixels(shut));
            texture.Apply(true, true);

            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>The face's pixels: the lock in white over a dark patch that reaches a little past its edge.</summary>
        internal static Color[] Pixels(bool shut)
        {
            Color backing = new Color(0.08f, 0.06f, 0.05f, 1f);
            Color[] pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float distance = Distance(new Vector2(x + 0.5f, y + 0.5f), shut);
                    float inside = Coverage(distance);
                    float onPatch = Coverage(distance - 1.3f);
                    Color pixel = Color.Lerp(backing, Color.white, inside);
                    pixel.a = Mathf.Max(inside, onPatch);
                    pixels[y * Size + x] = pixel;
                }
            }
            return pixels;
        }

        private static float Coverage(float distance)
        {
            return Mathf.Clamp01(0.5f - distance);
        }

        /// <summary>Signed distance, in pixels, to the lock: the body with its keyhole cut out, and the shackle, raised when open.</summary>
        private static float Distance(Vector2 at, bool shut)
        {
            float body = Box(at, new Vector2(16f, 9f), new Vector2(10f, 7f), 2.5f);
            float keyhole = Mathf.Min(Circle(at, new Vector2(16f, 10.5f), 2.2f),
                Box(at, new Vector2(16f, 7.3f), new Vector2(0.9f, 3f), 0f));
            float cutBody = Mathf.Max(body, -keyhole);
            float rise = shut ? 0f : 3f;
            Vector2 arcCentre = new Vector2(16f, 19.5f + rise);
            float arc = Mathf.Max(Mathf.Abs((at - arcCentre).magnitude - 6f) - 1.6f, arcCentre.y - at.y);
            float legTop = arcCentre.y + 0.6f;
            float left = Box(at, new Vector2(10f, (14f + legTop) / 2f), new Vector2(1.6f, (legTop - 14f) / 2f), 0f);
            float rightLow = shut ? 14f : arcCentre.y - 2.5f;
            float right = Box(at, new Vector2(22f, (rightLow + legTop) / 2f), new Vector2(1.6f, (legTop - rightLow) / 2f), 0f);
            float shackle = Mathf.Min(arc, Mathf.Min(left, right));

            return Mathf.Min(cutBody, shackle);
        }

        /// <summary>Signed distance to a rounded box: negative inside, zero on the edge.</summary>
        private static float Box(Vector2 at, Vector2 centre, Vector2 half, float round)
        {
            Vector2 rest = new Vector2(Mathf.Abs(at.x - centre.x) - half.x + round, Mathf.Abs(at.y - centre.y) - half.y + round);
            Vector2 outside = new Vector2(Mathf.Max(rest.x, 0f), Mathf.Max(rest.y, 0f));
            return outside.magnitude + Mathf.Min(Mathf.Max(rest.x, rest.y), 0f) - round;
        }

        /// <summary>Signed distance to a circle.</summary>
        private static float Circle(Vector2 at, Vector2 centre, float radius)
        {
            return (at - centre).magnitude - radius;
        }

        /// <summary>The colour a reserved lock is drawn in.</summary>
        internal static readonly Color ReservedColor = new Color(1f, 0.62f, 0.12f, 1f);

        internal static readonly Color FreeColor = new Color(0.8f, 0.8f, 0.8f, 1f);
    }
}
