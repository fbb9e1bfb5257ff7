/*
 * Shows a 3D model described as JSON in a web window. Create sizes the window from the monitor
 * rectangle and scale that CursorMonitor returns, then loads one self-contained HTML page holding
 * the scene text, the three.js source read from the app's Assets folder, and a viewer script. A
 * viewer comes either from Preload, which passes the whole scene at once, or from BeginStreaming,
 * which starts from an empty scene that AddStreamedPart fills and FinishStreaming completes.
 * Script calls wait until the page has loaded: queued parts go first, then the finish call, then
 * the timeline start, sent from OnPageLoaded or as soon as they arrive afterwards. Start passes
 * the speech start time so that parts, motions and camera steps are timed against the voice. A
 * click on the page's close dot comes back as the message "close" and raises CloseRequested.
 */
using System.Text.Json;
using Windows.UI.Core;

namespace IxvoLin;

// A 3D model Evronix builds and turns to show you while it explains.
// The page is a little three.js viewer; the scene is data, never code.
internal sealed class EvronixModelViewer : EvronixWebWindow
{
    /// <summary>
    /// Speech start as Unix milliseconds, held from the first Start call until the page can receive
    /// it. Once set it is never overwritten, so a second Start with a later time keeps the first.
    /// </summary>
    long? _pendingStartMilliseconds;
    /// <summary>
    /// Set once evronixStartModel has been sent, so the page gets its start time at most once per
    /// viewer even though both Start and OnPageLoaded try to send it.
    /// </summary>
    bool _hasStarted;

    // The model is written over the course of the speech, and this window stays open for
    // as long as that takes: each part is drawn the moment Evronix has written it, then the
    // finished scene takes over in the same window, so what you watch turn into a machine
    // is the window that turns the machine.
    public bool IsStreaming { get; private set; }
    /// <summary>
    /// Raw part JSON texts that arrived before the page loaded, kept in arrival order and sent
    /// together as one array. The order matters: the page names unnamed parts by their place in the
    /// streamed sequence.
    /// </summary>
    readonly List<string> _partsWaitingForPage = new();
    /// <summary>
    /// The complete evronixFinishModel call, held until the page loads. It is null when nothing is
    /// pending or after the call has gone out.
    /// </summary>
    string? _finishWaitingForPage;
    /// <summary>
    /// Raised only when the page posts "close". The viewer does not close or hide itself, so the
    /// subscriber decides what happens to the window.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Private: windows are built only through Create, which works out these bounds from the
    /// monitor.
    /// </summary>
    EvronixModelViewer(NativeMethods.RECT bounds) : base(bounds)
    {
    }

    /// <summary>
    /// Opens an empty viewer that is then filled part by part. Returns null when three.js could not
    /// be read, in which case no window exists and the caller has nothing to stream into.
    /// </summary>
    public static EvronixModelViewer? BeginStreaming(string title)
    {
        // An empty parts list with "streaming": true makes the page turn the camera on its own
        // before any speech start arrives. The empty step map means nothing is timed yet, because
        // FinishStreaming supplies the real timings.
        var shell = Create(new EvronixModelScene("{\"parts\":[],\"streaming\":true}", title),
            new Dictionary<int, double>());
        // Create returns null only when the three.js asset is unavailable.
        if (shell is null) return null;
        // Set before any part can arrive. AddStreamedPart drops parts while this is false.
        shell.IsStreaming = true;
        shell.Reveal(null);                 // visible as it's built, not seconds later
        return shell;
    }

    // A part as Evronix's JSON, exactly as it is written, drawn as soon as the page is up.
    public void AddStreamedPart(string partJson)
    {
        // Parts that come after FinishStreaming, or that are sent to a viewer made with Preload,
        // are dropped here, because IsStreaming is false in both cases.
        if (!IsStreaming) return;
        // Queued before any sending is tried, so a part that arrives while the page is still
        // loading is kept rather than lost.
        _partsWaitingForPage.Add(partJson);
        // Before the page loads this returns without sending anything. Afterwards each call
        // normally sends just this one part.
        SendWaitingStreamWork();
    }

    // The scene is complete: the page re-draws whole, the motions and camera steps are
    // timed to the voice, and the viewer starts turning it on stage.
    public void FinishStreaming(EvronixModelScene model, IReadOnlyDictionary<int, double> stepStartSeconds)
    {
        // The scene travels as a script string literal that the page parses, so its text is never
        // run as code. The call is guarded because the page defines evronixFinishModel only if its
        // own scene parsed; otherwise the call does nothing instead of throwing.
        _finishWaitingForPage =
            "window.evronixFinishModel && window.evronixFinishModel(JSON.parse("
            + ScriptString(model.SceneJson) + "), " + EvronixSketches.StepsJson(stepStartSeconds) + ")";
        // Cleared before the flush, so any AddStreamedPart after this point is ignored. Parts
        // queued before it still reach the page ahead of the finish call, because the flush sends
        // parts first.
        IsStreaming = false;
        // Sends at once if the page is up; otherwise OnPageLoaded sends the parts and then this
        // finish script.
        SendWaitingStreamWork();
        // Logs the scene size and step count for the in-place finish. The log line is written
        // whether or not the script has gone out yet.
        Logger.Log("Sketch", $"model viewer: finished in place ({model.SceneJson.Length} chars, {stepStartSeconds.Count} steps)");
    }

    /// <summary>
    /// Flushes both queues, parts first and then the finish call. The page's addPart skips ids it
    /// already has, so the finished scene only fills in parts that never streamed, and streamed
    /// parts keep the state they grew into.
    /// </summary>
    void SendWaitingStreamWork()
    {
        // Nothing may be sent before the page defines its functions, so everything stays queued.
        // OnPageLoaded calls this again once the page is ready.
        if (!HasPageLoaded) return;
        if (_partsWaitingForPage.Count > 0)
        {
            // The parts are joined into a JSON array, for example {"id":"a"} and {"id":"b"} become
            // [{"id":"a"},{"id":"b"}]. ScriptString turns that array into a quoted script string
            // that JSON.parse turns back into data. The page adds each part, at most 1500 meshes
            // in all, skips any id it already holds, lets each part grow in over about 450 ms
            // without waiting for a step time, and then reframes the camera once for the whole
            // batch.
            RunScriptAsync("window.evronixAddParts && window.evronixAddParts(JSON.parse("
                + ScriptString("[" + string.Join(",", _partsWaitingForPage) + "]") + "))");
            // Cleared once the call has been issued, so the same parts are never sent twice.
            _partsWaitingForPage.Clear();
        }
        // Taken only once: the pattern copies the script into a local so the field can be cleared
        // before running it.
        if (_finishWaitingForPage is { } script)
        {
            // Cleared before the call is made, so a re-entrant flush cannot send the finish script
            // twice.
            _finishWaitingForPage = null;
            // In the page this replaces the scene and the step timings, adds parts not yet present
            // (these also grow in at once), re-links children to parents that have now arrived,
            // and replaces the motions (at most 100) and the focus steps. It also ends the
            // streaming auto-turn, so after this the model turns only once the speech start has
            // been received.
            RunScriptAsync(script);
        }
    }

    // JSON text as a script string literal, for the page to parse as data.
    static string ScriptString(string json) => JsonSerializer.Serialize(json);

    /// <summary>
    /// Builds the viewer with the finished scene already in the page. Unlike streamed parts, these
    /// stay hidden until the speech start arrives through Start and their step's start time has
    /// passed.
    /// </summary>
    public static EvronixModelViewer? Preload(EvronixModelScene model,
        IReadOnlyDictionary<int, double> stepStartSeconds) => Create(model, stepStartSeconds);

