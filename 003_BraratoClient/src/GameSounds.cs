using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Brarato.Client;

/// <summary>
/// Every effect the game plays – the impact of a blow, the fall of a tree, a stride through
/// the woods – written as sound rather than taken from an asset library. Each clip is
/// synthesised at startup from noise, sines and simple filters, rendered as 22.05 kHz mono
/// and handed over as 16-bit PCM.
/// </summary>
public static class GameSounds {
    /// <summary>Sample rate of every effect.</summary>
    private const int Rate = 22050;

    /// <summary>All effects keyed by the game's own sound names.</summary>
    public static Dictionary<string, AudioStreamWav> Build() => new() {
        ["hit_soft"] = Make(0.2, HitSoft),
        ["hit_hard"] = Make(0.3, HitHard),
        ["break"] = Make(0.5, Break),
        ["swing"] = Make(0.3, Swing),
        ["strike_flesh"] = Make(0.25, StrikeFlesh),
        ["strike_armor"] = Make(0.6, StrikeArmor),
        ["step"] = Make(0.09, Step),
        ["tree_fall"] = Make(3.8, TreeFall),
        ["creak"] = Make(1.6, Creak),
        ["collapse"] = Make(2.6, Collapse),
        ["slide"] = Make(1.1, Slide),
        ["hiss"] = Make(1.8, Hiss),
        ["blast"] = Make(2.6, Blast),
        ["prey_call"] = Make(0.5, PreyCall),
        ["predator_call"] = Make(1.1, PredatorCall),
        ["gloamer_click"] = Make(0.7, GloamerClick),
        ["creature_hurt"] = Make(0.35, CreatureHurt),
        ["squeal"] = Make(0.9, Squeal),
        ["strain"] = Make(1.3, Strain),
        ["paddles"] = Make(1.3, Paddles),
        ["snap"] = Make(0.7, Snap),
        ["clunk"] = Make(0.35, Clunk),
        ["gate"] = Make(0.6, Gate),
        ["leaf_slide"] = Make(0.75, LeafSlide),
        ["clatter"] = Make(1.4, Clatter),
        ["ward_chime"] = Make(2.2, WardChime),
        ["wind"] = Loop(6.0, Wind),
        ["night"] = Loop(8.0, Night),
        ["cave"] = Loop(8.0, Cave),
        ["ward"] = Loop(8.0, Ward),
    };

    /// <summary>Render <paramref name="seconds"/> of a one-shot.</summary>
    private static AudioStreamWav Make(double seconds, Action<float[], Random> write) {
        // The length is truncated: 0.09 s gives 1984 samples.
        var samples = new float[(int)(seconds * Rate)];
        write(samples, new Random(samples.Length));
        return ToStream(samples, loop: false);
    }

    /// <summary>
    /// A loop rendered half a second past its length, with that overhang folded onto its
    /// beginning by a linear crossfade, so the seam where playback wraps around doesn't click.
    /// </summary>
    private static AudioStreamWav Loop(double seconds, Action<float[], Random> write) {
        int body = (int)(seconds * Rate), xfade = Rate / 2;
        var raw = new float[body + xfade];
        // Seeding from the length makes every render repeat from run to run. Equal lengths share a
        // sequence: collapse and blast at 2.6 s both seed with 57330.
        write(raw, new Random(body));
        var loop = new float[body];
        // At i = 0 the output is raw[body], the sample that follows raw[body - 1] in the render,
        // so the wrap from the last sample back to the first is continuous. For the 6 s wind, body
        // is 132300 and the overhang is 11025 samples. At i = 5512 each side weighs about 0.5.
        for (int i = 0; i < body; i++)
            loop[i] = i < xfade ? raw[i] * i / xfade + raw[body + i] * (1f - (float)i / xfade) : raw[i];
        return ToStream(loop, loop: true);
    }

