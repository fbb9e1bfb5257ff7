namespace IxvoLin;

// The glyph outlines come from the npm package lucide-static (icons/*.svg), under this notice:
//
// ISC License
//
// Copyright (c) 2026 Lucide Icons and Contributors
//
// Permission to use, copy, modify, and/or distribute this software for any
// purpose with or without fee is hereby granted, provided that the above
// copyright notice and this permission notice appear in all copies.
//
// THE SOFTWARE IS PROVIDED "AS IS" AND THE AUTHOR DISCLAIMS ALL WARRANTIES
// WITH REGARD TO THIS SOFTWARE INCLUDING ALL IMPLIED WARRANTIES OF
// MERCHANTABILITY AND FITNESS. IN NO EVENT SHALL THE AUTHOR BE LIABLE FOR
// ANY SPECIAL, DIRECT, INDIRECT, OR CONSEQUENTIAL DAMAGES OR ANY DAMAGES
// WHATSOEVER RESULTING FROM LOSS OF USE, DATA OR PROFITS, WHETHER IN AN
// ACTION OF CONTRACT, NEGLIGENCE OR OTHER TORTIOUS ACTION, ARISING OUT OF
// OR IN CONNECTION WITH THE USE OR PERFORMANCE OF THIS SOFTWARE.
//
// ---
//
// The following Lucide icons are derived from the Feather project:
//
// airplay, alert-circle, alert-octagon, alert-triangle, aperture, arrow-down-circle, arrow-down-left, arrow-down-right, arrow-down, arrow-left-circle, arrow-left, arrow-right-circle, arrow-right, arrow-up-circle, arrow-up-left, arrow-up-right, arrow-up, at-sign, calendar, cast, check, chevron-down, chevron-left, chevron-right, chevron-up, chevrons-down, chevrons-left, chevrons-right, chevrons-up, circle, clipboard, clock, code, columns, command, compass, corner-down-left, corner-down-right, corner-left-down, corner-left-up, corner-right-down, corner-right-up, corner-up-left, corner-up-right, crosshair, database, divide-circle, divide-square, dollar-sign, download, external-link, feather, frown, hash, headphones, help-circle, info, italic, key, layout, life-buoy, link-2, link, loader, lock, log-in, log-out, maximize, meh, minimize, minimize-2, minus-circle, minus-square, minus, monitor, moon, more-horizontal, more-vertical, move, music, navigation-2, navigation, octagon, pause-circle, percent, plus-circle, plus-square, plus, power, radio, rss, search, server, share, shopping-bag, sidebar, smartphone, smile, square, table-2, tablet, target, terminal, trash-2, trash, triangle, tv, type, upload, x-circle, x-octagon, x-square, x, zoom-in, zoom-out
//
// The MIT License (MIT) (for the icons listed above)
//
// Copyright (c) 2013-present Cole Bemis
//
// Permission is hereby granted, free of charge, to any person obtaining a copy
// of this software and associated documentation files (the "Software"), to deal
// in the Software without restriction, including without limitation the rights
// to use, copy, modify, merge, publish, distribute, sublicense, and/or sell
// copies of the Software, and to permit persons to whom the Software is
// furnished to do so, subject to the following conditions:
//
// The above copyright notice and this permission notice shall be included in all
// copies or substantial portions of the Software.
//
// THE SOFTWARE IS PROVIDED "AS IS", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR
// IMPLIED, INCLUDING BUT NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY,
// FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE
// AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER
// LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM,
// OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE
// SOFTWARE.