    /// <summary>
    /// Places and sizes the window, then starts loading the page. It returns without waiting for
    /// the load to finish.
    /// </summary>
    static EvronixModelViewer? Create(EvronixModelScene model, IReadOnlyDictionary<int, double> stepStartSeconds)
    {
        // Without the three.js source the page could not draw, so no window is made. The Lazy
        // means the file read happens only on the first call.
        if (s_threeSource.Value is not { } three) return null;

        // The monitor rectangle and scale factor returned here decide both the window's size and
        // where it sits.
        var monitor = CursorMonitor(out var scale);
        // The width is 760 pixels at the given scale, capped at 52% of the monitor width. For
        // example, with scale 1.5 on a 1920-wide monitor, 1140 is capped to 998.4.
        var width = Math.Min(760.0 * scale, monitor.Width * 0.52);
        // The height is 70% of the width for the picture plus a 28-pixel title bar at the same
        // scale: 998.4 × 0.7 + 42 = 740.88.
        var height = width * 0.70 + 28 * scale;              // the model's own picture + title bar
        // The window's right edge sits 4% of the monitor width in from the monitor's right edge.
        // For a monitor at 0..1920: 1920 − 998.4 − 76.8 = 844.8, which rounds to 845.
        var x = (int)Math.Round(monitor.Right - width - monitor.Width * 0.04);
        // Centred vertically on the monitor. For Top 0 and Height 1080: (1080 − 740.88) / 2 =
        // 169.56, which rounds to 170.
        var y = (int)Math.Round(monitor.Top + (monitor.Height - height) / 2);
        // Width and height are rounded on their own and added to the rounded corner, giving 845 +
        // 998 = 1843 and 170 + 741 = 911 in the running example.
        var viewer = new EvronixModelViewer(new NativeMethods.RECT
        {
            Left = x,
            Top = y,
            Right = x + (int)Math.Round(width),
            Bottom = y + (int)Math.Round(height),
        });
        // Logs the scene size and step count before the load begins.
        Logger.Log("Sketch", $"model viewer: loading ({model.SceneJson.Length} chars, {stepStartSeconds.Count} steps)");
        // Web messages are allowed so that the page's close dot can reach OnWebMessage. The step
        // start times go into the page as a script literal; a step with no entry in this map never
        // starts, except step 0, which the page times at zero seconds.
        viewer.LoadAsync(Page(model.SceneJson, model.Title, EvronixSketches.StepsJson(stepStartSeconds), three), allowWebMessages: true);
        // Returned while the page is still loading. Start, AddStreamedPart and FinishStreaming
        // queue their work until OnPageLoaded runs.
        return viewer;
    }

    /// <summary>
    /// The page's viewer, the three.js source and the scene reading are all inline script, so
    /// nothing would draw with scripting off.
    /// </summary>
    protected override void ConfigureScripting(Microsoft.Web.WebView2.Core.CoreWebView2Settings settings)
    {
        // Only scripting is switched on here. The page's own Content-Security-Policy stops it from
        // fetching anything.
        settings.IsScriptEnabled = true;
    }

    // The time from the model's first frame: with the voice, so sequences show in time.
    public void Start(DateTimeOffset speechStartedAt)
    {
        // The first call's time wins. If Start runs at both preload and speech time, the earlier
        // value stays, and the page would keep the first value it received anyway.
        _pendingStartMilliseconds = (_pendingStartMilliseconds ?? speechStartedAt.ToUnixTimeMilliseconds());
        // Shows the window even if the page has not finished loading, in which case the timeline
        // start waits for OnPageLoaded.
        Reveal(null);
        // Sends the start time now if the page is up; otherwise OnPageLoaded sends it later.
        StartTimelineIfReady();
    }

    /// <summary>
    /// Runs once the page has loaded and its functions exist.
    /// </summary>
    protected override void OnPageLoaded()
    {
        // The streamed parts and the finish call go before the start time, so the finished scene's
        // step map is in place by the time steps begin to count.
        SendWaitingStreamWork();
        // Sends a start time that Start recorded before the page was ready. If Start has not been
        // called yet, this does nothing.
        StartTimelineIfReady();
    }

    /// <summary>
    /// Sends the speech start time to the page at most once, and only after the page has loaded and
    /// Start has recorded a time.
    /// </summary>
    void StartTimelineIfReady()
    {
        // All three conditions must hold: the page is loaded, nothing has been sent yet, and a
        // start time exists. Missing any one of them leaves the start for a later call.
        if (!HasPageLoaded || _hasStarted || _pendingStartMilliseconds is not { } startedAt) return;
        _hasStarted = true;
        // The long value is written into the script as plain digits. The page measures seconds as
        // (Date.now() − start) / 1000, so both clocks are Unix milliseconds. Until this arrives
        // its clock reads −1, which keeps step-timed parts, motions and focus steps waiting, even
        // those at step 0.
        RunScriptAsync($"window.evronixStartModel && window.evronixStartModel({startedAt})");
    }

    /// <summary>
    /// Gets messages the page posts through chrome.webview.postMessage.
    /// </summary>
    protected override void OnWebMessage(string message)
    {
        // Only the exact text "close", sent by the title bar's red dot, is acted on. Any other
        // message is ignored.
        if (message == "close") CloseRequested?.Invoke();
    }

    // The page is Evronix's own: model as data, three.js as an asset, nothing fetched.
    static string Page(string sceneJson, string title, string stepsJson, string threeSource)
    {
        // The title goes into element text, so escaping &, < and > is enough to keep it from
        // becoming markup. Ampersands are replaced first so that the &lt; and &gt; produced next
        // are not escaped a second time.
        var safeTitle = title.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        // three.js is inlined inside a script element, and any "</script" in its text, in any
        // case, would end that element early. Inside JavaScript strings and regular expressions,
        // "<\/script" still reads as "</script".
        var safeSource = threeSource.Replace("</script", "<\\/script", StringComparison.OrdinalIgnoreCase);
        var sceneText = sceneJson.Replace("<", "\\u003c");
        // The policy allows only inline scripts and styles and data or blob images, so the page
        // loads nothing from outside. The scripts run in order: the scene element is read as data,
        // three.js defines THREE, and the viewer parses the scene, builds at most 400 listed
        // parts, 100 motions and any focus steps, then turns the camera about 0.12 radians a
        // second until the user drags. Dragging turns the view at 0.008 radians per pixel with
        // pitch held within ±1.3, and the scroll wheel zooms between 0.3 and 3 times the fitted
        // distance.
        return
            "<!doctype html><html><head><meta charset=\"utf-8\">\n" +
            "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src data: blob:\">\n" +
            "<style>\n" +
            "html, body { margin: 0; height: 100%; overflow: hidden; background: transparent; font-family: \"Segoe UI Variable\", \"Segoe UI\", system-ui, sans-serif; }\n" +
            "#frame { position: absolute; inset: 0; border-radius: 12px; overflow: hidden;\n" +
            "  background: radial-gradient(120% 90% at 30% 20%, #1b2433, #0b0e14 70%);\n" +
            "  box-shadow: inset 0 0 0 1px rgba(255,255,255,0.10); }\n" +
            "#titlebar { position: absolute; left: 0; right: 0; top: 0; height: 28px; line-height: 28px; text-align: center;\n" +
            "  font-size: 12px; font-weight: 500; color: rgba(255,255,255,0.62); border-bottom: 1px solid rgba(0,0,0,0.6);\n" +
            "  background: repeating-linear-gradient(rgba(255,255,255,0.035) 0 1px, transparent 1px 2px), linear-gradient(#232a36, #161b24);\n" +
            "  user-select: none; -webkit-user-select: none; }\n" +
            "#close { position: absolute; left: 10px; top: 8px; width: 12px; height: 12px; border-radius: 50%; cursor: pointer;\n" +
            "  background: radial-gradient(circle at 50% 30%, #ffb3ad, #e0372c 60%, #9c1b13); box-shadow: inset 0 0 0 0.5px rgba(0,0,0,0.5); }\n" +
            "#stage { position: absolute; left: 0; right: 0; top: 28px; bottom: 0; cursor: grab; }\n" +
            "#stage:active { cursor: grabbing; }\n" +
            "canvas { display: block; width: 100%; height: 100%; }\n" +
            // The labels are HTML floated over the picture: callouts in columns either side
            // of the model, each with a line to its part, so parts that share a centre (a
            // housing, a rotor and a shaft all sit on the motor's axis) don't pile their
            // names on the same spot. Measured in real pixels, so they stay readable on a
            // tall model too.
            ".label { position: absolute; transform: translate(0, -50%); padding: 3px 8px; border-radius: 999px; font-size: 12px; font-weight: 600;\n" +
            "  color: #fff; white-space: nowrap; pointer-events: none; opacity: 0; transition: opacity 0.3s;\n" +
            "  background: rgba(10,13,20,0.82); box-shadow: inset 0 0 0 1px rgba(255,255,255,0.16); }\n" +
            "#leaders { position: absolute; left: 0; right: 0; top: 28px; bottom: 0; width: 100%; height: calc(100% - 28px); pointer-events: none; overflow: visible; }\n" +
            "#leaders line { stroke: rgba(255,255,255,0.55); stroke-width: 1; transition: opacity 0.3s; }\n" +
            "#leaders circle { fill: #fff; transition: opacity 0.3s; }\n" +
            "#hint { position: absolute; right: 12px; bottom: 10px; font-size: 11px; color: rgba(255,255,255,0.38); pointer-events: none; }\n" +
            "</style></head><body>\n" +
            $"<div id=\"frame\">\n  <div id=\"titlebar\">{safeTitle}<div id=\"close\" title=\"Close\"></div></div>\n" +
            "  <div id=\"stage\"></div>\n" +
            "  <svg id=\"leaders\"></svg>\n" +
            "  <div id=\"hint\">Drag to turn · scroll to zoom</div>\n" +
            "</div>\n" +
            $"<script type=\"application/json\" id=\"scene\">{sceneText}</script>\n" +
            $"<script>{safeSource}</script>\n" +
            $"<script>{ViewerScript(stepsJson)}</script>\n" +
            "</body></html>";
    }

