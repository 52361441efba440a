/*
 * Creates the client-side look of an echo wave and drives it each frame. The head moves along the
 * direction at the given speed, leaving a ring every spacing step, until it reaches _len, which
 * StopAt may shorten. End then swaps the head for a large camera-facing ring, the beam fades, and
 * the object destroys itself once its rings are gone; Create also sets a backstop timer. Materials
 * are taken from two bundle prefabs and cached in statics shared by every wave. Without a ring
 * material, rings are drawn as LineRenderer circles instead of quads, and the brightness setting
 * scales every alpha.
 */
using System.Collections.Generic;
using TelneNia.Fx;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Mistlands;

// The visible part of an echo wave: a glowing head, a beam behind it, and rings left along the way
// that spread and fade, plus a larger ring where the wave ends.
internal class EchoWaveLook : MonoBehaviour
{
    private static readonly Color Echo = new Color(0.55f, 0.85f, 1f);
    private static readonly Color EchoCore = new Color(0.85f, 0.97f, 1f);
    /// <summary>
    /// These statics are filled by LoadMats and reused by all waves.
    /// </summary>
    private static Material _ringMat, _glowMat, _lineMat;
    private static Mesh _quad;
    private static bool _matsLooked;
    private Vector3 _origin, _dir;
    /// <summary>
    /// _nextRing is the beam distance at which the next trail ring is dropped.
    /// </summary>
    private float _len, _speed, _width, _ping, _dist, _age, _nextRing;
    private float _endedAt = -1f;
    private float _bright = 1f;
    private Transform _head, _headRing, _headGlow;
    private LineRenderer _line;
    private readonly List<Ring> _rings = new List<Ring>();

    private class Ring
    {
        public Transform T;
        public Renderer R;
        public LineRenderer L;
        public float Age, Life, From, To, Alpha;
        public bool Face;
    }

    public static EchoWaveLook Create(Vector3 origin, Vector3 dir, float len, float speed, float width, float ping)
    {
        var go = new GameObject("EchoWaveLook") { transform = { position = origin } };
        var w = go.AddComponent<EchoWaveLook>();
        w._origin = origin;
        // A zero direction falls back to world forward.
        w._dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        w._len = Mathf.Max(0.3f, len);
        w._speed = Mathf.Max(1f, speed);
        w._width = Mathf.Max(0.1f, width);
        w._ping = ping;
        w._bright = MistlandsConfig.EchoBrightness != null ? MistlandsConfig.EchoBrightness.Value : 1f;
        w.Build();
        // Backstop lifetime of travel time plus 4 s: length 20 at speed 28 lasts about 0.71 + 4 =
        // 4.71 s.
        Destroy(go, w._len / w._speed + 4f);
        return w;
    }

    public void StopAt(float d)
    {
        // Only ever shortens the wave: with _len 20, StopAt(5) gives 5, StopAt(0.1) gives 0.3, and
        // StopAt(30) is ignored. If the head has already passed the new length, Update clamps it
        // back.
        if (d < _len) _len = Mathf.Max(0.3f, d);
    }

    private static void LoadMats()
    {
        // The search is repeated until at least one of the ring or glow materials has been found,
        // so a later call can still pick them up.
        if (_matsLooked && (_ringMat != null || _glowMat != null)) return;
        _matsLooked = true;
        var ph = Bundles.Get<GameObject>("vfx_echopulse_hit");
        if (ph != null)
            foreach (ParticleSystemRenderer r in ph.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r.sharedMaterial == null) continue;
                // Materials are chosen by renderer name: "ping" supplies the ring and "core" the
                // glow.
                if (r.name == "ping") _ringMat = r.sharedMaterial;
                else if (r.name == "core") _glowMat = r.sharedMaterial;
            }
        var wv = Bundles.Get<GameObject>("vfx_echopulse_wave");
        if (wv != null)
            foreach (ParticleSystemRenderer r in wv.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (r.name == "mist_streaks" && r.sharedMaterial != null) _lineMat = r.sharedMaterial;
        // The beam material falls back to the glow material, then to a white ghost material.
        if (_lineMat == null) _lineMat = _glowMat;
        if (_lineMat == null) _lineMat = Bundles.GhostMaterial(null, Color.white);
    }

