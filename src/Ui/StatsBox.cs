/*
 * Keeps one on-screen box showing the frame rate and the seconds since startup as h:mm:ss, on its
 * own overlay canvas that survives scene loads. Apply creates the canvas lazily, and only when the
 * ShowStats setting is on, then shows or hides it. Update waits for the font, builds the box once,
 * averages frames over half-second windows, rewrites the time when the whole second changes, and
 * runs the snap-back glide. The box's place is held in _place as a distance from the canvas's
 * top-left corner, with y growing downward. Grip callbacks change that place while the options
 * viewer is open, and Save writes it to Prefs.
 */
using System;
using KingFishersIslandTools.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KingFishersIslandTools.Ui;

/// <summary>The FPS and time played box: one pill near the top left corner, shown through every scene.
/// It sits just under the options viewer, so the viewer always draws over it.</summary>
internal sealed class StatsBox : MonoBehaviour
{
    /// <summary>How often the figures are refreshed. Once or twice a second is plenty to read and costs nothing.</summary>
    const float SampleTime = 0.5f;

    /// <summary>How long the snap back to the corner takes.</summary>
    const float GlideTime = 0.35f;

    /// <summary>Just under the options viewer, so the viewer always draws over it.</summary>
    const int SortOrder = 29995;

    /// <summary>Where the box lives until it is moved, and where it snaps back to.</summary>
    const float HomeLeft = 20f;
    const float HomeTop = 20f;
    /// <summary>
    /// At 50 FPS or more the figure is green, from 30 to 49 it is amber, and below 30 it is red.
    /// </summary>
    const int SmoothFps = 50;
    const int RoughFps = 30;

    /// <summary>
    /// The one live instance. It is cleared in OnDestroy and when Create fails, so Apply can build
    /// a fresh one later.
    /// </summary>
    static StatsBox _self;

    /// <summary>
    /// Shared digit buffer for both values. The longest text written is the time played: at most
    /// six hour digits plus ":mm:ss", which is 12 characters.
    /// </summary>
    readonly char[] _chars = new char[24];
    RectTransform _canvas;
    Canvas _surface;
    RectTransform _card;
    CanvasGroup _fade;
    TextMeshProUGUI _playedName;
    TextMeshProUGUI _fps;
    TextMeshProUGUI _played;
    LayoutElement _fpsSize;
    LayoutElement _playedSize;
    string _dash = "-";
    bool _built;

    // The box and its corner, in the same top left corner space the Viewer uses.
    bool _open;
    /// <summary>
    /// Frames counted in the current sample window, and the unscaled seconds it has lasted so far.
    /// </summary>
    int _frames;
    float _span;
    /// <summary>
    /// The last whole second shown. A value of -1 forces the next Update to rewrite the time.
    /// </summary>
    int _second = -1;
    float _scale = 1f;
    Vector2 _place;
    /// <summary>
    /// The clamped place at the start of a drag. Every Carry offset is measured from it.
    /// </summary>
    Vector2 _carryFrom;
    bool _carrying;
    /// <summary>
    /// Seconds into the snap-back glide. Any negative value means no glide is running.
    /// </summary>
    float _glideAge = -1f;
    Vector2 _glideFrom;

    /// <summary>Put the box on or back where the setting says.</summary>
    internal static void Apply()
    {
        bool shown = Prefs.ShowStats.Value;
        // If the box is hidden and was never built, nothing is created. If Create fails, _self
        // stays null, so the activation below is skipped.
        if (_self == null)
        {
            if (!shown) return;
            Create();
        }
        if (_self != null && _self.gameObject.activeSelf != shown) _self.gameObject.SetActive(shown);
    }

    /// <summary>Change the scale right away, for the slider in the viewer.</summary>
    internal static void Resize(float scale) { if (_self != null) _self.Scale(scale); }

