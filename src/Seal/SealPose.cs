/*
 * Crossfades between clips using a stack of layers, each holding a clip, a time, a weight and a
 * rate; the top layer is the one last asked to play. Play pushes a clip onto the top or moves it
 * there. Update grows the top layer's weight over the fade time, shares the remaining weight among
 * the layers beneath, advances and wraps every layer's time, and blends their sampled poses into
 * the bone transforms. The bone array must follow the model's bone order and match each clip's
 * per-frame bone count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BonkBook.Seal;

/// <summary>
/// Plays the seal's baked clips onto its bone transforms, writing each bone's local position,
/// rotation and scale.
///
/// <para>Clips crossfade: Play() puts the clip on top of the layer stack, and the layers beneath
/// fade out as it fades in.</para>
/// </summary>
internal sealed class SealPose
{
    private readonly SealModel _model;
    private readonly Transform[] _bones;
    /// <summary>
    /// _accum holds the blended pose and receives the first layer's sample directly; _tmp is
    /// scratch space for each later layer.
    /// </summary>
    private readonly SealModel.Trs[] _accum;
    private readonly SealModel.Trs[] _tmp;
    private readonly List<Layer> _layers = [];
    private float _fade = 0.2f;

    public SealPose(SealModel model, Transform[] bones)
    {
        _model = model;
        _bones = bones;
        _accum = new SealModel.Trs[bones.Length];
        _tmp = new SealModel.Trs[bones.Length];
    }

    /// <summary>The active clips' sink values at their current times, blended by layer weight.</summary>
    public float Sink { get; private set; }

    public SealModel.Clip? Current => _layers.Count > 0 ? _layers[^1].Clip : null;

    public void Play(SealModel.Clip clip, float fade, bool restart = false)
    {
        var onTop = _layers.Count > 0 ? _layers[^1] : null;
        // Asking for the clip already on top does nothing unless restart is set, so calling this
        // every frame does not reset the fade.
        if (onTop != null && onTop.Clip == clip && !restart)
            return;

        // The fade is clamped so that Update never divides by zero or by a near-zero fade time.
        _fade = Mathf.Max(0.01f, fade);

        // A clip already in the stack keeps its position and resumes; a new one starts from zero.
        Layer? reuse = null;
        for (var i = 0; i < _layers.Count; i++)
        {
            if (_layers[i].Clip != clip)
                continue;
            reuse = _layers[i];
            _layers.RemoveAt(i);
            break;
        }
        // The very first layer starts at full weight so the model is posed at once; any later new
        // layer starts at zero and fades in, while a moved layer keeps its current weight.
        reuse ??= new Layer { Clip = clip, Weight = _layers.Count == 0 ? 1f : 0f };
        if (restart)
            reuse.Time = 0f;
        _layers.Add(reuse);
    }

    /// <summary>Playback speed of the top layer only.</summary>
    public float Rate
    {
        set
        {
            if (_layers.Count > 0)
                _layers[^1].Rate = value;
        }
    }

    public void Update(float dt)
    {
        if (_layers.Count == 0)
            return;

        var top = _layers[^1];
        // For example, a fade of 0.2 and a dt of 0.05 give a step of 0.25, so the top reaches full
        // weight in four updates.
        var step = dt / _fade;
        top.Weight = Mathf.Min(1f, top.Weight + step);

        // Everything under the top is scaled to whatever weight remains.
        var rest = 1f - top.Weight;
        var under = 0f;
        for (var i = 0; i < _layers.Count - 1; i++)
            under += _layers[i].Weight;
        for (var i = _layers.Count - 2; i >= 0; i--)
        {
            var l = _layers[i];
            // Lower layers keep their ratios to one another; with the top at 0.25, lower layers at
            // 0.6 and 0.2 become 0.5625 and 0.1875. Removal walks backward so that dropping a
            // layer does not skip an index.
            l.Weight = under > 0f ? l.Weight / under * rest : 0f;
            if (l.Weight < 0.001f)
                _layers.RemoveAt(i);
        }

        for (var i = 0; i < _layers.Count; i++)
        {
            var l = _layers[i];
            // Fading layers keep advancing at their own rate, and each time is wrapped into its
            // clip's length.
            l.Time += dt * l.Rate;
            var len = l.Clip.Length;
            if (len > 0f)
                l.Time = Mathf.Repeat(l.Time, len);
        }

        // Blend from the bottom up: the bottom layer is taken whole and each one above is
        // nudged in by weight/(sum).
        var sum = 0f;
        var sink = 0f;
        for (var i = 0; i < _layers.Count; i++)
        {
            var l = _layers[i];
            if (l.Weight <= 0f)
                continue;
            Sample(l.Clip, l.Time, sum == 0f ? _accum : _tmp);
            sink += l.Weight * SampleSink(l.Clip, l.Time);
            if (sum > 0f)
            {
                // Successive lerps with k = weight / (running sum + weight) produce a weighted
                // average; a bottom layer at 0.75 and a top at 0.25 give k = 0.25, for a 75/25
                // mix.
                var k = l.Weight / (sum + l.Weight);
                for (var b = 0; b < _accum.Length; b++)
                    _accum[b] = SealModel.Trs.Lerp(_accum[b], _tmp[b], k);
            }
            sum += l.Weight;
        }

        // Dividing by the summed weights normalises the sink even when the weights do not total
        // exactly one.
        Sink = sum > 0f ? sink / sum : 0f;

        for (var b = 0; b < _bones.Length; b++)
        {
            var t = _bones[b];
            t.localPosition = _accum[b].T;
            t.localRotation = _accum[b].R;
            t.localScale = _accum[b].S;
        }
    }

    private static float SampleSink(SealModel.Clip clip, float time)
    {
        if (clip.Sink.Length == 0)
            return 0f;
        var x = time * clip.Fps;
        // The double modulo keeps the frame index in range for negative times.
        var f0 = (Mathf.FloorToInt(x) % clip.Frames + clip.Frames) % clip.Frames;
        // The last frame blends into frame 0, treating the clip as a loop; with 4 frames and x =
        // 3.5, frames 3 and 0 are mixed half and half.
        var f1 = (f0 + 1) % clip.Frames;
        return Mathf.Lerp(clip.Sink[f0], clip.Sink[f1], x - Mathf.Floor(x));
    }

    private void Sample(SealModel.Clip clip, float time, SealModel.Trs[] into)
    {
        var n = _bones.Length;
        // For example, at 10 fps a time of 0.25 gives x = 2.5, so frames 2 and 3 are mixed evenly.
        var x = time * clip.Fps;
        var f0 = Mathf.FloorToInt(x) % clip.Frames;
        if (f0 < 0)
            f0 += clip.Frames;
        var f1 = (f0 + 1) % clip.Frames;
        var u = x - Mathf.Floor(x);
        for (var b = 0; b < n; b++)
            into[b] = SealModel.Trs.Lerp(clip.Poses[f0 * n + b], clip.Poses[f1 * n + b], u);
    }

    private sealed class Layer
    {
        public SealModel.Clip Clip = null!;
        public float Time;
        public float Weight;
        /// <summary>
        /// Rate multiplies dt in Update, and it is set only through the Rate property while this
        /// layer is on top.
        /// </summary>
        public float Rate = 1f;
    }
}
