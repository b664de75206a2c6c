using System;
using System.Threading;
using NAudio.Wave;

namespace MartianMortars.Audio;

/// <summary>Plays the music as it is wanted, without ever losing beat.</summary>
/// <remarks>
/// The whole mix is one small synthesiser walking note patterns on the bar grid,
/// so changes happen at the end of a bar instead of the middle of a note and
/// there is nothing to download, buffer or fail. Every pad stays on at one quiet
/// level all the time; the intensity slider opens a gentle filter and wakes the
/// parts one at a time, which means the slider never clicks.
/// </remarks>
public sealed class MusicPlayer : ISampleProvider
{
    /// <summary>
    /// Read always fills interleaved left/right pairs at Rate, which is why it works in frames of
    /// two samples.
    /// </summary>
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
    /// <summary>
    /// Only records the wish; the audio thread fades out and switches at silence. Asking again for
    /// the theme already playing changes nothing, and null fades to silence.
    /// </summary>
    public void Play(MusicTheme theme) => _wanted = theme;
    public MusicTheme? Wanted => _wanted;
    public float Intensity
    {
        get => Volatile.Read(ref _intensityTarget);
        // Read samples this once per buffer, so a change lands at the next buffer and then glides
        // over IntensityTime.
        set => Volatile.Write(ref _intensityTarget, Math.Clamp(value, 0f, 1f));
    }

    const int Rate = 44_100;
    const float FadeOutTime = 0.6f, FadeInTime = 1.2f, IntensityTime = 1.5f;
    const float PadLevel = 0.11f, ArpLevel = 0.10f, BassLevel = 0.22f, LeadLevel = 0.13f;
    const float KickLevel = 0.30f, HatLevel = 0.035f, SnareLevel = 0.09f;
    const float PadCutoffLow = 380f, PadCutoffHigh = 1600f;
    const float EchoFeedback = 0.34f, EchoMix = 0.30f;
    const int VoiceCount = 16;
    const float PadDetune = 7f;

    // The space left behind each melody and pad note is a soft, dark echo. Its
    // memory is fixed so filling it never allocates on the audio thread; it is
    // re-aimed at three quarters of a beat of the current theme.
    readonly float[] _echoL = new float[Rate], _echoR = new float[Rate];
    readonly Voice[] _voices = new Voice[VoiceCount];
    /// <summary>
    /// Two phases per pad note: even slots feed the left detuned saw, odd slots the right.
    /// </summary>
    readonly float[] _padPhase = new float[6];
    readonly float[] _padHz = new float[3];
    readonly float[] _padTarget = new float[3];
    float _padLowL, _padLowR, _padLow2L, _padLow2R;
    int _echoAt;
    int _echoLength = Rate / 2;
    int _lastBar = -1;
    /// <summary>
    /// The xorshift state must not be zero, or it would stay zero forever.
    /// </summary>
    uint _noise = 0x9E3779B9u;

    MusicTheme? _theme;
    /// <summary>
    /// Written by Play on the caller's thread and read on the audio thread.
    /// </summary>
    volatile MusicTheme? _wanted;
    float _fade;
    float _intensity, _intensityTarget;
    double _toNextStep;
    long _step;
    float _kickPhase, _kickHz, _kickLevel, _hatLevel, _hatLast;
    float _snareLevel, _snarePhase;

    struct Voice
    {
        public float Phase, Step, Level, Decay, Attack, Rise, Pan;
        public Wave Wave;
    }
    enum Wave { Triangle, Soft, Sine }

