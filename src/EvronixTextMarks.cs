using System.Text.RegularExpressions;
using System.Drawing;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;

namespace IxvoLin;

// Marks an answer draws on the thing itself. The agent writes [UNDERLINE: "words"],
// [CIRCLE: "words"] or [CONNECT: "source" -> "target"]. The tags are stripped from what is read
// out, the words are searched for on the screen (the lasso region's screen, the screen named
// with ":screenN", or the screen under the mouse), and the mark is drawn over the words found.
//
// Coordinates written as @x,y are taken from the answer screenshot and only used as a hint for
// choosing between several places where the words appear.
//
// A mark whose words are not found draws nothing.
internal static class EvronixTextMarks
{
    // A complete tag: kind, quoted text, optional @x,y, optional -> "target" with its own @x,y,
    // and an optional :screenN.
    public static readonly Regex Pattern = new Regex(
        "[ \\t]?\\[" +
        "(UNDERLINE|CIRCLE|CONNECT):\\s*" +
        "\"((?:[^\"\\\\\\n]|\\\\.)*)\"" +
        "(?:\\s*@\\s*(\\d+)\\s*,\\s*(\\d+))?" +
        "(?:\\s*->\\s*\"((?:[^\"\\\\\\n]|\\\\.)*)\"" +
        "(?:\\s*@\\s*(\\d+)\\s*,\\s*(\\d+))?)?" +
        "\\s*(?::screen(\\d+))?\\]");

    // Any tag left after Pattern, including one that does not parse, so it is never read aloud.
    public static readonly Regex LeftoverPattern = new Regex(
        "[ \\t]?\\[(?:UNDERLINE|CIRCLE|CONNECT):[^\\]\\n]*\\]");

    public static string Strip(string text) =>
        string.IsNullOrEmpty(text) ? text ?? "" : LeftoverPattern.Replace(Pattern.Replace(text, ""), "");

    public static bool HasAny(string text) =>
        !string.IsNullOrEmpty(text) && LeftoverPattern.IsMatch(text);

    // [UNDERLINE: "text"] [CIRCLE: "text"], optionally @x,y taken from the answer screenshot,
    // and [CONNECT: "source" -> "target"] where the target may carry its own @x,y.
    public static EvronixTextMark? FromMatch(Match match, int spokenCharacterOffset)
    {
        TextMarkKind kind = match.Groups[1].Value switch
        {
            "UNDERLINE" => TextMarkKind.Underline,
            "CIRCLE" => TextMarkKind.Circle,
            _ => TextMarkKind.Connect
        };
        string first = Unescape(match.Groups[2].Value);
        string? second = match.Groups[5].Success ? Unescape(match.Groups[5].Value) : null;
        // A blank quote would fold to an empty query, which Find would never match.
        if (first.Trim().Length == 0) return null;
        if (kind == TextMarkKind.Connect && string.IsNullOrWhiteSpace(second)) return null;

        // A kind that takes no target drops one it was given.
        if (kind != TextMarkKind.Connect) second = null;

        return new EvronixTextMark(
            kind,
            first,
            HintFrom(match.Groups[3], match.Groups[4]),
            second,
            kind == TextMarkKind.Connect ? HintFrom(match.Groups[6], match.Groups[7]) : null,
            int.TryParse(match.Groups[8].Value, out var screen) ? screen : null,
            spokenCharacterOffset);
    }

    static Point? HintFrom(Group x, Group y) =>
        x.Success && y.Success && int.TryParse(x.Value, out var px) && int.TryParse(y.Value, out var py)
            ? new Point(px, py)
            : null;

    static string Unescape(string quoted)
    {
        // Quick return when there is nothing to unescape, the common case.
        if (quoted.IndexOf('\\') < 0) return quoted;
        var result = new System.Text.StringBuilder(quoted.Length);
        for (var index = 0; index < quoted.Length; index++)
        {
            // A backslash keeps the character after it and is dropped; a trailing lone backslash
            // is kept as written.
            if (quoted[index] == '\\' && index + 1 < quoted.Length) index++;
            result.Append(quoted[index]);
        }
        return result.ToString();
    }