    static void Create()
    {
        try
        {
            GameObject go = new("King Fisher's Island Tools FPS And Time");
            // The object starts inactive, so OnEnable waits until Apply activates it. Apply does
            // so because activeSelf (false) then differs from shown (true).
            go.SetActive(false);
            DontDestroyOnLoad(go);
            go.layer = 5;

            Canvas surface = go.AddComponent<Canvas>();
            surface.renderMode = RenderMode.ScreenSpaceOverlay;
            surface.sortingOrder = SortOrder;

            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            // Scales the canvas against a 1920×1080 reference, giving width and height equal
            // weight. Canvas units are therefore not screen pixels, which is why Carry divides by
            // scaleFactor.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            go.AddComponent<GraphicRaycaster>();

            _self = go.AddComponent<StatsBox>();
            // Adding a Canvas turns the object's Transform into a RectTransform, so this cast
            // holds.
            _self._canvas = (RectTransform)go.transform;
            _self._surface = surface;
        }
        catch (Exception e)
        {
            IslandPlugin.Log.LogError("FPS and time played box could not be built: " + e);
            // Removes a half-built object, so a failed build leaves no stray canvas and no stale
            // _self.
            if (_self != null) { Destroy(_self.gameObject); _self = null; }
        }
    }

    void OnEnable()
    {
        // Restarts sampling, so time spent hidden is not averaged into the first figure. The FPS
        // field shows the dash until a full window has passed.
        _frames = 0;
        _span = 0f;
        _second = -1;
        if (_built) Fill(_fps, _dash, Palette.Text);
    }

    /// <summary>
    /// Hiding the box in the middle of a drag ends the drag and saves its place.
    /// </summary>
    void OnDisable() => Drop();

    void OnDestroy()
    {
        // Unsubscribes the language hook added in Build, so a destroyed box is not relabelled.
        Words.Changed -= Relabel;
        if (_self == this) _self = null;
    }

    void Update()
    {
        if (!_built)
        {
            // Waits until the font is ready.
            if (!Art.FontReady) return;
            Build();
        }

        _frames++;
        _span += Time.unscaledDeltaTime;
        if (_span >= SampleTime)
        {
            // Example: 28 frames in 0.52 s gives 53.8, which rounds to 54 and shows in green.
            ShowFps(Mathf.RoundToInt(_frames / _span));
            _frames = 0;
            _span = 0f;

            // Hold it down while it is being carried, and through the snap back, so the two do not fight.
            if (!_carrying && _glideAge < 0f) Put(Inside(_place));
        }

        // The cast truncates, so the text changes once per whole second, not every frame.
        int secs = (int)Time.realtimeSinceStartup;
        if (secs != _second)
        {
            _second = secs;
            ShowPlayed(secs);
        }

        // The box can only be dragged while the viewer is open.
        bool opened = OptionsViewer.IsOpen;
        if (opened != _open)
        {
            _open = opened;
            // Pointer hits reach the Grip only while the viewer is open. Closing the viewer during
            // a drag ends the drag and saves the place.
            _fade.blocksRaycasts = opened;
            if (!opened) Drop();
        }

        if (_glideAge >= 0f)
        {
            _glideAge += Time.unscaledDeltaTime;
            float k = Mathf.Clamp01(_glideAge / GlideTime);
            // Smoothstep eases the glide in and out: k = 0.25 becomes 0.15625, and k = 0.5 stays
            // 0.5.
            k = k * k * (3f - 2f * k);
            Vector2 to = Inside(_place);
            // The target is clamped again each frame, so a resize during the glide still lands the
            // box inside the window. Its y is negated because the anchor is at the top.
            _card.anchoredPosition = Vector2.LerpUnclamped(_glideFrom, new Vector2(to.x, -to.y), k);
            if (k >= 1f) _glideAge = -1f;
        }
    }