    private static Mesh Quad()
    {
        if (_quad != null) return _quad;
        _quad = new Mesh { name = "EchoQuad" };
        _quad.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
            new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0)
        };
        _quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        _quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        // Each triangle is listed in both windings so the quad can be seen from either side.
        _quad.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
        _quad.RecalculateBounds();
        return _quad;
    }

    private void Build()
    {
        LoadMats();
        _head = new GameObject("head").transform;
        _head.SetParent(transform, false);
        // Head parts are made only when their material was found, while the light is always added.
        if (_glowMat != null) _headGlow = QuadObj("glow", _head, _glowMat, EchoCore, 0.55f, _width * 1.4f).transform;
        if (_ringMat != null) _headRing = QuadObj("ring", _head, _ringMat, Echo, 0.75f, _width * 1.6f).transform;
        Placeholder.AddLight(_head, Echo, 5f, 0.9f * _bright);
        // The beam is drawn when the setting is missing or true.
        if (MistlandsConfig.EchoBeam == null || MistlandsConfig.EchoBeam.Value)
        {
            _line = Line(gameObject, _lineMat, _width * 0.3f);
            _line.positionCount = 2;
            SetLineAlpha(_line, 0.5f);
        }
    }

    private GameObject QuadObj(string name, Transform parent, Material m, Color c, float alpha, float size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localScale = Vector3.one * size;
        go.AddComponent<MeshFilter>().sharedMesh = Quad();
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = m;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        SetAlpha(r, c, alpha);
        return go;
    }

    private void SetAlpha(Renderer r, Color c, float alpha)
    {
        // A property block sets the colour per renderer without changing the shared material; both
        // _Color and _TintColor are set to cover shaders that read either name.
        var b = new MaterialPropertyBlock();
        r.GetPropertyBlock(b);
        Color col = c;
        // Brightness scales the alpha, then clamps it: 0.75 × 2 gives 1.
        col.a = Mathf.Clamp01(alpha * _bright);
        b.SetColor("_Color", col);
        b.SetColor("_TintColor", col);
        r.SetPropertyBlock(b);
    }

    private static LineRenderer Line(GameObject go, Material m, float width)
    {
        var l = go.AddComponent<LineRenderer>();
        l.sharedMaterial = m;
        l.useWorldSpace = true;
        l.widthMultiplier = width;
        l.numCapVertices = 2;
        l.textureMode = LineTextureMode.Stretch;
        l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        l.receiveShadows = false;
        return l;
    }

    private void SetLineAlpha(LineRenderer l, float a)
    {
        float x = Mathf.Clamp01(a * _bright);
        // The beam is faint (35%) at the origin end and full strength at the tip.
        l.startColor = new Color(Echo.r, Echo.g, Echo.b, x * 0.35f);
        l.endColor = new Color(EchoCore.r, EchoCore.g, EchoCore.b, x);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        _age += dt;
        // The game camera is preferred over Camera.main; with neither, nothing is turned to face
        // the viewer.
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : (Camera.main != null ? Camera.main.transform : null);
        if (_endedAt < 0f)
        {
            _dist = Mathf.Min(_len, _dist + _speed * dt);
            // A loop rather than an if, so a long frame drops every ring it passed. The first ring
            // is at distance 0, and the spacing is never below 0.5.
            while (_nextRing <= _dist)
            {
                AddRing(_origin + _dir * _nextRing, false, _width * 1.1f, _width * 2.4f, 0.7f, 0.65f);
                _nextRing += Mathf.Max(0.5f, MistlandsConfig.EchoRingSpacing != null ? MistlandsConfig.EchoRingSpacing.Value : 1.6f);
            }
            if (_dist >= _len - 0.001f) End();
        }
        if (_dist > _len) _dist = _len;
        Vector3 tip = _origin + _dir * _dist;
        if (_head != null)
        {
            _head.position = tip;
            _head.rotation = Quaternion.LookRotation(_dir);
            // Scales the head ring by ±15% at 25 radians per second, about 4 pulses a second.
            float pulse = 1f + 0.15f * Mathf.Sin(_age * 25f);
            if (_headRing != null) _headRing.localScale = Vector3.one * _width * 1.6f * pulse;
            if (_headGlow != null && eye != null) _headGlow.rotation = Quaternion.LookRotation(_headGlow.position - eye.position);
        }
        if (_line != null)
        {
            // The beam starts 0.2 from the origin, or at the tip while the wave is shorter than
            // that.
            _line.SetPosition(0, _origin + _dir * Mathf.Min(0.2f, _dist));
            _line.SetPosition(1, tip);
            // After End, the beam fades to nothing over 0.9 s.
            if (_endedAt >= 0f) SetLineAlpha(_line, 0.5f * Mathf.Clamp01(1f - (_age - _endedAt) / 0.9f));
        }
        // Iterates backwards so RemoveAt does not skip the next ring.
        for (int i = _rings.Count - 1; i >= 0; i--)
        {
            Ring ring = _rings[i];
            ring.Age += dt;
            float p = Mathf.Clamp01(ring.Age / ring.Life);
            if (p >= 1f)
            {
                Destroy(ring.T.gameObject);
                _rings.RemoveAt(i);
                continue;
            }
            // Size eases out while alpha falls linearly: at p = 0.5 a ring is 75% of the way from
            // From to To, at half its starting alpha.
            float s = Mathf.Lerp(ring.From, ring.To, 1f - (1f - p) * (1f - p));
            float a = ring.Alpha * (1f - p);
            if (ring.Face && eye != null) ring.T.rotation = Quaternion.LookRotation(ring.T.position - eye.position);
            if (ring.R != null)
            {
                ring.T.localScale = Vector3.one * s;
                SetAlpha(ring.R, Echo, a);
            }
            else if (ring.L != null)
            {
                // The radius is half the size, matching the half-width of the unit quad used by
                // mesh rings.
                Circle(ring.L, ring.T, s * 0.5f);
                SetLineAlpha(ring.L, a);
            }
        }
        // The object is removed only once a second has passed since End and every ring has
        // expired.
        if (_endedAt >= 0f && _age > _endedAt + 1f && _rings.Count == 0) Destroy(gameObject);
    }

    private void End()
    {
        _endedAt = _age;
        if (_head != null) { Destroy(_head.gameObject); _head = null; }
        Vector3 tip = _origin + _dir * _len;
        // The end ring grows to twice the ping, so its radius matches the ping; with no ping it
        // grows to three widths.
        float big = _ping > 0f ? _ping * 2f : _width * 3f;
        AddRing(tip, true, _width, big, 0.6f, 0.8f);
    }

    private void AddRing(Vector3 at, bool face, float from, float to, float life, float alpha)
    {
        var go = new GameObject("ring");
        go.transform.SetParent(transform, false);
        go.transform.position = at;
        go.transform.rotation = Quaternion.LookRotation(_dir);
        var ring = new Ring { T = go.transform, Life = life, From = from, To = to, Alpha = alpha, Face = face };
        if (_ringMat != null)
        {
            go.transform.localScale = Vector3.one * from;
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _ringMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            SetAlpha(r, Echo, alpha);
            ring.R = r;
        }
        else
        {
            ring.L = Line(go, _lineMat, 0.06f);
            ring.L.loop = true;
            Circle(ring.L, go.transform, from * 0.5f);
            SetLineAlpha(ring.L, alpha);
        }
        _rings.Add(ring);
    }

    private static void Circle(LineRenderer l, Transform t, float radius)
    {
        // The 24 points lie in the transform's right/up plane in world space and are recomputed
        // every frame, since the ring grows.
        l.positionCount = 24;
        for (int i = 0; i < 24; i++)
        {
            float th = i * Mathf.PI * 2f / 24f;
            l.SetPosition(i, t.position + t.right * (Mathf.Cos(th) * radius) + t.up * (Mathf.Sin(th) * radius));
        }
    }
}
