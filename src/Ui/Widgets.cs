/*
 * Builds menu controls entirely in code, each wiring a pointer component (Tap or SlideGrab) to
 * callbacks that update its own state and then repaint through one drawing method. Tick and the
 * slider's knob animate through Motion objects, which are given a drawing delegate and later
 * driven by Jump or Play. Tips is static state shared by every control: Build must run once on the
 * canvas before Hover does anything, and the owner must call Tips.Tick each frame for the delay
 * and fade to advance. KeyCap feeds Tips from its hover and click handlers.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace KingFishersIslandTools.Ui
{
    /// A square tick box whose fill rises in a rolling-wave treatment
    /// instead of popping on: a teal crest crawls across the surface while the
    /// water climbs in, then a dark centered mark settles into place. Click
    /// anywhere in the row to flip it. The caption sits to the right, so every
    /// box lines up whatever the width of its words.
    internal sealed class Tick
    {
        /// <summary>
        /// Outer size of the square box; the glass inside it is Side minus two Wall widths, 15 - 2
        /// × 1.5 = 12 units, which is the full depth the pool reaches at level 1 in Show.
        /// </summary>
        private const float Side = 15f;
        private const float Wall = 1.5f;
        private const float CrestHeight = 4f;
        /// Long enough to read as a roll, short enough that a menu of several
        /// ticks still feels immediate.
        private const float FillTime = 0.55f;
        private const float DrainTime = 0.4f;
        /// Crests per second, carried by the image itself.
        private const float RollSpeed = 0.9f;

        internal readonly RectTransform Rect;
        internal readonly Tap Tap;
        internal readonly TextMeshProUGUI Label;

        /// <summary>
        /// The pool is a masked strip anchored to the glass bottom; growing its height reveals more
        /// of the fixed-size water body inside it, so the water never stretches.
        /// </summary>
        private readonly RectTransform _pool;
        private readonly RectTransform _crestRect;
        private readonly RawImage _crest;
        private readonly Image _rim;
        private readonly Image _mark;
        /// <summary>
        /// Drives Show with a fill level from 0 (empty) to 1 (full); Value is also the starting
        /// point when a toggle interrupts a running roll.
        /// </summary>
        private readonly Motion _fill;
        private bool _on;
        private bool _clickable = true;

        internal Tick(Transform parent, System.Action<bool> changed)
        {
            Rect = Make.Node("Tick", parent);
            Make.Row(Rect, 7f);
            // A clear image spans the whole row so the Tap on it has a surface to hit anywhere
            // along the caption, and culling its transparent mesh keeps it from being drawn.
            Make.Paint(Rect, null, Color.clear, true).canvasRenderer.cullTransparentMesh = true;

            RectTransform box = Make.Node("Box", Rect);
            Make.Size(box, Side, Side);
            Make.Paint(box, Art.Box(4f), Palette.TrackOff);

            float inside = Side - Wall * 2f;
            RectTransform glass = Make.Node("Glass", box);
            Make.Fill(glass, Wall);
            glass.gameObject.AddComponent<RectMask2D>();
            // Starts at zero height, so the water stays hidden until Show sets a depth.
            _pool = Bottom(Make.Node("Pool", glass), 0f);
            _pool.gameObject.AddComponent<RectMask2D>();
            // The water is always the full inside height; only the pool mask above it changes, so
            // it appears to rise instead of scaling.
            RectTransform body = Bottom(Make.Node("Water", _pool), inside);
            Make.Paint(body, Art.Box(2.5f), Color.white);
            body.gameObject.AddComponent<SideBlend>().Set(Palette.Green, Palette.Teal);
            // The crest sits outside the pool mask but inside the glass mask, so it can ride just
            // over the water line and still be clipped at the box edges.
            _crestRect = Bottom(Make.Node("Crest", glass), CrestHeight);
            _crest = _crestRect.gameObject.AddComponent<RawImage>();
            _crest.texture = Art.Crest();
            _crest.raycastTarget = false;
            _crestRect.gameObject.AddComponent<SideBlend>().Set(Palette.Green, Palette.Teal);

            _rim = Make.Layer("Rim", box, Art.Box(4f, 1.2f), Palette.TrackEdge);
            RectTransform markRect = Make.Node("Mark", box);
            Make.Fill(markRect, 2f);
            // The mark starts fully transparent; Show fades it in only near the top of the fill.
            _mark = Make.Paint(markRect, Art.Check, Color.clear);

            Label = Make.Text("Name", Rect, 11.5f, Palette.Caption, true, TextAlignmentOptions.MidlineLeft);
            Label.overflowMode = TextOverflowModes.Overflow;

            Tap = Rect.gameObject.AddComponent<Tap>();
            Tap.Enter = () => Hover(true);
            Tap.Leave = () => Hover(false);
            Tap.Click = () =>
            {
                // The new state is set and its roll started before the callback runs, so the
                // listener reads the value it is told about.
                Set(!_on, true);
                changed?.Invoke(_on);
            };

            // Jump(0f) draws the empty state once at construction, so a fresh tick is visibly off
            // before any Set call.
            _fill = new Motion(Show);
            _fill.Jump(0f);
        }

        /// Anchor a child to the glass bottom at a fixed height.
        private static RectTransform Bottom(RectTransform rect, float height)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(0f, height);
            rect.anchoredPosition = Vector2.zero;
            return rect;
        }

        internal bool On => _on;

        /// <summary>
        /// Disabling also turns off the Tap and repaints the caption through Hover, using the
        /// current hover state so a pointer already over the row doesn't leave it lit.
        /// </summary>
        internal bool Clickable
        {
            set
            {
                _clickable = value;
                Tap.Enabled = value;
                Hover(Tap.Hovered);
            }
        }

        internal void Set(bool on, bool animate)
        {
            // Setting the same state again changes nothing, except that a non-animated call snaps
            // a stalled, non-running fill to its end value; a roll still in progress is left to
            // finish.
            if (on == _on)
            {
                if (!animate && !_fill.Running)
                {
                    _fill.Jump(on ? 1f : 0f);
                }
                return;
            }
            _on = on;
            float target = on ? 1f : 0f;
            if (!animate)
            {
                _fill.Jump(target);
                return;
            }
            /// Ease time scales with distance, so a partly finished roll
            /// is corrected quickly instead of rolling the full duration.
            float distance = Mathf.Max(0.25f, Mathf.Abs(target - _fill.Value));
            // Example: switching off from level 0.3 takes 0.4 × 0.3 = 0.12 s; switching on from
            // empty takes the full 0.55 s; a nudge of 0.1 is raised to 0.25, giving 0.1375 s for a
            // fill.
            _fill.Play(_fill.Value, target, (on ? FillTime : DrainTime) * distance, on ? Curve.EaseOut : Curve.Ease);
        }

        private void Hover(bool over)
        {
            bool lit = over && _clickable;
            // Three caption colours: bright while hovered and clickable, normal caption when
            // clickable, and caption at 60% alpha when disabled.
            Label.color = lit ? Palette.Text : _clickable ? Palette.Caption : Palette.Alpha(Palette.Caption, 0.6f);
            Show(_fill.Value);
        }

        private void Show(float k)
        {
            float level = Mathf.Clamp01(k);
            float depth = 12f * level;
            _pool.sizeDelta = new Vector2(0f, depth);
            // Placing the crest 2.2 units below the surface lets its 4-unit strip straddle the
            // water line.
            _crestRect.anchoredPosition = new Vector2(0f, depth - 2.2f);
            /// The crest brightens with the rise and dies out when the pool
            /// settles, so an empty (or finished) tick shows no crest.
            _crest.color = new Color(1f, 1f, 1f, Mathf.Sin(level * Mathf.PI));
            // A half-width window scrolls across the crest texture with unscaled time, so the roll
            // keeps moving while game time is paused; Repeat keeps the offset within 0 to 1.
            _crest.uvRect = new Rect(Mathf.Repeat(Time.unscaledTime * RollSpeed, 1f), 0f, 0.5f, 1f);
            // The mark stays hidden until the level passes 0.55 and reaches full ink and scale at
            // 0.95; at level 0.75 it is half opaque and scaled to 0.85.
            float settled = Mathf.InverseLerp(FillTime, 0.95f, level);
            _mark.color = Palette.Alpha(Palette.Ink, settled);
            _mark.rectTransform.localScale = Vector3.one * (0.7f + 0.3f * settled);
            Color rim = Tap != null && Tap.Hovered && _clickable ? Palette.Alpha(Palette.Teal, FillTime) : Palette.TrackEdge;
            // As the water rises the rim blends toward teal at 75% alpha, so a full tick shows the
            // same rim whether or not it is hovered.
            _rim.color = Color.Lerp(rim, Palette.Alpha(Palette.Teal, 0.75f), level);
        }
    }

    /// A horizontal slider: a dark rounded rail with the teal-to-green fill
    /// rising behind the knob, and a rounded knob whose rim brightens and
    /// which grows slightly while it is hovered or dragged. The caption and
    /// the percentage sit to either side of the row, so the rail always lines
    /// up with every other control's.
    internal sealed class SlideBar
    {
        private const float RailWidth = 160f;
        private const float RailHeight = 6f;
        private const float KnobSide = 14f;
        /// <summary>
        /// Seconds for the knob to grow to, or shrink from, 1.15 times its size.
        /// </summary>
        private const float GrowTime = 0.12f;

        internal readonly RectTransform Rect;
        internal readonly TextMeshProUGUI Caption;
        internal readonly TextMeshProUGUI Amount;

        private readonly RectTransform _rail;
        private readonly RectTransform _fill;
        private readonly RectTransform _knob;
        private readonly Image _knobRim;
        private readonly Motion _grow;
        private readonly float _min;
        private readonly float _max;
        private readonly float _step;
        private readonly System.Action<float> _moving;
        private readonly System.Action<float> _settled;
        private bool _held;
        private bool _over;
        /// <summary>
        /// NaN compares unequal to every number, so the first Follow always redraws and announces,
        /// whatever value it lands on.
        /// </summary>
        private float _value = float.NaN;

        internal SlideBar(Transform parent, float min, float max, float step, System.Action<float> moving, System.Action<float> settled)
        {
            _min = min;
            _max = max;
            _step = step;
            _moving = moving;
            _settled = settled;

            Rect = Make.Node("Slide", parent);
            Make.Row(Rect, 10f);
            Caption = Make.Text("Name", Rect, 11.5f, Palette.Caption, true, TextAlignmentOptions.MidlineLeft);
            Caption.overflowMode = TextOverflowModes.Overflow;

            /// The grab area is taller than the rail it contains, and wide
            /// enough to hold both ends of the travel.
            RectTransform area = Make.Node("Area", Rect);
            // 160 + 14 = 174 units wide: the rail is inset by half a knob on each side below, so a
            // knob centred on either end of the rail still lies inside the grab area.
            Make.Size(area, RailWidth + KnobSide, 18f);
            Make.Paint(area, null, Color.clear, true).canvasRenderer.cullTransparentMesh = true;

            _rail = Make.Node("Rail", area);
            _rail.anchorMin = new Vector2(0f, 0.5f);
            _rail.anchorMax = new Vector2(1f, 0.5f);
            _rail.offsetMin = new Vector2(KnobSide * 0.5f, -RailHeight * 0.5f);
            _rail.offsetMax = new Vector2(-KnobSide * 0.5f, RailHeight * 0.5f);
            Make.Paint(_rail, Art.Box(RailHeight * 0.5f), Palette.TrackOff);

            _fill = Make.Node("Fill", _rail);
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = new Vector2(0f, 1f);
            // With both anchors at the rail's left edge and zero offsets the fill starts empty;
            // Show widens it by moving anchorMax.x.
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;
            Make.Paint(_fill, Art.Box(3f), Color.white);
            _fill.gameObject.AddComponent<SideBlend>().Set(Palette.Green, Palette.Teal);
            Make.Layer("Rim", _rail, Art.Box(RailHeight * 0.5f, 1f), Palette.TrackEdge);

            _knob = Make.Node("Knob", _rail);
            // The knob is anchored to a point on the rail's centre line; Show slides that anchor
            // along x and zeroes the offset, so the knob centre always sits on the fill's end.
            _knob.anchorMin = _knob.anchorMax = new Vector2(0f, 0.5f);
            _knob.pivot = new Vector2(0.5f, 0.5f);
            _knob.sizeDelta = new Vector2(KnobSide, KnobSide);
            Make.Paint(_knob, Art.Box(KnobSide * 0.5f), Palette.KnobOn);
            _knobRim = Make.Layer("Rim", _knob, Art.Box(KnobSide * 0.5f, 1.2f), Palette.Alpha(Palette.Teal, 0.45f));

            Amount = Make.Text("Amount", Rect, 11.5f, Palette.Text, true, TextAlignmentOptions.MidlineLeft);
            Amount.overflowMode = TextOverflowModes.Overflow;
            // The percentage is plain text, so no characters in it are read as markup.
            Amount.richText = false;
            /// Padded to the widest value the slider can print, so the rail
            /// keeps its place while the number changes beside it.
            Make.Size(Amount).minWidth = Mathf.Ceil(Amount.GetPreferredValues("000%").x);

            /// The grab lives on the whole area, and stays alive for as long
            /// as the button is held so a drag that leaves the rail still
            /// follows the pointer by screen position.
            SlideGrab grab = area.gameObject.AddComponent<SlideGrab>();
            grab.Pressed = point =>
            {
                _held = true;
                Look();
                // A press jumps the knob straight to the pointer and announces through the moving
                // callback, before any drag starts.
                Follow(point);
            };
            grab.Moved = Follow;
            grab.Released = () =>
            {
                // Released can come from SlideGrab's OnDisable as well as a real button release,
                // so only a press this slider recorded is settled.
                if (!_held)
                {
                    return;
                }
                _held = false;
                Look();
                // The settled callback gets the final snapped value once per press, after the
                // moving callbacks for each change along the way.
                _settled?.Invoke(_value);
            };
            grab.Over = over =>
            {
                _over = over;
                Look();
            };

            _grow = new Motion(k => _knob.localScale = Vector3.one * (1f + 0.15f * k));
            _grow.Jump(0f);
        }

        internal float Value => _value;

        /// Move the handle to a value without announcing anything, dropped if
        /// a drag owns the control at that moment.
        internal void Set(float value)
        {
            // While the pointer owns the knob, outside updates are ignored so they cannot pull it
            // away mid-drag; Set never invokes either callback.
            if (_held)
            {
                return;
            }
            Show(Snap(value));
        }

        private void Follow(Vector2 screenPoint)
        {
            // A null camera is what the conversion takes for a screen-space overlay canvas; if the
            // point cannot be mapped the move is dropped.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rail, screenPoint, null, out Vector2 local))
            {
                return;
            }
            Rect bounds = _rail.rect;
            float span = bounds.width;
            // Example: a 160-unit rail centred on its pivot has xMin -80, so a pointer at local x
            // 0 gives pos 0.5 and x -120 clamps to 0; a zero-width rail reads as 0.
            float pos = span > 0f ? Mathf.Clamp01((local.x - bounds.xMin) / span) : 0f;
            float value = Snap(Mathf.Lerp(_min, _max, pos));
            /// Pointer wobble inside one step is not a change worth
            /// announcing.
            if (value == _value)
            {
                return;
            }
            Show(value);
            _moving?.Invoke(value);
        }

        private float Snap(float value)
        {
            // Snaps to the nearest whole step counted from _min. Example: range 0 to 1, step 0.05,
            // input 0.337 gives 6.74, rounded to 7, which is 0.35.
            float steps = Mathf.Round((Mathf.Clamp(value, _min, _max) - _min) / _step);
            // The second clamp catches a step count rounded past the top: range 0 to 1 with step
            // 0.6 and input 1 gives 1.67, rounded to 2, which is 1.2 before clamping back to 1.
            return Mathf.Clamp(_min + steps * _step, _min, _max);
        }

        private void Show(float value)
        {
            _value = value;
            float pos = Mathf.InverseLerp(_min, _max, value);
            _fill.anchorMax = new Vector2(pos, 1f);
            _knob.anchorMin = _knob.anchorMax = new Vector2(pos, 0.5f);
            _knob.anchoredPosition = Vector2.zero;
            // The label shows the value times 100, so 0.35 prints as "35%".
            Amount.text = Mathf.RoundToInt(value * 100f) + "%";
        }

        private void Look()
        {
            bool lit = _held || _over;
            _knobRim.color = Palette.Alpha(Palette.Teal, lit ? 0.9f : 0.45f);
            float target = lit ? 1f : 0f;
            // A new grow is only started when the knob is not already at the target size, so
            // repeated hover events don't restart the animation.
            if (_grow.Value != target)
            {
                _grow.Play(_grow.Value, target, GrowTime, Curve.EaseOut);
            }
        }
    }

    /// The slider's mouse plumbing: press to claim it, drag to follow the
    /// pointer wherever it strays afterwards, let go to let it.
    internal sealed class SlideGrab : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler,
        IInitializePotentialDragHandler, IDragHandler,
        IPointerEnterHandler, IPointerExitHandler
    {
        internal System.Action<Vector2> Pressed;
        internal System.Action<Vector2> Moved;
        internal System.Action Released;
        internal System.Action<bool> Over;

        /// <summary>
        /// Set only by a left-button press on this object, so drags and releases that began
        /// elsewhere or with another button are ignored.
        /// </summary>
        private bool _held;

        public void OnPointerDown(PointerEventData data)
        {
            // Only the left button claims the slider; other buttons never reach Pressed.
            if (data.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            _held = true;
            Pressed?.Invoke(data.position);
        }

        /// Any movement at all moves the value, so the threshold a tap needs
        /// must never swallow the first steps of a drag.
        public void OnInitializePotentialDrag(PointerEventData data)
        {
            data.useDragThreshold = false;
        }

        public void OnDrag(PointerEventData data)
        {
            if (_held && data.button == PointerEventData.InputButton.Left)
            {
                Moved?.Invoke(data.position);
            }
        }

        public void OnPointerUp(PointerEventData data)
        {
            if (data.button == PointerEventData.InputButton.Left)
            {
                Let();
            }
        }

        public void OnPointerEnter(PointerEventData data) => Over?.Invoke(true);

        public void OnPointerExit(PointerEventData data) => Over?.Invoke(false);

        /// <summary>
        /// Being disabled mid-drag still delivers one Released and clears the hover look, so the
        /// owning slider never stays held or lit while hidden.
        /// </summary>
        private void OnDisable()
        {
            Let();
            Over?.Invoke(false);
        }

        /// <summary>
        /// Released fires at most once per press, whether the release comes from the button or from
        /// OnDisable.
        /// </summary>
        private void Let()
        {
            if (_held)
            {
                _held = false;
                Released?.Invoke();
            }
        }
    }

    /// A one-key tile that shows a key's name, explains itself on hover and
    /// reports a click.
    internal sealed class KeyCap
    {
        /// <summary>
        /// Normal follows hover; Waiting shows a teal rim and pulses; Refused shows the red face
        /// and rim.
        /// </summary>
        internal enum Look { Normal, Waiting, Refused }

        internal readonly RectTransform Rect;
        internal readonly Tap Tap;
        internal readonly TextMeshProUGUI Label;

        private readonly Image _face;
        private readonly Image _rim;
        private readonly LayoutElement _size;
        private Look _look;
        private float _pulse;
        internal string Tip;

        internal KeyCap(Transform parent, System.Action click)
        {
            Rect = Make.Node("Key", parent);
            Make.Row(Rect, 0f, Make.Pad(4, 4, 0, 2), TextAnchor.MiddleCenter);
            // The tile is 18 units tall and at least 18 wide, so a one-letter key still shows as a
            // square.
            _size = Make.Size(Rect, -1f, 18f);
            _size.minWidth = 18f;
            Make.Paint(Rect, Art.Box(4f), Palette.KeyBase, true);
            _face = Make.Layer("Face", Rect, Art.Box(4f), Palette.KeyFace);
            // Raising the face's bottom edge by 2 units leaves a strip of the base showing below
            // it, so the tile reads as a raised key.
            _face.rectTransform.offsetMin = new Vector2(0f, 2f);
            _rim = Make.Layer("Rim", Rect, Art.Box(4f, 1f), Palette.KeyRim);
            Label = Make.Text("Label", Rect, 10.5f, Palette.Text, true, TextAlignmentOptions.Center);

            Tap = Rect.gameObject.AddComponent<Tap>();
            Tap.Enter = () =>
            {
                Paint();
                Tips.Hover(Rect, Tip);
            };
            // Repainting on leave restores the normal colours; Away only clears the tip if this
            // key still owns it.
            Tap.Leave = () =>
            {
                Paint();
                Tips.Away(Rect);
            };
            Tap.Click = () =>
            {
                // The tip is cleared before the callback so whatever the click opens is not
                // covered by a tooltip.
                Tips.Away(Rect);
                click?.Invoke();
            };
        }

        internal Look State
        {
            get => _look;
            set
            {
                _look = value;
                // Waiting widens the tile to 26 units; every state change also restarts the pulse
                // phase and repaints.
                _size.minWidth = value == Look.Waiting ? 26f : 18f;
                _pulse = 0f;
                Paint();
            }
        }

        /// A slow one-second breathing of the face while the key waits.
        internal void Pulse(float delta)
        {
            if (_look != Look.Waiting)
            {
                return;
            }
            // The phase wraps every second of accumulated delta, and the caller must feed it each
            // frame for the face to breathe.
            _pulse = (_pulse + delta) % 1f;
            // A raised cosine: 0 at phase 0, 0.5 at 0.25, fully KeyPulse at 0.5, and back to the
            // plain face at 1.
            float lift = 0.5f - 0.5f * Mathf.Cos(_pulse * Mathf.PI * 2f);
            _face.color = Color.Lerp(Palette.KeyFace, Palette.KeyPulse, lift);
        }

        private void Paint()
        {
            switch (_look)
            {
                case Look.Waiting:
                    _face.color = Palette.KeyFace;
                    _rim.color = Palette.Teal;
                    break;
                case Look.Refused:
                    _face.color = Palette.KeyBad;
                    _rim.color = Palette.Red;
                    break;
                default:
                    // The Tap null check matters because State can be set before a Tap exists only
                    // if Paint is reached early; hover lights the key only when its Tap is
                    // enabled.
                    bool hot = Tap != null && Tap.Hovered && Tap.Enabled;
                    _face.color = hot ? Palette.KeyHover : Palette.KeyFace;
                    _rim.color = hot ? Palette.Teal : Palette.KeyRim;
                    break;
            }
        }
    }

    /// The tooltip reused wherever a screen explains a control. One instance
    /// serves every screen: it lives on its canvas, it never blocks a
    /// raycast, and it appears on hover only, after a short settle, in a dark
    /// face with a teal rim.
    internal static class Tips
    {
        private const float Delay = 0.15f;
        private const float FadeTime = 0.12f;
        private static RectTransform _box;
        private static TextMeshProUGUI _text;
        private static CanvasGroup _fade;
        private static RectTransform _canvas;
        private static RectTransform _target;
        private static string _pending;
        private static float _wait;
        private static float _shown;
        private static float _anchorY;
        /// <summary>
        /// Reused buffer for GetWorldCorners, filled fresh on each placement.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        internal static void Build(RectTransform canvas)
        {
            _canvas = canvas;
            _box = Make.Node("Tooltip", canvas);
            // Anchored and pivoted at the top-left, so a position set in Place marks the tip's
            // top-left corner and it grows down and to the right with its text.
            _box.anchorMin = _box.anchorMax = new Vector2(0f, 1f);
            _box.pivot = new Vector2(0f, 1f);
            Make.Row(_box, 0f, Make.Pad(9, 9, 6, 6));
            var fit = _box.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            /// One drop shade behind both faces, so the tip reads as raised.
            var shade = Make.Layer("Shade", _box, Art.Haze(7f, 8f), Palette.Alpha(Color.black, 0.5f));
            // The shade reaches 8 units past the left edge and 14 below the box, casting the
            // shadow downward.
            shade.rectTransform.offsetMin = new Vector2(-8f, -14f);

            Make.Layer("Back", _box, Art.Box(7f), Palette.TipBack);
            Make.Layer("Rim", _box, Art.Box(7f, 1f), Palette.Alpha(Palette.Teal, 0.45f));

            _text = Make.Text("Text", _box, 12f, Palette.TipText, false, TextAlignmentOptions.MidlineLeft);
            _text.textWrappingMode = TextWrappingModes.Normal;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.lineSpacing = -4f;
            // Left unset here; Place sets the real preferred width for each text before layout.
            _text.gameObject.AddComponent<LayoutElement>().preferredWidth = -1f;

            _fade = _box.gameObject.AddComponent<CanvasGroup>();
            _fade.blocksRaycasts = false;
            _fade.interactable = false;
            _fade.alpha = 0f;
            // Hidden and transparent until a hover settles, and the CanvasGroup keeps it from
            // catching clicks once shown.
            _box.gameObject.SetActive(false);
        }

        /// A hover reaching a control that explains itself. Empty text is
        /// treated as no help at all.
        internal static void Hover(RectTransform target, string text)
        {
            if (string.IsNullOrEmpty(text) || _box == null)
            {
                return;
            }
            _target = target;
            _pending = text;
            // Each hover restarts the full delay, so sliding across several controls only shows
            // the tip for the last one reached.
            _wait = Delay;
        }

        /// The pointer left a control; only the one it was last over may
        /// dismiss the tip, so a fast slide between two controls never leaves
        /// a stray tooltip behind.
        internal static void Away(RectTransform target)
        {
            if (_target != target)
            {
                return;
            }
            Hide();
        }

        internal static void Hide()
        {
            _target = null;
            _pending = null;
            // Resetting _shown means the next tip fades in from zero, not from where this one
            // stopped.
            _shown = 0f;
            if (_box != null && _box.gameObject.activeSelf)
            {
                _fade.alpha = 0f;
                _box.gameObject.SetActive(false);
            }
        }

        /// Advances the settle delay and the fade-in by one frame's time.
        internal static void Tick(float delta)
        {
            // While a tip is pending only the countdown runs; the fade waits until the tip has
            // been placed.
            if (_pending != null)
            {
                _wait -= delta;
                if (_wait <= 0f)
                {
                    Place(_pending);
                    _pending = null;
                    // If Place found no live target the tip is simply dropped, and the box keeps
                    // whatever state it had.
                    _shown = 0f;
                }
                return;
            }
            if (_box != null && _box.gameObject.activeSelf && _shown < FadeTime)
            {
                _shown += delta;
                float lift = Mathf.Clamp01(_shown / FadeTime);
                _fade.alpha = lift;
                // The tip rises 4 units as it fades in; with FadeTime 0.12 and 0.06 s shown, alpha
                // is 0.5 and the box sits 2 units below its final y.
                _box.localPosition = new Vector3(_box.localPosition.x, _anchorY - 4f * (1f - lift), 0f);
            }
        }

        private static void Place(string text)
        {
            if (_target == null || !_target.gameObject.activeInHierarchy)
            {
                return;
            }
            _text.text = text;
            // Short text keeps its natural width, while anything wider than 202 units wraps at
            // that width.
            float width = Mathf.Min(202f, _text.GetPreferredValues(text).x);
            _text.GetComponent<LayoutElement>().preferredWidth = width;
            _box.gameObject.SetActive(true);
            /// The tip is laid out now, at its final width, so its height and
            /// therefore the clamp below are real rather than guessed.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_box);

            _target.GetWorldCorners(Corners);
            // Corner 0 is the control's bottom-left, brought into the canvas's local space so it
            // can be compared with the canvas rect.
            Vector3 bottomLeft = _canvas.InverseTransformPoint(Corners[0]);
            Rect canvas = _canvas.rect;
            /// A control in the rightmost column must not push the tip off
            /// the screen.
            float x = Mathf.Min(bottomLeft.x, canvas.xMax - _box.rect.width - 10f);
            // The tip's top edge hangs 7 units below the control; it starts 4 units lower still so
            // Tick can slide it up.
            _anchorY = bottomLeft.y - 7f;
            _box.localPosition = new Vector3(x, _anchorY - 4f, 0f);
            // Moving it to the last sibling draws it above every other child of the canvas.
            _box.SetAsLastSibling();
        }
    }
}