    void Build()
    {
        _card = Make.Node("Box", _canvas);
        // With the anchor and pivot at the top left, anchoredPosition is an offset from the
        // canvas's top-left corner. A negative y moves the box down, which is what Put relies on.
        _card.anchorMax = _card.anchorMin = new Vector2(0f, 1f);
        _card.pivot = new Vector2(0f, 1f);
        Make.Row(_card, 0f, Make.Pad(12, 14, 7, 7), TextAnchor.MiddleLeft);
        // The fitter sizes the card to its row of labels. The card's rect therefore changes with
        // the text, and Inside reads it after layout.
        ContentSizeFitter fit = _card.gameObject.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        _fade = _card.gameObject.AddComponent<CanvasGroup>();
        // The group starts with pointer hits off. Update turns them on only while the viewer is
        // open.
        _fade.interactable = false;
        _fade.blocksRaycasts = false;

        // A soft shadow behind the box, so it reads against busy scenes.
        Image shade = Make.Layer("Shade", _card, Art.Haze(14f, 10f), Palette.Alpha(Color.black, 0.30f));
        shade.rectTransform.offsetMin = new Vector2(-10f, -15f);
        shade.rectTransform.offsetMax = new Vector2(10f, 5f);

        Image back = Make.Layer("Back", _card, Art.Box(14f, 0f), Palette.Alpha(Palette.Panel, 0.86f));
        // Gives the Grip a surface to catch the pointer on.
        back.raycastTarget = true;
        Image rim = Make.Layer("Rim", _card, Art.Box(15f, 1f), Palette.Alpha(Palette.PanelEdge, 0.18f));
        rim.rectTransform.offsetMin = new Vector2(-1f, -1f);
        rim.rectTransform.offsetMax = new Vector2(1f, 1f);

        TextMeshProUGUI fpsName = Make.Text("FpsName", _card, 11.5f, Palette.Caption, true);
        fpsName.text = "FPS";
        _fps = Value("Fps", out _fpsSize);
        Divider();
        _playedName = Make.Text("PlayedName", _card, 11.5f, Palette.Caption, true);
        _played = Value("Played", out _playedSize);

        Grip drag = _card.gameObject.AddComponent<Grip>();
        // Picked starts a drag, Moved carries the box, Dropped saves its place, and a double click
        // glides it home.
        drag.Picked = Pick;
        drag.Moved = Carry;
        drag.Dropped = Drop;
        drag.DoubleClicked = PutBack;

        _built = true;
        // Relabel returns early until _built is true, so _built must be set first.
        Relabel();
        Words.Changed += Relabel;
        Fill(_fps, _dash, Palette.Text);
        // The saved place may lie outside a smaller window. Inside clamps it when the box is
        // placed.
        _place = new Vector2(Prefs.StatsLeft.Value, Prefs.StatsTop.Value);
        // Forces layout now, so _card.rect has its real size before Scale clamps the box against
        // the window.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_card);
        Scale(Prefs.StatsSize.Value);
        // The first Update compares this value with the viewer's state and sets the pointer
        // blocking to match.
        _open = false;
    }

    TextMeshProUGUI Value(string name, out LayoutElement size)
    {
        RectTransform gap = Make.Node("Gap", _card);
        // A six-unit gap sits before each value. The value's preferred width is set later, in
        // Relabel.
        Make.Size(gap, 6f, 0f, -1f);
        TextMeshProUGUI label = Make.Text(name, _card, 13.5f, Palette.Text, true);
        label.richText = false;
        // Never cut, so a translation that runs longer simply makes the line longer.
        label.overflowMode = TextOverflowModes.Overflow;
        size = Make.Size(label, -1f, -1f, -1f);
        return label;
    }

    void Divider()
    {
        // Ten units of space, a one-by-fourteen faint white line, then ten more units of space.
        Make.Size(Make.Node("Gap", _card), 10f, 0f, -1f);
        RectTransform h = Make.Node("Divider", _card);
        Make.Size(Make.Paint(h, null, Palette.Alpha(Color.white, 0.12f), false), 1f, 14f, -1f);
        Make.Size(Make.Node("Gap", _card), 10f, 0f, -1f);
    }

    void Relabel()
    {
        if (!_built) return;
        Words t = Words.Current;
        // The dash is refreshed here, so OnEnable and Build show it in the current form.
        _dash = Art.Safe("—");
        _playedName.text = Art.Safe(t.StatPlayed);

        // Share the widest value, so the word beside it never moves.
        _fpsSize.preferredWidth = Mathf.Ceil(_fps.GetPreferredValues("000").x);
        _playedSize.preferredWidth = Mathf.Ceil(_played.GetPreferredValues("00:00:00").x);
        if (_second >= 0) ShowPlayed(_second);
    }

    void ShowFps(int fps)
    {
        int len = Digits(fps, 0, 1);
        Write(_fps, len, fps >= SmoothFps ? Palette.Green : fps >= RoughFps ? Palette.Amber : Palette.Red);
    }

    void ShowPlayed(int seconds)
    {
        // Example: 3725 seconds gives h = 1, m = 2 and s = 5, which are written as "1:02:05".
        int h = seconds / 3600, m = (seconds / 60) % 60, s = seconds % 60;
        int len = Digits(h, 0, 1);
        _chars[len++] = ':';
        len = Digits(m, len, 2);
        _chars[len++] = ':';
        len = Digits(s, len, 2);
        Write(_played, len, Palette.Text);
    }