    /// <summary>
    /// The steps JSON is spliced in as a script literal. If the scene text fails to parse, the
    /// script returns before defining evronixStartModel, evronixAddParts or evronixFinishModel, which is
    /// why every call from C# checks that the function exists first.
    /// </summary>
    static string ViewerScript(string stepsJson) => @"(function () {
  let stepStartSeconds = " + stepsJson + @";
  let scene;
  try { scene = JSON.parse(document.getElementById('scene').textContent); } catch (error) { return; }
  const stage = document.getElementById('stage');
  const leaders = document.getElementById('leaders');
  document.getElementById('close').addEventListener('click', () => {
    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage('close');
  });

  // Colours as written (#hex is sRGB), not washed out: this three.js still defaults to
  // the old, unmanaged colour handling.
  THREE.ColorManagement.legacyMode = false;
  const renderer = new THREE.WebGLRenderer({ antialias: true, alpha: true });
  renderer.setPixelRatio(window.devicePixelRatio || 1);
  renderer.outputEncoding = THREE.sRGBEncoding;
  renderer.toneMapping = THREE.ACESFilmicToneMapping;
  renderer.toneMappingExposure = 1.15;
  renderer.shadowMap.enabled = true;
  renderer.shadowMap.type = THREE.PCFSoftShadowMap;
  stage.appendChild(renderer.domElement);
  const world = new THREE.Scene();
  const camera = new THREE.PerspectiveCamera(38, 1, 0.01, 1000);

  // A photo studio for metal and glass to reflect: a dim room with a few softboxes,
  // baked into an environment map. Without it metal reads as flat grey plastic.
  const studio = new THREE.Scene();
  studio.add(new THREE.Mesh(new THREE.BoxGeometry(20, 12, 20), new THREE.MeshBasicMaterial({ color: 0x3a4049, side: THREE.BackSide })));
  const softbox = (width, height, x, y, z, brightness) => {
    const lightPanel = new THREE.Mesh(new THREE.PlaneGeometry(width, height),
      new THREE.MeshBasicMaterial({ color: new THREE.Color(brightness, brightness, brightness), side: THREE.DoubleSide }));
    lightPanel.position.set(x, y, z);
    lightPanel.lookAt(0, 0, 0);
    studio.add(lightPanel);
  };
  softbox(10, 4, 0, 5.8, 0, 4.0);
  softbox(4, 6, -9.5, 1.5, 2, 2.2);
  softbox(4, 6, 9.5, 1, -3, 1.8);
  softbox(8, 3, 0, 2, -9.5, 1.4);
  world.environment = new THREE.PMREMGenerator(renderer).fromScene(studio, 0.04).texture;

  world.add(new THREE.HemisphereLight(0xffffff, 0x1c2230, 0.35));
  const keyLight = new THREE.DirectionalLight(0xffffff, 1.6);
  keyLight.castShadow = true;
  keyLight.shadow.mapSize.set(2048, 2048);
  keyLight.shadow.bias = -0.0004;
  keyLight.shadow.normalBias = 0.02;
  world.add(keyLight);
  world.add(keyLight.target);
  const rimLight = new THREE.DirectionalLight(0x9fc3ff, 0.5); rimLight.position.set(-6, 3, -6); world.add(rimLight);
  const root = new THREE.Group(); world.add(root);

  const numberOr = (value, fallback) => (typeof value === 'number' && isFinite(value) ? value : fallback);
  const vector = (value, fallback) => Array.isArray(value) && value.length === 3
    ? new THREE.Vector3(numberOr(value[0], 0), numberOr(value[1], 0), numberOr(value[2], 0)) : fallback.clone();
  const degrees = (value) => vector(value, new THREE.Vector3()).multiplyScalar(Math.PI / 180);

  const gearGeometry = (radius, thickness, teeth) => {
    const shape = new THREE.Shape();
    const count = Math.max(6, Math.min(60, Math.round(teeth)));
    const inner = radius * 0.82;
    for (let index = 0; index < count * 4; index++) {
      const angle = (index / (count * 4)) * Math.PI * 2;
      const reach = (index % 4 === 1 || index % 4 === 2) ? radius : inner;
      const x = Math.cos(angle) * reach, y = Math.sin(angle) * reach;
      if (index === 0) shape.moveTo(x, y); else shape.lineTo(x, y);
    }
    const hole = new THREE.Path(); hole.absarc(0, 0, radius * 0.22, 0, Math.PI * 2, true); shape.holes.push(hole);
    const geometry = new THREE.ExtrudeGeometry(shape, { depth: thickness, bevelEnabled: false, curveSegments: 8 });
    geometry.translate(0, 0, -thickness / 2);
    geometry.rotateX(-Math.PI / 2);
    return geometry;
  };

  const point2 = (pair) => new THREE.Vector2(numberOr(Array.isArray(pair) ? pair[0] : 0, 0), numberOr(Array.isArray(pair) ? pair[1] : 0, 0));
  const pointList2 = (list, limit) => (Array.isArray(list) ? list.slice(0, limit).map(point2) : []);
  const pointList3 = (list, limit) => (Array.isArray(list) ? list.slice(0, limit).map((triple) => vector(triple, new THREE.Vector3())) : []);

  const roundedRectangle = (width, height, radius) => {
    const x = -width / 2, y = -height / 2;
    const corner = Math.max(0.0005, Math.min(radius, width / 2, height / 2));
    const shape = new THREE.Shape();
    shape.moveTo(x + corner, y);
    shape.lineTo(x + width - corner, y); shape.quadraticCurveTo(x + width, y, x + width, y + corner);
    shape.lineTo(x + width, y + height - corner); shape.quadraticCurveTo(x + width, y + height, x + width - corner, y + height);
    shape.lineTo(x + corner, y + height); shape.quadraticCurveTo(x, y + height, x, y + height - corner);
    shape.lineTo(x, y + corner); shape.quadraticCurveTo(x, y, x + corner, y);
    return shape;
  };

  // A box with its edges rounded over, like anything machined or moulded.
  const roundedBoxGeometry = (width, height, depth, radius) => {
    const edge = Math.min(radius, width / 2, height / 2, depth / 2) * 0.5;
    if (!(edge > 0.0005)) return new THREE.BoxGeometry(width, height, depth);
    const geometry = new THREE.ExtrudeGeometry(roundedRectangle(width - 2 * edge, height - 2 * edge, Math.max(0.0005, radius - edge)), {
      depth: Math.max(0.0005, depth - 2 * edge), bevelEnabled: true, bevelThickness: edge, bevelSize: edge, bevelSegments: 3, curveSegments: 6,
    });
    geometry.translate(0, 0, -(depth - 2 * edge) / 2);
    return geometry;
  };

  // A flat outline pushed out to a thickness: a connecting rod, a bracket, a gasket.
  const extrudedGeometry = (part) => {
    const outline = pointList2(part.outline, 400);
    if (outline.length < 3) return new THREE.BoxGeometry(0.5, 0.5, 0.5);
    const shape = new THREE.Shape(outline);
    for (const holeOutline of (Array.isArray(part.holes) ? part.holes.slice(0, 40) : [])) {
      const holePoints = pointList2(holeOutline, 200);
      if (holePoints.length >= 3) shape.holes.push(new THREE.Path(holePoints));
    }
    const depth = Math.max(0.001, numberOr(part.depth, 0.2));
    const bevel = Math.max(0, Math.min(numberOr(part.bevel, 0), depth / 2));
    const geometry = new THREE.ExtrudeGeometry(shape, {
      depth, bevelEnabled: bevel > 0, bevelThickness: bevel, bevelSize: bevel, bevelSegments: 3, curveSegments: 12,
    });
    geometry.translate(0, 0, -depth / 2);
    return geometry;
  };

  // A profile turned on a lathe around the y axis: a piston with ring grooves, a valve,
  // a bolt, a bottle. Each point is [radius, height].
  const latheGeometry = (part) => {
    const profile = pointList2(part.profile, 300).map((point) => new THREE.Vector2(Math.max(0, point.x), point.y));
    if (profile.length < 2) return new THREE.CylinderGeometry(0.5, 0.5, 1, 48);
    return new THREE.LatheGeometry(profile, 72);
  };