    // Reads each screen the marks point at once and finds every mark on it. `screenshots` is
    // the answer's captures, which is how an image hint is turned into screen coordinates.
    public static async Task<List<ResolvedTextMark>> ResolveAsync(
        IReadOnlyList<EvronixTextMark> marks,
        IReadOnlyList<CapturedScreenshot>? screenshots,
        Rectangle? lassoRegion)
    {
        var resolved = new List<ResolvedTextMark>();
        if (marks.Count == 0) return resolved;

        try
        {
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is null)
            {
                Logger.Log("TextMarks", $"text marks: {marks.Count} asked, no OCR language available");
                return resolved;
            }

            var monitors = ScreenCaptureUtility.MonitorBounds();
            if (monitors.Count == 0) return resolved;

            // One OCR pass per screen, however many marks point at it.
            var screens = new Dictionary<int, ScreenText?>();
            foreach (var mark in marks)
            {
                // Each mark may name a different screen, so the screen is chosen per mark but read
                // only once.
                var screenIndex = ScreenFor(mark, monitors, lassoRegion);
                if (!screens.TryGetValue(screenIndex, out var screen))
                {
                    screen = await ReadScreenAsync(engine, monitors[screenIndex]);
                    screens[screenIndex] = screen;
                }
                // A failed capture is cached as null too, so later marks on that screen skip it
                // without capturing again.
                if (screen is null) continue;

                // The screenshot hint is only used when no lasso region says where the answer means.
                var shot = lassoRegion is not null
                    ? null
                    : screenshots?.FirstOrDefault(s => s.ScreenIndex == screenIndex);
                RectangleF? region = lassoRegion;
                RectangleF? excluded = null;

                if (mark.Kind == TextMarkKind.Connect)
                {
                    // The target is found first, and the source may not overlap it, so the same
                    // words cannot be both ends of the arrow.
                    var target = Choose(
                        Find(screen, mark.Target!),
                        HintOnScreen(mark.TargetHint, shot),
                        region, screen.Scale, null);
                    if (target is null) continue;

                    var targetPoint = Centre(target.Value);
                    var source = Choose(
                        Find(screen, mark.Text),
                        HintOnScreen(mark.Hint, shot) ?? targetPoint,
                        region, screen.Scale, target);
                    if (source is null) continue;

                    resolved.Add(new ResolvedTextMark(
                        mark.Kind, source.Value, target, screen.Scale, mark.SpokenCharacterOffset));
                    continue;
                }

                var box = Choose(Find(screen, mark.Text), HintOnScreen(mark.Hint, shot), region, screen.Scale, excluded);
                if (box is not null)
                {
                    resolved.Add(new ResolvedTextMark(
                        mark.Kind, box.Value, null, screen.Scale, mark.SpokenCharacterOffset));
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("TextMarks", "Reading the screen failed: " + ex.GetType().Name);
        }

        Logger.Log("TextMarks", $"text marks: {marks.Count} asked, {resolved.Count} found on screen");
        return resolved;
    }

    // The screen the mark means: the one the lasso region covers most, otherwise a :screenN
    // part, and failing those the screen under the mouse.
    static int ScreenFor(EvronixTextMark mark, List<Rectangle> monitors, Rectangle? lassoRegion)
    {
        if (lassoRegion is { } lasso)
        {
            // The lasso picks the monitor with the largest overlap; a lasso off every monitor
            // falls through to the mouse.
            var best = -1;
            var bestArea = 0;
            for (var index = 0; index < monitors.Count; index++)
            {
                var common = Rectangle.Intersect(monitors[index], lasso);
                var area = common.Width * common.Height;
                if (area > bestArea) { bestArea = area; best = index; }
            }
            if (best >= 0) return best;
        }
        else if (mark.Screen is { } requested && requested >= 0 && requested < monitors.Count)
        {
            return requested;
        }

        if (NativeMethods.GetCursorPos(out var cursor))
        {
            for (var index = 0; index < monitors.Count; index++)
                if (monitors[index].Contains(cursor.X, cursor.Y)) return index;
        }

        // Screen 0 when the cursor can't be read or lies on no monitor.
        return 0;
    }

    // The hint in physical screen coordinates, scaled from the capture's image size to its monitor.
    static PointF? HintOnScreen(Point? hint, CapturedScreenshot? shot)
    {
        if (hint is null || shot is null || shot.ImageWidth <= 0 || shot.ImageHeight <= 0) return null;
        var p = hint.Value;
        return new PointF(
            shot.MonitorLeft + p.X * (float)shot.MonitorWidth / shot.ImageWidth,
            shot.MonitorTop + p.Y * (float)shot.MonitorHeight / shot.ImageHeight);
    }

    // --- Recognising the words on a screen ----------------------------------------------

    sealed record Piece(string Text, RectangleF Rect);

    sealed class Row
    {
        public readonly List<Piece> Pieces = new();
        public string Folded = "";
        // One entry per character of Folded, in order: which piece and which character
        // within it it came from.
        public (int Piece, int Character)[] Map = Array.Empty<(int, int)>();
        public int Order;
    }

    sealed record Candidate(RectangleF Box, int Row, float Left);

    sealed class ScreenText
    {
        public required Rectangle Bounds;
        public required List<Row> Rows;
        public required int ImageWidth;
        public required int ImageHeight;
        public required float Scale;
    }

    static async Task<ScreenText?> ReadScreenAsync(OcrEngine engine, Rectangle bounds)
    {
        // At most the size the Windows OCR recogniser will take.
        var maxEdge = (int)Math.Min(int.MaxValue, OcrEngine.MaxImageDimension);
        var captured = await Task.Run(() => ScreenCaptureUtility.CaptureForReading(bounds, maxEdge));
        if (captured is null) return null;
        var (data, width, height) = captured.Value;

        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
            CryptographicBuffer.CreateFromByteArray(data), BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(bitmap);

        var lines = new List<List<Piece>>();
        foreach (var line in result.Lines)
        {
            var pieces = new List<Piece>();
            foreach (var word in line.Words)
            {
                var r = word.BoundingRect;
                // Empty or zero-sized words are dropped, so every piece has area and text for
                // CandidateFor to divide.
                if (string.IsNullOrEmpty(word.Text) || r.Width <= 0 || r.Height <= 0) continue;
                pieces.Add(new Piece(word.Text, new RectangleF(
                    (float)r.X, (float)r.Y, (float)r.Width, (float)r.Height)));
            }
            if (pieces.Count > 0) lines.Add(pieces);
        }

        return new ScreenText
        {
            Bounds = bounds,
            Rows = JoinRows(lines),
            ImageWidth = width,
            ImageHeight = height,
            Scale = ScaleOf(bounds)
        };
    }

    // The monitor's scale as a multiple of 100% (1.0, 1.25, 1.5 ...), from its effective DPI.
    static float ScaleOf(Rectangle bounds)
    {
        var monitor = NativeMethods.MonitorFromPoint(
            new NativeMethods.POINT { X = bounds.X + bounds.Width / 2, Y = bounds.Y + bounds.Height / 2 },
            NativeMethods.MONITOR_DEFAULTTONEAREST);

        if (monitor != IntPtr.Zero &&
            NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI, out var dpi, out _) == 0 &&
            dpi > 0)
        {
            // 96 DPI is 100%, so 144 DPI gives 1.5.
            return dpi / 96f;
        }
        return 1f;
    }

