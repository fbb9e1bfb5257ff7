/*
 * Turns a reply that mixes spoken words with [MODEL], [BOARD], [DRAW] and bare <svg> blocks into
 * plain text plus the pictures it describes. Parse lifts the complete blocks out into sketch and
 * model lists and cuts off any block still open at the end. StripMarkup removes the same blocks
 * without keeping them. The text Parse returns still holds [STEP:n] and text-mark markers;
 * TakeTimedMarkers removes these and turns each step into a start time from its character offset,
 * which StepsJson writes out as JSON. PromptBlock builds the instructions that describe these
 * tags, and the class keeps no mutable state.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace IxvoLin;

internal static class EvronixSketches
{
    /// <summary>
    /// step start times assume speech at this speed, since it feeds the characters-per-second rate
    /// below.
    /// </summary>
    public const double SketchingSpeakingSpeed = 0.85;

    private const double SpokenCharactersPerSecondAtDefaultSpeed = 14.8;
    /// <summary>
    /// works out to 14.8 × 0.85 / 0.95 ≈ 13.24 characters per second, the rate used to turn a
    /// character offset into seconds.
    /// </summary>
    private const double SpokenCharactersPerSecond = SpokenCharactersPerSecondAtDefaultSpeed * SketchingSpeakingSpeed / 0.95;

    /// <summary>
    /// the JSON schema described here is not checked by this class: Parse only requires the text
    /// between the tags to be a JSON object.
    /// </summary>
    private const string ModelToolPromptLines = "- [MODEL:a short title]{scene JSON}[/MODEL] — a 3D model in a window of its own that the user can turn and zoom, for something that only really makes sense in three dimensions and in motion: how an engine's pistons and crankshaft turn, how gears mesh, how a lock or a valve works, the planets orbiting. not for anything a flat sketch explains as well — use a [BOARD] then. the JSON (strict JSON, no comments, numbers with at most 3 decimals) is {\"parts\": [...], \"motions\": [...], \"steps\": {...}, \"camera\": {\"target\": [x,y,z]}}.\n  a part: {\"id\", \"shape\", \"position\": [x,y,z], \"rotation\": [x,y,z] in degrees, \"material\", \"color\": \"#hex\" (optional tint), \"opacity\": 0.2 for a see-through housing, \"label\": \"Piston\" (short, only on the parts you talk about), \"parent\": \"id it is attached to and moves with\", \"step\": n}. shapes:\n    \"lathe\" with \"profile\": [[radius, y], …] — a profile turned around the y axis; THE way to make anything round look real: a piston with its ring grooves and crown, a valve with stem and head, a bolt, a shaft with shoulders, a bottle, a bearing. trace the outline from the axis out and back to the axis.\n    \"extrude\" with \"outline\": [[x, y], …], optional \"holes\": [[[x, y], …]], \"depth\", \"bevel\" — a flat shape given thickness along z: a connecting rod with its two eyes, a bracket, a crank web, a gasket.\n    \"tube\" with \"path\": [[x,y,z], …], \"radius\", optional \"closed\" — pipes, hoses, wires, a belt.\n    detail in one part, use these instead of building them from boxes: \"bolt\" [radius,length] (hex head on top, threaded shank), \"nut\" [acrossFlats,height], \"screw\" [radius,length,pitch] a threaded rod, \"chip\" [width,depth,legsPerSide] an IC with metal legs, \"pcb\" [width,depth,thickness] a circuit board with traces, \"fins\" [width,height,depth,count] a heat sink, \"vent\" [width,height,slots] a slotted grille in x/y, \"coil\" [ringRadius,thickness,turns] wire wound round a flat ring (a motor's stator, a transformer). all stand along y.\n    \"box\" \"size\" [w,h,d] or [w,h,d,edgeRadius] for rounded machined edges; \"cylinder\" [radius,height] or [radiusTop,radiusBottom,height]; \"cone\" [radius,height]; \"sphere\" [radius]; \"torus\" [radius,tube]; \"capsule\" [radius,length]; \"gear\" [radius,thickness,teeth]; \"spring\" [radius,height,turns,wireRadius]. lathe profiles, cylinders, cones, capsules, gears and springs stand along y; rotate them to lie otherwise.\n  materials: \"steel\", \"aluminium\", \"chrome\", \"iron\", \"castiron\", \"brass\", \"copper\", \"gold\", \"rubber\", \"plastic\", \"paint\" (glossy, give a \"color\"), \"glass\", \"ceramic\", \"wood\". \"finish\": \"brushed\", \"cast\", \"knurled\", \"carbon\" or \"pcb\" adds surface texture (steel and aluminium are brushed and iron is cast unless you say otherwise), \"finishScale\" how many times it repeats. the lighting is a photo studio with reflections and shadows, so real materials look real — use them, not flat colours.\n  copies: \"repeat\": {\"count\", \"offset\": [x,y,z], \"rotation\": [x,y,z] per copy} for a row (fins, teeth, rungs) and \"radial\": {\"count\", \"axis\": [x,y,z], \"center\": [x,y,z]} for a ring (bolts round a flange, spokes) — one part, many copies, same step.\n  a motion: {\"part\": \"id\", \"type\": \"spin\" (about \"axis\", once per \"period\" seconds) | \"slide\" (back and forth along \"axis\" over \"distance\") | \"swing\" (rocking about \"axis\" by \"angle\" degrees), \"axis\", \"period\", \"phase\": 0–1, \"step\": n}. parts that work together share a period with offset phases — a piston sliding with the crank that drives it.\n  \"steps\": {\"3\": {\"focus\": \"valve\"}} turns the camera to a part (or \"all\") at step 3.\n  it builds on screen while you write it, a part at a time, so write it EARLY: at most one short sentence before [MODEL], the rest of what you say after [/MODEL]. \"parts\" comes first in the JSON, in the order you'd build the thing: what sits underneath or inside first (the base, the board, the block), then what goes on top, so the user watches it come together. motions and steps after the parts.\n  build it like a cutaway in a good technical illustration, not a toy: real proportions, centred near the origin at a scale of a few units, y up, 60 to 200 parts — every assembly has its fasteners, every housing its bolts round the flange, every board its chips and connectors, every motor its windings, magnets and bearings, every hot part its fins — and the small things that make it read as real: bolt heads round a flange, ring grooves, fins, nuts, washers, chamfers, a see-through housing to show the inside. one model per reply, and say what to look at as it moves.";

    /// <summary>
    /// always added to the prompt block when it is not off; it describes the [STEP:n] markers that
    /// TakeTimedMarkers turns into start times.
    /// </summary>
    private const string DrawAsYouTalkPromptLines = "- DRAW AS YOU TALK: what you draw or build appears while you talk about it — each part of a sketch is drawn by your pen, and each part of a model appears and starts moving, at its step. put data-step=\"1\", data-step=\"2\", … on the elements of each part (or on a <g> around them), and put the matching [STEP:1], [STEP:2], … in your spoken words right where you start talking about that part — e.g. \"[STEP:1] picture a busy buyer [STEP:2] who hands the search to an agent [STEP:3] and it checks price and quality\". anything without a step is drawn as you begin. give each step time to be drawn: at least a full sentence about it before the next [STEP], and two or three sentences for a big part (a whole chart, several boxes, a lot of writing) — the pen needs about a second per line or short label. steps go in order, one per thing you name, and within a step write the elements in the order a hand would draw them: the box, then the words in it, then the arrow out of it. the [STEP] markers are never spoken.";

    /// <summary>
    /// the [DRAW] and [BOARD] instructions, added together only when the mode allows drawings.
    /// </summary>
    private static readonly string[] DrawingToolsPromptLines =
    {
        "- [DRAW]<svg>…</svg>[/DRAW] — sketch ANYTHING, when a few marks can't explain it: a little diagram of how the parts connect, a graph of what a formula does, a worked example written out step by step, a sum or an equation, labels with leader lines to the things they name, a crossed-out mistake with the fix beside it, how a layout should end up. write plain SVG — path, line, polyline, polygon, rect, circle, ellipse, text, tspan, g, and defs with markers for arrowheads. the canvas is already the size of the screenshot, so every x,y is in the same screenshot pixel space as [POINT]; the svg needs no viewBox or size. to draw on another monitor's image, write [DRAW:screenN] with that image's number. every element draws on in the order you write it, like a hand sketching, so write them in the order you explain them. style: your ink is stroke=\"currentColor\" (the same blue as your other marks), stroke-width 3 to 4, round caps and joins, no fill on outlines; text in fill=\"currentColor\" or white, at a font-size of about 2.5% of the screenshot's height. use another colour only when it means something — red for wrong, green for right. put a rounded backing rect (fill white or #0B0F17, opacity 0.9) behind text or a diagram that sits over busy content so it reads. draw in empty space beside what you're explaining, never over it. no scripts, images or links. keep it to what the explanation needs — a quick sketch, not a poster — and talk the user through it as it draws. use [POINT] to point at one thing; at most one [DRAW] per screen per reply.",
        "- [BOARD:a short title]<svg>…</svg>[/BOARD] — a sheet of grid paper that opens beside their work, for explaining an IDEA rather than something on screen: how something works, a comparison, a sum worked through, a timeline, a process, cause and effect. draw in the board's own coordinates: 800 wide, 560 tall, 0,0 at the top left, margins of 40. the paper is cream, so your ink is pencil: stroke=\"currentColor\" and fill=\"currentColor\" for text, stroke-width 2.5 to 3.5. colour only where it carries meaning — a soft blue box (fill #DCE8F8, stroke #2F6BD8) for the key idea, green (fill #DDF2E3, stroke #2E9E5B) for the good outcome, red or grey for the bad one. labels short, font-size 24 to 36, never paragraphs; simple figures, boxes and arrows, like someone sketching on a whiteboard. use a board instead of [DRAW] whenever the explanation doesn't need to point at the screen. one board per reply.",
    };

    /// <summary>
    /// the lazy body ends each block at the first closing tag, and the trailing \s* also removes
    /// the whitespace after it; group 1 is the optional title, group 2 the scene text.
    /// </summary>
    private static readonly Regex ModelPattern = new(
        @"\[MODEL(?::([^\]]*))?\]([\s\S]*?)\[/MODEL\]\s*");

    private static readonly Regex BoardPattern = new(
        @"\[BOARD(?::([^\]]*))?\]([\s\S]*?)\[/BOARD\]\s*");

    /// <summary>
    /// only the exact form [DRAW:screenN] matches, so a tag like [DRAW:left] is left in place and
    /// later cut off by the unclosed-tail pattern.
    /// </summary>
    private static readonly Regex DrawPattern = new(
        @"\[DRAW(?::screen(\d+))?\]([\s\S]*?)\[/DRAW\]\s*");

    private static readonly Regex BareSvgPattern = new(
        @"<svg[\s\S]*?</svg>\s*");

    /// <summary>
    /// matches from the first opening tag or &lt;svg still in the text to its end; run after every
    /// complete block is gone, it drops a block still being streamed or never closed, along with
    /// everything after it.
    /// </summary>
    private static readonly Regex UnclosedTailPattern =
        new(@"(\[(MODEL|BOARD|DRAW)[^\]]*\]|<svg\b)[\s\S]*$");
    /// <summary>
    /// the leading \s* also eats the whitespace before a marker, so "buyer [STEP:2] who" becomes
    /// "buyer who".
    /// </summary>
    private static readonly Regex StepPattern = new(@"\s*\[STEP:(\d+)\]");

    /// <summary>
    /// tags for the kinds of match collected in TakeTimedMarkers; leftover matches are removed from
    /// the text without producing anything.
    /// </summary>
    private const int StepMarker = 0;
    private const int TextMarker = 1;
    private const int LeftoverMarker = 2;

    /// <summary>
    /// returns the text with every picture block removed, the sketches from boards, drawings and
    /// bare svg in that order of kind, and the model scenes.
    /// </summary>
    public static (string, List<EvronixSketch>, List<EvronixModelScene>) Parse(string text)
    {
        var sketches = new List<EvronixSketch>();
        var models = new List<EvronixModelScene>();
        // null gives back an empty string rather than null.
        if (string.IsNullOrEmpty(text)) return (text ?? "", sketches, models);

        // models go first and bare svg last, so a <svg> inside a [BOARD] or [DRAW] block is taken
        // with its tag, title and screen instead of as a bare sketch.
        var withoutModels = ModelPattern.Replace(text, match =>
        {
            // a scene that is not valid JSON, or valid JSON that is not an object, is dropped from
            // the text and not shown.
            var sceneJson = CleanedSceneJson(match.Groups[2].Value.Trim());
            if (sceneJson == null)
            {
                Logger.Log("Sketch", "model: scene is not a JSON object, not shown");
                return "";
            }
            // both [MODEL] and [MODEL:] give an empty title.
            var title = match.Groups[1].Success ? match.Groups[1].Value.Trim() : "";
            models.Add(new EvronixModelScene(sceneJson, title));
            return "";
        });

        var withoutBoards = BoardPattern.Replace(withoutModels, match =>
        {
            var svg = match.Groups[2].Value.Trim();
            // a board with nothing between its tags is removed without adding a sketch.
            if (svg.Length == 0) return "";
            var title = match.Groups[1].Success ? match.Groups[1].Value.Trim() : "";
            sketches.Add(new EvronixSketch(svg, title, null));
            return "";
        });

        var withoutDrawings = DrawPattern.Replace(withoutBoards, match =>
        {
            var svg = match.Groups[2].Value.Trim();
            if (svg.Length == 0) return "";
            // [DRAW:screen2] gives screen 2; a plain [DRAW], or a number too large for int, gives
            // null.
            int? screen = match.Groups[1].Success && int.TryParse(match.Groups[1].Value, out var number)
                ? number
                : null;
            sketches.Add(new EvronixSketch(svg, null, screen));
            return "";
        });

        // whatever svg is still in the text was written without a tag, so it gets neither a title
        // nor a screen.
        var withoutSvg = BareSvgPattern.Replace(withoutDrawings, match =>
        {
            sketches.Add(new EvronixSketch(match.Value, null, null));
            return "";
        });

        // cuts off anything left open at the end; the [STEP:n] markers are kept for
        // TakeTimedMarkers.
        return (UnclosedTailPattern.Replace(withoutSvg, ""), sketches, models);
    }

    // remove the [STEP:n] markers — for the chat display only, which draws nothing. the spoken answer
    // keeps them: they are how the drawings find their place in the narration.
    public static string StripMarkup(string text, bool keepStepMarkers = false)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // uses the same order as Parse but keeps nothing, so a model with invalid JSON or an empty
        // board is removed just the same.
        text = ModelPattern.Replace(text, "");
        text = BoardPattern.Replace(text, "");
        text = DrawPattern.Replace(text, "");
        text = BareSvgPattern.Replace(text, "");
        text = UnclosedTailPattern.Replace(text, "");
        if (!keepStepMarkers) text = StepPattern.Replace(text, "");
        return text;
    }

    public static string? CleanedSceneJson(string sceneText)
    {
        try
        {
            // a non-object such as an array, a number or the literal null gives null; malformed
            // text throws JsonException, caught below.
            if (JsonNode.Parse(sceneText) is not JsonObject scene) return null;
            // the result is the compact form of the parsed object, not the text as written.
            return scene.ToJsonString().Replace("</", "<\\/");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// returns the text with all markers removed, the start time in seconds of each step number,
    /// and the text marks positioned in that cleaned text.
    /// </summary>
    public static (string, Dictionary<int, double>, List<EvronixTextMark>) TakeTimedMarkers(string text)
    {
        var stepStartSeconds = new Dictionary<int, double>();
        var marks = new List<EvronixTextMark>();
        var found = new List<(Match Match, int Kind)>();

        foreach (Match step in StepPattern.Matches(text))
            found.Add((step, StepMarker));

        var textMarks = EvronixTextMarks.Pattern.Matches(text);
        foreach (Match mark in textMarks)
            found.Add((mark, TextMarker));

        // a leftover match that overlaps any full text mark is skipped (two ranges overlap when
        // each starts before the other ends), so only stray fragments are collected here.
        foreach (Match leftover in EvronixTextMarks.LeftoverPattern.Matches(text))
        {
            if (!textMarks.Any(m => leftover.Index < m.Index + m.Length && m.Index < leftover.Index + leftover.Length))
                found.Add((leftover, LeftoverMarker));
        }

        // with no markers the text comes back unchanged, with an empty dictionary and list.
        if (found.Count == 0) return (text, stepStartSeconds, marks);

        var spoken = new StringBuilder();
        var position = 0;
        // in index order; a match starting inside one already consumed is skipped, so overlapping
        // markers are handled once.
        foreach (var (match, kind) in found.OrderBy(f => f.Match.Index))
        {
            if (match.Index < position) continue;
            var stepNumber = 0;
            // a step number too large for int fails to parse; that marker is skipped and stays in
            // the spoken text.
            if (kind == StepMarker && !int.TryParse(match.Groups[1].Value, out stepNumber)) continue;

            // copies the words between the last marker and this one, so spoken.Length is always
            // the cleaned text's length before this marker.
            spoken.Append(text, position, match.Index - position);
            position = match.Index + match.Length;

            if (kind == StepMarker)
            {
                // only the first marker for a step number counts; in "[STEP:1] picture a busy
                // buyer [STEP:2]" step 1 is at 0 characters (0 s) and step 2 at 21 characters, 21
                // / 13.24 ≈ 1.59 s.
                if (!stepStartSeconds.ContainsKey(stepNumber))
                    stepStartSeconds[stepNumber] = spoken.Length / SpokenCharactersPerSecond;
            }
            else if (kind == TextMarker)
            {
                // the mark gets its offset in the cleaned text, not the raw one; a null result is
                // dropped but the marker is still removed.
                var mark = EvronixTextMarks.FromMatch(match, spoken.Length);
                if (mark is not null) marks.Add(mark);
            }
        }
        // the words after the last marker.
        spoken.Append(text, position, text.Length - position);
        return (spoken.ToString(), stepStartSeconds, marks);
    }

    /// <summary>
    /// keys in ascending order and seconds with two decimals in invariant culture, so {3: 15.106,
    /// 1: 0} gives {"1": 0.00, "3": 15.11} and an empty dictionary gives {}.
    /// </summary>
    public static string StepsJson(IReadOnlyDictionary<int, double> stepStartSeconds) =>
        "{" + string.Join(", ", stepStartSeconds
            .OrderBy(step => step.Key)
            .Select(step => $"\"{step.Key}\": {step.Value.ToString("F2", CultureInfo.InvariantCulture)}")) + "}";

    public static string PromptBlock(EvronixVisualizationMode mode)
    {
        // Off adds nothing; any other mode gets the header and the draw-as-you-talk line, even one
        // that allows neither drawings nor models.
        if (mode == EvronixVisualizationMode.Off) return "";
        var lines = new List<string>();
        if (mode.AllowsDrawings()) lines.AddRange(DrawingToolsPromptLines);
        if (mode.AllowsModels()) lines.Add(ModelToolPromptLines);
        lines.Add(DrawAsYouTalkPromptLines);
        return "\n\nYou can also explain with pictures:\n" + string.Join("\n", lines);
    }
}