  // A pipe, hose or wire along a path through the given points.
  const tubeGeometry = (part) => {
    const path = pointList3(part.path, 200);
    if (path.length < 2) return new THREE.CylinderGeometry(0.05, 0.05, 1, 16);
    const curve = new THREE.CatmullRomCurve3(path, !!part.closed);
    return new THREE.TubeGeometry(curve, Math.min(600, Math.max(32, path.length * 16)), Math.max(0.002, numberOr(part.radius, 0.05)), 18, !!part.closed);
  };

  // A coil spring standing along y: [radius, height, turns, wire radius].
  const springGeometry = (size) => {
    const radius = size[0] || 0.3, height = size[1] || 1, turns = Math.min(60, size[2] || 8), wire = size[3] || 0.03;
    const points = [];
    const count = Math.round(turns * 32);
    for (let index = 0; index <= count; index++) {
      const turn = index / 32;
      points.push(new THREE.Vector3(Math.cos(turn * Math.PI * 2) * radius, -height / 2 + height * index / count, Math.sin(turn * Math.PI * 2) * radius));
    }
    return new THREE.TubeGeometry(new THREE.CatmullRomCurve3(points), count * 2, wire, 12, false);
  };

  // ── Detail: parts that are many pieces in one, so a model can be rich without Evronix
  // writing out every bolt. Pieces are merged into one geometry; a piece can use the
  // part's second material (""accent""), such as a chip's metal legs.
  const mergeGeometries = (pieces) => {
    const flat = pieces.map((piece) => ({ geometry: piece.geometry.index ? piece.geometry.toNonIndexed() : piece.geometry, accent: !!piece.accent }));
    let vertexCount = 0;
    for (const piece of flat) vertexCount += piece.geometry.attributes.position.count;
    const merged = new THREE.BufferGeometry();
    for (const [name, itemSize] of [['position', 3], ['normal', 3], ['uv', 2]]) {
      const array = new Float32Array(vertexCount * itemSize);
      let offset = 0;
      for (const piece of flat) {
        const attribute = piece.geometry.attributes[name];
        if (attribute) array.set(attribute.array.subarray(0, piece.geometry.attributes.position.count * itemSize), offset);
        offset += piece.geometry.attributes.position.count * itemSize;
      }
      merged.setAttribute(name, new THREE.BufferAttribute(array, itemSize));
    }
    let start = 0;
    for (const piece of flat) {
      merged.addGroup(start, piece.geometry.attributes.position.count, piece.accent ? 1 : 0);
      start += piece.geometry.attributes.position.count;
    }
    merged.userData.hasAccent = flat.some((piece) => piece.accent);
    return merged;
  };
  const moved = (geometry, x, y, z, turnX = 0, turnY = 0, turnZ = 0) => {
    if (turnX) geometry.rotateX(turnX);
    if (turnY) geometry.rotateY(turnY);
    if (turnZ) geometry.rotateZ(turnZ);
    geometry.translate(x, y, z);
    return geometry;
  };
  // A helix of wire round the y axis: a screw thread, or the wire of a coil.
  const helixTube = (radius, length, pitch, wire, startY) => {
    const turns = Math.min(120, Math.max(1, length / Math.max(0.002, pitch)));
    const points = [];
    const count = Math.round(turns * 24);
    for (let index = 0; index <= count; index++) {
      const turn = index / 24;
      points.push(new THREE.Vector3(Math.cos(turn * Math.PI * 2) * radius, startY + length * index / count, Math.sin(turn * Math.PI * 2) * radius));
    }
    return new THREE.TubeGeometry(new THREE.CatmullRomCurve3(points), Math.min(2400, count * 2), wire, 6, false);
  };
  const hexagonShape = (acrossFlats) => {
    const radius = acrossFlats / Math.sqrt(3);
    const shape = new THREE.Shape();
    for (let corner = 0; corner < 6; corner++) {
      const angle = Math.PI / 6 + corner * Math.PI / 3;
      const x = Math.cos(angle) * radius, y = Math.sin(angle) * radius;
      if (corner === 0) shape.moveTo(x, y); else shape.lineTo(x, y);
    }
    shape.closePath();
    return shape;
  };
  // A threaded rod along y: [radius, length, pitch].
  const screwGeometry = (size) => {
    const radius = size[0] || 0.08, length = size[1] || 0.8, pitch = size[2] || radius * 0.45;
    return mergeGeometries([
      { geometry: new THREE.CylinderGeometry(radius * 0.86, radius * 0.86, length, 32) },
      { geometry: helixTube(radius * 0.86, length * 0.98, pitch, radius * 0.16, -length * 0.49) },
    ]);
  };
  // A hex-head bolt along y, head at the top: [radius, length].
  const boltGeometry = (size) => {
    const radius = size[0] || 0.08, length = size[1] || 0.8, headHeight = radius * 1.3;
    const head = new THREE.ExtrudeGeometry(hexagonShape(radius * 3.2), { depth: headHeight, bevelEnabled: true, bevelThickness: radius * 0.12, bevelSize: radius * 0.12, bevelSegments: 2 });
    return mergeGeometries([
      { geometry: moved(head, 0, length / 2 + headHeight, 0, Math.PI / 2) },
      { geometry: moved(new THREE.CylinderGeometry(radius * 1.7, radius * 1.7, radius * 0.18, 32), 0, length / 2 + radius * 0.09, 0) },
      { geometry: moved(screwGeometry([radius, length, radius * 0.45]), 0, 0, 0) },
    ]);
  };
  // A hex nut, hole along y: [across flats, height].
  const nutGeometry = (size) => {
    const width = size[0] || 0.3, height = size[1] || width * 0.5;
    const shape = hexagonShape(width);
    const hole = new THREE.Path();
    hole.absarc(0, 0, width * 0.3, 0, Math.PI * 2, true);
    shape.holes.push(hole);
    const nut = new THREE.ExtrudeGeometry(shape, { depth: height, bevelEnabled: true, bevelThickness: width * 0.04, bevelSize: width * 0.04, bevelSegments: 2, curveSegments: 24 });
    return mergeGeometries([
      { geometry: moved(nut, 0, height / 2, 0, Math.PI / 2) },
      { geometry: helixTube(width * 0.3, height * 0.9, width * 0.12, width * 0.025, -height * 0.45) },
    ]);
  };
  // A chip: a black package with metal legs down two sides: [width, depth, legs per side].
  const chipGeometry = (size) => {
    const width = size[0] || 0.6, depth = size[1] || 0.4, legs = Math.min(40, Math.max(2, Math.round(size[2] || 8)));
    const height = Math.min(width, depth) * 0.16;
    const pieces = [{ geometry: roundedBoxGeometry(width, height, depth, height * 0.4) }];
    const spacing = width * 0.86 / legs;
    for (let index = 0; index < legs; index++) {
      const x = -width * 0.43 + spacing * (index + 0.5);
      for (const side of [-1, 1]) {
        pieces.push({ geometry: moved(new THREE.BoxGeometry(spacing * 0.42, height * 0.18, depth * 0.12), x, -height * 0.15, side * (depth / 2 + depth * 0.05)), accent: true });
        pieces.push({ geometry: moved(new THREE.BoxGeometry(spacing * 0.42, height * 0.7, height * 0.18), x, -height * 0.5, side * (depth / 2 + depth * 0.11)), accent: true });
      }
    }
    pieces.push({ geometry: moved(new THREE.CylinderGeometry(height * 0.35, height * 0.35, height * 0.04, 20), -width * 0.36, height / 2, -depth * 0.28), accent: false });
    return mergeGeometries(pieces);
  };
  // A heat sink: a base with thin fins standing on it: [width, height, depth, fins].
  const finsGeometry = (size) => {
    const width = size[0] || 1, height = size[1] || 0.5, depth = size[2] || 1, count = Math.min(60, Math.max(2, Math.round(size[3] || 12)));
    const base = height * 0.18, thickness = width / count * 0.32;
    const pieces = [{ geometry: moved(new THREE.BoxGeometry(width, base, depth), 0, -height / 2 + base / 2, 0) }];
    for (let index = 0; index < count; index++) {
      const x = -width / 2 + thickness / 2 + (width - thickness) * index / (count - 1);
      pieces.push({ geometry: moved(roundedBoxGeometry(thickness, height - base, depth, thickness * 0.5), x, base / 2, 0) });
    }
    return mergeGeometries(pieces);
  };
  // A vent or speaker grille: a plate in x/y with rows of slots, [width, height, slots].
  const ventGeometry = (size) => {
    const width = size[0] || 1, height = size[1] || 0.6, slots = Math.min(40, Math.max(2, Math.round(size[2] || 8)));
    const shape = roundedRectangle(width, height, Math.min(width, height) * 0.08);
    const slotHeight = height * 0.6, slotWidth = width / slots * 0.45;
    for (let index = 0; index < slots; index++) {
      const x = -width * 0.42 + width * 0.84 * (index + 0.5) / slots;
      const slot = new THREE.Path();
      slot.absarc(x, slotHeight / 2 - slotWidth / 2, slotWidth / 2, 0, Math.PI, false);
      slot.absarc(x, -slotHeight / 2 + slotWidth / 2, slotWidth / 2, Math.PI, Math.PI * 2, false);
      slot.closePath();
      shape.holes.push(slot);
    }
    const depth = Math.max(0.01, Math.min(width, height) * 0.05);
    return moved(new THREE.ExtrudeGeometry(shape, { depth, bevelEnabled: false, curveSegments: 10 }), 0, 0, -depth / 2);
  };
  // Wire wound round a ring lying flat (axis y): a motor's stator winding, a transformer.
  // [ring radius, winding thickness, turns].
  const coilGeometry = (size) => {
    const ringRadius = size[0] || 0.6, thickness = size[1] || 0.12, turns = Math.min(260, Math.max(8, Math.round(size[2] || 80)));
    const points = [];
    const count = turns * 16;
    for (let index = 0; index <= count; index++) {
      const around = index / count * Math.PI * 2;
      const wind = index / 16 * Math.PI * 2;
      const radius = ringRadius + Math.cos(wind) * thickness;
      points.push(new THREE.Vector3(Math.cos(around) * radius, Math.sin(wind) * thickness, Math.sin(around) * radius));
    }
    return mergeGeometries([
      { geometry: new THREE.TorusGeometry(ringRadius, thickness * 0.92, 16, 96).rotateX(Math.PI / 2), accent: true },
      { geometry: new THREE.TubeGeometry(new THREE.CatmullRomCurve3(points, true), Math.min(4000, count), thickness * 0.14, 6, true) },
    ]);
  };

