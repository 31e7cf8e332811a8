/*
 * Holds the fixed text layout of every title card and the loading banner, keyed by lowercase card
 * name, and returns it through Of. The table is built once, when the class is first used, from
 * Line records made by the L and Lines helpers. NitroCardLayer._Draw uses these records: it scales
 * each position and size from the 640x480 play space to the viewport, shears the text by the
 * slant, rotates it and stretches it horizontally by Sx. Episode cards p01 to p19 and the prologue
 * card b01 each carry three lines, while loadscr carries one.
 */
using System.Collections.Generic;

namespace I76.Game.Ui
{
    // Text layout of the mission-briefing title cards and the loading banner,
    // in the 640x480 play space.
    public static class NitroCards
    {
        /// <summary>
        /// Size is in play-space pixels, Slant and Rot are in degrees, X and Y place the text's
        /// baseline origin in play space, and Sx widens the glyphs horizontally above 1 or narrows
        /// them below 1. For example, in a 1280x960 viewport the scale is 2, so the p01 title at
        /// size 62.06 draws at 124 px from (166.56, 495.7). Underline defaults to false, and only
        /// the EPISODE or PROLOGUE heading sets it.
        /// </summary>
        public sealed record Line(string Text, float Size, float Slant, float Rot,
            float X, float Y, float Sx, bool Underline = false);

        /// <summary>
        /// Returns the params array itself, so the table stores exactly the array built at the call
        /// site, with the lines in the listed draw order.
        /// </summary>
        private static Line[] Lines(params Line[] l)
        {
            return l;
        }

        /// <summary>
        /// Short factory that keeps each table row on one line; its arguments follow the Line field
        /// order.
        /// </summary>
        private static Line L(string t, float size, float slant, float rot,
            float x, float y, float sx, bool underline = false)
        {
            return new Line(t, size, slant, rot, x, y, sx, underline);
        }

