using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace IxvoLin;

/// <summary>
/// Shows Evronix's sketch for one screen, so that what the voice talks about is visibly there to
/// point at. The drawing is what the model sent, less anything that could run or animate, and it's
/// laid out against the screen it was meant for, or on a board.
///
/// The hand is drawn over it while the voice speaks: a line draws itself the way a pen pulls
/// it across the page, and a label is written in as well. The script says which step each piece
/// belongs to and when it's due.
/// </summary>
sealed class EvronixSketchWindow : EvronixWebWindow
{
    // The ink: #4590FF on the screen, #2B2D31 on the board.
    private const string ScreenInkHex = "#4590FF";
    /// <summary>
    /// The board's dark ink is set on the board's svg as its color, while the screen ink is the
    /// page default.
    /// </summary>
    private const string BoardInkHex = "#2B2D31";

    // The board drawing's own size, and so the paper's aspect ratio.
    private const int BoardWidth = 800;
    /// <summary>
    /// Together with BoardWidth, this sets the board's viewBox and the paper's CSS aspect-ratio, so
    /// the paper has the same proportions as the drawing.
    /// </summary>
    private const int BoardHeight = 560;

    /// <summary>
    /// This is the complete pen script, built once per window and run only after the page has
    /// loaded.
    /// </summary>
    private readonly string _penScript;

    /// <summary>
    /// This is set once the pen script has run, and it is one of the two preconditions for starting
    /// the pen.
    /// </summary>
    private bool _penInjected;

    /// <summary>
    /// When Evronix's voice started, as the app clocks it (DateTimeOffset.UtcNow's Unix milliseconds),
    /// or null until then — see <see cref="Start"/>.
    /// </summary>
    private long? _pendingStartMilliseconds;

    /// <summary>
    /// This guards against starting the pen a second time. It stays true even when the measurement
    /// fails.
    /// </summary>
    private bool _penStarted;

    /// <summary>Whether the sketch is drawn on a board rather than over a screen.</summary>
    public bool IsBoard { get; }

    /// <summary>
    /// The monitor the drawing is laid out against — the cursor's monitor for a board, or the
    /// screen the capture was taken from.
    /// </summary>
    public NativeMethods.RECT MonitorBounds { get; }

    /// <summary>
    /// Whether the drawing was revealed — false when the page couldn't be measured, in which case
    /// <see cref="Shown"/> never fires either.
    /// </summary>
    public bool IsShown { get; private set; }

    /// <summary>
    /// When the drawing has been revealed on screen.
    /// </summary>
    public event Action? Shown;

    /// <summary>
    /// The base window is given the target monitor's bounds. The page inside then places the sketch
    /// full-screen, or the board against the right edge.
    /// </summary>
    private EvronixSketchWindow(
        NativeMethods.RECT bounds,
        IReadOnlyDictionary<int, double> stepStartSeconds,
        bool isBoard) : base(bounds)
    {
        // The step times are baked into the pen script when the window is built, so they can't
        // change after loading. The script draws step 0 from the start whatever time it is given.
        // A step with no time follows straight on from the step before.
        _penScript = PenScript(EvronixSketches.StepsJson(stepStartSeconds));
        IsBoard = isBoard;
        // For a board these are the cursor monitor's bounds. Over a screen they come from the
        // capture, or from the cursor's monitor when there is no usable capture.
        MonitorBounds = bounds;
    }

