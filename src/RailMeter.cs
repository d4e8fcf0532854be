using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace HazardPay;

// The coil power meter, drawn on its own overlay canvas just below the centre of the screen.
// Two bars: Charge on top — grows as the capacitors fill, throbs pale when fully charged — and
// Heat below, blue to orange to red as the barrel heats, with a pulsing red bar during the
// overheat lockout. Shows only while you hold the railgun.
internal static class RailMeter
{
    private const float W = 132f;
    private static readonly Image[] _pips = new Image[4];
    internal static readonly Color Blue   = new Color(0.35f, 0.65f, 1.00f);
    internal static readonly Color Orange = new Color(1.00f, 0.55f, 0.10f);
    internal static readonly Color Red    = new Color(1.00f, 0.12f, 0.08f);

    /// <summary>
    /// Three bands: blue to orange over 0–0.40, orange to red over 0.40–0.75, then solid red. For
    /// example 0.2 is halfway to orange and 0.575 halfway to red. Below 0 it stays blue, since
    /// Color.Lerp clamps.
    /// </summary>
    internal static Color HeatColour(float h) =>
        h < 0.40f ? Color.Lerp(Blue, Orange, h / 0.40f) : Color.Lerp(Orange, Red, Mathf.Clamp01((h - 0.40f) / 0.35f));

    /// <summary>
    /// Each clip is built on first use and cached. It is rebuilt only if the cached clip has been
    /// destroyed.
    /// </summary>
    internal static AudioClip Ready => _ready != null ? _ready : _ready = Tone("HazardPay.RailReady",
        new[] { (0f, 0.07f, 880f), (0.07f, 0.16f, 1320f) }, 0.35f);
    internal static AudioClip Beep  => _beep != null ? _beep : _beep = Tone("HazardPay.RailBeep",
        new[] { (0f, 0.06f, 620f) }, 0.30f);
    private static AudioClip _ready, _beep;

    // Ascending two-note chime / a single clean beat, synthesised.
    private static AudioClip Tone(string name, (float start, float end, float freq)[] notes, float vol)
    {
        float dur = 0f;
        foreach (var x in notes) dur = Mathf.Max(dur, x.end);
        // Adds 20 ms of silence after the last note. Ready ends at 0.16 s, so (0.18 × 44100) gives
        // about 7,940 samples.
        int n = Mathf.CeilToInt((dur + 0.02f) * 44100);
        var d = new float[n];
        foreach (var (start, end, freq) in notes)
        {
            int a = (int)(start * 44100), b = Mathf.Min(n, (int)(end * 44100));
            for (int i = a; i < b; i++)
            {
                // k runs from 0 to 1 across one note. If b ≤ a the loop never runs, so the
                // division is never reached.
                float k = (float)(i - a) / (b - a);
                // Reaches full level after 4% of the note and fades over its last sixth.
                float env = Mathf.Min(1f, k * 25f) * Mathf.Min(1f, (1f - k) * 6f);   // fast pluck, soft tail
                float ph = 6.2831855f * freq * (i - a) / 44100f;
                // Adds rather than assigns, so overlapping notes mix.
                d[i] += vol * env * (Mathf.Sin(ph) * 0.8f + Mathf.Sin(ph * 2f) * 0.2f); // fundamental + an octave
            }
        }
        var c = AudioClip.Create(name, n, 1, 44100, false);
        c.SetData(d, 0);
        return c;
    }
    private static GameObject _root;
    private static RectTransform _chargeFill, _heatFill;
    private static Image _chargeImg, _heatImg;
    /// <summary>
    /// Below 0 means not full. Otherwise it holds the time the charge reached full.
    /// </summary>
    private static float _fullAt = -1f;

    internal static void Tick(RailgunItem gun)
    {
        if (gun == null || !Plugin.RailMeter.Value)
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            // Resetting here makes the swell play again on the next full charge after the meter is
            // hidden.
            _fullAt = -1f;
            return;
        }
        if (_root == null) Build();
        if (!_root.activeSelf) _root.SetActive(true);
        // Our canvas has no scaler of its own and the engine drives its root transform, so scale
        // the bars by hand to keep the meter's size on a high-res display. Normalised to 1080p,
        // floored at 1.
        float scale = Mathf.Max(1f, Screen.height / 1080f);
        _root.transform.GetChild(0).localScale = Vector3.one * scale;

        float charge = gun.MeterCharge, heat = gun.MeterHeat, lockLeft = gun.LockLeft;
        float t = Time.time;
        float ch = Mathf.Max(0f, charge);
        bool full = ch >= 1f;
        // Latched once per full charge, so the swell timer is not restarted every frame.
        if (full && _fullAt < 0f) _fullAt = t; else if (!full) _fullAt = -1f;