        /// <summary>
        /// Keys must be lowercase because Of lowercases the name before the lookup. In each episode
        /// card the heading and title share a rotation near 25 degrees, while the date sits almost
        /// level near the bottom edge, around y 456.
        /// </summary>
        private static readonly Dictionary<string, Line[]> Table = new Dictionary<string, Line[]>
        {
            ["p01"] = Lines(
                L("EPISODE 1", 28.22f, 18.54f, 25.06f, 94.95f, 153.18f, 1.066f, true),
                L("\"A New Hope\"", 62.06f, 18.57f, 24.96f, 83.28f, 247.85f, 0.972f),
                L("March 24, 1975", 48.64f, 18.77f, -0.01f, 320.33f, 456.59f, 0.988f)),
            ["p02"] = Lines(
                L("EPISODE 2", 28.87f, 18.28f, 25.02f, 95.35f, 153.55f, 1.05f, true),
                L("\"Mad Clown Disease\"", 59.63f, 18.74f, 24.99f, 14.86f, 279.86f, 1.008f),
                L("January 16, 1974", 49.02f, 18.78f, 0.02f, 293.18f, 457.4f, 0.984f)),
            ["p03"] = Lines(
                L("EPISODE 3", 28.49f, 18.53f, 25.07f, 94.75f, 152.23f, 1.057f, true),
                L("\"Bad Fuel\"", 60.82f, 18.68f, 24.99f, 77.88f, 251.31f, 0.991f),
                L("June 11, 1975", 48.6f, 18.77f, -0.08f, 364.88f, 456.1f, 0.997f)),
            ["p04"] = Lines(
                L("EPISODE 4", 28.63f, 18.39f, 24.99f, 94.31f, 152.55f, 1.05f, true),
                L("\"Two Days Before\"", 59.99f, 18.64f, 24.99f, 35.13f, 269.43f, 1.004f),
                L("July 1, 1976", 47.14f, 18.75f, 0.07f, 398.47f, 456.48f, 1.024f)),
            ["p05"] = Lines(
                L("EPISODE 5", 28.2f, 18.56f, 25.11f, 94.72f, 152.61f, 1.067f, true),
                L("\"Stop 'N' Go\"", 59.7f, 18.51f, 25.01f, 100.33f, 240.44f, 1.011f),
                L("November 20, 1974", 50.36f, 18.78f, 0.01f, 242.8f, 456.78f, 0.957f)),
            ["p06"] = Lines(
                L("EPISODE 6", 28.96f, 18.54f, 25.03f, 94.7f, 153.65f, 1.037f, true),
                L("\"Crimson\"", 59.77f, 18.72f, 25.03f, 116.48f, 232.09f, 1.009f),
                L("July 3, 1975", 47.43f, 18.76f, 0.01f, 390.96f, 456.88f, 1.016f)),
            ["p07"] = Lines(
                L("EPISODE 7", 28.93f, 18.52f, 25.03f, 95.34f, 153.12f, 1.037f, true),
                L("\"Piece Be With You\"", 59.14f, 18.7f, 25.01f, 31f, 271.66f, 1.017f),
                L("May 12, 1976", 50.15f, 18.7f, -0.1f, 369.36f, 457.22f, 0.96f)),
            ["p08"] = Lines(
                L("EPISODE 8", 26.85f, 18.6f, 25.09f, 94.82f, 153.03f, 1.124f, true),
                L("\"Betrayed\"", 61.45f, 18.55f, 24.97f, 110.04f, 236.24f, 0.977f),
                L("September 2, 1975", 46.22f, 18.77f, 0.01f, 251.41f, 455.41f, 1.041f)),
            ["p09"] = Lines(
                L("EPISODE 9", 28.72f, 18.5f, 25.01f, 94.56f, 152.68f, 1.05f, true),
                L("\"Mojo Rising\"", 62.1f, 18.72f, 25.02f, 82.04f, 248.8f, 0.974f),
                L("April 5, 1976", 50.49f, 18.7f, -0.07f, 373.51f, 457.5f, 0.955f)),
            ["p10"] = Lines(
                L("EPISODE 10", 28.19f, 18.49f, 25.03f, 94.42f, 152.78f, 1.067f, true),
                L("\"Mother\"", 63.09f, 18.65f, 24.95f, 132.63f, 224.77f, 0.957f),
                L("November 7, 1975", 49.62f, 18.68f, -0.11f, 273.8f, 456.69f, 0.972f)),
            ["p11"] = Lines(
                L("EPISODE 11", 28.41f, 18.53f, 25.04f, 95.07f, 153.93f, 1.058f, true),
                L("\"Never Get Out\"", 60.8f, 18.77f, 24.98f, 62.22f, 255.78f, 0.993f),
                L("June 23, 1975", 47.24f, 18.8f, 0.03f, 351.71f, 456.23f, 1.022f)),
            ["p12"] = Lines(
                L("EPISODE 12", 29.81f, 18.43f, 25.02f, 94.52f, 153.22f, 1.013f, true),
                L("\"Allies\"", 61.54f, 18.56f, 24.92f, 99.02f, 240.22f, 0.977f),
                L("March 19, 1976", 48.9f, 18.76f, 0.02f, 323.03f, 457.22f, 0.985f)),
            ["p13"] = Lines(
                L("EPISODE 13", 27.67f, 18.58f, 25.07f, 95.6f, 152.87f, 1.085f, true),
                L("\"Shutdown\"", 60.67f, 18.62f, 25.01f, 93.86f, 241.81f, 0.992f),
                L("May 27, 1975", 47.24f, 18.76f, 0f, 368.96f, 455.85f, 1.021f)),
            ["p14"] = Lines(
                L("EPISODE 14", 28.13f, 18.49f, 25.02f, 93.99f, 153.42f, 1.067f, true),
                L("\"Nice Try\"", 62.57f, 18.5f, 24.95f, 100.14f, 239.33f, 0.962f),
                L("February 3, 1976", 50.48f, 18.77f, -0.02f, 292.05f, 457.63f, 0.953f)),
            ["p15"] = Lines(
                L("EPISODE 15", 27.66f, 18.49f, 25.07f, 94.68f, 153.47f, 1.085f, true),
                L("\"Decoys\"", 61.3f, 18.86f, 24.99f, 101.63f, 239.17f, 0.982f),
                L("June 30, 1975", 50.07f, 18.56f, -0.2f, 350.61f, 457.03f, 0.962f)),
            ["p16"] = Lines(
                L("EPISODE 16", 27.71f, 18.49f, 25.06f, 94.88f, 152.97f, 1.085f, true),
                L("\"Foxy Cat\"", 60.71f, 18.66f, 24.97f, 102.88f, 237.92f, 0.993f),
                L("October 15, 1974", 49.54f, 18.78f, -0.04f, 294.02f, 456.48f, 0.973f)),
            ["p17"] = Lines(
                L("EPISODE 17", 28.34f, 18.47f, 25.06f, 94.95f, 154.23f, 1.067f, true),
                L("\"Velocity\"", 60.69f, 18.79f, 24.96f, 98.36f, 239.53f, 0.992f),
                L("October 28, 1974", 47.85f, 18.79f, 0.01f, 289.87f, 455.98f, 1.009f)),
            ["p18"] = Lines(
                L("EPISODE 18", 28.33f, 18.46f, 25.05f, 95.75f, 153.11f, 1.067f, true),
                L("\"Break-In\"", 60.59f, 18.81f, 25.03f, 93.08f, 242.13f, 0.996f),
                L("December 24, 1974", 48.94f, 18.7f, -0.03f, 243.74f, 456.25f, 0.982f)),
            ["p19"] = Lines(
                L("EPISODE 19", 29.7f, 18.22f, 24.99f, 94.72f, 153.51f, 1.013f, true),
                L("\"Assassination\"", 59.21f, 18.7f, 25.02f, 54.53f, 260.27f, 1.019f),
                L("April 4, 1976", 49.77f, 18.73f, -0.1f, 376.99f, 457.23f, 0.969f)),
            ["b01"] = Lines(
                L("PROLOGUE", 28.13f, 18.41f, 25.03f, 96f, 153.11f, 1.067f, true),
                L("\"Auto-Vigilante 101\"", 59.84f, 18.74f, 25f, 24.29f, 273.93f, 1.009f),
                L("February 2, 1974", 45.87f, 18.64f, 0.02f, 296.09f, 455.81f, 1.053f)),
            ["loadscr"] = Lines(
                L("DRIVE OFFENSIVELY...", 42.38f, 18.83f, 0.01f, 176.79f, 442.32f, 0.99f)),
        };

        // Card name, case-insensitive; a trailing "load" (the loading variant) maps
        // to the same card. Null when the card has no text layout.
        public static Line[] Of(string card)
        {
            // card must not be null, because calling ToLowerInvariant on null throws a
            // NullReferenceException.
            string key = card.ToLowerInvariant();
            // Strips the four-character suffix, so "P03Load" becomes "p03load" and then "p03". The
            // banner key "loadscr" does not end in "load", so it is kept whole.
            key = key.EndsWith("load") ? key.Substring(0, key.Length - 4) : key.ToLowerInvariant();
            // An unknown key gives null rather than throwing. A found card returns the table's own
            // array, not a copy, so a caller that replaces an element changes it for every later
            // lookup too.
            return Table.GetValueOrDefault(key);
        }
    }
}