    /// <summary>
    /// Loads the drawing without showing it, so that by the time Evronix starts talking it's ready
    /// to be drawn rather than a document load away.
    /// </summary>
    public static EvronixSketchWindow Preload(
        EvronixSketch sketch,
        IReadOnlyDictionary<int, double> stepStartSeconds,
        IReadOnlyList<CapturedScreenshot> screenshots)
    {
        NativeMethods.RECT bounds;
        int imageWidth, imageHeight;

        if (sketch.IsBoard)
        {
            // A board has no screen behind it, so it opens on the monitor under the cursor and
            // always uses the fixed 800 by 560 drawing space.
            bounds = CursorMonitor();
            (imageWidth, imageHeight) = (BoardWidth, BoardHeight);
        }
        else
        {
            // A missing screen number counts as screen 0. If no capture has that index, the first
            // capture is used. A null list falls through to the cursor's monitor below.
            var captured = screenshots?.FirstOrDefault(shot => shot.ScreenIndex == sketch.ScreenNumber.GetValueOrDefault())
                ?? screenshots?.FirstOrDefault();
            // A capture with a zero width or height would give the page an empty viewBox, so such
            // a capture is treated as absent.
            if (captured is not null && captured.ImageWidth > 0 && captured.ImageHeight > 0)
            {
                // RECT takes right and bottom edges, not sizes, so the capture's width and height
                // are added to its origin.
                bounds = new NativeMethods.RECT
                {
                    Left = captured.MonitorLeft,
                    Top = captured.MonitorTop,
                    Right = captured.MonitorLeft + captured.MonitorWidth,
                    Bottom = captured.MonitorTop + captured.MonitorHeight,
                };
                (imageWidth, imageHeight) = (captured.ImageWidth, captured.ImageHeight);
            }
            else
            {
                // With no usable capture, the viewBox is the monitor's own size, so one drawing
                // unit is one monitor pixel.
                bounds = CursorMonitor();
                (imageWidth, imageHeight) = (bounds.Width, bounds.Height);
            }
        }

        // Every path above has assigned bounds and image size, so the window and its page share
        // one monitor.
        var window = new EvronixSketchWindow(bounds, stepStartSeconds, sketch.IsBoard);
        // Only sizes and counts are logged, never the drawing's content.
        Logger.Log("Sketch", $"sketch: loading ({sketch.Svg.Length} chars, {stepStartSeconds.Count} steps, {(sketch.IsBoard ? "board" : "screen")})");
        // The page is built in full here, with markup stripping and HTML escaping done up front,
        // so nothing is assembled when the voice starts.
        window.LoadAsync(Page(sketch.Svg, imageWidth, imageHeight, sketch.BoardTitle), false);
        return window;
    }

    protected override void ConfigureScripting(CoreWebView2Settings settings)
    {
        // Scripting is needed for the injected pen and the measurement. The page's own
        // Content-Security-Policy sets default-src 'none' and names no script source, so script
        // only runs here by being injected through RunScriptAsync or EvaluateAsync.
        settings.IsScriptEnabled = true;
    }

    // The document carries no external resources, so scripting it is all the preparation there is.
    protected override async void OnPageLoaded()
    {
        // The pen script looks up evronix-sketch and evronix-pen, so it can only run once the document
        // is in place. _penInjected is set only after the script has finished, so StartPenIfReady
        // never calls evronixStartPen before it exists.
        await RunScriptAsync(_penScript);
        _penInjected = true;
        StartPenIfReady();
    }

    /// <summary>
    /// Starts the drawing at the moment Evronix starts talking — the sketch is a reply to a question, so
    /// it begins with the voice, not when the window is brought forward.
    /// </summary>
    public void Start(DateTimeOffset speechStartedAt)
    {
        // ??= keeps the first start time. A repeated Start can't move the pen's clock, and the
        // page's evronixStartPen also ignores a second call once its own start time is set.
        _pendingStartMilliseconds ??= speechStartedAt.ToUnixTimeMilliseconds();
        StartPenIfReady();
    }

    /// <summary>
    /// Starts the pen once both preconditions have arrived, in whichever order they do: <see cref="Start"/>
    /// can be called before navigation has even begun, and <see cref="OnPageLoaded"/> fires once the HTML
    /// is in place.
    /// </summary>
    private async void StartPenIfReady()
    {
        // Both preconditions can arrive in either order and this method is async void, so it is
        // entered from OnPageLoaded and from Start alike. It proceeds only once the script is in
        // and a start time is known. _penStarted is set before the first await, so a second caller
        // arriving during the measurement returns here, and the pen is never started twice.
        if (!_penInjected || _penStarted || _pendingStartMilliseconds is not { } startedAt)
        {
            return;
        }
        _penStarted = true;

        // If the page can't be measured, the drawing isn't revealed.
        int[]? rects = null;
        // An empty result from EvaluateAsync leaves rects null, which is treated the same as
        // malformed geometry.
        try
        {
            // JSON rather than a scalar: what comes back out is read geometry from inside the page,
            // where a malformed value is possible and a crash over a picture wouldn't be sensible.
            var json = await EvaluateAsync(RegionScript);
            // When there is no value, the JSON is not read at all.
            if (json is not null)
            {
                // The script returns an array of plain integers, four per rectangle: left, top,
                // width and height in device pixels. The add helper stops at 16000 numbers, so
                // there are at most 4000 rectangles. A JSON "null" result deserializes to null and
                // leaves the drawing hidden. Only JsonException is caught here.
                rects = JsonSerializer.Deserialize<int[]>(json);
            }
        }
        catch (JsonException)
        {
        }

        if (rects is not null)
        {
            // Only the measured area is revealed, so everything the pen will touch must already be
            // inside these rectangles.
            Reveal(rects);
            // Four numbers make one rectangle, so 40 numbers log as 10 parts.
            Logger.Log("Sketch", $"sketch: shown ({rects.Length / 4} parts)");
            // IsShown is set before Shown fires, so a handler that reads it sees true.
            IsShown = true;
            Shown?.Invoke();
        }
        else
        {
            // The pen still starts after this. Whether anything becomes visible then depends on
            // the reveal, which was never made.
            Logger.Log("Sketch", "sketch: couldn't measure it, not shown");
        }

        // The pen runs whether or not the measurement succeeded. It gets Unix milliseconds and
        // compares them with the page's Date.now(), so time already spoken is skipped rather than
        // replayed. For example, if the voice started 300 ms before this call, startedLateBy is
        // 0.3 s and no mark is scheduled before that.
        await RunScriptAsync($"window.evronixStartPen && window.evronixStartPen({startedAt})");
    }

