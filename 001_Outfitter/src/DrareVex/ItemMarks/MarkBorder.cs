using UnityEngine;
using UnityEngine.UI;

namespace DrareVex.ItemMarks
{
    ////
    //// An inset outline drawn on an inventory cell: a white ring sprite, tinted with the
    //// mark's colour and nine-sliced so it fits any cell size.
    ////
    internal static class MarkBorder
    {
        internal const int Size = 16;
        internal const int Ring = 2;
        private static Sprite sprite;
        internal static Sprite Sprite
        {
            get { return sprite != null ? sprite : sprite = Make(); }
        }

        ////
        //// The ring as a sprite, with a border so the image can be drawn sliced and hollow.
        ////
        private static Sprite Make()
        {
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "DrareVex_ItemMarks_Ring"
            };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;

            texture.SetPixels(Pixels());
            texture.Apply(false, true);

            float border = 3f;
            var result = Sprite.Create(texture,
                new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f,
                0u, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            result.name = texture.name;
            result.hideFlags = HideFlags.HideAndDontSave;
            return result;
        }

        ////
        //// The ring: a white border with the middle cut out.
        ////
        internal static Color[] Pixels()
        {
            var colours = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    int distance = Mathf.Min(Mathf.Min(x, y), Mathf.Min(Size - 1 - x, Size - 1 - y));
                    colours[y * Size + x] = distance < Ring ? Color.white : Color.clear;
                }
            }
            return colours;
        }

        ////
        //// How much further in than the cell's own edge the outline is drawn, and how much
        //// further in each kind of mark is, so two kinds on one cell can both be seen.
        ////
        internal const float Inset = 1f;
        internal const float InsetPerKind = 3f;

        ////
        //// Shows or hides one kind of mark's box on a cell. The box is a sliced image on its
        //// own child object, made the first time it's needed and switched off rather than
        //// destroyed.
        ////
        internal static void Show(Transform cell, string name, int place, bool on, Color colour)
        {
            Transform existing = cell.Find(name);
            if (!on)
            {
                if (existing != null && existing.gameObject.activeSelf)
                    existing.gameObject.SetActive(false);
                return;
            }

            Image image;
            if (existing == null)
            {
                var g = new GameObject(name, typeof(RectTransform), typeof(Image));
                var rect = (RectTransform)g.transform;
                rect.SetParent(cell, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0.5f);

                ////
                //// Offsets from the stretched anchors, inset by the kind's place.
                ////
                float border = Inset + place * InsetPerKind;
                rect.offsetMin = new Vector2(border, border);
                rect.offsetMax = new Vector2(-border, -border);

                image = g.GetComponent<Image>();
                image.sprite = Sprite;
                image.type = Image.Type.Sliced;
                image.fillCenter = false;
                image.raycastTarget = false;
                ////
                //// Last among the cell's children, so it's drawn over the item.
                ////
                rect.SetAsLastSibling();
            }
            else
            {
                image = existing.GetComponent<Image>();
                if (!existing.gameObject.activeSelf)
                    existing.gameObject.SetActive(true);
            }

            if (image != null && image.color != colour)
                image.color = colour;
        }
    }
}