    /// <summary>Write a number by hand, so a change of the time played allocates nothing.</summary>
    int Digits(int value, int at, int least)
    {
        // Negative input becomes 0. The first loop counts the digits, and least pads with leading
        // zeros. For example, value 7 with least 2 writes '0' then '7' and returns at + 2.
        value = Math.Max(0, value);
        int size = 1;
        for (int rest = value / 10; rest > 0; rest /= 10) size++;
        size = Math.Max(size, least);
        for (int i = size - 1; i >= 0; i--)
        {
            _chars[at + i] = (char)('0' + (value % 10));
            value /= 10;
        }
        return at + size;
    }

    void Write(TextMeshProUGUI text, int length, Color color)
    {
        // Hands TextMeshPro the shared buffer directly, with no new string.
        text.SetCharArray(_chars, 0, length);
        // The colour is assigned only when it differs, so an unchanged colour does not re-set the
        // graphic.
        if (text.color != color) text.color = color;
    }

    void Fill(TextMeshProUGUI text, string value, Color color)
    {
        text.text = value;
        if (text.color != color) text.color = color;
    }

    void Scale(float scale)
    {
        if (!_built) return;
        // Out-of-range scales are pinned. For example, 2.5 becomes 2 and 0.5 becomes 0.8.
        _scale = Mathf.Clamp(scale, 0.8f, 2f);
        _card.localScale = new Vector3(_scale, _scale, 1f);
        if (!_carrying && _glideAge < 0f) Put(Inside(_place));
    }

    /// <summary>Clamps a top left place so the scaled box stays inside the window.</summary>
    Vector2 Inside(Vector2 place)
    {
        Rect frame = _canvas.rect;
        Vector2 size = _card.rect.size * _scale;
        float left = Mathf.Clamp(place.x, 0f, Mathf.Max(0f, frame.width - size.x));
        // Example: on a 1920-unit-wide canvas, a 200-wide box at scale 1.5 is 300 wide. Left can
        // then go up to 1620, so 1700 becomes 1620. A box larger than the canvas is pinned to 0.
        float top = Mathf.Clamp(place.y, 0f, Mathf.Max(0f, frame.height - size.y));
        return new Vector2(left, top);
    }

    void Put(Vector2 at) => _card.anchoredPosition = new Vector2(at.x, -at.y);

    void Pick()
    {
        _glideAge = -1f;
        _carrying = true;
        // Picking up the box cancels any glide, so the drag starts from the box's clamped resting
        // place.
        _carryFrom = Inside(_place);
    }

    /// <summary>The offset in real screen pixels, converted to the corner space the box is placed in.</summary>
    void Carry(Vector2 screenOffset)
    {
        if (!_carrying) return;
        float factor = _surface.scaleFactor > 0f ? _surface.scaleFactor : 1f;
        // Screen y points up while place y points down, so y is negated. Example: with scaleFactor
        // 2, a drag of (100, -40) pixels adds (50, 20) units.
        _place = Inside(_carryFrom + new Vector2(screenOffset.x, -screenOffset.y) / factor);
        Put(_place);
    }

    void Drop()
    {
        // Saves only if a drag was in progress, so hiding or closing the viewer does not rewrite
        // the config otherwise.
        if (!_carrying) return;
        _carrying = false;
        Save();
    }

    void PutBack()
    {
        _glideFrom = _card.anchoredPosition;
        _place = new Vector2(HomeLeft, HomeTop);
        // The home place is saved before the glide starts, so a drag that interrupts the glide
        // still starts from home.
        Save();
        _glideAge = 0f;
    }

    /// <summary>The corner is written to the config file, so a restart brings the box back where it was left.</summary>
    void Save()
    {
        // Stores whole units, and writes each value only when it actually changed.
        float left = Mathf.Round(_place.x), top = Mathf.Round(_place.y);
        if (!Mathf.Approximately(Prefs.StatsLeft.Value, left)) Prefs.StatsLeft.Value = left;
        if (!Mathf.Approximately(Prefs.StatsTop.Value, top)) Prefs.StatsTop.Value = top;
    }
}