    // Everything the pen will touch, measured before it starts: a line's own bounds (its stroke
    // overhangs them, so the padding is the stroke width at any zoom), the bounds of whatever it
    // fills, a label's, and the way the pen glides between them. The whole of it is shown, in
    // one window.
    private const string RegionScript = """
        (function () {
          const scale = window.devicePixelRatio || 1;
          const rects = [];
          const add = (x, y, width, height) => {
            if (rects.length >= 16000 || !(width > 0) || !(height > 0)) return;
            rects.push(Math.floor(x * scale), Math.floor(y * scale), Math.ceil(width * scale) + 1, Math.ceil(height * scale) + 1);
          };
          const board = document.getElementById('evronix-board');
          if (board) {
            const box = board.getBoundingClientRect();
            add(box.left - 44, box.top - 20, box.width + 88, box.height + 88);
            return rects;
          }
          const canvas = document.getElementById('evronix-sketch');
          if (!canvas) return rects;
          // The pen's glow, about its centre.
          const reach = 18;
          const around = (point, radius) => { if (point) add(point.x - radius, point.y - radius, radius * 2, radius * 2); };
          const boxOf = (element, pad) => {
            const box = element.getBoundingClientRect();
            add(box.left - pad, box.top - pad, box.width + pad * 2, box.height + pad * 2);
            return box;
          };
          const along = (from, to) => {
            if (!from || !to) return;
            const count = Math.min(400, Math.ceil(Math.hypot(to.x - from.x, to.y - from.y) / 12));
            for (let i = 0; i <= count; i++) {
              const t = count ? i / count : 0;
              around({ x: from.x + (to.x - from.x) * t, y: from.y + (to.y - from.y) * t }, reach);
            }
          };
          const stepOf = (mark) => {
            const owner = mark.closest('[data-step]');
            return owner ? (parseInt(owner.getAttribute('data-step'), 10) || 0) : 0;
          };
          // In the order the pen draws them: step by step, and as written within a step.
          const marks = Array.from(canvas.querySelectorAll('path, line, polyline, polygon, rect, circle, ellipse, text, image, use, foreignObject'))
            .filter((element) => !element.closest('defs, clipPath, mask, marker, pattern, symbol'))
            .map((element, index) => ({ element, index, step: stepOf(element) }))
            .sort((first, second) => first.step - second.step || first.index - second.index);
          let previousEnd = null;
          for (const { element } of marks) {
            const style = getComputedStyle(element);
            const matrix = element.getScreenCTM();
            let length = 0;
            if (matrix && typeof element.getTotalLength === 'function' && style.stroke && style.stroke !== 'none') {
              try { length = element.getTotalLength(); } catch (error) { length = 0; }
            }
            let start = null, end = null;
            if (length > 0) {
              const onScreen = (distance) => {
                const point = element.getPointAtLength(distance);
                const screenPoint = canvas.createSVGPoint();
                screenPoint.x = point.x; screenPoint.y = point.y;
                return screenPoint.matrixTransform(matrix);
              };
              const zoom = Math.hypot(matrix.a, matrix.b) || 1;
              const radius = reach + (parseFloat(style.strokeWidth) || 1) * zoom / 2;
              const count = Math.min(2000, Math.max(2, Math.ceil(length * zoom / 10)));
              for (let i = 0; i <= count; i++) around(onScreen(length * i / count), radius);
              if (style.fill && style.fill !== 'none') boxOf(element, 4);
              start = onScreen(0);
              end = onScreen(length);
            } else {
              const isText = element.tagName === 'text';
              const box = boxOf(element, isText ? 8 : 4);
              const line = isText ? box.top + box.height * 0.8 : box.top + box.height / 2;
              start = { x: isText ? box.left : box.left + box.width / 2, y: line };
              end = { x: isText ? box.right : start.x, y: line };
              around(start, reach);
              around(end, reach);
            }
            along(previousEnd, start);
            previousEnd = end;
          }
          return rects;
        })()
        """;

