/*
 * Checks how a reply's drawing markup is parsed and timed. EvronixSketches.Parse splits MODEL,
 * BOARD, DRAW and bare svg blocks out of the speech. TakeTimedMarkers pulls STEP and text-mark
 * tags out with their positions. EvronixTextMarks.Annotations turns resolved marks into ink that
 * appears after a delay tied to how far the speech has got.
 */
using System.Drawing;
using Xunit;

namespace IxvoLin.Tests;

public class DrawingTests
{
    [Fact]
    public void AReplyIsSplitIntoSpeechSketchesAndAModel()
    {
        string reply = "Here it is. [MODEL:Gears]{\"parts\": [{\"id\": \"a\", \"shape\": \"gear\"}]}[/MODEL] "
            + "[STEP:1] First the idea [BOARD:How it works]<svg><rect/></svg>[/BOARD] "
            + "and on screen [DRAW:screen2]<svg><circle/></svg>[/DRAW][STEP:2] then this <svg><line/></svg>done.";

        // STEP tags stay in the speech while every drawing block is removed. The model's JSON
        // comes back compacted. A BOARD sketch keeps its title, DRAW:screen2 gives screen 2, and a
        // bare svg has neither.
        var (text, sketches, models) = EvronixSketches.Parse(reply);

        Assert.Equal("Here it is. [STEP:1] First the idea and on screen [STEP:2] then this done.", text);
        Assert.Equal(new EvronixModelScene("{\"parts\":[{\"id\":\"a\",\"shape\":\"gear\"}]}", "Gears"), models.Single());
        Assert.Equal(
            [new EvronixSketch("<svg><rect/></svg>", "How it works", null), new EvronixSketch("<svg><circle/></svg>", null, 2), new EvronixSketch("<svg><line/></svg>", null, null)],
            sketches);
    }

    [Fact]
    public void AReplyCutOffMidDrawingLosesTheHalfWrittenMarkupAndABadModelIsDropped()
    {
        // The MODEL tag is cut from the text even though its array body is dropped, and the
        // unclosed BOARD takes the rest of the reply with it.
        var (text, sketches, models) = EvronixSketches.Parse("Look [MODEL:x][1, 2][/MODEL]at this [BOARD:Half]<svg><rect x=\"1");
        Assert.Equal("Look at this ", text);
        Assert.Empty(sketches);
        Assert.Empty(models);
    }

    [Fact]
    public void StepsAndTextMarksAreTakenOutOfTheSpeechWithTheirTiming()
    {
        string speech = "Start here [STEP:1] then click [UNDERLINE: \"Save all\" @10,20:screen1] and [STEP:2] join "
            + "[CONNECT: \"A\" -> \"B\"] but [CIRCLE: \"\"] not [STEP:1] twice.";

        // Each step time is the marker's character offset in the spoken text divided by the test's
        // constant. The 10 characters before the first STEP:1 give 0.755, written as 0.76, and the
        // 25 before STEP:2 give 1.89. The repeated STEP:1 keeps its first time, and the CIRCLE
        // with empty text yields no mark.
        var (spoken, steps, marks) = EvronixSketches.TakeTimedMarkers(speech);

        Assert.Equal("Start here then click and join but not twice.", spoken);
        Assert.Equal([1, 2], steps.Keys.Order());
        Assert.Equal("Start here".Length / 13.242105263157896, steps[1], 6);
        Assert.Equal("{\"1\": 0.76, \"2\": 1.89}", EvronixSketches.StepsJson(steps));
        Assert.Equal(2, marks.Count);
        // screen1 becomes screen 1, and the last value is the mark's offset in the spoken text, 21
        // characters.
        Assert.Equal(new EvronixTextMark(TextMarkKind.Underline, "Save all", new Point(10, 20), null, null, 1, "Start here then click".Length), marks[0]);
        Assert.Equal((TextMarkKind.Connect, "A", "B"), (marks[1].Kind, marks[1].Text, marks[1].Target));
    }

    [Fact]
    public void ResolvedMarksBecomeInkThatAppearsWhenTheSpeechReachesThem()
    {
        var at = DateTimeOffset.Parse("2026-12-13T10:00:00Z");
        var marks = new List<ResolvedTextMark>
        {
            new(TextMarkKind.Underline, new RectangleF(100, 100, 80, 20), null, 1.5f, 148),
            new(TextMarkKind.Circle, new RectangleF(300, 200, 60, 30), null, 1f, 0),
            new(TextMarkKind.Connect, new RectangleF(10, 10, 40, 20), new RectangleF(400, 300, 40, 20), 1f, 74),
        };

        // The delay grows with the mark's character offset and shrinks with speed. At 0.95, offset
        // 148 gives 10 s and offset 74 gives 5 s, and doubling the speed to 1.9 halves 10 s to 5
        // s.
        var annotations = EvronixTextMarks.Annotations(marks, 0.95, at);
        Assert.Equal([10.0, 0.0, 5.0], annotations.Select(a => Math.Round(a.AppearDelay, 6)));
        Assert.All(annotations, a => Assert.Equal(at, a.CreatedAt));
        Assert.Equal(1.5f, annotations[0].Scale);
        Assert.Single(annotations[0].Strokes);
        Assert.True(annotations[2].Strokes.Count > 1);
        // The underline is drawn below its box, whose bottom edge is at y = 120.
        Assert.All(annotations[0].Strokes[0], p => Assert.True(p.Y > 120));

        // Twice the reply speed, half the wait.
        Assert.Equal(5.0, Math.Round(EvronixTextMarks.Annotations(marks, 1.9, at)[0].AppearDelay, 6));
        // LastDelay is the largest delay, here the underline's 10 s.
        Assert.Equal(10.0, Math.Round(EvronixTextMarks.LastDelay(annotations), 6));
    }
}