/// <summary>
/// Lucide's outlines on its 24-unit box, one XAML path string per SVG element, in Lucide's own
/// element order (circles, rects and lines written as paths). LucideIcon picks each part's role by
/// its index, so Gift has its ribbon line second, where its filled look knocks it out.
/// </summary>
internal static class LucideIconData
{
    public static IReadOnlyDictionary<LucideGlyph, string[]> Shapes { get; } = new Dictionary<LucideGlyph, string[]>
    {
        [LucideGlyph.House] =
        [
            "M15 21v-8a1 1 0 0 0 -1 -1h-4a1 1 0 0 0 -1 1v8",
            "M3 10a2 2 0 0 1 0.709 -1.528l7 -6a2 2 0 0 1 2.582 0l7 6A2 2 0 0 1 21 10v9a2 2 0 0 1 -2 2H5a2 2 0 0 1 -2 -2z",
        ],
        [LucideGlyph.Sparkles] =
        [
            "M11.017 2.814a1 1 0 0 1 1.966 0l1.051 5.558a2 2 0 0 0 1.594 1.594l5.558 1.051a1 1 0 0 1 0 1.966l-5.558 1.051a2 2 0 0 0 -1.594 1.594l-1.051 5.558a1 1 0 0 1 -1.966 0l-1.051 -5.558a2 2 0 0 0 -1.594 -1.594l-5.558 -1.051a1 1 0 0 1 0 -1.966l5.558 -1.051a2 2 0 0 0 1.594 -1.594z",
            "M20 2v4",
            "M22 4h-4",
            "M2 20a2 2 0 1 0 4 0a2 2 0 1 0 -4 0z",
        ],
        [LucideGlyph.Sparkle] =
        [
            "M11.017 2.814a1 1 0 0 1 1.966 0l1.051 5.558a2 2 0 0 0 1.594 1.594l5.558 1.051a1 1 0 0 1 0 1.966l-5.558 1.051a2 2 0 0 0 -1.594 1.594l-1.051 5.558a1 1 0 0 1 -1.966 0l-1.051 -5.558a2 2 0 0 0 -1.594 -1.594l-5.558 -1.051a1 1 0 0 1 0 -1.966l5.558 -1.051a2 2 0 0 0 1.594 -1.594z",
        ],
        [LucideGlyph.Brain] =
        [
            "M12 18V5",
            "M15 13a4.17 4.17 0 0 1 -3 -4 4.17 4.17 0 0 1 -3 4",
            "M17.707 6.294A3 3 0 1 0 12 5a3 3 0 1 0 -5.707 1.294",
            "M17.996 5.125a4 4 0 0 1 2.526 5.77",
            "M18 18a4 4 0 0 0 2 -7.465",
            "M19.967 17.482a4 4 0 1 1 -7.967 0.517 4 4 0 1 1 -7.967 -0.517",
            "M6 18a4 4 0 0 1 -2 -7.465",
            "M6.004 5.125a4 4 0 0 0 -2.526 5.77",
        ],
        [LucideGlyph.Puzzle] =
        [
            "M15.39 4.39a1 1 0 0 0 1.68 -0.474 2.5 2.5 0 1 1 3.014 3.015 1 1 0 0 0 -0.474 1.68l1.683 1.682a2.414 2.414 0 0 1 0 3.414L19.61 15.39a1 1 0 0 1 -1.68 -0.474 2.5 2.5 0 1 0 -3.014 3.015 1 1 0 0 1 0.474 1.68l-1.683 1.682a2.414 2.414 0 0 1 -3.414 0L8.61 19.61a1 1 0 0 0 -1.68 0.474 2.5 2.5 0 1 1 -3.014 -3.015 1 1 0 0 0 0.474 -1.68l-1.683 -1.682a2.414 2.414 0 0 1 0 -3.414L4.39 8.61a1 1 0 0 1 1.68 0.474 2.5 2.5 0 1 0 3.014 -3.015 1 1 0 0 1 -0.474 -1.68l1.683 -1.682a2.414 2.414 0 0 1 3.414 0z",
        ],
        [LucideGlyph.Settings] =
        [
            "M9.671 4.136a2.34 2.34 0 0 1 4.659 0 2.34 2.34 0 0 0 3.319 1.915 2.34 2.34 0 0 1 2.33 4.033 2.34 2.34 0 0 0 0 3.831 2.34 2.34 0 0 1 -2.33 4.033 2.34 2.34 0 0 0 -3.319 1.915 2.34 2.34 0 0 1 -4.659 0 2.34 2.34 0 0 0 -3.32 -1.915 2.34 2.34 0 0 1 -2.33 -4.033 2.34 2.34 0 0 0 0 -3.831A2.34 2.34 0 0 1 6.35 6.051a2.34 2.34 0 0 0 3.319 -1.915",
            "M9 12a3 3 0 1 0 6 0a3 3 0 1 0 -6 0z",
        ],
        [LucideGlyph.X] =
        [
            "M18 6 6 18",
            "m6 6 12 12",
        ],
        [LucideGlyph.ChevronLeft] =
        [
            "m15 18 -6 -6 6 -6",
        ],
        [LucideGlyph.ChevronRight] =
        [
            "m9 18 6 -6 -6 -6",
        ],
        [LucideGlyph.Square] =
        [
            "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1 -2 2h-14a2 2 0 0 1 -2 -2v-14a2 2 0 0 1 2 -2z",
        ],
        [LucideGlyph.AudioLines] =
        [
            "M2 10v3",
            "M6 6v11",
            "M10 3v18",
            "M14 8v7",
            "M18 5v13",
            "M22 10v3",
        ],
        [LucideGlyph.Music] =
        [
            "M21 16V3a1 1 0 0 0 -1.28 -0.96l-10 2.917a1 1 0 0 0 -0.72 0.96V19",
            "M15 16a3 3 0 1 0 6 0a3 3 0 1 0 -6 0z",
            "M3 19a3 3 0 1 0 6 0a3 3 0 1 0 -6 0z",
        ],
        [LucideGlyph.SkipBack] =
        [
            "M17.971 4.285A2 2 0 0 1 21 6v12a2 2 0 0 1 -3.029 1.715l-9.997 -5.998a2 2 0 0 1 -0.003 -3.432z",
            "M3 20V4",
        ],
        [LucideGlyph.Play] =
        [
            "M5 5a2 2 0 0 1 3.008 -1.728l11.997 6.998a2 2 0 0 1 0.003 3.458l-12 7A2 2 0 0 1 5 19z",
        ],
        [LucideGlyph.Pause] =
        [
            "M15 3h3a1 1 0 0 1 1 1v16a1 1 0 0 1 -1 1h-3a1 1 0 0 1 -1 -1v-16a1 1 0 0 1 1 -1z",
            "M6 3h3a1 1 0 0 1 1 1v16a1 1 0 0 1 -1 1h-3a1 1 0 0 1 -1 -1v-16a1 1 0 0 1 1 -1z",
        ],
        [LucideGlyph.SkipForward] =
        [
            "M21 4v16",
            "M6.029 4.285A2 2 0 0 0 3 6v12a2 2 0 0 0 3.029 1.715l9.997 -5.998a2 2 0 0 0 0.003 -3.432z",
        ],
        [LucideGlyph.CircleAlert] =
        [
            "M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0z",
            "M12 8L12 12",
            "M12 16L12.01 16",
        ],
        [LucideGlyph.Power] =
        [
            "M12 2v10",
            "M18.4 6.6a9 9 0 1 1 -12.77 0.04",
        ],
        [LucideGlyph.Copy] =
        [
            "M10 8h10a2 2 0 0 1 2 2v10a2 2 0 0 1 -2 2h-10a2 2 0 0 1 -2 -2v-10a2 2 0 0 1 2 -2z",
            "M4 16c-1.1 0 -2 -0.9 -2 -2V4c0 -1.1 0.9 -2 2 -2h10c1.1 0 2 0.9 2 2",
        ],
        [LucideGlyph.Signature] =
        [
            "m21 17 -2.156 -1.868A0.5 0.5 0 0 0 18 15.5v0.5a1 1 0 0 1 -1 1h-2a1 1 0 0 1 -1 -1c0 -2.545 -3.991 -3.97 -8.5 -4a1 1 0 0 0 0 5c4.153 0 4.745 -11.295 5.708 -13.5a2.5 2.5 0 1 1 3.31 3.284",
            "M3 21h18",
        ],
        [LucideGlyph.Pointer] =
        [
            "M22 14a8 8 0 0 1 -8 8",
            "M18 11v-1a2 2 0 0 0 -2 -2 2 2 0 0 0 -2 2",
            "M14 10V9a2 2 0 0 0 -2 -2 2 2 0 0 0 -2 2v1",
            "M10 9.5V4a2 2 0 0 0 -2 -2 2 2 0 0 0 -2 2v10",
            "M18 11a2 2 0 1 1 4 0v3a8 8 0 0 1 -8 8h-2c-2.8 0 -4.5 -0.86 -5.99 -2.34l-3.6 -3.6a2 2 0 0 1 2.83 -2.82L7 15",
        ],
        [LucideGlyph.AppWindow] =
        [
            "M4 4h16a2 2 0 0 1 2 2v12a2 2 0 0 1 -2 2h-16a2 2 0 0 1 -2 -2v-12a2 2 0 0 1 2 -2z",
            "M14 4v4",
            "M18 4v4",
            "M2 8h20",
        ],
        [LucideGlyph.TextCursor] =
        [
            "M17 22h-1a4 4 0 0 1 -4 -4V6a4 4 0 0 1 4 -4h1",
            "M7 22h1a4 4 0 0 0 4 -4",
            "M7 2h1a4 4 0 0 1 4 4",
        ],
        [LucideGlyph.Flame] =
        [
            "M12 3q1 4 4 6.5t3 5.5a1 1 0 0 1 -14 0 5 5 0 0 1 1 -3 1 1 0 0 0 5 0c0 -2 -1.5 -3 -1.5 -5q0 -2 2.5 -4",
        ],
        [LucideGlyph.Trash] =
        [
            "M10 11v6",
            "M14 11v6",
            "M19 6v14a2 2 0 0 1 -2 2H7a2 2 0 0 1 -2 -2V6",
            "M3 6h18",
            "M8 6V4a2 2 0 0 1 2 -2h4a2 2 0 0 1 2 2v2",
        ],
        [LucideGlyph.Globe] =
        [
            "M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0z",
            "M12 2a14.5 14.5 0 0 0 0 20 14.5 14.5 0 0 0 0 -20",
            "M2 12h20",
        ],
        [LucideGlyph.SquareDashed] =
        [
            "M5 3a2 2 0 0 0 -2 2",
            "M19 3a2 2 0 0 1 2 2",
            "M21 19a2 2 0 0 1 -2 2",
            "M5 21a2 2 0 0 1 -2 -2",
            "M9 3h1",
            "M9 21h1",
            "M14 3h1",
            "M14 21h1",
            "M3 9v1",
            "M21 9v1",
            "M3 14v1",
            "M21 14v1",
        ],
        [LucideGlyph.TriangleAlert] =
        [
            "m21.73 18 -8 -14a2 2 0 0 0 -3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73 -3",
            "M12 9v4",
            "M12 17h0.01",
        ],
        [LucideGlyph.Calendar] =
        [
            "M8 2v3",
            "M16 2v3",
            "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1 -2 2h-14a2 2 0 0 1 -2 -2v-14a2 2 0 0 1 2 -2z",
            "M3 9h18",
        ],
        [LucideGlyph.Code] =
        [
            "m16 18 6 -6 -6 -6",
            "m8 6 -6 6 6 6",
        ],
        [LucideGlyph.Mail] =
        [
            "m22 7 -8.991 5.727a2 2 0 0 1 -2.009 0L2 7",
            "M4 4h16a2 2 0 0 1 2 2v12a2 2 0 0 1 -2 2h-16a2 2 0 0 1 -2 -2v-12a2 2 0 0 1 2 -2z",
        ],
        [LucideGlyph.MessageCircle] =
        [
            "M2.992 16.342a2 2 0 0 1 0.094 1.167l-1.065 3.29a1 1 0 0 0 1.236 1.168l3.413 -0.998a2 2 0 0 1 1.099 0.092 10 10 0 1 0 -4.777 -4.719",
        ],
        [LucideGlyph.FileText] =
        [
            "M6 22a2 2 0 0 1 -2 -2V4a2 2 0 0 1 2 -2h8a2.4 2.4 0 0 1 1.704 0.706l3.588 3.588A2.4 2.4 0 0 1 20 8v12a2 2 0 0 1 -2 2z",
            "M14 2v5a1 1 0 0 0 1 1h5",
            "M10 9H8",
            "M16 13H8",
            "M16 17H8",
        ],
        [LucideGlyph.RefreshCw] =
        [
            "M3 12a9 9 0 0 1 9 -9 9.75 9.75 0 0 1 6.74 2.74L21 8",
            "M21 3v5h-5",
            "M21 12a9 9 0 0 1 -9 9 9.75 9.75 0 0 1 -6.74 -2.74L3 16",
            "M8 16H3v5",
        ],
        [LucideGlyph.Undo2] =
        [
            "M9 14 4 9l5 -5",
            "M4 9h10.5a5.5 5.5 0 0 1 5.5 5.5 5.5 5.5 0 0 1 -5.5 5.5H11",
        ],
        [LucideGlyph.BadgeCheck] =
        [
            "M3.85 8.62a4 4 0 0 1 4.78 -4.77 4 4 0 0 1 6.74 0 4 4 0 0 1 4.78 4.78 4 4 0 0 1 0 6.74 4 4 0 0 1 -4.77 4.78 4 4 0 0 1 -6.75 0 4 4 0 0 1 -4.78 -4.77 4 4 0 0 1 0 -6.76",
            "m16 9 -5.5 5.5L8 12",
        ],
        [LucideGlyph.Compass] =
        [
            "M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0z",
            "m16.24 7.76 -1.804 5.411a2 2 0 0 1 -1.265 1.265L7.76 16.24l1.804 -5.411a2 2 0 0 1 1.265 -1.265z",
        ],
        [LucideGlyph.Layers] =
        [
            "M12.83 2.18a2 2 0 0 0 -1.66 0L2.6 6.08a1 1 0 0 0 0 1.83l8.58 3.91a2 2 0 0 0 1.66 0l8.58 -3.9a1 1 0 0 0 0 -1.83z",
            "M2 12a1 1 0 0 0 0.58 0.91l8.6 3.91a2 2 0 0 0 1.65 0l8.58 -3.9A1 1 0 0 0 22 12",
            "M2 17a1 1 0 0 0 0.58 0.91l8.6 3.91a2 2 0 0 0 1.65 0l8.58 -3.9A1 1 0 0 0 22 17",
        ],
        [LucideGlyph.MessageSquareText] =
        [
            "M22 17a2 2 0 0 1 -2 2H6.828a2 2 0 0 0 -1.414 0.586l-2.202 2.202A0.71 0.71 0 0 1 2 21.286V5a2 2 0 0 1 2 -2h16a2 2 0 0 1 2 2z",
            "M7 11h10",
            "M7 15h6",
            "M7 7h8",
        ],
        [LucideGlyph.CircleUser] =
        [
            "M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0z",
            "M9 10a3 3 0 1 0 6 0a3 3 0 1 0 -6 0z",
            "M7 20.662V19a2 2 0 0 1 2 -2h6a2 2 0 0 1 2 2v1.662",
        ],
        [LucideGlyph.LogOut] =
        [
            "m16 17 5 -5 -5 -5",
            "M21 12H9",
            "M9 21H5a2 2 0 0 1 -2 -2V5a2 2 0 0 1 2 -2h4",
        ],
        [LucideGlyph.LayoutGrid] =
        [
            "M4 3h5a1 1 0 0 1 1 1v5a1 1 0 0 1 -1 1h-5a1 1 0 0 1 -1 -1v-5a1 1 0 0 1 1 -1z",
            "M15 3h5a1 1 0 0 1 1 1v5a1 1 0 0 1 -1 1h-5a1 1 0 0 1 -1 -1v-5a1 1 0 0 1 1 -1z",
            "M15 14h5a1 1 0 0 1 1 1v5a1 1 0 0 1 -1 1h-5a1 1 0 0 1 -1 -1v-5a1 1 0 0 1 1 -1z",
            "M4 14h5a1 1 0 0 1 1 1v5a1 1 0 0 1 -1 1h-5a1 1 0 0 1 -1 -1v-5a1 1 0 0 1 1 -1z",
        ],
        [LucideGlyph.Circle] =
        [
            "M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0z",
        ],
        [LucideGlyph.Rocket] =
        [
            "M12 15v5s3.03 -0.55 4 -2c1.08 -1.62 0 -5 0 -5",
            "M4.5 16.5c-1.5 1.26 -2 5 -2 5s3.74 -0.5 5 -2c0.71 -0.84 0.7 -2.13 -0.09 -2.91a2.18 2.18 0 0 0 -2.91 -0.09",
            "M9 12a22 22 0 0 1 2 -3.95A12.88 12.88 0 0 1 22 2c0 2.72 -0.78 7.5 -6 11a22.4 22.4 0 0 1 -4 2z",
            "M9 12H4s0.55 -3.03 2 -4c1.62 -1.08 5 0.05 5 0.05",
        ],
        [LucideGlyph.Cpu] =
        [
            "M12 20v2",
            "M12 2v2",
            "M17 20v2",
            "M17 2v2",
            "M2 12h2",
            "M2 17h2",
            "M2 7h2",
            "M20 12h2",
            "M20 17h2",
            "M20 7h2",
            "M7 20v2",
            "M7 2v2",
            "M6 4h12a2 2 0 0 1 2 2v12a2 2 0 0 1 -2 2h-12a2 2 0 0 1 -2 -2v-12a2 2 0 0 1 2 -2z",
            "M9 8h6a1 1 0 0 1 1 1v6a1 1 0 0 1 -1 1h-6a1 1 0 0 1 -1 -1v-6a1 1 0 0 1 1 -1z",
        ],
        [LucideGlyph.Download] =
        [
            "M12 15V3",
            "M21 15v4a2 2 0 0 1 -2 2H5a2 2 0 0 1 -2 -2v-4",
            "m7 10 5 5 5 -5",
        ],
        [LucideGlyph.History] =
        [
            "M3 12a9 9 0 1 0 9 -9 9.75 9.75 0 0 0 -6.74 2.74L3 8",
            "M3 3v5h5",
            "M12 7v5l4 2",
        ],
        [LucideGlyph.Mic] =
        [
            "M12 19v3",
            "M19 10v2a7 7 0 0 1 -14 0v-2",
            "M12 2h0a3 3 0 0 1 3 3v7a3 3 0 0 1 -3 3h0a3 3 0 0 1 -3 -3v-7a3 3 0 0 1 3 -3z",
        ],
        [LucideGlyph.Lock] =
        [
            "M5 11h14a2 2 0 0 1 2 2v7a2 2 0 0 1 -2 2h-14a2 2 0 0 1 -2 -2v-7a2 2 0 0 1 2 -2z",
            "M7 11V7a5 5 0 0 1 10 0v4",
        ],
        [LucideGlyph.Gift] =
        [
            "M20 11v8a2 2 0 0 1 -2 2H6a2 2 0 0 1 -2 -2v-8",
            "M12 7v14",
            "M7.5 7a1 1 0 0 1 0 -5A4.8 8 0 0 1 12 7a4.8 8 0 0 1 4.5 -5 1 1 0 0 1 0 5",
            "M4 7h16a1 1 0 0 1 1 1v2a1 1 0 0 1 -1 1h-16a1 1 0 0 1 -1 -1v-2a1 1 0 0 1 1 -1z",
        ],
        [LucideGlyph.Check] =
        [
            "M20 6 9 17l-5 -5",
        ],
        [LucideGlyph.Plus] =
        [
            "M5 12h14",
            "M12 5v14",
        ],
        [LucideGlyph.ArrowUp] =
        [
            "m5 12 7 -7 7 7",
            "M12 19V5",
        ],
        [LucideGlyph.Volume2] =
        [
            "M11 4.702a0.705 0.705 0 0 0 -1.203 -0.498L6.413 7.587A1.4 1.4 0 0 1 5.416 8H3a1 1 0 0 0 -1 1v6a1 1 0 0 0 1 1h2.416a1.4 1.4 0 0 1 0.997 0.413l3.383 3.384A0.705 0.705 0 0 0 11 19.298z",
            "M16 9a5 5 0 0 1 0 6",
            "M19.364 18.364a9 9 0 0 0 0 -12.728",
        ],
        [LucideGlyph.VolumeX] =
        [
            "M11 4.702a0.7 0.7 0 0 0 -1.203 -0.498L6.413 7.587A1.4 1.4 0 0 1 5.416 8H3a1 1 0 0 0 -1 1v6a1 1 0 0 0 1 1h2.416a1.4 1.4 0 0 1 0.997 0.413l3.383 3.384A0.7 0.7 0 0 0 11 19.298z",
            "m16.5 14.5 5 -5",
            "m16.5 9.5 5 5",
        ],
        [LucideGlyph.Send] =
        [
            "M10.03 15.76a3 3 0 0 0 -1.8 -1.8l-5.71 -2.08a1 1 0 0 1 0.1 -1.8l17 -7a1 1 0 0 1 1.3 1.3l-7 17a1 1 0 0 1 -1.86 -0.04z",
            "M20.7 3.3 9.34 14.66",
        ],
        [LucideGlyph.Coins] =
        [
            "M13.744 17.736a6 6 0 1 1 -7.48 -7.48",
            "M15 6h1v4",
            "m6.134 14.768 0.866 -0.5 2 3.464",
            "M10 8a6 6 0 1 0 12 0a6 6 0 1 0 -12 0z",
        ],
    };
}