    // Scripts, event handlers and SMIL animations are stripped: the only animation is this
    // page's own pen.
    private static readonly Regex[] Unsafe =
    [
        new("<script[\\s\\S]*?</script\\s*>", RegexOptions.IgnoreCase),
        new("<script[^>]*/>", RegexOptions.IgnoreCase),
        new("\\son[a-zA-Z]+\\s*=\\s*(\"[^\"]*\"|'[^']*'|[^\\s>]+?(?=\\s|/?>))", RegexOptions.IgnoreCase),
        new("<(animate|animateTransform|animateMotion|set)\\b[^>]*/>", RegexOptions.IgnoreCase),
        new("<(animate|animateTransform|animateMotion|set)\\b[\\s\\S]*?</(animate|animateTransform|animateMotion|set)\\s*>", RegexOptions.IgnoreCase),
    ];

    /// <summary>The inside of the model's <c>svg</c>, with anything that could run or animate removed.</summary>
    private static string SketchBody(string markup)
    {
        var canvas = markup;
        // The model's own svg element is dropped and only its contents are kept: the page wraps
        // them in its own svg with a viewBox the size of the image. For example, "<svg viewBox='0
        // 0 10 10'><path/></svg>" becomes "<path/>".
        var open = canvas.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
        // With no "<svg" in the markup, the whole markup is used as the body and only the
        // stripping below is applied.
        if (open >= 0)
        {
            // The search starts after the four characters of "<svg". If no '>' follows, the markup
            // stays uncut.
            var tagEnd = canvas.IndexOf('>', open + 4);
            if (tagEnd >= 0)
            {
                // Everything up to and including the opening tag's '>' is dropped, attributes
                // included.
                canvas = canvas[(tagEnd + 1)..];
                // The last closing tag is used, so svg elements nested inside the sketch stay
                // whole.
                var close = canvas.LastIndexOf("</svg>", StringComparison.OrdinalIgnoreCase);
                if (close >= 0)
                {
                    canvas = canvas[..close];
                }
            }
        }
        // The patterns are applied in array order on the result of the previous one. Paired script
        // elements are removed before self-closing ones, and paired animation elements after
        // self-closing ones.
        foreach (var pattern in Unsafe)
        {
            canvas = pattern.Replace(canvas, "");
        }

        // What is returned is spliced straight into the page's svg element. Only the patterns in
        // Unsafe have been removed from it.
        return canvas;
    }