  const geometryFor = (part) => {
    const size = Array.isArray(part.size) ? part.size.map((value) => Math.max(0.001, numberOr(value, 1))) : [];
    switch (part.shape) {
      case 'box': return size.length >= 4
        ? roundedBoxGeometry(size[0], size[1], size[2], size[3])
        : new THREE.BoxGeometry(size[0] || 1, size[1] || 1, size[2] || 1);
      case 'lathe': return latheGeometry(part);
      case 'extrude': return extrudedGeometry(part);
      case 'tube': return tubeGeometry(part);
      case 'spring': return springGeometry(size);
      case 'cylinder': return size.length >= 3
        ? new THREE.CylinderGeometry(size[0], size[1], size[2], 48)
        : new THREE.CylinderGeometry(size[0] || 0.5, size[0] || 0.5, size[1] || 1, 48);
      case 'cone': return new THREE.ConeGeometry(size[0] || 0.5, size[1] || 1, 48);
      case 'sphere': return new THREE.SphereGeometry(size[0] || 0.5, 48, 32);
      case 'torus': return new THREE.TorusGeometry(size[0] || 0.6, size[1] || 0.15, 24, 96);
      case 'capsule': return new THREE.CapsuleGeometry(size[0] || 0.3, size[1] || 1, 8, 24);
      case 'gear': return gearGeometry(size[0] || 0.8, size[1] || 0.25, size[2] || 16);
      case 'pcb': return roundedBoxGeometry(size[0] || 1.6, size[2] || 0.03, size[1] || 1, 0.02);
      case 'screw': return screwGeometry(size);
      case 'bolt': return boltGeometry(size);
      case 'nut': return nutGeometry(size);
      case 'chip': return chipGeometry(size);
      case 'fins': return finsGeometry(size);
      case 'vent': return ventGeometry(size);
      case 'coil': return coilGeometry(size);
      default: return new THREE.BoxGeometry(0.5, 0.5, 0.5);
    }
  };

  const stepOf = (item) => Math.max(0, Math.round(numberOr(item.step, 0)));
  const timeOfStep = (step) => (step === 0 ? 0 : numberOr(stepStartSeconds[step], null));

  // What things are made of, as real-world surfaces. ""color"" tints any of them.
  const materialPresets = {
    steel: { color: '#a9b1ba', metalness: 1, roughness: 0.33 },
    aluminium: { color: '#cfd5dc', metalness: 1, roughness: 0.4 },
    aluminum: { color: '#cfd5dc', metalness: 1, roughness: 0.4 },
    chrome: { color: '#eef2f6', metalness: 1, roughness: 0.07 },
    iron: { color: '#5b6168', metalness: 0.85, roughness: 0.62 },
    castiron: { color: '#4f545b', metalness: 0.8, roughness: 0.7 },
    brass: { color: '#caa24a', metalness: 1, roughness: 0.3 },
    copper: { color: '#c56b3d', metalness: 1, roughness: 0.32 },
    gold: { color: '#e3b84f', metalness: 1, roughness: 0.22 },
    rubber: { color: '#1e2024', metalness: 0, roughness: 0.92 },
    plastic: { color: '#d8dce2', metalness: 0, roughness: 0.42 },
    paint: { color: '#c0392b', metalness: 0.1, roughness: 0.35, clearcoat: 0.7, clearcoatRoughness: 0.15 },
    glass: { color: '#e6eef6', metalness: 0, roughness: 0.03, transmission: 0.92, thickness: 0.3, ior: 1.5 },
    ceramic: { color: '#eeeae2', metalness: 0, roughness: 0.22, clearcoat: 0.4 },
    wood: { color: '#8b5a2b', metalness: 0, roughness: 0.72 },
  };
  // Surface finishes, drawn once as height maps and turned into normal maps: brushed metal,
  // cast iron, knurling, carbon weave, a circuit board's traces. Detail no part has to spell out.
  const finishTextures = {};
  const surfaceCanvas = (draw) => {
    const canvas = document.createElement('canvas');
    canvas.width = canvas.height = 512;
    const context = canvas.getContext('2d');
    draw(context, 512);
    return canvas;
  };
  let noiseSeed = 7;
  const noise = () => { noiseSeed = (noiseSeed * 16807) % 2147483647; return noiseSeed / 2147483647; };
  const normalFromHeight = (heightCanvas, strength) => {
    const size = heightCanvas.width;
    const heights = heightCanvas.getContext('2d').getImageData(0, 0, size, size).data;
    const output = document.createElement('canvas');
    output.width = output.height = size;
    const outputContext = output.getContext('2d');
    const image = outputContext.createImageData(size, size);
    const heightAt = (x, y) => heights[(((y + size) % size) * size + ((x + size) % size)) * 4] / 255;
    for (let y = 0; y < size; y++) {
      for (let x = 0; x < size; x++) {
        const dx = (heightAt(x + 1, y) - heightAt(x - 1, y)) * strength;
        const dy = (heightAt(x, y + 1) - heightAt(x, y - 1)) * strength;
        const length = Math.hypot(dx, dy, 1);
        const index = (y * size + x) * 4;
        image.data[index] = (-dx / length * 0.5 + 0.5) * 255;
        image.data[index + 1] = (dy / length * 0.5 + 0.5) * 255;
        image.data[index + 2] = (1 / length * 0.5 + 0.5) * 255;
        image.data[index + 3] = 255;
      }
    }
    outputContext.putImageData(image, 0, 0);
    return output;
  };
  const finishDrawings = {
    brushed: { strength: 1.4, draw: (context, size) => {
      context.fillStyle = '#808080'; context.fillRect(0, 0, size, size);
      for (let line = 0; line < 1400; line++) {
        const shade = 100 + noise() * 60;
        context.fillStyle = `rgba(${shade},${shade},${shade},0.5)`;
        context.fillRect(noise() * size - 100, noise() * size, 80 + noise() * 260, 1);
      }
    } },
    cast: { strength: 3, draw: (context, size) => {
      context.fillStyle = '#808080'; context.fillRect(0, 0, size, size);
      for (let pit = 0; pit < 5000; pit++) {
        const shade = 60 + noise() * 140;
        context.fillStyle = `rgba(${shade},${shade},${shade},0.35)`;
        context.beginPath(); context.arc(noise() * size, noise() * size, 0.6 + noise() * 2.4, 0, Math.PI * 2); context.fill();
      }
    } },
    knurled: { strength: 6, draw: (context, size) => {
      context.fillStyle = '#000'; context.fillRect(0, 0, size, size);
      context.strokeStyle = '#fff'; context.lineWidth = 7;
      for (let line = -size; line < size * 2; line += 32) {
        context.beginPath(); context.moveTo(line, 0); context.lineTo(line + size, size); context.stroke();
        context.beginPath(); context.moveTo(line, size); context.lineTo(line + size, 0); context.stroke();
      }
    } },
    carbon: { strength: 4, draw: (context, size) => {
      const cell = 32;
      for (let y = 0; y < size; y += cell) {
        for (let x = 0; x < size; x += cell) {
          const across = ((x + y) / cell) % 2 === 0;
          const gradient = across ? context.createLinearGradient(x, 0, x + cell, 0) : context.createLinearGradient(0, y, 0, y + cell);
          gradient.addColorStop(0, '#333'); gradient.addColorStop(0.5, '#ddd'); gradient.addColorStop(1, '#333');
          context.fillStyle = gradient; context.fillRect(x, y, cell, cell);
        }
      }
    } },
    pcb: { strength: 2.5, draw: (context, size) => {
      context.fillStyle = '#000'; context.fillRect(0, 0, size, size);
      context.strokeStyle = '#fff'; context.lineCap = 'round';
      for (let trace = 0; trace < 70; trace++) {
        let x = Math.round(noise() * 16) * 32, y = Math.round(noise() * 16) * 32;
        context.lineWidth = noise() < 0.2 ? 6 : 3;
        context.beginPath(); context.moveTo(x, y);
        for (let bend = 0; bend < 4; bend++) {
          const run = (1 + Math.floor(noise() * 4)) * 32;
          if (noise() < 0.5) x += noise() < 0.5 ? run : -run; else y += noise() < 0.5 ? run : -run;
          context.lineTo(x, y);
        }
        context.stroke();
        context.fillStyle = '#fff'; context.beginPath(); context.arc(x, y, 6, 0, Math.PI * 2); context.fill();
      }
    } },
  };
  const finishFor = (name) => {
    if (!finishDrawings[name]) return null;
    if (!finishTextures[name]) {
      const heightCanvas = surfaceCanvas(finishDrawings[name].draw);
      const normalMap = new THREE.CanvasTexture(normalFromHeight(heightCanvas, finishDrawings[name].strength));
      const heightMap = new THREE.CanvasTexture(heightCanvas);
      for (const texture of [normalMap, heightMap]) { texture.wrapS = texture.wrapT = THREE.RepeatWrapping; texture.anisotropy = 8; }
      finishTextures[name] = { normalMap, heightMap };
    }
    return finishTextures[name];
  };
  // The finish a material takes when the part doesn't name one.
  const defaultFinish = { steel: 'brushed', aluminium: 'brushed', aluminum: 'brushed', iron: 'cast', castiron: 'cast' };
  // The legs, the core: what a part's second material is when it has one.
  const accentMaterial = (description) => {
    const shapeAccent = { chip: { color: '#c9cdd2', metalness: 1, roughness: 0.3 }, coil: { color: '#3a3f46', metalness: 0.6, roughness: 0.5 } }[description.shape];
    return new THREE.MeshPhysicalMaterial(shapeAccent || { color: '#a9b1ba', metalness: 1, roughness: 0.33 });
  };