    public int Read(float[] buffer, int offset, int count)
    {
        // An odd count leaves the last sample unwritten; the return value reports only the pairs
        // filled.
        var frames = count / 2;
        var target = Volatile.Read(ref _intensityTarget);
        // One sample's worth of glide: 1 / (44100 * 1.5), so a full 0-to-1 sweep takes 1.5 s.
        var intensityStep = 1f / (Rate * IntensityTime);
        var fadeStep = 1f / (Rate * FadeOutTime);
        var fadeInStep = 1f / (Rate * FadeInTime);

        for (var i = 0; i < frames; i++)
        {
            var wanted = _wanted;
            // Start runs only once the old theme is fully silent, and it sets _theme to wanted, so
            // the next frame takes the fade-in branch. If the wish changes again mid-fade,
            // whatever is wanted when the fade reaches zero starts.
            if (!ReferenceEquals(wanted, _theme))
            {
                _fade -= fadeStep;
                if (_fade <= 0f) { _fade = 0f; Start(wanted); }
            }
            else if (_fade < 1f)
            {
                _fade = Math.Min(1f, _fade + fadeInStep);
            }

            var left = 0f;
            var right = 0f;
            var theme = _theme;
            if (theme is not null)
            {
                _intensity += Math.Clamp(target - _intensity, -intensityStep, intensityStep);
                // Adding the interval instead of assigning it keeps the fraction, so tempo never
                // drifts: at 72 bpm a sixteenth is 9187.5 frames. After Start this is zero, so the
                // first step fires at once.
                if (--_toNextStep <= 0)
                {
                    _toNextStep += 60.0 / theme.Bpm / 4.0 * Rate;
                    NextStep(theme);
                }
                Mix(ref left, ref right);
            }

            // The fade scales only the output; the synth keeps running underneath it.
            buffer[offset + i * 2] = left * _fade;
            buffer[offset + i * 2 + 1] = right * _fade;
        }
        return frames * 2;
    }

    /// <summary>
    /// Voices, drums and echo are cleared so the old theme's tails never leak in. Pad pitches and
    /// filters are kept, so the new first chord glides from the old one.
    /// </summary>
    void Start(MusicTheme? theme)
    {
        _theme = theme;
        _step = 0;
        _toNextStep = 0;
        _lastBar = -1;
        Array.Clear(_voices);
        Array.Clear(_echoL);
        Array.Clear(_echoR);
        _kickLevel = _hatLevel = _snareLevel = 0f;
        if (theme is null) return;
        // Three quarters of a beat: at 80 bpm that is 24806 frames. Tempos below 45 bpm would need
        // more than the one-second buffer and are capped.
        _echoLength = Math.Clamp((int)(60.0 / theme.Bpm * 0.75 * Rate), 1, _echoL.Length);
        _echoAt = 0;
    }

    void NextStep(MusicTheme theme)
    {
        var sixteenth = (int)(_step % 16);
        // _step counts sixteenths since Start; every chord spans one bar.
        var bar = (int)(_step / 16 % theme.Chords.Length);
        var chord = theme.Chords[bar];
        if (bar != _lastBar)
        {
            _lastBar = bar;
            for (var v = 0; v < 3; v++)
            {
                // Every chord needs at least three entries.
                _padTarget[v] = Hz(theme.Root + chord[v]);
                // The very first chord snaps in instead of gliding up from nothing.
                if (_padHz[v] <= 0) _padHz[v] = _padTarget[v];
            }
        }

        // The windows overlap so parts wake in order; at intensity 0 only the pads sound. The 0.01
        // checks skip notes too quiet to hear.
        var arpeggio = Layer(0f, 0.2f);
        var walking = Layer(0.12f, 0.32f);
        var lead = Layer(0.25f, 0.45f);
        var rhythm = Layer(0.3f, 0.5f);
        var drums = Layer(0.5f, 0.7f);
        var backbeat = Layer(0.7f, 0.9f);

        // Step patterns are read by sixteenth, so only their first 16 entries are ever used.
        var a = theme.ArpSteps[sixteenth % theme.ArpSteps.Length];
        if (a != MusicTheme.Rest && arpeggio > 0.01f)
        {
            // Tokens 0-2 pick a chord tone and 3-5 the same tone an octave up: in Title's first
            // chord, 4 gives 57 + 12 + 3 + 12 = 84.
            var midi = theme.Root + 12 + chord[a % 3] + 12 * (a / 3);
            Trigger(midi, ArpLevel * arpeggio * (0.7f + 0.3f * _intensity), 0.22f, Wave.Soft, sixteenth % 2 == 0 ? -0.35f : 0.35f);
        }
        var b = theme.BassSteps[sixteenth % theme.BassSteps.Length];
        if (b != MusicTheme.Rest && walking > 0.01f)
            Trigger(theme.Root - 12 + chord[0] + b, BassLevel * walking, 0.30f, Wave.Triangle, 0f);

        if (sixteenth % 2 == 0 && lead > 0.01f)
        {
            // The melody moves once per eighth across bars, so it may span several chord cycles.
            var m = theme.MelodySteps[(int)(_step / 2 % theme.MelodySteps.Length)];
            if (m != MusicTheme.Rest)
                Trigger(theme.Root + 12 + m, LeadLevel * lead, 0.55f, Wave.Sine, 0.12f);
        }

        if (rhythm > 0.01f && theme.KickSteps[sixteenth % theme.KickSteps.Length])
        {
            _kickLevel = KickLevel * rhythm;
            _kickHz = 125f;
            _kickPhase = 0f;
        }
        if (drums > 0.01f && sixteenth % 2 == 0)
            _hatLevel = HatLevel * drums * (sixteenth % 4 == 2 ? 1f : 0.55f);
        if (backbeat > 0.01f && sixteenth is 4 or 12)
        {
            _snareLevel = SnareLevel * backbeat;
            _snarePhase = 0f;
        }

        _step++;
    }

