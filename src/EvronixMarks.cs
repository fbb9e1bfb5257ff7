/*
 * Records describing a text mark by its text and optional point hints, then once resolved by
 * rectangles and scale.
 */
using System.Drawing;

namespace IxvoLin;

internal sealed record EvronixTextMark(TextMarkKind Kind, string Text, Point? Hint, string? Target, Point? TargetHint, int? Screen, int SpokenCharacterOffset);

internal sealed record ResolvedTextMark(TextMarkKind Kind, RectangleF Box, RectangleF? TargetBox, float Scale, int SpokenCharacterOffset);
