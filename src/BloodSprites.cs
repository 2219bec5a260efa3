/*
 * Builds blood marks and blood-lettered messages as sprites at run time and caches them. Get or
 * GetVariant returns a mark and GetText returns a message; on a cache miss, shapes are drawn into
 * a Canvas density field, and ToSprite turns that field into a clamped, bilinear Texture2D with a
 * centred Sprite. Each mark is seeded from its cache key, so a kind and variant that is rebuilt in
 * the same process draws the same shape again. Text is seeded from the message's hash and the
 * shoulder. Warmup spreads the misses over frames, and the shared state is the two static caches
 * and the glyph table, which is built lazily.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// Warmup walks the kinds by int value from 0 up to FootRight, and GetVariant multiplies that
    /// value by 1000 for its key. A kind added after FootRight would therefore need the loop bound
    /// moved.
    /// </summary>
    internal enum BloodKind { Splatter, Spray, Hand, Smear, Drips, Pool, Drop, Claw, FootLeft, FootRight }

    /// <summary>
    /// Blood marks drawn in code, with no texture assets. Each kind has two variants on a 128 px
    /// square one world unit wide, centred, so RedLightEvent's Extent table gives the half-size of
    /// the blood in it. Messages are written with a 5×7 dot grid of capital Latin and Cyrillic
    /// letters and ! ? . ' -; a message longer than 14 letters wraps onto two lines. Every sprite is
    /// built on first use and kept; Warmup builds them ahead of time, one per frame.
    /// </summary>
    internal static class BloodSprites
    {
        /// <summary>
        /// Marks are drawn on a Size × Size canvas and created at Size pixels per unit, so a mark
        /// is one world unit square at scale 1.
        /// </summary>
        private const int Size = 128;
        /// <summary>
        /// Get picks a variant in [0, Variants). Keys stay distinct only while Variants is below
        /// 1000.
        /// </summary>
        private const int Variants = 2;
        private const int Cell = 10;             // text pixels per letter dot
        private const int LineCells = 10;        // 7 dots of letter and 3 of room for drips
        private const int LetterCells = 6;       // 5 dots of letter and 1 of gap
        /// <summary>
        /// Wrap splits a longer message into exactly two lines and caps neither one, so a very long
        /// message still gives two long lines.
        /// </summary>
        private const int MaxLineLetters = 14;
        // Text pixels per world unit: a 100 px line is 0.2 units tall before the mark's scale.
        private const float TextPixelsPerUnit = 500f;

        /// <summary>
        /// ToSprite lerps from Wet at the thin edge of a shape to Dark, which it reaches at a
        /// density of about 0.67 and above.
        /// </summary>
        private static readonly Color Wet = new Color(0.42f, 0.02f, 0.02f, 1f);
        private static readonly Color Dark = new Color(0.16f, 0f, 0f, 1f);

        /// <summary>
        /// Cached by kind × 1000 + variant. An entry that Unity reports as destroyed is drawn
        /// again.
        /// </summary>
        private static readonly Dictionary<int, Sprite> Marks = new Dictionary<int, Sprite>();
        /// <summary>
        /// Cached by shoulder, a bar, then the message text. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, TextSprite> Texts = new Dictionary<string, TextSprite>();
        /// <summary>
        /// Filled on the first Glyph call, from GlyphRows and then Twins.
        /// </summary>
        private static Dictionary<char, int[]> _glyphs;

        /// <summary>
        /// Holds a sprite together with the sizes GetText returns: width, full height and one
        /// line's height, in world units at scale 1.
        /// </summary>
        private sealed class TextSprite
        {
            public Sprite Sprite;
            public float Aspect, LineRatio, Ratio;
        }

        // Five bits a row, seven rows from the top, as hex: the letter, then its 14 digits.
        private static readonly string[] GlyphRows =
        {
            "A0E11111F111111", "B1E11111E11111E", "C0E11101010110E", "D1E11111111111E",
            "E1F10101E10101F", "F1F10101E101010", "G0E11101711110F", "H1111111F111111",
            "I0E04040404040E", "J0702020202120C", "K11121418141211", "L1010101010101F",
            "M111B1515111111", "N11111915131111", "O0E11111111110E", "P1E11111E101010",
            "Q0E11111115120D", "R1E11111E141211", "S0F10100E01011E", "T1F040404040404",
            "U1111111111110E", "V11111111110A04", "W1111111515150A", "X11110A040A1111",
            "Y11110A04040404", "Z1F01020408101F", "Б1F10101E11111E", "Г1F101010101010",
            "Ґ011F1010101010", "Д0E0A0A0A0A1F11", "Ж1515150E151515", "З0E11010601110E",
            "И11111315191111", "Й0A041113151911", "Л07090909090911", "П1F111111111111",
            "У1111110F01110E", "Ф040E1515150E04", "Ц12121212121F01", "Ч1111110F010101",
            "Ш1515151515151F", "Щ15151515151F01", "Ъ1808080E09090E", "Ы11111119151519",
            "Ь1010101E11111E", "Э0E11010701110E", "Ю1215151D151512", "Я0F11110F050911",
            "Є0E11101C10110E", "Ё0A001F101E101F", "Ї0A000E0404040E", "!04040404040004",
            "?0E110102040004", ".00000000000C0C", "'04040800000000", "-0000001F000000",
            " 00000000000000",
        };

        // Cyrillic letters drawn like their Latin twins.
        private const string Twins = "АAВBЕEКKМMНHОOРPСCТTХXІI";

        /// <summary>
        /// Each yield null waits a frame when this runs as a coroutine, so each of the 20 mark
        /// sprites, and both shoulders of each message, is built in a frame of its own. A null
        /// messages array stops after the marks.
        /// </summary>
        public static IEnumerator Warmup(string[] messages)
        {
            for (int k = 0; k <= (int)BloodKind.FootRight; k++)
            {
                for (int v = 0; v < Variants; v++)
                {
                    GetVariant((BloodKind)k, v);
                    yield return null;
                }
            }
            if (messages == null) yield break;
            for (int i = 0; i < messages.Length; i++)
            {
                for (int shoulder = 0; shoulder < 2; shoulder++)
                {
                    // The sizes are thrown away; this call is made only to fill the cache.
                    GetText(messages[i], shoulder, out _, out _, out _);
                    yield return null;
                }
            }
        }

        // A random variant of the kind.
        public static Sprite Get(BloodKind kind)
        {
            // The file imports UnityEngine and not System, so Random here is Unity's. The chosen
            // variant, 0 or 1, therefore changes from call to call, while drawing still uses the
            // seeded System.Random.
            return GetVariant(kind, Random.Range(0, Variants));
        }

        public static Sprite GetVariant(BloodKind kind, int variant)
        {
            // Example: Claw is 7, so variant 1 gets key 7001 and seed 7002.
            int key = (int)kind * 1000 + variant;
            // The != null test is Unity's, so it also catches a sprite that was destroyed
            // elsewhere.
            if (Marks.TryGetValue(key, out Sprite sprite) && sprite != null) return sprite;
            sprite = MakeMark(kind, new System.Random(key + 1));
            Marks[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// The message in blood. shoulder 0 leans the letters right, 1 leans them left. The sprite
        /// is aspect units wide and ratio units tall at scale 1, one line of it lineRatio units.
        /// Characters without a letter shape are skipped.
        /// </summary>
        public static Sprite GetText(string message, int shoulder, out float aspect, out float lineRatio, out float ratio)
        {
            // A null message gets the key "0|" or "1|", the same as an empty one, and is drawn as
            // empty. Any shoulder other than 0 leans left but still gets its own entry.
            string key = shoulder + "|" + message;
            if (!Texts.TryGetValue(key, out TextSprite text) || text.Sprite == null)
            {
                text = MakeText(message ?? string.Empty, shoulder);
                Texts[key] = text;
            }
            aspect = text.Aspect;
            lineRatio = text.LineRatio;
            ratio = text.Ratio;
            return text.Sprite;
        }

        // ---- Marks ----------------------------------------------------------

        // Shapes are laid out in units of the sprite's width, centred on 0, y up.
        private static Sprite MakeMark(BloodKind kind, System.Random rng)
        {
            var c = new Canvas(Size, Size);
            switch (kind)
            {
                // A centre disc of radius 0.17 with 8–12 blobs around it, each joined to the
                // centre by a tapering streak, then 10–19 specks between 0.22 and 0.38 out.
                case BloodKind.Splatter:
                    c.Disc(0f, 0f, 0.17f, 0.17f);
                    for (int i = 0, n = Range(rng, 8, 13); i < n; i++)
                    {
                        Vector2 d = Dir(rng);
                        c.Disc(d.x * Range(rng, 0.1f, 0.2f), d.y * Range(rng, 0.1f, 0.2f), Range(rng, 0.04f, 0.09f), Range(rng, 0.04f, 0.09f));
                        c.Line(0f, 0f, d.x * Range(rng, 0.25f, 0.36f), d.y * Range(rng, 0.25f, 0.36f), 0.03f, 0.008f);
                    }
                    Specks(c, rng, Range(rng, 10, 20), 0.22f, 0.38f, 0.008f, 0.025f);
                    break;
                case BloodKind.Spray:
                    // Fine drops thrown from the left edge, thinning out to the right.
                    for (int i = 0, n = Range(rng, 90, 140); i < n; i++)
                    {
                        // Raising u to the power 0.7 lifts it above u, so the median drop sits
                        // near 0.62 along. Across the spray, y spread grows from ±0.05 to ±0.39
                        // while the radius falls from 0.025 to 0.006.
                        float along = Mathf.Pow(Range(rng, 0f, 1f), 0.7f);
                        float x = -0.38f + along * 0.78f;
                        float y = Range(rng, -1f, 1f) * (0.05f + along * 0.34f);
                        float r = Mathf.Lerp(0.025f, 0.006f, along) * Range(rng, 0.6f, 1.2f);
                        c.Disc(x, y, r, r);
                    }
                    break;
                case BloodKind.Hand:
                {
                    // side mirrors the hand. The two middle fingers reach 0.07 past 0.2 and the
                    // outer two 0.03; then come a thumb and 1–3 drips under the palm.
                    float side = rng.Next(2) == 0 ? 1f : -1f;
                    c.Disc(0f, -0.1f, 0.1f, 0.12f);
                    for (int f = 0; f < 4; f++)
                    {
                        float x = (-0.075f + f * 0.05f) * side;
                        float tip = 0.2f + (f == 1 || f == 2 ? 0.07f : 0.03f) + Range(rng, -0.015f, 0.015f);
                        c.Line(x * 0.8f, 0f, x, tip, 0.026f, 0.02f);
                    }
                    c.Line(0.07f * side, -0.1f, 0.16f * side, 0.03f, 0.03f, 0.022f);
                    for (int i = 0, n = Range(rng, 1, 4); i < n; i++)
                    {
                        float x = Range(rng, -0.07f, 0.07f);
                        c.Line(x, -0.18f, x, Range(rng, -0.24f, -0.29f), 0.012f, 0.016f);
                    }
                    break;
                }
                case BloodKind.Smear:
                    // A blob at the left edge, then 6–9 strokes dragged right from it, each
                    // stopping a random distance out.
                    c.Disc(-0.34f, 0f, 0.06f, 0.12f);
                    for (int i = 0, n = Range(rng, 6, 10); i < n; i++)
                    {
                        float y = Range(rng, -0.11f, 0.11f);
                        c.Line(-0.36f, y, Range(rng, 0.05f, 0.4f), y + Range(rng, -0.03f, 0.03f), Range(rng, 0.012f, 0.03f), 0.004f);
                    }
                    break;
                case BloodKind.Drips:
                    // A band along the top at y 0.35, with 6–9 runs hanging 0.15–0.72 below it,
                    // each ending in a drop.
                    c.Line(-0.3f, 0.35f, 0.3f, 0.34f, 0.05f, 0.045f);
                    for (int i = 0, n = Range(rng, 6, 10); i < n; i++)
                    {
                        float x = Range(rng, -0.3f, 0.3f);
                        float end = 0.35f - Range(rng, 0.15f, 0.72f);
                        c.Line(x, 0.35f, x + Range(rng, -0.01f, 0.01f), end, 0.018f, 0.012f);
                        c.Disc(x, end, 0.02f, 0.026f);
                    }
                    break;
                case BloodKind.Pool:
                    // An ellipse with 6–9 lobes centred on its rim, which make the outline lumpy.
                    c.Disc(0f, 0f, 0.28f, 0.24f);
                    for (int i = 0, n = Range(rng, 6, 10); i < n; i++)
                    {
                        Vector2 d = Dir(rng);
                        c.Disc(d.x * 0.27f, d.y * 0.24f, Range(rng, 0.06f, 0.12f), Range(rng, 0.06f, 0.1f));
                    }
                    break;
                case BloodKind.Drop:
                    c.Disc(0f, 0f, 0.12f, 0.12f);
                    Specks(c, rng, Range(rng, 4, 9), 0.15f, 0.25f, 0.01f, 0.03f);
                    break;
                case BloodKind.Claw:
                    for (int i = 0, n = Range(rng, 3, 5); i < n; i++)
                    {
                        // The claws are spread evenly over 0.24: with n = 3 they sit at −0.12, 0
                        // and 0.12. n is 3 or 4, so n − 1 is never zero.
                        float x = -0.12f + i * 0.24f / (n - 1);
                        float bend = Range(rng, -0.04f, 0.04f);
                        // Each claw is two segments that are widest, 0.022, where they meet and
                        // thin toward both ends. The lower segment bends half again as far.
                        c.Line(x, 0.32f, x + bend, 0f, 0.006f, 0.022f);
                        c.Line(x + bend, 0f, x + bend * 1.5f, -0.32f, 0.022f, 0.005f);
                    }
                    break;
                case BloodKind.FootLeft:
                case BloodKind.FootRight:
                {
                    // Seen from above, the big toe of a left foot is on the right.
                    float side = kind == BloodKind.FootLeft ? 1f : -1f;
                    c.Disc(0f, -0.22f, 0.07f, 0.1f);
                    c.Disc(0.01f * side, 0.08f, 0.09f, 0.12f);
                    c.Line(-0.045f * side, -0.18f, -0.05f * side, 0.05f, 0.035f, 0.04f);
                    for (int t = 0; t < 5; t++)
                    {
                        // Toes step inward from x 0.07 × side, each 0.004 smaller and 0.012 lower;
                        // the last two drop a further 0.02.
                        float x = (0.07f - t * 0.035f) * side;
                        c.Disc(x, 0.27f - t * 0.012f - (t > 2 ? 0.02f : 0f), 0.03f - t * 0.004f, 0.032f - t * 0.004f);
                    }
                    break;
                }
            }
            // The same rng drives the edge noise, so the whole look of a mark follows its seed.
            return c.ToSprite("ParanoiaBlood" + kind, Size, rng);
        }

        /// <summary>
        /// Scatters count round dots, each in a random direction at a distance between near and far
        /// from the centre.
        /// </summary>
        private static void Specks(Canvas c, System.Random rng, int count, float near, float far, float minR, float maxR)
        {
            for (int i = 0; i < count; i++)
            {
                Vector2 d = Dir(rng) * Range(rng, near, far);
                float r = Range(rng, minR, maxR);
                c.Disc(d.x, d.y, r, r);
            }
        }

        // ---- Text -----------------------------------------------------------

        private static TextSprite MakeText(string message, int shoulder)
        {
            // Characters without a glyph are dropped before wrapping, so they take no room. Spaces
            // do have a glyph, which is why Trim is needed to remove those at the ends.
            var letters = new System.Text.StringBuilder();
            foreach (char ch in message)
            {
                if (Glyph(ch) != null) letters.Append(ch);
            }
            string[] lines = Wrap(letters.ToString().Trim());
            int longest = 0;
            foreach (string line in lines) longest = Mathf.Max(longest, line.Length);

            float lean = shoulder == 0 ? 0.25f : -0.25f;   // dots of shift per dot of height
            int slant = Mathf.CeilToInt(7 * Mathf.Abs(lean) * Cell);
            // Example: a four-letter line with shoulder 0 gives slant = ceil(7 × 0.25 × 10) = 18,
            // width = (4 × 6 + 2) × 10 + 18 = 278 and height = (10 + 1) × 10 = 110 pixels.
            int width = (longest * LetterCells + 2) * Cell + slant;
            int height = (lines.Length * LineCells + 1) * Cell;
            var c = new Canvas(width, height);
            // XOR with shoulder gives the two leans different jitter for the same message.
            var rng = new System.Random(message.GetHashCode() ^ shoulder);
            for (int l = 0; l < lines.Length; l++)
            {
                // Each line is centred; the first line sits on top.
                float left = Cell + (longest - lines[l].Length) * LetterCells * Cell * 0.5f + (lean < 0f ? slant : 0);
                // Canvas y runs upward, so lines are placed downward from the top.
                float top = height - Cell - l * LineCells * Cell;
                for (int i = 0; i < lines[l].Length; i++)
                {
                    int[] rows = Glyph(lines[l][i]);
                    for (int row = 0; row < 7; row++)
                    {
                        int bits = rows[row];
                        // A set dot with no set dot directly below it ends a stroke; 30% of those
                        // get a drip.
                        int below = row < 6 ? rows[row + 1] : 0;
                        for (int col = 0; col < 5; col++)
                        {
                            // Column 0 is the high bit, 0x10, of the five.
                            int bit = 0x10 >> col;
                            if ((bits & bit) == 0) continue;
                            // x is the letter's cell plus this row's lean of (6 − row) dots, so
                            // the bottom row is unshifted, plus up to 1.5 px of jitter.
                            float x = left + (i * LetterCells + col + 0.5f) * Cell + (6 - row) * lean * Cell + Range(rng, -1.5f, 1.5f);
                            float y = top - (row + 0.5f) * Cell + Range(rng, -1.5f, 1.5f);
                            float r = Cell * Range(rng, 0.62f, 0.78f);
                            c.DiscPx(x, y, r, r);
                            // The lowest dot of a stroke may run down.
                            if ((below & bit) == 0 && rng.NextDouble() < 0.3)
                            {
                                float end = y - Cell * Range(rng, 0.8f, 2.6f);
                                c.LinePx(x, y, x, end, Cell * 0.28f, Cell * 0.2f);
                                c.DiscPx(x, end, Cell * 0.3f, Cell * 0.36f);
                            }
                        }
                    }
                }
            }
            return new TextSprite
            {
                Sprite = c.ToSprite("ParanoiaBloodText", TextPixelsPerUnit, rng),
                Aspect = width / TextPixelsPerUnit,
                LineRatio = LineCells * Cell / TextPixelsPerUnit,
                Ratio = height / TextPixelsPerUnit
            };
        }

        // One line up to 14 letters; a longer one breaks at the space nearest its middle, or in the
        // middle when it has none.
        private static string[] Wrap(string text)
        {
            // Example: 20 letters with spaces at 5 and 12 give mid 10. 12 is nearer, so the lines
            // hold the first 12 letters and the last 7. On a tie the earlier space wins.
            if (text.Length <= MaxLineLetters) return new[] { text };
            int mid = text.Length / 2, cut = -1;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == ' ' && (cut < 0 || Mathf.Abs(i - mid) < Mathf.Abs(cut - mid))) cut = i;
            }
            // With no space the cut falls at Length / 2, so an odd length puts its extra letter on
            // the second line.
            if (cut < 0) return new[] { text.Substring(0, mid), text.Substring(mid) };
            return new[] { text.Substring(0, cut).Trim(), text.Substring(cut + 1).Trim() };
        }

        // The seven row masks of a letter, or null for a character without one.
        private static int[] Glyph(char ch)
        {
            if (_glyphs == null)
            {
                _glyphs = new Dictionary<char, int[]>();
                foreach (string g in GlyphRows)
                {
                    var masks = new int[7];
                    for (int row = 0; row < 7; row++) masks[row] = System.Convert.ToInt32(g.Substring(1 + row * 2, 2), 16);
                    _glyphs[g[0]] = masks;
                }
                // Entries are read in pairs, and the first character takes the second's mask
                // array. This depends on GlyphRows having filled in the Latin letters first.
                for (int i = 0; i < Twins.Length; i += 2) _glyphs[Twins[i]] = _glyphs[Twins[i + 1]];
            }
            return _glyphs.TryGetValue(ch, out int[] rows) ? rows : null;
        }

        // ---- Drawing --------------------------------------------------------

        private static int Range(System.Random rng, int min, int maxExclusive) => rng.Next(min, maxExclusive);

        /// <summary>
        /// Uses the seeded System.Random, so every value drawn depends only on the seed and the
        /// order of calls.
        /// </summary>
        private static float Range(System.Random rng, float min, float max) => min + (float)rng.NextDouble() * (max - min);

        private static Vector2 Dir(System.Random rng)
        {
            // A unit vector at an evenly distributed random angle.
            float a = Range(rng, 0f, Mathf.PI * 2f);
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }

        /// <summary>
        /// A density field: 1 at the middle of a shape, 0 on its edge, below 0 outside. Shapes
        /// overlap by keeping the larger value. Noise on the edge makes it ragged.
        /// </summary>
        private sealed class Canvas
        {
            private readonly int _w, _h;
            /// <summary>
            /// One density per pixel, row by row. The −1 start makes an untouched pixel fully
            /// transparent, since even with the most noise its alpha clamps to 0.
            /// </summary>
            private readonly float[] _d;

            public Canvas(int w, int h)
            {
                _w = w; _h = h;
                _d = new float[w * h];
                for (int i = 0; i < _d.Length; i++) _d[i] = -1f;
            }

            // In sprite units: the square is one unit wide, centred on 0.
            public void Disc(float x, float y, float rx, float ry) => DiscPx((x + 0.5f) * _w, (y + 0.5f) * _h, rx * _w, ry * _h);

            /// <summary>
            /// Both radii scale by the width only, so line thickness is measured in canvas widths.
            /// </summary>
            public void Line(float x0, float y0, float x1, float y1, float r0, float r1) =>
                LinePx((x0 + 0.5f) * _w, (y0 + 0.5f) * _h, (x1 + 0.5f) * _w, (y1 + 0.5f) * _h, r0 * _w, r1 * _w);

            public void DiscPx(float cx, float cy, float rx, float ry)
            {
                // Radii below 0.75 px are raised, so even a tiny dot still marks pixels.
                rx = Mathf.Max(rx, 0.75f); ry = Mathf.Max(ry, 0.75f);
                // The loops are clipped to the canvas, so any part of a shape beyond the edge is
                // cut off.
                for (int y = Mathf.Max(0, (int)(cy - ry)); y <= Mathf.Min(_h - 1, (int)(cy + ry) + 1); y++)
                {
                    for (int x = Mathf.Max(0, (int)(cx - rx)); x <= Mathf.Min(_w - 1, (int)(cx + rx) + 1); x++)
                    {
                        // Pixel centres sit at +0.5. The value is 1 at the centre, 0 on the
                        // ellipse and negative outside it.
                        float dx = (x + 0.5f - cx) / rx, dy = (y + 0.5f - cy) / ry;
                        Keep(x, y, 1f - (dx * dx + dy * dy));
                    }
                }
            }

            // A capsule whose radius runs from r0 at the start to r1 at the end.
            public void LinePx(float x0, float y0, float x1, float y1, float r0, float r1)
            {
                float rMax = Mathf.Max(Mathf.Max(r0, r1), 0.75f);
                float vx = x1 - x0, vy = y1 - y0;
                // The floor turns a zero-length line into a disc instead of dividing by zero.
                float len2 = Mathf.Max(vx * vx + vy * vy, 0.0001f);
                for (int y = Mathf.Max(0, (int)(Mathf.Min(y0, y1) - rMax)); y <= Mathf.Min(_h - 1, (int)(Mathf.Max(y0, y1) + rMax) + 1); y++)
                {
                    for (int x = Mathf.Max(0, (int)(Mathf.Min(x0, x1) - rMax)); x <= Mathf.Min(_w - 1, (int)(Mathf.Max(x0, x1) + rMax) + 1); x++)
                    {
                        float px = x + 0.5f - x0, py = y + 0.5f - y0;
                        // t projects the pixel onto the segment; clamping it rounds the ends.
                        float t = Mathf.Clamp01((px * vx + py * vy) / len2);
                        float r = Mathf.Max(Mathf.Lerp(r0, r1, t), 0.75f);
                        float dx = px - vx * t, dy = py - vy * t;
                        // Example: with r = 2 px and a pixel 1 px off the axis, the value is 1 −
                        // 1/4 = 0.75.
                        Keep(x, y, 1f - (dx * dx + dy * dy) / (r * r));
                    }
                }
            }

            private void Keep(int x, int y, float value)
            {
                int i = y * _w + x;
                // Keeping the maximum instead of adding stops overlapping shapes from piling up
                // density.
                if (value > _d[i]) _d[i] = value;
            }

            // Thick blood is darker; thin edges are wetter, lighter and ragged.
            public Sprite ToSprite(string name, float pixelsPerUnit, System.Random rng)
            {
                // Random offsets sample a different patch of Perlin noise for each sprite.
                float ox = Range(rng, 0f, 100f), oy = Range(rng, 0f, 100f);
                var pixels = new Color[_w * _h];
                for (int y = 0; y < _h; y++)
                {
                    for (int x = 0; x < _w; x++)
                    {
                        float d = _d[y * _w + x];
                        float noise = Mathf.PerlinNoise(ox + x * 0.09f, oy + y * 0.09f) - 0.5f;
                        Color color = Color.Lerp(Wet, Dark, Mathf.Clamp01(d * 1.5f));
                        // Alpha reaches 1 at density 0.25 before noise, and noise moves the edge
                        // by up to about ±0.4. Example: d = 0.1 with a raw noise of 0.3 gives 0.4
                        // + 0.24 = 0.64.
                        color.a = Mathf.Clamp01(d * 4f + noise * 0.8f);
                        pixels[y * _w + x] = color;
                    }
                }
                var tex = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
                // Clamp stops bilinear filtering from blending in the opposite edge.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.SetPixels(pixels);
                tex.Apply();
                // HideAndDontSave keeps the texture out of the hierarchy and out of saves and
                // unloads; nothing in this file destroys it.
                tex.hideFlags = HideFlags.HideAndDontSave;
                // A centre pivot matches shapes that are laid out around 0.
                Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, _w, _h), new Vector2(0.5f, 0.5f), pixelsPerUnit);
                sprite.name = name;
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
        }
    }
}