    // OCR lines joined into their printed rows, so a phrase that OCR split over several lines
    // on the same row can still be found. The pieces of a row are strung together left to
    // right as folded text without whitespace, with a map back to each character's piece.
    static List<Row> JoinRows(List<List<Piece>> lines)
    {
        var extents = lines.Select(line => line.Select(p => p.Rect).Aggregate(RectangleF.Union)).ToList();
        var order = Enumerable.Range(0, lines.Count)
            .OrderBy(i => extents[i].Top + extents[i].Height / 2)
            .ThenBy(i => extents[i].Left)
            .ToList();

        // Same row when the centres are within half the shorter line and the horizontal gap is
        // under three line heights.
        var groups = new List<List<int>>();
        foreach (var index in order)
        {
            // A line joins the first group holding any line on the same row, so a group can grow
            // along a chain of neighbours; lines are visited top to bottom, then left to right.
            var group = groups.FirstOrDefault(g => g.Any(other => SameRow(extents[index], extents[other])));
            if (group is not null) group.Add(index); else groups.Add(new List<int> { index });
        }

        var rows = new List<Row>();
        foreach (var group in groups)
        {
            var row = new Row();
            row.Pieces.AddRange(group.SelectMany(i => lines[i]).OrderBy(p => p.Rect.Left));

            var folded = new System.Text.StringBuilder();
            var map = new List<(int, int)>();
            for (var piece = 0; piece < row.Pieces.Count; piece++)
            {
                var text = row.Pieces[piece].Text;
                for (var character = 0; character < text.Length; character++)
                {
                    var foldedCharacter = Fold(text[character]);
                    // Only Fold returns '\0', for whitespace, so no folded character maps to a
                    // space and Map stays one entry per folded character.
                    if (foldedCharacter is '\0') continue;          // whitespace carries no text
                    folded.Append(foldedCharacter);
                    map.Add((piece, character));
                }
            }
            row.Folded = folded.ToString();
            row.Map = map.ToArray();
            rows.Add(row);
        }

        // Rows are numbered top to bottom by their highest piece; Order breaks ties in Choose and
        // in near-match ranking.
        var ordered = rows.OrderBy(r => r.Pieces.Min(p => p.Rect.Top)).ToList();
        for (var index = 0; index < ordered.Count; index++) ordered[index].Order = index;
        return ordered;
    }