  const materialFor = (description) => {
    const presetName = typeof description.material === 'string' ? description.material.toLowerCase().replace(/[^a-z]/g, '') : (description.metal ? 'steel' : 'plastic');
    const preset = materialPresets[presetName] || (description.shape === 'pcb' ? materialPresets.paint : materialPresets.plastic);
    const opacity = Math.min(1, Math.max(0.05, numberOr(description.opacity, 1)));
    const finishName = typeof description.finish === 'string' ? description.finish.toLowerCase()
      : (description.shape === 'pcb' ? 'pcb' : (description.shape === 'coil' ? null : defaultFinish[presetName]));
    const finish = finishName ? finishFor(finishName) : null;
    const repeat = Math.max(1, Math.min(12, numberOr(description.finishScale, finishName === 'pcb' ? 2 : 3)));
    const finishMaps = {};
    if (finish) {
      finishMaps.normalMap = finish.normalMap.clone(); finishMaps.normalMap.needsUpdate = true;
      finishMaps.normalMap.repeat.set(repeat, repeat);
      finishMaps.normalScale = new THREE.Vector2(0.6, 0.6);
      if (finishName === 'pcb') {
        // Copper traces: the board's colour where there are none.
        finishMaps.roughnessMap = finish.heightMap.clone(); finishMaps.roughnessMap.needsUpdate = true;
        finishMaps.roughnessMap.repeat.set(repeat, repeat);
      }
    }
    const baseColor = typeof description.color === 'string' ? description.color : (description.shape === 'pcb' ? '#1f6b3a' : preset.color);
    return new THREE.MeshPhysicalMaterial({
      ...finishMaps,
      color: new THREE.Color(baseColor),
      metalness: numberOr(description.metalness, preset.metalness),
      roughness: numberOr(description.roughness, preset.roughness),
      clearcoat: preset.clearcoat || 0,
      clearcoatRoughness: preset.clearcoatRoughness || 0,
      transmission: preset.transmission || 0,
      thickness: preset.thickness || 0,
      ior: preset.ior || 1.5,
      transparent: opacity < 1,
      opacity,
      depthWrite: opacity >= 1,
      side: description.shape === 'lathe' || description.shape === 'tube' ? THREE.DoubleSide : THREE.FrontSide,
    });
  };

  // Parts. A part can stand for a row (""repeat"") or a ring (""radial"") of copies — bolts
  // round a flange, fins down a cylinder — which share its shape, material and step.
  // Added one at a time, so a model can be built while Evronix is still writing it.
  const parts = {};
  let meshCount = 0;
  const makeHolder = (geometry, material, position, quaternion) => {
    const mesh = new THREE.Mesh(geometry, material);
    const mainMaterial = Array.isArray(material) ? material[0] : material;
    const isSolid = !mainMaterial.transparent && !(mainMaterial.transmission > 0);
    mesh.castShadow = isSolid;
    mesh.receiveShadow = true;
    const holder = new THREE.Group();
    holder.add(mesh);
    holder.position.copy(position);
    holder.quaternion.copy(quaternion);
    holder.visible = false;
    meshCount += 1;
    return holder;
  };
  // A part's position is relative to its parent, so it hangs from it once the parent exists.
  const attach = (part) => {
    const parent = part.parentId && parts[String(part.parentId)];
    const home = parent && parent.holder !== part.holder ? parent.holder : root;
    if (part.holder.parent !== home) home.add(part.holder);
  };
  const resolveParents = () => { for (const part of Object.values(parts)) attach(part); };
  const addLabel = (part) => {
    if (!part.label) return;
    part.labelElement = document.createElement('div');
    part.labelElement.className = 'label';
    part.labelElement.textContent = part.label;
    stage.appendChild(part.labelElement);
    // The line from the label to its part, and a dot where it touches.
    part.leaderLine = document.createElementNS('http://www.w3.org/2000/svg', 'line');
    part.leaderDot = document.createElementNS('http://www.w3.org/2000/svg', 'circle');
    part.leaderDot.setAttribute('r', '2.5');
    leaders.appendChild(part.leaderLine);
    leaders.appendChild(part.leaderDot);
  };
  // `ordinal` is the part's place in the list, which names a part that has no id the same
  // way whether it arrived streaming or with the finished scene.
  const addPart = (description, appearsNow, ordinal) => {
    if (!description || typeof description !== 'object' || meshCount >= 1500) return;
    const id = String(description.id || ('part' + ordinal));
    if (parts[id]) return;
    try {
      const geometry = geometryFor(description);
      const material = geometry.userData && geometry.userData.hasAccent
        ? [materialFor(description), accentMaterial(description)]
        : materialFor(description);
      const position = vector(description.position, new THREE.Vector3());
      const quaternion = new THREE.Quaternion().setFromEuler(new THREE.Euler().setFromVector3(degrees(description.rotation)));
      const step = stepOf(description);
      const appearedAt = appearsNow ? performance.now() : null;
      const holder = makeHolder(geometry, material, position, quaternion);
      parts[id] = {
        id, holder, step, label: typeof description.label === 'string' ? description.label : null,
        basePosition: holder.position.clone(), baseQuaternion: holder.quaternion.clone(), shownAt: null,
        appearedAt, parentId: description.parent,
      };
      attach(parts[id]);
      addLabel(parts[id]);

      const copies = [];
      if (description.repeat && typeof description.repeat === 'object') {
        const count = Math.min(64, Math.max(1, Math.round(numberOr(description.repeat.count, 1))));
        const offset = vector(description.repeat.offset, new THREE.Vector3());
        const turnStep = degrees(description.repeat.rotation);
        for (let index = 1; index < count; index++) {
          const turn = new THREE.Quaternion().setFromEuler(new THREE.Euler(turnStep.x * index, turnStep.y * index, turnStep.z * index));
          copies.push({ position: position.clone().addScaledVector(offset, index), quaternion: quaternion.clone().premultiply(turn) });
        }
      }
      if (description.radial && typeof description.radial === 'object') {
        const count = Math.min(64, Math.max(1, Math.round(numberOr(description.radial.count, 1))));
        const axis = vector(description.radial.axis, new THREE.Vector3(0, 1, 0)).normalize();
        const center = vector(description.radial.center, new THREE.Vector3());
        for (let index = 1; index < count; index++) {
          const turn = new THREE.Quaternion().setFromAxisAngle(axis, (index / count) * Math.PI * 2);
          copies.push({ position: position.clone().sub(center).applyQuaternion(turn).add(center), quaternion: quaternion.clone().premultiply(turn) });
        }
      }
      copies.forEach((copy, index) => {
        if (meshCount >= 1500) return;
        const copyHolder = makeHolder(geometry, material, copy.position, copy.quaternion);
        const copyPart = {
          id: id + '~' + (index + 1), holder: copyHolder, step, label: null,
          basePosition: copyHolder.position.clone(), baseQuaternion: copyHolder.quaternion.clone(), shownAt: null,
          // A row of copies arrives one after another rather than all at once.
          appearedAt: appearedAt === null ? null : appearedAt + (index + 1) * 40, parentId: description.parent,
        };
        parts[copyPart.id] = copyPart;
        attach(copyPart);
      });
    } catch (error) {}
  };