        // Charge bar — grows, goes pale when full and throbs, with a quick swell from the cap.
        _chargeFill.sizeDelta = new Vector2(W * ch, _chargeFill.sizeDelta.y);
        // 1 at the moment of full charge, falling to 0 over 0.25 s.
        float swell = _fullAt >= 0 ? Mathf.Clamp01(1f - (t - _fullAt) / 0.25f) : 0f;
        _chargeImg.color = full
            ? Color.Lerp(new Color(0.8f, 0.95f, 1f), Color.white, 0.5f + 0.5f * Mathf.Sin(t * 10f))
            : Color.Lerp(Blue, new Color(0.8f, 0.95f, 1f), ch);
        // The parent is the charge row, so track and fill stretch together, up to 1.8× tall.
        _chargeFill.parent.localScale = new Vector3(1f, 1f + swell * 0.8f, 1f);

        // Heat bar — fullness, colours, and the lockout as a solid pulsing red until it clears.
        if (lockLeft > 0f)
        {
            // Length is the remaining lockout over 4, so the bar shrinks as it clears. Anything of
            // 4 or more shows full.
            float lf = Mathf.Clamp01(lockLeft / Rules.RailOverheatLockout);
            _heatFill.sizeDelta = new Vector2(W * lf, _heatFill.sizeDelta.y);
            // t × 4 ping-pongs over 0 to 1 to 0, giving one red-to-dark cycle every 0.5 s.
            _heatImg.color = Color.Lerp(Red, new Color(0.35f, 0.05f, 0.03f), Mathf.PingPong(t * 4f, 1f));
        }
        else
        {
            _heatFill.sizeDelta = new Vector2(W * heat, _heatFill.sizeDelta.y);
            var hc = HeatColour(heat);
            // At high heat the bar throbs between its colour and hot white — slow and tame at first,
            // racing and bright near overheat — so you can feel the weapon boiling.
            if (heat > 0.6f)
            {
                // Flash rate runs from 3 at heat 0.6 to 12 at 1.0. A period of 2/bf s gives about
                // 0.67 s down to about 0.17 s. Only the positive half of the sine whitens.
                float bf = Mathf.Lerp(3f, 12f, (heat - 0.6f) / 0.4f);
                hc = Color.Lerp(hc, Color.white, 0.45f * Mathf.Max(0f, Mathf.Sin(t * bf * Mathf.PI)));
            }
            _heatImg.color = hc;
        }

        // Four round pips beside the bars — lit = loaded.
        for (int i = 0; i < _pips.Length; i++)
            _pips[i].color = i < gun.Rounds ? new Color(0.75f, 0.9f, 1f, 0.95f) : new Color(1f, 1f, 1f, 0.15f);
    }

    private static void Build()
    {
        _root = new GameObject("HazardPay.RailMeter");
        // Survives scene loads, so Build runs only once.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 48;

        var bars = new GameObject("Bars", typeof(RectTransform)).GetComponent<RectTransform>();
        bars.SetParent(_root.transform, false);
        bars.anchorMin = bars.anchorMax = new Vector2(0.5f, 0.5f);
        bars.anchoredPosition = new Vector2(0, -46);
        bars.sizeDelta = new Vector2(W + 4, 20);

        // Charge row sits 5 up and 7 tall, heat row 6 down and 4 tall. Their tracks span 0.5 to
        // 9.5 and −9 to −3, inside the 20-high Bars.
        _chargeFill = Bar(bars, 5f, 7f, out _chargeImg);
        _heatFill = Bar(bars, -6f, 4f, out _heatImg);

        // Four round pips to the left of the bars — lit = loaded, out = spent.
        for (int i = 0; i < _pips.Length; i++)
        {
            // Pips stack at y 7.5, 2.5, −2.5, −7.5. Pip 0 is topmost and lights first. At x −78
            // they clear the track's left edge at −67.
            var pip = Rect(bars, "Pip" + i, new Vector2(-78, 7.5f - i * 5), new Vector2(6, 3.5f),
                new Color(1f, 1f, 1f, 0.2f));
            _pips[i] = pip.GetComponent<Image>();
        }
        // Starts hidden; Tick shows it.
        _root.SetActive(false);
    }

    // A dark track with a coloured fill anchored to its left.
    private static RectTransform Bar(RectTransform parent, float y, float h, out Image fill)
    {
        var row = new GameObject("Row", typeof(RectTransform)).GetComponent<RectTransform>();
        row.SetParent(parent, false);
        row.anchorMin = row.anchorMax = new Vector2(0.5f, 0.5f);
        row.anchoredPosition = new Vector2(0, y);
        row.sizeDelta = new Vector2(W + 2, h + 2);
        Rect(row, "Back", Vector2.zero, new Vector2(W + 2, h + 2), new Color(0, 0, 0, 0.55f));
        // The track is W + 2 wide, leaving a 1-unit border around the fill.
        var f = Rect(row, "Fill", new Vector2(-W / 2, 0), new Vector2(0, h), Color.white);
        // A left pivot fixes the fill's left edge at −W/2, so setting its width grows it
        // rightward.
        f.pivot = new Vector2(0, 0.5f);
        fill = f.GetComponent<Image>();
        return f;
    }

    private static RectTransform Rect(RectTransform parent, string name, Vector2 pos, Vector2 size, Color c)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        var img = go.GetComponent<Image>();
        img.color = c;
        // Keeps the meter from catching clicks meant for other UI.
        img.raycastTarget = false;
        return rt;
    }
}