    static bool SameRow(RectangleF a, RectangleF b)
    {
        var shorter = Math.Min(a.Height, b.Height);
        // Centres within half the shorter height, and a horizontal gap under three of its heights;
        // overlapping lines give a gap of zero.
        return Math.Abs(a.Top + a.Height / 2 - (b.Top + b.Height / 2)) < shorter / 2 &&
               Math.Max(0, Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right)) < 3 * shorter;
    }

    // Characters that OCR confuses or renders differently: case, 0 and o, 1, i, l and |,
    // the forms of apostrophe, quote and dash. Whitespace is dropped. Folded on both sides.
    static char Fold(char c)
    {
        if (char.IsWhiteSpace(c)) return '\0';

        return char.ToLowerInvariant(c) switch
        {
            '0' => 'o',
            '1' or 'i' or '|' => 'l',
            '`' or '´' or '‘' or '’' => '\'',
            '“' or '”' => '"',
            '–' or '—' => '-',
            var other => other
        };
    }

    // The search text folded the same way as the rows.
    static string FoldQuery(string text)
    {
        var builder = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            var folded = Fold(c);
            if (folded is not '\0') builder.Append(folded);
        }
        return builder.ToString();
    }

    // Every place the wording appears on the screen. Exact matches if there are any, otherwise
    // near matches, closest first.
    static List<Candidate> Find(ScreenText screen, string text)
    {
        var query = FoldQuery(text);
        var found = new List<Candidate>();
        if (query.Length is 0) return found;

        // The wording exactly as asked for.
        foreach (var row in screen.Rows)
        {
            // The loop restarts one past each hit, so overlapping occurrences are all found: "aa"
            // in "aaa" gives starts 0 and 1.
            for (var start = 0; start <= row.Folded.Length - query.Length; start++)
            {
                // Ordinal comparison, since both sides are already folded and culture rules would
                // undo the folding.
                var at = row.Folded.IndexOf(query, start, StringComparison.Ordinal);
                if (at < 0) break;
                found.Add(CandidateFor(screen, row, at, query.Length));
                start = at;
            }
        }
        if (found.Count > 0) return found;

        // No exact match: the wording with up to one error in six characters, keeping the
        // closest of any spans that overlap.
        if (query.Length < 4 || query.Length > 80) return found;

        // One error per six folded characters, at least one: a 13-character query allows 2, a
        // 5-character one allows 1.
        var tolerance = Math.Max(1, query.Length / 6);
        var matches = new List<(Row Row, int Start, int Length, int Distance)>();
        foreach (var row in screen.Rows) NearMatches(row, query, tolerance, matches);

        var kept = new List<(Row Row, int Start, int Length, int Distance)>();
        foreach (var match in matches.OrderBy(w => w.Distance)
                                     .ThenBy(w => Math.Abs(w.Length - query.Length))
                                     .ThenBy(w => w.Row.Order).ThenBy(w => w.Start))
        {
            // Matches arrive best first, so a span overlapping one already kept on the same row is
            // a worse version of it and is dropped.
            if (kept.Any(k => ReferenceEquals(k.Row, match.Row) &&
                    match.Start < k.Start + k.Length && k.Start < match.Start + match.Length))
                continue;
            kept.Add(match);
        }
        foreach (var match in kept)
            found.Add(CandidateFor(screen, match.Row, match.Start, match.Length));
        return found;
    }

    // Every span of the row, from each start position, whose edit distance to the query is at
    // most `maxDistance`, for spans of the query's length give or take one. A start is given up
    // as soon as no longer span from it can be within the tolerance.
    static void NearMatches(Row row, string query, int maxDistance, List<(Row Row, int Start, int Length, int Distance)> windows)
    {
        var folded = row.Folded;
        var m = query.Length;
        // A row shorter than m-1 holds no span of an accepted length.
        if (folded.Length < m - 1) return;

        var previous = new int[m + 1];
        var current = new int[m + 1];

        // A start is tried while a span of m-1 characters still fits, the shortest length that is
        // recorded.
        for (var start = 0; start + m - 1 <= folded.Length; start++)
        {
            // Row zero of the edit table: turning the empty span into the first e query characters
            // costs e insertions.
            for (var e = 0; e <= m; e++) previous[e] = e;

            // Spans of length m-1, m and m+1 are recorded.
            for (var length = 1; length <= m + 1 && start + length <= folded.Length; length++)
            {
                var c = folded[start + length - 1];
                // Column zero: the first `length` span characters against an empty query cost
                // `length` deletions.
                current[0] = length;
                var minimum = current[0];

                for (var e = 1; e <= m; e++)
                {
                    var cost = query[e - 1] == c ? 0 : 1;
                    // Deletion, insertion or substitution, the usual edit-distance step over one
                    // span character at a time.
                    current[e] = Math.Min(Math.Min(previous[e] + 1, current[e - 1] + 1), previous[e - 1] + cost);
                    minimum = Math.Min(minimum, current[e]);
                }

                (previous, current) = (current, previous);

                // previous[m] is the distance between the whole query and the span so far; spans
                // shorter than m-1 are never recorded.
                if (length >= m - 1 && previous[m] <= maxDistance)
                    windows.Add((row, start, length, previous[m]));
                // Every value in a row is at least the smallest one in the row before it, so once
                // the minimum passes the tolerance no longer span can come back under it.
                if (minimum > maxDistance) break;   // no longer span from this start can
            }
        }
    }

    // The screen rectangle of a span of a row, each character taken as an equal share of its
    // piece's width.
    static Candidate CandidateFor(ScreenText screen, Row row, int start, int length)
    {
        RectangleF? bounds = null;
        // The bound on Map.Length keeps a span that runs past the row's end from indexing out of
        // range; an empty span gives an empty rectangle.
        for (var i = start; i < start + length && i < row.Map.Length; i++)
        {
            var (piece, character) = row.Map[i];
            var p = row.Pieces[piece];
            // Max(1, ...) keeps an empty piece text from dividing by zero; each character is
            // treated as an equal share of the piece's width.
            var width = p.Rect.Width / Math.Max(1, p.Text.Length);
            var glyph = new RectangleF(p.Rect.Left + width * character, p.Rect.Top, width, p.Rect.Height);
            bounds = bounds is null ? glyph : RectangleF.Union(bounds.Value, glyph);
        }
        var px = bounds ?? RectangleF.Empty;

        // OCR works on the capture, which may be scaled down to MaxImageDimension, so boxes are
        // scaled back to the monitor's physical size: a 3840 wide monitor read at 1920 doubles
        // every x.
        var sx = (float)screen.Bounds.Width / screen.ImageWidth;
        var sy = (float)screen.Bounds.Height / screen.ImageHeight;
        var box = new RectangleF(
            screen.Bounds.X + px.X * sx, screen.Bounds.Y + px.Y * sy,
            px.Width * sx, px.Height * sy);

        return new Candidate(box, row.Order, box.Left);
    }

    // The candidate to use: one inside the lasso region first, then the one nearest the
    // reference point (or the lasso's centre), then the topmost and leftmost. Candidates that
    // overlap `exclude` are not considered.
    static RectangleF? Choose(List<Candidate> candidates, PointF? reference, RectangleF? lasso, float scale, RectangleF? exclude)
    {
        if (exclude is { } ex) candidates = candidates.Where(c => !c.Box.IntersectsWith(ex)).ToList();
        if (candidates.Count is 0) return null;

        RectangleF? inLasso = null;
        if (lasso is { } l)
        {
            var area = l;
            // The lasso gets 20 pixels of slack, times the scale, so words it just clips still
            // count as inside it.
            area.Inflate(20 * scale, 20 * scale);
            inLasso = area;
        }

        var point = reference ?? (lasso is { } centreOf ? Centre(centreOf) : (PointF?)null);
        return candidates
            .OrderBy(c => inLasso is { } area && area.Contains(c.Box) ? 0 : 1)
            .ThenBy(c => point is not null ? Distance(Centre(c.Box), point.Value) : 0)
            .ThenBy(c => c.Row)
            .ThenBy(c => c.Left)
            .First().Box;
    }

    static PointF Centre(RectangleF r) => new(r.Left + r.Width / 2, r.Top + r.Height / 2);

    static double Distance(PointF a, PointF b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // --- Shapes -------------------------------------------------------------------------

    public static List<ScreenAnnotation> Annotations(
        IReadOnlyList<ResolvedTextMark> marks, double replySpeed, DateTimeOffset createdAt)
    {
        const double SpokenCharactersPerSecondAtDefaultSpeed = 14.8;
        // 14.8 characters per second is taken to apply at speed 0.95; at speed 1.9 the rate
        // doubles and each mark appears half as late.
        var spokenRate = SpokenCharactersPerSecondAtDefaultSpeed * replySpeed / 0.95;
        var annotations = new List<ScreenAnnotation>();

        foreach (var mark in marks)
        {
            var strokes = mark.Kind switch
            {
                TextMarkKind.Underline => new List<PointF[]> { Underline(mark.Box, mark.Scale) },
                TextMarkKind.Circle => new List<PointF[]> { Loop(mark.Box) },
                _ => Arrow(mark.Box, mark.TargetBox ?? mark.Box, mark.Scale),
            };
            // The mark appears when speech reaches its tag: at offset 148 and the default rate,
            // after 10 seconds.
            var delay = mark.SpokenCharacterOffset / spokenRate;

            annotations.Add(ScreenAnnotation.InkStrokes(strokes, mark.Scale, delay, createdAt));
        }

        return annotations;
    }

    // The latest appear delay among the annotations.
    public static double LastDelay(IReadOnlyList<ScreenAnnotation> annotations) =>
        annotations.Count is 0 ? 0 : annotations.Max(a => a.AppearDelay);

    // A line under the words, a little longer than they are, sagging in the middle and ending
    // slightly higher on the right.
    static PointF[] Underline(RectangleF r, float s)
    {
        var h = r.Height;
        // Drops below the words by at least two pixels at scale, or 14% of the line height on
        // taller text.
        var lift = Math.Max(2 * s, h * 0.14f);
        var start = new PointF(r.Left - 2 * s, r.Bottom + lift);
        var end = new PointF(r.Right + 2 * s, r.Bottom + lift - h * 0.06f);
        var nadir = new PointF(r.Left + r.Width / 2, r.Bottom + lift + h * 0.14f);
        return Quadratic(start, nadir, end, 24);
    }

    // An oval around the words, wider than they are by most of a line height on each side and
    // twice their height, drawn a little past one full turn so that its ends overlap, with a
    // slight wobble in its radius.
    static PointF[] Loop(RectangleF r)
    {
        var h = r.Height;
        var x0 = r.Left + r.Width / 2;
        var y0 = r.Top + r.Height / 2;
        var rx = r.Width / 2 + h * 0.7;
        double ry = h;
        const int Count = 57;
        const double From = -0.9 * Math.PI;
        // 2.16π sweeps 0.16π past a full turn, so the start and end of the oval overlap.
        const double Sweep = 2.16 * Math.PI;
        var points = new PointF[Count];
        for (var i = 0; i < Count; i++)
        {
            var angle = From + Sweep * i / (Count - 1);
            // Radius varies by 4% twice per turn, so the oval looks drawn by hand.
            var emphasis = 1 + 0.04 * Math.Sin(2 * angle + 0.7);
            points[i] = new PointF(
                (float)(x0 + rx * emphasis * Math.Cos(angle)),
                (float)(y0 + ry * emphasis * Math.Sin(angle)));
        }
        return points;
    }

    // A curved line from the source to the target with a two-stroke head. It leaves the source
    // on the side facing the target and ends beside the target, or above or below it when the
    // start is within the target's width, bowed out from the straight line in that case.
    static List<PointF[]> Arrow(RectangleF source, RectangleF target, float s)
    {
        var gap = 5 * s;

        PointF start;
        if (target.Top >= source.Bottom)
            start = new PointF(source.Left + source.Width / 2, source.Bottom + gap);
        else if (target.Bottom <= source.Top)
            start = new PointF(source.Left + source.Width / 2, source.Top - gap);
        else
            start = new PointF(
                Centre(target).X >= Centre(source).X ? source.Right + gap : source.Left - gap,
                source.Top + source.Height / 2);

        PointF end, control;
        // A start outside the target's width ends the arrow at the target's side, with the control
        // point at the corner, so the curve bends once.
        if (start.X > target.Right || start.X < target.Left)
        {
            end = new PointF(start.X > target.Right ? target.Right + gap + 3 * s : target.Left - gap - 3 * s,
                             target.Top + target.Height / 2);
            control = new PointF(start.X, end.Y);
        }
        else
        {
            end = new PointF(start.X, target.Top >= start.Y ? target.Top - gap : target.Bottom + gap);
            // The control point pushed out sideways from the middle of the straight line.
            var ddx = end.X - start.X;
            var ddy = end.Y - start.Y;
            var length = MathF.Sqrt(ddx * ddx + ddy * ddy);
            // The bow is 20% of the arrow's length, at most 40 pixels at scale.
            var bend = Math.Min(length * 0.2f, 40 * s);
            var middle = new PointF((start.X + end.X) / 2, (start.Y + end.Y) / 2);
            // Start and end almost together give no direction to push out along, so the control
            // stays at the middle.
            control = length > 0.001f
                ? new PointF(middle.X - ddy / length * bend, middle.Y + ddx / length * bend)
                : middle;
        }

        const int Count = 40;
        var points = Quadratic(start, control, end, Count);

        // Head length follows the target's height, between 9 and 14 pixels at scale.
        var head = Math.Min(14 * s, Math.Max(9 * s, target.Height * 0.75f));
        // The curve's last direction is from the control point to the end, so the head points
        // along the curve.
        var angle = Math.Atan2(end.Y - control.Y, end.X - control.X);
        var left = new PointF(
            (float)(end.X - head * Math.Cos(angle - 0.5)),
            (float)(end.Y - head * Math.Sin(angle - 0.5)));
        var right = new PointF(
            (float)(end.X - head * Math.Cos(angle + 0.5)),
            (float)(end.Y - head * Math.Sin(angle + 0.5)));

        return new List<PointF[]> { points, new[] { left, end, right } };
    }

    static PointF[] Quadratic(PointF start, PointF control, PointF end, int count)
    {
        var points = new PointF[count];
        for (var i = 0; i < count; i++)
        {
            // count must be at least 2, or t divides by zero; every caller passes 24 or 40.
            var t = (float)i / (count - 1);
            var u = 1 - t;
            points[i] = new PointF(
                u * u * start.X + 2 * u * t * control.X + t * t * end.X,
                u * u * start.Y + 2 * u * t * control.Y + t * t * end.Y);
        }
        return points;
    }
}
