/*
 * Renders short text into a BGRA pixel buffer using a fixed 5x7 bitmap font. Get turns a character
 * into its 35-bit mask, Bit reads one pixel from that mask, and Draw walks each character's rows
 * and columns, painting every set pixel as a scale-by-scale square. TextWidth uses the same
 * per-character advance as Draw, so callers can measure text to place it before drawing.
 */
namespace Airlock.Engine;

/// <summary>
/// 5x7 bitmap font as 35-bit masks: bits 34..30 = top row, bits 4..0 = bottom row,
/// the higher bit of a row is the more left column. Digits, uppercase and the few
/// symbols this HUD needs.
/// </summary>
public static class Glyphs5x7
{
    public const int W = 5, H = 7;

    /// <summary>
    /// Row 0 is the top row and column 0 the left column, so row 0, col 0 shifts by 34 (the highest
    /// bit) and row 6, col 4 shifts by 0.
    /// </summary>
    public static bool Bit(ulong glyph, int row, int col) => ((glyph >> ((6 - row) * 5 + (4 - col))) & 1UL) != 0;

    /// <summary>
    /// Characters not listed return 0, which Draw treats as a blank cell that still advances the
    /// pen.
    /// </summary>
    public static ulong Get(char c) => c switch
    {
        '0' => 0b01110_10001_10011_10101_11001_10001_01110,
        '1' => 0b00100_01100_00100_00100_00100_00100_01110,
        '2' => 0b01110_10001_00001_00010_00100_01000_11111,
        '3' => 0b11111_00010_00100_00010_00001_10001_01110,
        '4' => 0b00010_00110_01010_10010_11111_00010_00010,
        '5' => 0b11111_10000_11110_00001_00001_10001_01110,
        '6' => 0b00110_01000_10000_11110_10001_10001_01110,
        '7' => 0b11111_00001_00010_00100_01000_01000_01000,
        '8' => 0b01110_10001_10001_01110_10001_10001_01110,
        '9' => 0b01110_10001_10001_01111_00001_00010_01100,
        ':' => 0b00000_00100_00100_00000_00100_00100_00000,
        '-' or '—' => 0b00000_00000_00000_11111_00000_00000_00000,
        'A' => 0b01110_10001_10001_11111_10001_10001_10001,
        'C' => 0b01110_10001_10000_10000_10000_10001_01110,
        'D' => 0b11110_10001_10001_10001_10001_10001_11110,
        'E' => 0b11111_10000_11110_10000_10000_10000_11111,
        'I' => 0b01110_00100_00100_00100_00100_00100_01110,
        'K' => 0b10001_10010_10100_11000_10100_10010_10001,
        'L' => 0b10000_10000_10000_10000_10000_10000_11111,
        'N' => 0b10001_11001_10101_10011_10001_10001_10001,
        'O' => 0b01110_10001_10001_10001_10001_10001_01110,
        'R' => 0b11110_10001_10001_11110_10100_10010_10001,
        'S' => 0b01111_10000_10000_01110_00001_00001_11110,
        'U' => 0b10001_10001_10001_10001_10001_10001_01110,
        'B' => 0b11110_10001_10001_11110_10001_10001_11110,
        'F' => 0b11111_10000_10000_11110_10000_10000_10000,
        'P' => 0b11110_10001_10001_11110_10000_10000_10000,
        'T' => 0b11111_00100_00100_00100_00100_00100_00100,
        '.' => 0b00000_00000_00000_00000_00000_01100_01100,
        _ => 0UL,
    };

    /// <summary>
    /// Each character advances W+1 columns (a one-column gap), so the width includes a trailing
    /// gap; "12" at scale 2 gives 2 × 6 × 2 = 24 px.
    /// </summary>
    public static int TextWidth(string text, int scale) => text.Length * (W + 1) * scale;

    /// <summary>Draws text into a BGRA buffer at (x0,y0), top-left of the text box.</summary>
    public static void Draw(byte[] bgra, int spriteW, int spriteH, int x0, int y0, string text, int scale, byte b, byte g, byte r)
    {
        for (int i = 0; i < text.Length; i++)
        {
            // Uppercasing first lets lowercase input use the uppercase glyphs.
            ulong m = Get(char.ToUpperInvariant(text[i]));
            if (m == 0) continue;
            int cx = x0 + i * (W + 1) * scale;
            for (int row = 0; row < H; row++)
                for (int col = 0; col < W; col++)
                {
                    if (!Bit(m, row, col)) continue;
                    for (int dy = 0; dy < scale; dy++)
                        for (int dx = 0; dx < scale; dx++)
                        {
                            int x = cx + col * scale + dx, y = y0 + row * scale + dy;
                            // The uint cast also rejects negative coordinates, so text partly
                            // outside the sprite is clipped rather than wrapped.
                            if ((uint)x >= spriteW || (uint)y >= spriteH) continue;
                            int o = (y * spriteW + x) * 4;
                            // Only set bits are written, with alpha forced to 255; pixels behind
                            // unset bits keep whatever the buffer held.
                            bgra[o] = b; bgra[o + 1] = g; bgra[o + 2] = r; bgra[o + 3] = 255;
                        }
                }
        }
    }
}