    private static string EscapedForHtml(string text)
    {
        // "&" is replaced first so the entities added afterwards aren't escaped again. For
        // example, "A<B&C" becomes "A&lt;B&amp;C".
        return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    // Injected once the page has loaded, before the reply starts: everything is hidden until then.
    //
    // Strokes draw themselves by running stroke-dashoffset down their full length, and labels
    // widen their reveal clip rectangle, frame by frame.
    private static string PenScript(string stepsJson) => """
        (function () {
          const canvas = document.getElementById('evronix-sketch');
          const pen = document.getElementById('evronix-pen');
          if (!canvas || !pen) return;
          const stepStartSeconds = __STEPS__;
          const viewBox = canvas.viewBox.baseVal;
          // An unhurried hand: about two thirds of the canvas's width a second.
          const unitsPerSecond = Math.max(viewBox.width, 400) * 0.6;
          const pause = 0.22;
          const glide = 0.4;
          // Nothing shows until the reply starts; the fallback that shows it whole is for a
          // pen that never runs, and this is the pen.
          const board = document.getElementById('evronix-board');
          canvas.style.animation = 'none';
          if (board) { board.style.animation = 'none'; board.style.opacity = '0'; } else { canvas.style.opacity = '0'; }

          // Evronix sets its words out as if in an ordinary typeface, and the hand here runs wider:
          // each label is pressed back to the width it planned for, so it doesn't run into what
          // sits beside it; and one that would still spill out of the box it sits in, or off the
          // paper, is pressed narrower to fit.
          const fitLabels = () => {
            const paper = canvas.getBoundingClientRect();
            const ruler = document.createElement('canvas').getContext('2d');
            const zoomOf = (line) => {
              const matrix = line.getScreenCTM();
              return matrix ? (Math.hypot(matrix.a, matrix.b) || 1) : 1;
            };
            const press = (line, length) => {
              line.setAttribute('textLength', length);
              line.setAttribute('lengthAdjust', 'spacingAndGlyphs');
            };
            const shapes = Array.from(canvas.querySelectorAll('rect, circle, ellipse, polygon, path'))
              .filter((shape) => !shape.closest('defs, clipPath, mask, marker, pattern, symbol'))
              .filter((shape) => shape.tagName !== 'path' || (getComputedStyle(shape).fill || 'none') !== 'none')
              .map((shape) => ({ shape, box: shape.getBoundingClientRect() }));
            const lines = [];
            for (const text of canvas.querySelectorAll('text')) {
              if (text.closest('defs, clipPath, mask, marker, pattern, symbol')) continue;
              const rows = Array.from(text.querySelectorAll('tspan'))
                .filter((span) => span.hasAttribute('x') || span.hasAttribute('y') || span.hasAttribute('dy'));
              lines.push(...(rows.length ? rows : [text]));
            }
            for (const line of lines) {
              const style = getComputedStyle(line);
              const words = line.textContent || '';
              const length = line.getComputedTextLength();
              if (!words.trim() || !(length > 0) || !ruler) continue;
              ruler.font = style.fontWeight + ' ' + parseFloat(style.fontSize) + 'px "Segoe UI", sans-serif';
              const planned = ruler.measureText(words).width * 1.06;
              if (length > planned) press(line, planned);
            }
            for (const line of lines) {
              const box = line.getBoundingClientRect();
              if (!(box.width > 0)) continue;
              const middleX = box.left + box.width / 2;
              const middleY = box.top + box.height / 2;
              let limit = { left: paper.left + 8, right: paper.right - 8 };
              let smallest = Infinity;
              for (const { shape, box: around } of shapes) {
                if (middleX < around.left || middleX > around.right || middleY < around.top || middleY > around.bottom) continue;
                if (around.height < box.height * 0.8) continue;
                const area = around.width * around.height;
                if (area >= smallest) continue;
                smallest = area;
                const inset = shape.tagName === 'rect' ? 8 : around.width * 0.12;
                limit = { left: Math.max(around.left + inset, paper.left + 8), right: Math.min(around.right - inset, paper.right - 8) };
              }
              if (box.left >= limit.left - 0.5 && box.right <= limit.right + 0.5) continue;
              const anchor = getComputedStyle(line).textAnchor;
              const room = anchor === 'middle' ? 2 * Math.min(middleX - limit.left, limit.right - middleX)
                : anchor === 'end' ? box.right - limit.left
                : limit.right - box.left;
              const ratio = room / box.width;
              if (!(ratio > 0) || ratio >= 1) continue;
              // Pressed by up to a third; past that, smaller too, so it stays legible.
              if (ratio < 0.7) line.style.fontSize = (parseFloat(getComputedStyle(line).fontSize) * ratio / 0.7) + 'px';
              press(line, box.width / zoomOf(line) * ratio);
            }
          };
          try { fitLabels(); } catch (error) { }

          let definitions = canvas.querySelector('defs');
          if (!definitions) {
            definitions = document.createElementNS('http://www.w3.org/2000/svg', 'defs');
            canvas.insertBefore(definitions, canvas.firstChild);
          }

          const stepOf = (mark) => {
            const owner = mark.closest('[data-step]');
            return owner ? (parseInt(owner.getAttribute('data-step'), 10) || 0) : 0;
          };
          const toScreen = (mark, x, y) => {
            const matrix = mark.getScreenCTM();
            if (!matrix) return null;
            const point = canvas.createSVGPoint();
            point.x = x; point.y = y;
            const screenPoint = point.matrixTransform(matrix);
            return { x: screenPoint.x, y: screenPoint.y };
          };

          const marks = Array.from(canvas.querySelectorAll('path, line, polyline, polygon, rect, circle, ellipse, text, image, use, foreignObject'))
            .filter((element) => !element.closest('defs, clipPath, mask, marker, pattern, symbol'))
            .map((element, index) => {
              const style = getComputedStyle(element);
              const mark = { element, step: stepOf(element), index };
              // Nothing shows until the pen reaches it — not a label, not the dot a round cap
              // leaves at the start of an undrawn stroke.
              element.style.opacity = 0;
              if (element.tagName === 'text') {
                mark.kind = 'text';
                mark.box = element.getBBox();
                const clip = document.createElementNS('http://www.w3.org/2000/svg', 'clipPath');
                clip.setAttribute('id', 'evronix-reveal-' + index);
                clip.setAttribute('clipPathUnits', 'userSpaceOnUse');
                mark.revealRect = document.createElementNS('http://www.w3.org/2000/svg', 'rect');
                mark.revealRect.setAttribute('x', mark.box.x - 4);
                mark.revealRect.setAttribute('y', mark.box.y - 6);
                mark.revealRect.setAttribute('height', mark.box.height + 12);
                mark.revealRect.setAttribute('width', 0);
                clip.appendChild(mark.revealRect);
                definitions.appendChild(clip);
                element.setAttribute('clip-path', 'url(#evronix-reveal-' + index + ')');
                const characterCount = (element.textContent || '').length;
                mark.duration = Math.min(2.4, Math.max(0.45, characterCount * 0.08));
              } else {
                let length = 0;
                if (typeof element.getTotalLength === 'function' && style.stroke && style.stroke !== 'none') {
                  try { length = element.getTotalLength(); } catch (error) { length = 0; }
                }
                if (length > 0) {
                  mark.kind = 'stroke';
                  mark.length = length;
                  mark.dashes = style.strokeDasharray;
                  mark.markerMid = style.markerMid;
                  mark.markerEnd = style.markerEnd;
                  mark.hasFill = style.fill && style.fill !== 'none';
                  mark.fillOpacity = parseFloat(style.fillOpacity || '1');
                  element.style.markerMid = 'none';
                  element.style.markerEnd = 'none';
                  element.style.strokeDasharray = length;
                  element.style.strokeDashoffset = length;
                  if (mark.hasFill) element.style.fillOpacity = 0;
                  mark.duration = Math.min(2.2, Math.max(0.4, length / unitsPerSecond));
                } else {
                  mark.kind = 'fade';
                  mark.box = element.getBBox ? element.getBBox() : null;
                  element.style.opacity = 0;
                  mark.duration = 0.4;
                }
              }
              return mark;
            });

          const orderedSteps = Array.from(new Set(marks.map((mark) => mark.step))).sort((first, second) => first - second);
          const orderedMarks = [];

          const tipOf = (mark, progress) => {
            const element = mark.element;
            if (mark.kind === 'stroke') {
              const point = element.getPointAtLength(mark.length * progress);
              return toScreen(element, point.x, point.y);
            }
            if (mark.kind === 'text') {
              return toScreen(element, mark.box.x + mark.box.width * progress, mark.box.y + mark.box.height * 0.8);
            }
            if (mark.box) return toScreen(element, mark.box.x + mark.box.width / 2, mark.box.y + mark.box.height / 2);
            return null;
          };

          const clamp = (value) => Math.min(1, Math.max(0, value));
          const ease = (value) => value * value * (3 - 2 * value);
          let finished = false;

          let speechStartedAt = 0;

          const frame = () => {
            const now = (Date.now() - speechStartedAt) / 1000;
            for (const mark of orderedMarks) {
              const progress = clamp((now - mark.start) / mark.duration);
              const element = mark.element;
              if (mark.kind !== 'fade') element.style.opacity = now >= mark.start ? 1 : 0;
              if (mark.kind === 'stroke') {
                element.style.strokeDashoffset = mark.length * (1 - progress);
                if (progress >= 1 && !mark.done) {
                  mark.done = true;
                  element.style.strokeDasharray = mark.dashes;
                  element.style.strokeDashoffset = '0';
                  element.style.markerMid = mark.markerMid;
                  element.style.markerEnd = mark.markerEnd;
                }
                if (mark.hasFill) element.style.fillOpacity = mark.fillOpacity * clamp((now - mark.end) / 0.3);
              } else if (mark.kind === 'text') {
                mark.revealRect.setAttribute('width', (mark.box.width + 8) * progress);
              } else {
                element.style.opacity = progress;
              }
            }

            // The pen: at the tip of what is being drawn, or gliding to what comes next.
            let penPoint = null;
            let penVisible = false;
            const drawing = orderedMarks.find((mark) => now >= mark.start && now < mark.end);
            if (drawing) {
              penPoint = tipOf(drawing, clamp((now - drawing.start) / drawing.duration));
              penVisible = true;
            } else {
              const next = orderedMarks.find((mark) => mark.start > now);
              const previous = [...orderedMarks].reverse().find((mark) => mark.end <= now);
              if (next) {
                const nextStartPoint = tipOf(next, 0);
                const restingPoint = previous ? tipOf(previous, 1) : nextStartPoint;
                const glideProgress = ease(clamp((now - (next.start - glide)) / glide));
                if (restingPoint && nextStartPoint) {
                  penPoint = {
                    x: restingPoint.x + (nextStartPoint.x - restingPoint.x) * glideProgress,
                    y: restingPoint.y + (nextStartPoint.y - restingPoint.y) * glideProgress,
                  };
                }
                penVisible = previous ? true : now >= next.start - glide;
              } else if (previous && now - previous.end < 0.5) {
                penPoint = tipOf(previous, 1);
                penVisible = false;
              } else {
                finished = true;
              }
            }
            if (penPoint) pen.style.transform = 'translate(' + penPoint.x + 'px, ' + penPoint.y + 'px)';
            pen.style.transition = 'opacity 0.3s ease-out';
            pen.style.opacity = penVisible ? '1' : '0';
            if (!finished) requestAnimationFrame(frame);
          };

          // Started by the app when the reply is heard. When each mark is drawn: its step's
          // moment, but never before the pen has started (so nothing is ever found already
          // drawn) and never before the mark before it is done.
          window.evronixStartPen = (startedAtMilliseconds) => {
            if (speechStartedAt) return;
            speechStartedAt = startedAtMilliseconds;
            const startedLateBy = Math.max(0, (Date.now() - speechStartedAt) / 1000);
            let clock = startedLateBy;
            orderedSteps.forEach((step, stepIndex) => {
              const stepStart = Math.max(step === 0 ? 0 : (stepStartSeconds[step] ?? clock), startedLateBy);
              const stepMarks = marks.filter((candidate) => candidate.step === step);
              // A step that wouldn't be finished by the time the next one is said is drawn
              // faster, so the pen never falls behind the voice.
              const nextStep = orderedSteps.slice(stepIndex + 1).find((laterStep) => stepStartSeconds[laterStep] !== undefined);
              if (nextStep !== undefined) {
                const timeAvailable = stepStartSeconds[nextStep] - Math.max(stepStart, clock) - glide;
                const pausesNeeded = pause * stepMarks.length;
                const drawingNeeded = stepMarks.reduce((total, mark) => total + mark.duration, 0);
                if (drawingNeeded > 0 && drawingNeeded + pausesNeeded > timeAvailable) {
                  const scale = Math.max(0.15, (timeAvailable - pausesNeeded) / drawingNeeded);
                  for (const mark of stepMarks) mark.duration = Math.max(0.12, mark.duration * scale);
                }
              }
              for (const mark of stepMarks) {
                mark.start = Math.max(stepStart, orderedMarks.length ? clock + pause : stepStart);
                mark.end = mark.start + mark.duration;
                clock = mark.end;
                orderedMarks.push(mark);
              }
            });
            if (board) {
              board.style.animation = '';
              board.style.opacity = '';
              board.classList.add('evronix-board-open');
            } else {
              canvas.style.opacity = '1';
            }
            requestAnimationFrame(frame);
          };
        })();
        """.Replace("__STEPS__", stepsJson);

    /// <summary>The whole document: the sketch, on a board when it has a title, and the pen.</summary>
    private static string Page(string svgMarkup, int width, int height, string? boardTitle)
    {
        // The pen's glow colour is the same in both places it is used in the stylesheet: the dot
        // and its shadow.
        var ink = PenHex();
        // Over a screen, preserveAspectRatio is "none" and the svg fills the viewport, so the
        // capture's image coordinates stretch onto the monitor even where the two aspect ratios
        // differ. On a board, "xMidYMid meet" keeps the drawing's proportions inside the paper.
        var paper =
            $"""
            <svg id="evronix-sketch" xmlns="http://www.w3.org/2000/svg" viewBox="0 0 {width} {height}" preserveAspectRatio="{(boardTitle is null ? "none" : "xMidYMid meet")}">{SketchBody(svgMarkup)}</svg>
            """;
        // Any non-null title, even an empty one, puts the sketch on a board. A null title lays it
        // straight over the screen.
        var body = boardTitle is null ? paper :
            $"""<div id="evronix-board"><div id="evronix-board-title">{EscapedForHtml(boardTitle)}</div><div id="evronix-board-paper">{paper}</div></div>""";
        // $$ makes single braces literal CSS, and {{...}} interpolates. The 6 s evronix-show
        // animation shows the drawing whole if the pen never runs. The pen script turns that
        // animation off as soon as it is injected.
        return
            $$"""
            <!doctype html><html><head><meta charset="utf-8">
            <meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline'; img-src data:; font-src data:">
            <style>
            html, body { margin: 0; padding: 0; background: transparent; overflow: hidden; }
            #evronix-sketch {
              position: fixed; left: 0; top: 0; width: 100vw; height: 100vh; overflow: visible;
              color: {{ScreenInkHex}}; font-family: "Segoe UI Variable", "Segoe UI", system-ui, sans-serif;
              opacity: 0; animation: evronix-show 0.3s ease-out 6s forwards;
            }
            #evronix-board {
              position: fixed; right: 4vw; top: 50%; transform: translateY(-50%);
              width: min(760px, 52vw); border-radius: 12px; overflow: hidden;
              box-shadow: 0 24px 60px -18px rgba(0,0,0,0.55), 0 0 0 1px rgba(0,0,0,0.18);
              opacity: 0; animation: evronix-show 0.3s ease-out 6s forwards;
            }
            #evronix-board.evronix-board-open { animation: evronix-board-in 0.35s cubic-bezier(0.32, 0.72, 0, 1) forwards; }
            #evronix-board-title {
              height: 28px; line-height: 28px; text-align: center;
              font: 500 12px "Segoe UI Variable", "Segoe UI", system-ui, sans-serif; color: #77736B;
              background: linear-gradient(#F1EEE7, #E4E0D7); border-bottom: 1px solid #D2CDC2;
              white-space: nowrap; overflow: hidden; text-overflow: ellipsis; padding: 0 16px;
            }
            #evronix-board-paper {
              aspect-ratio: {{width}} / {{height}}; background-color: #FBF8F1;
              background-image:
                linear-gradient(rgba(60,50,30,0.07) 1px, transparent 1px),
                linear-gradient(90deg, rgba(60,50,30,0.07) 1px, transparent 1px),
                linear-gradient(rgba(60,50,30,0.035) 1px, transparent 1px),
                linear-gradient(90deg, rgba(60,50,30,0.035) 1px, transparent 1px);
              background-size: 80px 80px, 80px 80px, 16px 16px, 16px 16px;
            }
            #evronix-board #evronix-sketch {
              position: static; width: 100%; height: 100%; opacity: 1; animation: none;
              color: {{BoardInkHex}}; font-family: "Segoe Print", "Ink Free", cursive;
            }
            #evronix-pen { position: fixed; left: 0; top: 0; width: 0; height: 0; opacity: 0; pointer-events: none; }
            #evronix-pen::before, #evronix-pen::after { content: ""; position: absolute; border-radius: 50%; background: {{ink}}; }
            #evronix-pen::before { width: 22px; height: 22px; left: -11px; top: -11px; opacity: 0.4; filter: blur(5px); }
            #evronix-pen::after { width: 10px; height: 10px; left: -5px; top: -5px; box-shadow: 0 0 9px {{ink}}, 0 0 16px {{ink}}59; }
            @keyframes evronix-show { to { opacity: 1; } }
            @keyframes evronix-board-in { from { opacity: 0; transform: translateY(-50%) scale(0.96); } to { opacity: 1; transform: translateY(-50%) scale(1); } }
            </style></head><body>
            {{body}}
            <div id="evronix-pen"></div>
            </body></html>
            """;
    }
}