  // Motions.
  let motions = [];
  const setMotions = (list) => {
    motions = (Array.isArray(list) ? list : []).slice(0, 100)
      .map((motion) => ({
        part: parts[String(motion.part)],
        type: motion.type,
        axis: vector(motion.axis, new THREE.Vector3(0, 1, 0)).normalize(),
        period: Math.max(0.2, numberOr(motion.period, 2)),
        phase: numberOr(motion.phase, 0),
        distance: numberOr(motion.distance, 1),
        angle: numberOr(motion.angle, 30) * Math.PI / 180,
        step: stepOf(motion),
      }))
      .filter((motion) => motion.part);
  };

  // Camera, light and floor: framed on what is there so far, or as the scene asks. Called
  // again as parts arrive, and the camera eases to each new framing.
  const fitTarget = new THREE.Vector3();
  let viewDistance = 6;
  let cameraTarget = new THREE.Vector3();
  let cameraDistance = 6;
  let shownDistance = null;
  let isFocused = false;
  let floor = null;
  let isStreaming = scene.streaming === true;
  const frameOn = (object3d) => {
    const box = new THREE.Box3();
    object3d.traverse((child) => { if (child.isMesh) box.expandByObject(child); });
    if (box.isEmpty()) return null;
    const sphere = box.getBoundingSphere(new THREE.Sphere());
    return { center: sphere.center, distance: Math.max(0.5, sphere.radius / Math.sin((camera.fov * Math.PI / 180) / 2) * 1.05) };
  };
  const reframe = () => {
    // Measured at full size and all showing: a part still growing would shrink the frame.
    const held = Object.values(parts).map((part) => ({ part, visible: part.holder.visible, scale: part.holder.scale.x }));
    for (const { part } of held) { part.holder.visible = true; part.holder.scale.setScalar(1); }
    root.updateMatrixWorld(true);
    const whole = frameOn(root);
    const modelBox = new THREE.Box3().setFromObject(root);
    for (const { part, visible, scale } of held) { part.holder.visible = visible; part.holder.scale.setScalar(scale); }
    if (!whole) return;

    // The key light's shadow covers the model, falling on a floor you only see as shadow.
    const modelRadius = Math.max(0.5, whole.distance * Math.sin((camera.fov * Math.PI / 180) / 2));
    keyLight.position.copy(whole.center).add(new THREE.Vector3(0.45, 0.8, 0.55).multiplyScalar(modelRadius * 3));
    keyLight.target.position.copy(whole.center);
    Object.assign(keyLight.shadow.camera, {
      left: -modelRadius * 1.5, right: modelRadius * 1.5, top: modelRadius * 1.5, bottom: -modelRadius * 1.5,
      near: 0.01, far: modelRadius * 8,
    });
    keyLight.shadow.camera.updateProjectionMatrix();
    if (floor) { world.remove(floor); floor.geometry.dispose(); }
    floor = new THREE.Mesh(new THREE.PlaneGeometry(modelRadius * 10, modelRadius * 10), new THREE.ShadowMaterial({ opacity: 0.35 }));
    floor.rotation.x = -Math.PI / 2;
    floor.position.set(whole.center.x, modelBox.min.y - 0.002, whole.center.z);
    floor.receiveShadow = true;
    world.add(floor);

    viewDistance = whole.distance;
    if (!isFocused) {
      cameraTarget = (scene.camera && scene.camera.target ? vector(scene.camera.target, whole.center) : whole.center).clone();
      cameraDistance = viewDistance;
    }
    if (shownDistance === null) { shownDistance = cameraDistance; fitTarget.copy(cameraTarget); }
  };
  let yaw = 0.6, pitch = 0.35;
  const buildFocusSteps = (steps) => Object.entries(steps || {}).map(([step, description]) => ({
    step: Number(step), focus: description && description.focus ? String(description.focus) : null, done: false,
  }));
  let focusSteps = buildFocusSteps(scene.steps);

  (Array.isArray(scene.parts) ? scene.parts : []).slice(0, 400).forEach((description, ordinal) => addPart(description, false, ordinal));
  resolveParents();
  setMotions(scene.motions);
  reframe();
  let streamedPartCount = 0;

  // Turning and zooming.
  let isDragging = false, lastX = 0, lastY = 0, userHasTurned = false;
  stage.addEventListener('pointerdown', (event) => { isDragging = true; userHasTurned = true; lastX = event.clientX; lastY = event.clientY; stage.setPointerCapture(event.pointerId); });
  stage.addEventListener('pointermove', (event) => {
    if (!isDragging) return;
    yaw -= (event.clientX - lastX) * 0.008;
    pitch = Math.max(-1.3, Math.min(1.3, pitch + (event.clientY - lastY) * 0.008));
    lastX = event.clientX; lastY = event.clientY;
  });
  stage.addEventListener('pointerup', () => { isDragging = false; });
  stage.addEventListener('wheel', (event) => {
    event.preventDefault();
    cameraDistance = Math.max(viewDistance * 0.3, Math.min(viewDistance * 3, cameraDistance * (1 + event.deltaY * 0.001)));
  }, { passive: false });

  const resize = () => {
    const width = stage.clientWidth, height = stage.clientHeight;
    renderer.setSize(width, height, false);
    camera.aspect = width / Math.max(1, height);
    camera.updateProjectionMatrix();
  };
  window.addEventListener('resize', resize);
  resize();