    /// <summary>Normalise to 0.9 and convert to 16-bit PCM, WAV byte order.</summary>
    private static AudioStreamWav ToStream(float[] samples, bool loop) {
        // Each clip is scaled so its peak lands at 0.9 of full scale, about 29490. The gains
        // inside the effects therefore set only the balance within a clip, not its loudness
        // against other clips. The 1e-4 floor keeps a silent clip from dividing by zero. Max
        // throws on an empty array, but every clip here has a nonzero length.
        float peak = Math.Max(1e-4f, samples.Max(Math.Abs));
        var data = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++) {
            // After scaling no sample exceeds 0.9 of full scale; the clamp only bounds the
            // conversion.
            short s = (short)Math.Clamp(samples[i] / peak * 0.9f * short.MaxValue,
                short.MinValue, short.MaxValue);
            // The low byte is written first, as 16-bit WAV data expects. For example, -2 is 0xFFFE
            // and is written FE then FF.
            data[i * 2] = (byte)s;
            data[i * 2 + 1] = (byte)(s >> 8);
        }
        var stream = new AudioStreamWav {
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = Rate,
            Stereo = false,
            Data = data,
        };
        if (loop) {
            stream.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            stream.LoopBegin = 0;
            // LoopEnd counts frames, and a mono frame is one sample, so the whole buffer loops.
            stream.LoopEnd = samples.Length;
        }
        return stream;
    }

    // --- primitives --------------------------------------------------------------------

    /// <summary>Seconds at sample index <paramref name="i"/>.</summary>
    private static float Time(int i) => i / (float)Rate;

    /// <summary>
    /// This is a time constant: after `seconds` the level is 1/e, about 0.37, and after three times
    /// that about 0.05.
    /// </summary>
    private static float Decay(float t, float seconds) => MathF.Exp(-t / seconds);

    /// <summary>A linear onset ramp reaching full level after <paramref name="seconds"/>.</summary>
    private static float Attack(float t, float seconds) => Math.Min(1f, t / seconds);

    /// <summary>One sample of a sine; frequencies throughout are in Hz.</summary>
    private static float Sine(float t, float hz) => MathF.Sin(2f * MathF.PI * hz * t);

    /// <summary>White noise in -1..1, the raw material of impacts, breath and wood.</summary>
    private static float Noise(Random random) => (float)random.NextDouble() * 2f - 1f;

    /// <summary>
    /// A streaming oscillator for sounds whose pitch moves too much for a function of time alone
    /// (a glide or a held note under vibrato).
    /// </summary>
    private sealed class Tone {
        private float _phase;

        /// <summary>
        /// The phase accumulates, so a pitch that changes every sample moves without a phase jump.
        /// Sine(t, hz) with a moving hz would jump. The first sample is 0.
        /// </summary>
        public float Next(float hz) {
            float s = MathF.Sin(_phase);
            // Wrapping to one turn keeps the phase small, so float precision holds over long
            // clips.
            _phase = (_phase + 2f * MathF.PI * hz / Rate) % (2f * MathF.PI);
            return s;
        }
    }

    /// <summary>One-pole low-pass, stepped a sample at a time (noise shaped without spectral synthesis).</summary>
    private sealed class LowPass {
        private readonly float _a;
        private float _y;

        /// <summary>
        /// At a 500 Hz cutoff, 2π·500/22050 ≈ 0.142, so a ≈ 0.133. The state starts at 0, and each
        /// instance carries one signal's history.
        /// </summary>
        public LowPass(float hz) => _a = 1f - MathF.Exp(-2f * MathF.PI * hz / Rate);

        /// <summary>
        /// Each call moves the output a fraction a of the way toward the input. The cutoff holds
        /// only at one call per sample.
        /// </summary>
        public float Next(float x) => _y += _a * (x - _y);
    }

    // --- impacts, steps, the felling of a tree -----------------------------------------

    /// <summary>A soft knock — low-passed noise into a low sine.</summary>
    private static void HitSoft(float[] s, Random r) {
        var lp = new LowPass(500);
        var tone = new Tone();
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            float noise = lp.Next(Noise(r)) * 2.5f * Decay(t, 0.05f) * Attack(t, 0.003f);
            // The pitch glides down 80 Hz a second, from 85 Hz to 69 Hz by the clip's end at 0.2
            // s.
            s[i] = noise + tone.Next(85 - t * 80) * 0.6f * Decay(t, 0.06f);
        }
    }

    /// <summary>
    /// A hard knock: a click of band-passed noise (5 kHz low-pass minus 1.4 kHz low-pass)
    /// over an inharmonic metallic cluster (1830, 2710, 3960 Hz).
    /// </summary>
    private static void HitHard(float[] s, Random r) {
        var lp = new LowPass(5000);
        var bass = new LowPass(1400);
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            float noise = Noise(r);
            float click = lp.Next(noise) - bass.Next(noise), // high-passed: -lp(1400)
                  metal = (Sine(t, 1830) + 0.6f * Sine(t, 2710) + 0.4f * Sine(t, 3960))
                          * Decay(t, 0.09f);
            s[i] = click * 1.4f * Decay(t, 0.02f) + metal * 0.35f;
        }
    }

    /// <summary>A break: several micro-bumps then a long low noise.</summary>
    private static void Break(float[] s, Random r) {
        var lp = new LowPass(700);
        // Nine micro-crack onsets within the first 0.35 s.
        double[] bumps = Enumerable.Range(0, 9).Select(_ => r.NextDouble() * 0.35).ToArray();
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            // Overlapping cracks can sum above 1; the normalising in ToStream absorbs this.
            float crack = bumps.Sum(b => t > b ? Decay((float)(t - b), 0.03f) : 0f);
            s[i] = lp.Next(Noise(r)) * (crack + 0.4f * Decay(t, 0.15f));
        }
    }

    /// <summary>A swing: a noise band swelling and fading.</summary>
    private static void Swing(float[] s, Random r) {
        var upper = new LowPass(1200);
        var lower = new LowPass(300);
        for (int i = 0; i < s.Length; i++) {
            float phase = Time(i) / 0.3f; // seconds over the note's length (0.3 s)
            float noise = Noise(r);
            // The difference of two low-passes fed the same sample leaves the 300–1200 Hz band.
            // The squared sine arc is zero at both ends and peaks at 0.15 s; Min holds it at zero
            // past 0.3 s.
            s[i] = (upper.Next(noise) - lower.Next(noise))
                   * MathF.Sin(MathF.PI * Math.Min(1f, phase)) * MathF.Sin(MathF.PI * Math.Min(1f, phase));
        }
    }

    /// <summary>A blow landing on flesh: a low thud plus a wet slap of low-passed noise.</summary>
    private static void StrikeFlesh(float[] s, Random r) {
        var wet = new LowPass(350);
        var t210 = new Tone();
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            // The thud glides from 70 Hz to 55 Hz over the 0.25 s clip.
            s[i] = t210.Next(70 - t * 60) * Decay(t, 0.07f)
                   + wet.Next(Noise(r)) * 2f * Decay(t, 0.04f);
        }
    }

    /// <summary>A blow landing on a creature's plate: the click and a struck metal tone.</summary>
    private static void StrikeArmor(float[] s, Random r) {
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            // Partials decay on their own envelopes (0.25, 0.18, 0.12, 0.08 s).
            float metal = Sine(t, 523) * Decay(t, 0.25f)
                          + 0.7f * Sine(t, 1341) * Decay(t, 0.18f)
                          + 0.5f * Sine(t, 2213) * Decay(t, 0.12f)
                          + 0.3f * Sine(t, 3170) * Decay(t, 0.08f);
            float click = Noise(r) * Decay(t, 0.008f);
            s[i] = metal + click;
        }
    }

    /// <summary>A quiet step: low-passed noise with a soft onset.</summary>
    private static void Step(float[] s, Random r) {
        var lp = new LowPass(650);
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            s[i] = lp.Next(Noise(r)) * Decay(t, 0.025f) * Attack(t, 0.004f);
        }
    }

    /// <summary>The defining sound of Brarato: a tree coming down. Chopping, groaning, straining
    /// wood, the impact and scattering debris.</summary>
    private static void TreeFall(float[] s, Random r) {
        var trunkHi = new LowPass(3200);
        var trunkMid = new LowPass(2600);
        var trunkLo = new LowPass(450);
        var crackBand = new LowPass(1500);
        var bounce = new LowPass(140);
        var fundamental = new Tone();
        var strain = new Tone();
        var impactTone = new Tone();
        // Debris drops land between 1.9 and 2.7 s, after the impact at 1.9 s, and each sounds for
        // 80 ms.
        float[] debris = Enumerable.Range(0, 20).Select(_ => 1.9f + (float)(r.NextDouble() * 0.8)).ToArray();
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            float noise = Noise(r);
            // 1 — trunk: two bursts of low-passed noise, over the first 0.3 s and from 0.6 to 0.9 s.
            float trunk = t < 0.3f ? trunkHi.Next(noise) * 1.5f * Decay(t, 0.045f)
                          : t > 0.6f && t < 0.9f ? trunkHi.Next(noise) * 0.8f * Decay(t - 0.6f, 0.05f)
                                                 : 0f;
            // 2 — groaning: a square-ish tone rising from 68 Hz with a slow waver, plus a sine an octave
            //     below, fading in over 0.5 s from 0.1 s until the impact.
            float fall = t > 0.1f && t < 1.9f
                ? (MathF.Sign(fundamental.Next(68 + 30 * t + 8 * MathF.Sin(t * 11))) * 0.1f
                   + strain.Next((68 + 30 * t + 8 * MathF.Sin(t * 11)) * 0.5f) * 0.22f) * Attack(t - 0.1f, 0.5f)
                : 0f;
            // 3 — strain: a band of noise (2.6 kHz low-pass minus 450 Hz low-pass) swelling as the cube of time.
            float bend = t < 1.9f
                ? (trunkMid.Next(noise) - trunkLo.Next(noise)) * MathF.Pow(t / 1.9f, 3) * 1.1f
                : 0f;
            // 4 — impact at 1.9 s: a sine falling from 46 Hz by 18 Hz per second, low-passed noise at
            //     1.5 kHz and a deep 140 Hz rumble, each on its own decay.
            float impact = t - 1.9f;
            // The impact tone ends near 12 Hz at 3.8 s. Both impact filters are stepped only after
            // 1.9 s.
            float thud = impact > 0
                ? impactTone.Next(46 - impact * 18) * 1.8f * Decay(impact, 0.28f)
                  + crackBand.Next(noise) * 2.6f * Decay(impact, 0.32f)
                  + bounce.Next(noise) * 6f * Decay(impact, 0.9f)
                : 0f;
            float clatter = 0;
            foreach (float drop in debris)
                if (t > drop && t < drop + 0.08f) clatter += noise * Decay(t - drop, 0.012f) * 0.7f;
            // The groan and strain layers end at 1.9 s, exactly where the impact begins.
            s[i] = trunk + fall + bend + thud + clatter;
        }
    }

    /// <summary>Wood creak: a wavering 55 Hz tone, a second one near a fifth above, and low-passed noise.</summary>
    private static void Creak(float[] s, Random r) {
        var body = new LowPass(120);
        var tone = new Tone();
        var tone2 = new Tone();
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            float sines = (tone.Next(55 + 6 * MathF.Sin(t * 5)) + 0.6f * tone2.Next(83 + 4 * MathF.Sin(t * 7))) * 0.5f;
            // A sine arc over the whole 1.6 s, silent at both ends.
            float env = MathF.Sin(MathF.PI * Math.Min(1f, t / 1.6f));
            s[i] = (sines + body.Next(Noise(r)) * 4f) * env;
        }
    }

    /// <summary>
    /// A squeal: a 1150 Hz voice wavering by 90 and 40 Hz, with a partial just above the octave,
    /// fluttering in level, over a high-passed hiss, cut off after 0.7 s.
    /// </summary>
    private static void Squeal(float[] s, Random r) {
        var out_ = new LowPass(3000);
        var tone = new Tone();
        var fifth = new Tone();
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            float f = 1150 + 90 * MathF.Sin(t * 23) + 40 * MathF.Sin(t * 61);
            float flutter = 0.6f + 0.4f * MathF.Abs(MathF.Sin(t * 17));
            // 2.02 puts the upper partial about 23 Hz above the exact octave.
            float voice = (tone.Next(f) + 0.35f * fifth.Next(f * 2.02f)) * flutter;
            float noise = Noise(r);
            // Noise minus its 3 kHz low-pass leaves the part above 3 kHz.
            float hiss = (noise - out_.Next(noise)) * 0.25f;
            // After 0.7 s the level falls with a 70 ms time constant, to about 0.06 by the end at
            // 0.9 s.
            float env = Attack(t, 0.05f)
                        * (t < 0.7f ? 1f : Decay(t - 0.7f, 0.07f));
            s[i] = (voice + hiss) * env;
        }
    }

    /// <summary>A straining effort: a 70 Hz tone wavering slowly and climbing over the note,
    /// seven breath pulses on a low-passed noise layer, all under a sine-arc envelope.</summary>
    private static void Strain(float[] s, Random r) {
        var tone = new Tone();
        var body = new LowPass(500);
        // Onsets are 80 ms apart, each delayed by up to 50 ms, from 0.1 s to about 0.63 s.
        double[] breaths = Enumerable.Range(0, 7).Select(i => 0.08 * i + r.NextDouble() * 0.05 + 0.1).ToArray();
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            // The pitch climbs 20 Hz a second, from a 70 Hz centre at the start to about 96 Hz at
            // 1.3 s, with a ±12 Hz waver.
            float sine = tone.Next(70 + 12 * MathF.Sin(t * 3) + 20 * t) * 0.6f;
            float chop = breaths.Sum(st => t > st ? Decay((float)(t - st), 0.015f) : 0f);
            float env = MathF.Sin(MathF.PI * Math.Min(1f, t / 1.3f));
            s[i] = (sine + body.Next(Noise(r)) * 3f * (0.3f + chop)) * env;
        }
    }

    /// <summary>
    /// Paddles in water: two splash pops a beat apart — a 55 Hz thump and a burst of bright
    /// noise each — over a settling band of noise.
    /// </summary>
    private static void Paddles(float[] s, Random r) {
        var click = new LowPass(1400);
        var body = new LowPass(700);
        var floor = new LowPass(160);
        // The second pop lands between 0.55 and 0.63 s.
        float[] explodeAt = { 0.05f, 0.55f + (float)(r.NextDouble() * 0.08) }; // two splash pops a beat apart
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i), noise = Noise(r);
            float covered = 0, high = 0;
            foreach (float drop in explodeAt) {
                if (t < drop) continue;
                float since = t - drop;
                covered += Sine(since, 55) * Decay(since, 0.07f) * Attack(since, 0.004f);
                high += Decay(since, 0.09f) * Attack(since, 0.006f);
            }
            float settle = (body.Next(noise) - floor.Next(noise)) * 1.4f * MathF.Sin(MathF.PI * Math.Min(1f, t / 1.3f));
            s[i] = covered * 0.8f + click.Next(noise) * 2.2f * high + settle;
        }
    }

    /// <summary>A switch or latch: a high-frequency tick then a low thud underneath.</summary>
    private static void Snap(float[] s, Random r) {
        var tick = new LowPass(7000);
        var hammer = new LowPass(2600);
        var latchFloor = new LowPass(500);
        var thump = new LowPass(1000);
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            float noise = Noise(r);
            float snap = tick.Next(noise) * 4f * Attack(t, 0.001f) * Decay(t, 0.01f);
            // The 28 Hz term swings the level between 0.2 and 2.2.
            float locking = (hammer.Next(noise) - latchFloor.Next(noise)) * 1.8f
                            * Attack(t, 0.02f) * Decay(t, 0.1f) * (1.2f + MathF.Sin(2 * MathF.PI * 28 * t));
            // The low thud starts 0.22 s after the tick, and its filter is stepped only from then.
            float click0 = t - 0.22f;
            float bass = click0 > 0f
                ? thump.Next(noise) * 2f * Attack(click0, 0.002f) * Decay(click0, 0.035f)
                  + Sine(click0, 75) * 0.6f * Decay(click0, 0.05f)
                : 0f;
            s[i] = snap + locking + bass;
        }
    }

    /// <summary>A small solid click — a pickup, a latch engaging, a tool set down: a low thump
    /// with 180 Hz and 410 Hz tones, then a bright tick of noise 70 ms later.</summary>
    private static void Clunk(float[] s, Random r) {
        var body = new LowPass(900);
        var brightTail = new LowPass(2400);
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i), noise = Noise(r);
            float impact = body.Next(noise) * 3f * Attack(t, 0.002f) * Decay(t, 0.03f)
                           + Sine(t, 180) * 0.7f * Decay(t, 0.06f)
                           + Sine(t, 410) * 0.25f * Decay(t, 0.03f);
            float tail = t - 0.07f;
            float jingle = tail > 0f
                ? brightTail.Next(noise) * 0.8f * Attack(tail, 0.002f) * Decay(tail, 0.02f)
                : 0f;
            s[i] = impact + jingle;
        }
    }

    /// <summary>A gate or door: two hinge screeches, then a latch clicking shut at 0.4 s and
    /// a brief metallic ring after it.</summary>
    private static void Gate(float[] s, Random r) {
        (float at, float pitch)[] screeches = { (0.02f, 480), (0.2f, 420) };
        var air = new LowPass(3200);
        var scrape = new LowPass(800);
        // One phase is shared by both screeches. Their windows, 0.02–0.16 s and 0.2–0.34 s, must
        // stay apart, or the phase would advance twice in one sample.
        float tone = 0;
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i), noise = Noise(r), scratch = noise - air.Next(noise);
            float screech = 0;
            foreach (var (at, pitch) in screeches) {
                float since = t - at;
                if (since <= 0f || since >= 0.14f) continue;
                float partial = pitch + 60 * MathF.Sin(since * 31) + 25 * MathF.Sin(since * 83); // vibrato
                tone = (tone + 2 * MathF.PI * partial / Rate) % (2 * MathF.PI);
                float buzz = MathF.Sin(tone) + 0.5f * MathF.Sin(2 * tone) + 0.3f * MathF.Sin(3 * tone)
                             + 0.2f * MathF.Sin(5 * tone); // harmonics 1, 2, 3 and 5
                float flutter = 0.55f + 0.45f * MathF.Abs(MathF.Sin(since * 190)); // fluttering envelope
                // The sine over the 0.14 s window starts and ends each screech at zero.
                screech += (buzz * 0.35f + scratch * 0.12f) * flutter * MathF.Sin(MathF.PI * since / 0.14f);
            }
            float latchAt = t - 0.4f;
            float click = latchAt > 0
                ? scrape.Next(noise) * 3f * Attack(latchAt, 0.002f) * Decay(latchAt, 0.035f)
                  + Sine(latchAt, 140) * 0.8f * Decay(latchAt, 0.08f) + Sine(latchAt, 310) * 0.3f * Decay(latchAt, 0.04f)
                : 0f;
            float ring = t - 0.46f;
            float chime = ring > 0f
                ? (Sine(ring, 2350) + 0.5f * Sine(ring, 3710)) * 0.25f * Decay(ring, 0.015f) * Attack(ring, 0.001f)
                : 0f;
            s[i] = screech + click + chime;
        }
    }

    /// <summary>Leaf litter shifting under a body: a crinkling band of noise rising and falling
    /// over 0.6 s, then a 120 Hz thump and a short noise tick as it settles.</summary>
    private static void LeafSlide(float[] s, Random r) {
        var crinkle = new LowPass(1800);
        var groundRumble = new LowPass(500);
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i), noise = Noise(r);
            float flutter = t < 0.6f ? MathF.Sin(MathF.PI * t / 0.6f) : 0f; // arc
            // The rate rises from 140 to 200 rad/s at the arc's peak. Taking |sin| doubles the
            // pulse rate, giving about 45 to 64 pulses a second.
            float beat = 0.6f + 0.4f * MathF.Abs(MathF.Sin(t * (140 + 60 * flutter)));
            float shift = (crinkle.Next(noise) - groundRumble.Next(noise) * 0.5f) * flutter * beat * 1.4f;
            float settle = t - 0.6f;
            // Noise(r) here draws a second sample in these steps, advancing the shared generator.
            float impact = settle > 0f
                ? Sine(settle, 120) * 0.9f * Decay(settle, 0.05f) + Noise(r) * 0.4f * Decay(settle, 0.015f)
                : 0f;
            s[i] = shift + impact;
        }
    }

    /// <summary>Small objects running out: eleven hits, each a 150–410 Hz ring with a tick of low-passed noise.</summary>
    private static void Clatter(float[] s, Random r) {
        var hit = new LowPass(1400);
        (float at, float ring, float drive)[] clatters = Enumerable.Range(0, 11).Select(i => (
            at: (float)(r.NextDouble() * 0.7) + (i == 0 ? 0f : 0.03f),
            ring: 150f + (float)(r.NextDouble() * 260f),
            drive: i == 0 ? 1f : 0.35f + (float)(r.NextDouble() * 0.5f)
        )).ToArray();
        // Onsets fall within 0–0.73 s and each hit lasts 0.25 s, so all are done by about 0.98 s,
        // inside the 1.4 s clip. The first hit has full drive and no 30 ms offset; the rest have
        // 0.35–0.85.
        for (int i = 0; i < s.Length; i++) {
            // One filtered noise sample per step is shared by every hit that is sounding.
            float t = Time(i), bright = hit.Next(Noise(r));
            float mix = 0;
            foreach (var (at, ring, drive) in clatters) {
                float since = t - at;
                if (since <= 0f || since >= 0.25f) continue;
                mix += drive * (Sine(since, ring) * 0.8f * Decay(since, 0.05f)
                                + bright * 2f * Attack(since, 0.002f) * Decay(since, 0.02f));
            }
            s[i] = mix;
        }
    }

    /// <summary>A wall or tower falling: a low rumble of 220 Hz low-passed noise, with fourteen
    /// grinding bursts of brighter noise scattered over the first 1.4 s.</summary>
    private static void Collapse(float[] s, Random r) {
        var rumble = new LowPass(220);
        var grind = new LowPass(2500);
        double[] bursts = Enumerable.Range(0, 14).Select(_ => r.NextDouble() * 1.4).ToArray(); // onsets within the first 1.4 s
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            float grinding = bursts.Sum(b => t > b ? Decay((float)(t - b), 0.02f) : 0f);
            // Each filter gets its own noise draw, so the rumble and the grind are independent.
            s[i] = rumble.Next(Noise(r)) * 5f * Attack(t, 0.05f) * Decay(t, 0.8f) + grind.Next(Noise(r)) * grinding * 0.5f;
        }
    }

    /// <summary>A fall slide: spaced low-passed noise bursts under a low-passed noise rumble with a 58-Hz sine.</summary>
    private static void Slide(float[] s, Random r) {
        var hiss = new LowPass(1800);
        var low = new LowPass(140);
        double[] bursts = Enumerable.Range(0, 18).Select(_ => r.NextDouble() * 0.55).ToArray();
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            float scatter = bursts.Sum(b => t > b ? Decay((float)(t - b), 0.012f) : 0f);
            float plates = hiss.Next(Noise(r)) * scatter * 0.6f * (t < 0.6f ? 1f : Decay(t - 0.6f, 0.08f));
            float settle = t > 0.5f
                ? (low.Next(Noise(r)) * 6f + Sine(t, 58) * 0.8f) * Decay(t - 0.5f, 0.18f)
                : 0f;
            s[i] = plates + settle;
        }
    }

    /// <summary>Escaping gas: high-passed noise with a softer layer of low-passed noise, fluttering slightly.</summary>
    private static void Hiss(float[] s, Random r) {
        var air = new LowPass(6000);
        var body = new LowPass(900);
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i), noise = Noise(r);
            // Noise minus its 900 Hz low-pass keeps the part above 900 Hz, and the air layer draws
            // a fresh sample.
            float val = noise - body.Next(noise) + air.Next(Noise(r)) * 0.3f;
            s[i] = val * Attack(t, 0.03f) * Decay(t, 0.7f) * (1f + 0.15f * MathF.Sin(t * 37));
        }
    }

    /// <summary>A concussive blast: a strong low thump with low-passed noise under a rolling rumble.</summary>
    private static void Blast(float[] s, Random r) {
        var floor = new LowPass(90);
        var thump = new LowPass(260);
        var rumble = new LowPass(2200);
        double[] rolls = Enumerable.Range(0, 20).Select(_ => 0.15 + r.NextDouble() * 1.4).ToArray(); // onsets between 0.15 and 1.55 s
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            // At 90 Hz the filter coefficient is about 0.025 and its output is small, which the
            // gain of 14 raises.
            float head = (floor.Next(Noise(r)) * 14 + Sine(t, 38) * 1.2f) * Attack(t, 0.004f) * Decay(t, 0.25f);
            float front = thump.Next(Noise(r)) * 4f * Decay(t, 1.1f);
            float roll = rolls.Sum(th => t > th ? Decay((float)(t - th), 0.02f) : 0f);
            s[i] = head + front + rumble.Next(Noise(r)) * roll * 0.4f;
        }
    }

    /// <summary>A prey whistle: two rising chirps from 900 to 1600 Hz, each with a fast 60 Hz waver, hump-shaped.</summary>
    private static void PreyCall(float[] s, Random r) {
        var tone = new Tone();
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            // pitch doubles as progress 0..1 through each chirp and drives both the sweep and the
            // sin(π·pitch) hump. -1 marks the gap from 0.2 to 0.25 s and the tail after 0.45 s.
            float pitch = t < 0.2f ? t / 0.2f : t > 0.25f && t < 0.45f ? (t - 0.25f) / 0.2f : -1;
            // Skipping leaves the sample at 0 and doesn't step the tone, so the second chirp
            // resumes the phase where the first stopped.
            if (pitch < 0) continue;
            // 60 Hz is the depth of the waver. Its rate is 250 rad/s, about 40 Hz.
            s[i] = tone.Next(900 + 700 * pitch + 60 * MathF.Sin(t * 250)) * MathF.Sin(MathF.PI * pitch);
        }
    }

    /// <summary>A predator call: a throaty low-passed noise and a 68 Hz sine, wavering at 27 Hz.</summary>
    private static void PredatorCall(float[] s, Random r) {
        var throat = new LowPass(260);
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            float wader = 0.6f + 0.4f * MathF.Sin(2 * MathF.PI * 27 * t);
            float engage = MathF.Sin(MathF.PI * Math.Min(1f, t / 1.1f));
            s[i] = (throat.Next(Noise(r)) * 4f + Sine(t, 68) * 0.5f) * wader * engage;
        }
    }

    /// <summary>
    /// The gloamer's click: a train of 4 ms noise clicks, 50–120 ms apart over the first 0.6 s,
    /// each with a short 3.2 kHz ring.
    /// </summary>
    private static void GloamerClick(float[] s, Random r) {
        var clicks = new List<double>();
        // The first click is at 0 and gaps run 50–120 ms, so 5 to 12 clicks start before 0.6 s.
        for (double at = 0; at < 0.6; at += 0.05 + r.NextDouble() * 0.07)
            clicks.Add(at);
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            // Each click lasts 4 ms, about 88 samples. With a 0.8 ms decay it is near zero by its
            // end, about e^-5.
            float stir = clicks.Sum(c => t > c && t - c < 0.004 ? Decay((float)(t - c), 0.0008f) : 0f);
            // The ring uses absolute time, so its phase runs on unbroken across clicks.
            s[i] = Noise(r) * stir + stir * Sine(t, 3200) * 0.5f;
        }
    }

    /// <summary>Any creature's hurt cry: a sine falling from 720 Hz at 900 Hz a second with a fast flutter, decayed over 0.12 s.</summary>
    private static void CreatureHurt(float[] s, Random r) {
        var tone = new Tone();
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            // The pitch reaches about 405 Hz at the clip's end at 0.35 s. The flutter is ±40 Hz at
            // 180 rad/s, about 29 Hz.
            s[i] = tone.Next(720 - t * 900 + 40 * MathF.Sin(t * 180)) * Decay(t, 0.12f) * Attack(t, 0.01f);
        }
    }

    /// <summary>Wind: low-passed noise under two slow sine swells.</summary>
    private static void Wind(float[] s, Random r) {
        var lp = new LowPass(420);
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            // The swell stays within 0.1 to 1.0, so the wind never falls silent. The 0.9 rad/s
            // sine has a period of about 7 s, longer than the 6 s loop; the crossfade in Loop
            // covers the mismatch at the seam.
            float swell = 0.55f + 0.3f * MathF.Sin(t * 0.9f) + 0.15f * MathF.Sin(t * 2.3f + 1);
            s[i] = lp.Next(Noise(r)) * swell;
        }
    }

    /// <summary>
    /// Night: a low hum of beating tones near 220 Hz with one at 331 Hz, and 22 insect chirps
    /// between 2200 and 3600 Hz at random times, each fluttering as it decays.
    /// </summary>
    private static void Night(float[] s, Random r) {
        (double at, double hz)[] chirps = Enumerable.Range(0, 22).Select(_ => (
            at: r.NextDouble() * (s.Length / (double)Rate),
            hz: 2200 + r.NextDouble() * 1400)).ToArray();
        // Chirp times span the whole buffer, including the 0.5 s overhang. Late chirps are folded
        // into the loop's start by the crossfade.
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            // 220 and 223.5 Hz beat 3.5 times a second.
            float hum = (Sine(t, 220) + Sine(t, 223.5f) + 0.5f * Sine(t, 331)) * 0.08f;
            float insects = 0;
            foreach (var (at, hz) in chirps) {
                float since = t - (float)at;
                if (since > 0 && since < 0.25f)
                    insects += Sine(t, (float)hz) * (0.5f + 0.5f * MathF.Sin(since * 180f))
                               * Decay(since, 0.08f) * 0.3f;
            }
            s[i] = hum + insects;
        }
    }

    /// <summary>Cave interior: 90 Hz low-passed noise, 44/66.5 Hz sines, and drips — short pitch sweeps — at random times.</summary>
    private static void Cave(float[] s, Random r) {
        (double at, double hz)[] drips = Enumerable.Range(0, 9).Select(_ => (
            at: r.NextDouble() * (s.Length / (double)Rate),
            hz: 1100 + r.NextDouble() * 900)).ToArray();
        var rumble = new LowPass(90);
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            float air = (Sine(t, 44) + 0.5f * Sine(t, 66.5f)) * 0.12f + rumble.Next(Noise(r)) * 0.8f;
            float echo = 0;
            foreach (var (at, hz) in drips) {
                float since = t - (float)at;
                // A phase of hz·(since − 0.3·since²) gives an instantaneous frequency of hz·(1 −
                // 0.6·since). A 1500 Hz drip ends at 1230 Hz after 0.3 s.
                if (since > 0 && since < 0.3f)
                    // A falling sweep under a fast decay.
                    echo += MathF.Sin(2 * MathF.PI * (float)hz * (since - 0.3f * since * since))
                            * Decay(since, 0.06f) * 0.5f;
            }
            s[i] = air + echo;
        }
    }

    /// <summary>
    /// The ward's ambience: a slowly beating hum on 110, 165 and 220 Hz, with a band of breathy
    /// noise (4.2 kHz low-pass minus 1.5 kHz low-pass) swelling over it.
    /// </summary>
    private static void Ward(float[] s, Random r) {
        var near = new LowPass(4200);
        var body = new LowPass(1500);
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            // 110 and 110.6 Hz beat 0.6 times a second; 165 and 165.8 Hz beat 0.8 times.
            float hum = (Sine(t, 110) + Sine(t, 110.6f) + 0.6f * Sine(t, 165) + 0.6f * Sine(t, 165.8f)
                         + 0.3f * Sine(t, 220.5f)) * 0.1f;
            float noise = near.Next(Noise(r));
            float breath = (noise - body.Next(noise)) * 1.6f * (0.55f + 0.45f * MathF.Sin(t * 0.8f))
                           * (0.7f + 0.3f * MathF.Sin(t * 5.3f));
            s[i] = hum * (0.8f + 0.2f * MathF.Sin(t * 0.5f)) + breath;
        }
    }

    /// <summary>
    /// The ward chime: three struck bells climbing C6–E6–G6, each a fundamental with its
    /// octave and third partial over a soft low tone beneath.
    /// </summary>
    private static void WardChime(float[] s, Random r) {
        // Three hits climbing C6 (1046.5) → E6 (1318.5) → G6 (1568): a struck bell (fundamental,
        // octave, third partial) plus a soft low tone beneath, hits every ~110 ms.
        (float at, float root)[] hits = { (0, 1046.5f), (0.11f, 1318.5f), (0.22f, 1568f) };
        for (int i = 0; i < s.Length; i++) {
            float t = Time(i);
            float sum = 0;
            foreach (var (at, root) in hits) {
                float since = t - at;
                // Hits keep sounding to the end of the 2.2 s clip, so the bells overlap. The first
                // bell is near e^-4, about 0.018, by then.
                if (since <= 0) continue;
                // Every layer is a pitched partial or a low support tone, so the chime is the bell itself.
                float bell = (Sine(since, root) + 0.4f * Sine(since, root * 2.01f) + 0.15f * Sine(since, root * 3.02f))
                             * Decay(since, 0.55f) * Attack(since, 0.004f);
                // The low tone sits an octave below the root.
                float low = 0.2f * Sine(since, root * 0.5f) * Decay(since, 0.9f) * Attack(since, 0.02f);
                sum += bell + low; // no noise layer at all
            }
            s[i] = sum;
        }
    }
}