    /// The parts' volume as one smooth 0..1 curve through the whole slider, so
    /// every part is present before it is heard and none of them has an edge.
    float Layer(float from, float to)
    {
        // Smoothstep over the window: halfway through, x = 0.5 gives 0.5. Callers must pass to >
        // from.
        var x = Math.Clamp((_intensity - from) / (to - from), 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    void Trigger(int midi, float level, float seconds, Wave wave, float pan)
    {
        // Reuse the quietest voice (one that has already died or a tail worth
        // nothing) so the parts never cut each other off.
        var slot = 0;
        // Ties go to the lowest index.
        for (var i = 1; i < VoiceCount; i++)
            if (_voices[i].Level < _voices[slot].Level) slot = i;
        // RC decay reaches -60 dB after its time constant times ln 1000, so
        // `seconds` is how long the note is left hearing itself.
        _voices[slot] = new()
        {
            Phase = 0f,
            Step = Hz(midi) / Rate,
            Level = level,
            Decay = MathF.Exp(-6.9f / (seconds * Rate)),
            Attack = 0f,
            Rise = 1f / (0.004f * Rate),
            Pan = pan,
            Wave = wave,
        };
    }

    void Mix(ref float left, ref float right)
    {
        // Pads: three detuned saws a chord apart, softened by two low-pass poles
        // whose cutoff follows the intensity slider.
        var padL = 0f;
        var padR = 0f;
        for (var v = 0; v < 3; v++)
        {
            // About 1667 frames (38 ms) to close most of the gap, so chord changes glide.
            _padHz[v] += (_padTarget[v] - _padHz[v]) * 0.0006f;
            var hz = _padHz[v];
            if (hz <= 0f) continue;
            padL += Saw(ref _padPhase[v * 2], hz * Cents(-PadDetune));
            padR += Saw(ref _padPhase[v * 2 + 1], hz * Cents(PadDetune));
        }
        var cutoff = PadCutoffLow + (PadCutoffHigh - PadCutoffLow) * _intensity;
        // One-pole coefficient: about 0.053 at 380 Hz, 0.20 at 1600 Hz.
        var coefficient = 1f - MathF.Exp(-2f * MathF.PI * cutoff / Rate);
        _padLowL += (padL - _padLowL) * coefficient;
        _padLowR += (padR - _padLowR) * coefficient;
        _padLow2L += (_padLowL - _padLow2L) * coefficient;
        _padLow2R += (_padLowR - _padLow2R) * coefficient;
        left += _padLow2L * PadLevel;
        right += _padLow2R * PadLevel;

        // Arpeggio and melody notes feed an echo that bounces between the two
        // sides. The bass and the drums stay dry so the groove keeps its weight.
        var echoSendL = 0f;
        var echoSendR = 0f;
        for (var v = 0; v < VoiceCount; v++)
        {
            ref var o = ref _voices[v];
            // Skipped voices keep their small Level, which is what makes them first choice in
            // Trigger.
            if (o.Level < 0.0002f) continue;
            o.Attack = Math.Min(1f, o.Attack + o.Rise);
            o.Level *= o.Decay;
            o.Phase += o.Step;
            if (o.Phase >= 1f) o.Phase -= 1f;
            var sample = o.Wave switch
            {
                Wave.Triangle => 4f * MathF.Abs(o.Phase - 0.5f) - 1f,
                // A sine with a soft third harmonic: fuller without buzzing.
                Wave.Soft => 0.75f * MathF.Sin(MathF.Tau * o.Phase) + 0.25f * MathF.Sin(3f * MathF.Tau * o.Phase),
                _ => MathF.Sin(MathF.Tau * o.Phase),
            };
            var note = sample * o.Level * o.Attack;
            // Pan runs -1 to 1; centred, each side gets 0.7 of the note.
            var toLeft = note * (0.5f - o.Pan * 0.5f) * 1.4f;
            var toRight = note * (0.5f + o.Pan * 0.5f) * 1.4f;
            left += toLeft;
            right += toRight;
            // Only the bass uses Triangle, so the wave decides what is dry.
            if (o.Wave != Wave.Triangle) { echoSendL += toLeft; echoSendR += toRight; }
        }
        // Reading before writing makes the delay exactly _echoLength frames, and each side's echo
        // feeds the other at 0.34, so repeats shrink.
        var heardLeft = _echoL[_echoAt];
        var heardRight = _echoR[_echoAt];
        _echoL[_echoAt] = echoSendL + heardRight * EchoFeedback;
        _echoR[_echoAt] = echoSendR + heardLeft * EchoFeedback;
        // Start resets _echoAt when it shortens the loop, keeping the index in range.
        _echoAt = (_echoAt + 1) % _echoLength;
        left += heardLeft * EchoMix;
        right += heardRight * EchoMix;

        if (_kickLevel > 0.0005f)
        {
            _kickHz += (42f - _kickHz) * 0.0022f;
            _kickPhase += _kickHz / Rate;
            if (_kickPhase >= 1f) _kickPhase -= 1f;
            var thump = MathF.Sin(MathF.Tau * _kickPhase) * _kickLevel;
            // Falls to about a third every 4400 frames (0.1 s).
            _kickLevel *= 0.99975f;
            left += thump;
            right += thump;
        }
        if (_hatLevel > 0.0003f)
        {
            var n = Noise();
            var hat = (n - _hatLast) * _hatLevel;   // only the top end survives
            _hatLast = n;
            _hatLevel *= 0.9972f;
            left += hat * 0.8f;
            right += hat;
        }
        if (_snareLevel > 0.0003f)
        {
            _snarePhase += 185f / Rate;
            if (_snarePhase >= 1f) _snarePhase -= 1f;
            var crack = (Noise() * 0.7f + MathF.Sin(MathF.Tau * _snarePhase) * 0.5f) * _snareLevel;
            _snareLevel *= 0.9985f;
            left += crack;
            right += crack;
        }
    }

    static float Saw(ref float phase, float hz)
    {
        phase += hz / Rate;
        if (phase >= 1f) phase -= 1f;
        return phase * 2f - 1f;
    }

    float Noise()
    {
        _noise ^= _noise << 13;
        _noise ^= _noise >> 17;
        _noise ^= _noise << 5;
        // Maps the full uint range onto -1..1.
        return (float)_noise / uint.MaxValue * 2f - 1f;
    }

    /// <summary>
    /// MIDI 69 is 440 Hz and each step is a semitone, so 57 gives 220 Hz.
    /// </summary>
    static float Hz(int midi) => 440f * MathF.Pow(2f, (midi - 69) / 12f);
    static float Cents(float cents) => MathF.Pow(2f, cents / 1200f);

}