  // Labels as callouts, the way a technical illustration labels a cutaway: in a column
  // either side of the model, each with a line to its part, so parts that share a centre
  // (a housing round a rotor round a shaft) don't pile their names on one spot.
  const labelBox = new THREE.Box3();
  const labelCorner = new THREE.Vector3();
  const toScreen = (point) => {
    labelCorner.copy(point).project(camera);
    return { x: (labelCorner.x + 1) / 2 * stage.clientWidth, y: (1 - labelCorner.y) / 2 * stage.clientHeight, inFront: labelCorner.z < 1 };
  };
  const screenBoundsOf = (box) => {
    let minX = Infinity, maxX = -Infinity, minY = Infinity, maxY = -Infinity;
    for (let corner = 0; corner < 8; corner++) {
      const point = toScreen(new THREE.Vector3(corner & 1 ? box.max.x : box.min.x, corner & 2 ? box.max.y : box.min.y, corner & 4 ? box.max.z : box.min.z));
      minX = Math.min(minX, point.x); maxX = Math.max(maxX, point.x); minY = Math.min(minY, point.y); maxY = Math.max(maxY, point.y);
    }
    return { minX, maxX, minY, maxY, centerX: (minX + maxX) / 2, centerY: (minY + maxY) / 2 };
  };
  const placeLabels = () => {
    const labelled = Object.values(parts).filter((part) => part.labelElement);
    if (labelled.length === 0) return;
    const shown = labelled.filter((part) => part.holder.visible && part.holder.scale.x > 0.05);
    const hide = (part) => { part.labelElement.style.opacity = '0'; part.leaderLine.style.opacity = '0'; part.leaderDot.style.opacity = '0'; };
    for (const part of labelled) if (!shown.includes(part)) hide(part);
    if (shown.length === 0) return;

    labelBox.makeEmpty();
    for (const part of Object.values(parts)) if (part.holder.visible) labelBox.expandByObject(part.holder.children[0]);
    if (labelBox.isEmpty()) return;
    const model = screenBoundsOf(labelBox);
    const width = stage.clientWidth, height = stage.clientHeight, margin = 28, gap = 6;

    const columns = { left: [], right: [] };
    for (const part of shown) {
      const partBox = new THREE.Box3().setFromObject(part.holder.children[0]);
      const bounds = screenBoundsOf(partBox);
      // Sticks to its side until it has clearly crossed the middle, so turning the model
      // doesn't send labels flicking from side to side.
      const offset = bounds.centerX - model.centerX;
      if (!part.labelSide || (part.labelSide === 'left' && offset > 30) || (part.labelSide === 'right' && offset < -30)) {
        part.labelSide = offset < 0 ? 'left' : 'right';
      }
      const side = part.labelSide;
      // Halfway from the part's middle toward its upper outer corner: a housing's point sits
      // well out and up, its rotor's nearer in, the shaft's close to the axis, so parts that
      // share a centre still get points of their own.
      const edgeX = side === 'left' ? bounds.minX : bounds.maxX;
      const anchor = { x: bounds.centerX + (edgeX - bounds.centerX) * 0.5, y: bounds.centerY + (bounds.minY - bounds.centerY) * 0.5 };
      columns[side].push({ part, anchor, wantedY: anchor.y });
    }

    for (const side of ['left', 'right']) {
      const column = columns[side].sort((first, second) => first.wantedY - second.wantedY);
      const columnX = side === 'left' ? Math.max(12, model.minX - margin) : Math.min(width - 12, model.maxX + margin);
      // Down the column without overlaps, then lifted back up if it ran off the bottom.
      let nextFreeY = -Infinity;
      for (const entry of column) {
        const labelHeight = entry.part.labelElement.offsetHeight || 22;
        entry.y = Math.max(entry.wantedY, nextFreeY + labelHeight / 2);
        nextFreeY = entry.y + labelHeight / 2 + gap;
      }
      const overflow = column.length ? Math.max(0, nextFreeY - gap - (height - 8)) : 0;
      for (const entry of column) entry.y -= overflow;

      for (const entry of column) {
        const element = entry.part.labelElement;
        const labelWidth = element.offsetWidth || 80;
        let labelX = side === 'left' ? columnX - labelWidth : columnX;
        labelX = Math.max(6, Math.min(width - labelWidth - 6, labelX));
        // Eased toward their places, so they glide rather than jump as the model turns.
        entry.part.labelX = entry.part.labelX === undefined ? labelX : entry.part.labelX + (labelX - entry.part.labelX) * 0.25;
        entry.part.labelY = entry.part.labelY === undefined ? entry.y : entry.part.labelY + (entry.y - entry.part.labelY) * 0.25;
        element.style.left = entry.part.labelX + 'px';
        element.style.top = entry.part.labelY + 'px';
        element.style.opacity = '1';
        const lineEndX = side === 'left' ? entry.part.labelX + labelWidth : entry.part.labelX;
        entry.part.leaderLine.setAttribute('x1', lineEndX);
        entry.part.leaderLine.setAttribute('y1', entry.part.labelY);
        entry.part.leaderLine.setAttribute('x2', entry.anchor.x);
        entry.part.leaderLine.setAttribute('y2', entry.anchor.y);
        entry.part.leaderDot.setAttribute('cx', entry.anchor.x);
        entry.part.leaderDot.setAttribute('cy', entry.anchor.y);
        entry.part.leaderLine.style.opacity = '1';
        entry.part.leaderDot.style.opacity = '1';
      }
    }
  };

  const easeOutBack = (value) => { const c = 1.6; return 1 + (c + 1) * Math.pow(value - 1, 3) + c * Math.pow(value - 1, 2); };
  let speechStartedAt = null;
  let lastFrameTime = performance.now();
  const scratchQuaternion = new THREE.Quaternion();
  const projected = new THREE.Vector3();

  const frame = (frameTime) => {
    const secondsSinceLastFrame = Math.min(0.1, (frameTime - lastFrameTime) / 1000);
    lastFrameTime = frameTime;
    const now = speechStartedAt === null ? -1 : (Date.now() - speechStartedAt) / 1000;

    for (const part of Object.values(parts)) {
      // A part that arrived while the model was being written grows in as it arrives.
      if (part.appearedAt !== null) {
        const growth = (frameTime - part.appearedAt) / 450;
        part.holder.visible = growth > 0;
        if (growth > 0) part.holder.scale.setScalar(Math.max(0.001, easeOutBack(Math.min(1, growth))));
        continue;
      }
      const appearsAt = timeOfStep(part.step);
      const shouldShow = now >= 0 && appearsAt !== null && now >= appearsAt;
      if (shouldShow && part.shownAt === null) part.shownAt = now;
      part.holder.visible = part.shownAt !== null;
      if (part.shownAt !== null) {
        const growth = Math.min(1, (now - part.shownAt) / 0.5);
        part.holder.scale.setScalar(Math.max(0.001, easeOutBack(growth)));
      }
    }

    for (const motion of motions) {
      const startsAt = timeOfStep(motion.step);
      if (startsAt === null || now < startsAt) continue;
      const elapsed = now - startsAt;
      const cycle = Math.PI * 2 * (elapsed / motion.period + motion.phase);
      const holder = motion.part.holder;
      if (motion.type === 'spin') {
        scratchQuaternion.setFromAxisAngle(motion.axis, cycle);
        holder.quaternion.copy(motion.part.baseQuaternion).multiply(scratchQuaternion);
      } else if (motion.type === 'swing') {
        scratchQuaternion.setFromAxisAngle(motion.axis, Math.sin(cycle) * motion.angle);
        holder.quaternion.copy(motion.part.baseQuaternion).multiply(scratchQuaternion);
      } else if (motion.type === 'slide') {
        holder.position.copy(motion.part.basePosition).addScaledVector(motion.axis, Math.sin(cycle) * motion.distance / 2);
      }
    }

    for (const focusStep of focusSteps) {
      const startsAt = timeOfStep(focusStep.step);
      if (focusStep.done || startsAt === null || now < startsAt) continue;
      focusStep.done = true;
      const target = focusStep.focus === 'all' ? root : (parts[focusStep.focus] && parts[focusStep.focus].holder);
      const framing = target && frameOn(target);
      // Closer, but never so close the rest of the machine is lost.
      if (framing) { isFocused = true; cameraTarget = framing.center; cameraDistance = Math.max(framing.distance * 1.8, viewDistance * 0.6); }
    }

    if (!userHasTurned && (now >= 0 || isStreaming)) yaw += secondsSinceLastFrame * 0.12;
    fitTarget.lerp(cameraTarget, 0.06);
    shownDistance += (cameraDistance - shownDistance) * 0.06;
    camera.position.set(
      fitTarget.x + shownDistance * Math.cos(pitch) * Math.sin(yaw),
      fitTarget.y + shownDistance * Math.sin(pitch),
      fitTarget.z + shownDistance * Math.cos(pitch) * Math.cos(yaw)
    );
    camera.lookAt(fitTarget);
    renderer.render(world, camera);

    placeLabels();
    requestAnimationFrame(frame);
  };
  requestAnimationFrame(frame);

  window.evronixStartModel = (startedAtMilliseconds) => { if (speechStartedAt === null) speechStartedAt = startedAtMilliseconds; };

  // While Evronix is still writing: parts as they arrive, each growing in.
  window.evronixAddParts = (list) => {
    for (const description of (Array.isArray(list) ? list : [])) addPart(description, true, streamedPartCount++);
    reframe();
  };
  // The finished scene: anything that didn't stream, and the motions and camera steps,
  // timed to the voice like any other model.
  window.evronixFinishModel = (finishedScene, finishedStepStartSeconds) => {
    if (!finishedScene || typeof finishedScene !== 'object') return;
    scene = finishedScene;
    stepStartSeconds = finishedStepStartSeconds || {};
    (Array.isArray(finishedScene.parts) ? finishedScene.parts : []).slice(0, 400).forEach((description, ordinal) => addPart(description, true, ordinal));
    resolveParents();
    setMotions(finishedScene.motions);
    focusSteps = buildFocusSteps(finishedScene.steps);
    isStreaming = false;
    reframe();
  };
})();";

    // three.js, read once: the model viewer ships it as a static asset rather than
    // loading a library from a content delivery network every time a model opens.
    static readonly Lazy<string?> s_threeSource = new(() =>
    {
        // Any failure to read the file is caught and treated like a missing file: it is logged,
        // and null is returned.
        try
        {
            // The file is looked for in the Assets folder under the application's base directory.
            var candidate = Path.Combine(AppContext.BaseDirectory, "Assets", "evronix-three-0.149.0.min.js");
            // The whole library is read into one string and inlined into every page this viewer
            // builds.
            if (File.Exists(candidate)) return File.ReadAllText(candidate);
        }
        catch { }
        // Reached when the file is absent or could not be read. Because Lazy keeps this null,
        // every later Create returns null without checking the disk again.
        Logger.Log("Sketch", "model viewer: three.js missing");
        // The null result makes Create, and through it Preload and BeginStreaming, return null for
        // the rest of the process.
        return null;
    });
}
