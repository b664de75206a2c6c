using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using BravoTra.Diagnostics;

namespace MartianMortars.Audio;

/// <summary>
/// The game's ears — every sound effect synthesized at start from the maths below (no
/// bundled audio), mixed together with the music so several can play over one another.
/// </summary>
public sealed class SoundBoard : IDisposable
{
	// Float (rather than 16-bit PCM) so a mix of a few dozen voices can't clip.
	private static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(SoundSynth.SampleRate, 2);
	private readonly Master _master;
	/// <summary>
	/// ReadFully makes an empty mixer return silence rather than end, so output keeps running
	/// between sounds.
	/// </summary>
	private readonly MixingSampleProvider _mixer = new(Format) { ReadFully = true };   // effects
	// Null when no audio device could be opened; then nothing plays
	private readonly WaveOutEvent? _output;
	private bool _muted;
	// The music, mixed in under the effects and scaled by the volumes below
	public MusicPlayer Music { get; } = new();

	private double _volume = 0.7;
	private double _musicVolume = 0.6;

	// While ducked — the effects a lot quieter
	private const float DuckedGain = 0.3f;
	private bool _ducked;

	// While paused — the effects silent, the music at half
	private bool _paused;
	private const float PausedMusicGain = 0.5f;

	// Every sound, made once
	private readonly Dictionary<Sound, float[]> _clips = Enum.GetValues<Sound>().ToDictionary(s => s, SoundSynth.Create);
	// Two of a kind closer together than this only sound once.
	private static readonly Dictionary<Sound, double> MinGap = new() { [Sound.LavaSplat] = 0.07, [Sound.Explosion] = 0.03 };
	private readonly Dictionary<Sound, TimeSpan> _lastPlayed = new();
	private readonly Stopwatch _clock = Stopwatch.StartNew();

	// Remembered volumes and muting
	private static readonly string SettingsPath = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MartianMortars", "audio.txt");

	public SoundBoard()
	{
		// Settings load before ApplyGain so the first gains use the remembered values. _master
		// must exist before ApplyGain, which calls into it.
		LoadSettings();
		_master = new Master(_mixer, Music);
		ApplyGain();
		try
		{
			_output = new WaveOutEvent { DesiredLatency = 90, NumberOfBuffers = 3 };
			_output.Init(_master);
			_output.Play();
		}
		catch (Exception ex)
		{
			AppLog.Warn("No usable audio device; playing without sound", ex);
			// A null output makes Play do nothing, so the game runs silent.
			_output?.Dispose();
			_output = null;
		}
	}

	public double Volume
	{
		get => _volume;
		set { _volume = Math.Clamp(value, 0, 1); ApplyGain(); }
	}
	public double MusicVolume
	{
		get => _musicVolume;
		set { _musicVolume = Math.Clamp(value, 0, 1); ApplyGain(); }
	}
	public bool IsMuted { get => _muted; set { _muted = value; ApplyGain(); } }

	// An optional flourish: how hard, and how much faster or slower than usual (pitch 1
	// is the note as made; 2 an octave up, 0.5 an octave down). `pan` is where it sits
	// in the stereo picture, from -1 (hard left) to 1 (hard right).
	public void Play(Sound sound, double gain = 1, double pitch = 1, double pan = 0)
	{
		if (_output == null || gain <= 0) return;
		var now = _clock.Elapsed;
		// A suppressed sound doesn't update its time, so a steady stream faster than the gap plays
		// once per gap.
		if (MinGap.TryGetValue(sound, out var gap)
			&& _lastPlayed.TryGetValue(sound, out var last)
			&& (now - last).TotalSeconds < gap) return;
		_lastPlayed[sound] = now;
		_mixer.AddMixerInput(new Voice(_clips[sound], (float)gain, pitch, (float)Math.Clamp(pan, -1, 1)));
	}

	// A remembered setting wins over the default; one that can't be read keeps the defaults.
	private void LoadSettings()
	{
		try
		{
			// The file holds volume;muted;musicVolume in invariant culture. A file with only two
			// fields keeps the default music volume.
			var parts = File.ReadAllText(SettingsPath).Split(';');
			_volume = Math.Clamp(double.Parse(parts[0], CultureInfo.InvariantCulture), 0, 1);
			_muted = bool.Parse(parts[1]);
			if (parts.Length > 2)
				_musicVolume = Math.Clamp(double.Parse(parts[2], CultureInfo.InvariantCulture), 0, 1);
		}
		catch (Exception ex) { AppLog.Warn("The sound settings couldn't be read, so the defaults are in use", ex); }
	}

	// Cuts every sound effect that's playing
	public void StopAll() => _mixer.RemoveAllMixerInputs();

	// Ducking quietens the effects; pausing silences them and halves the music.
	public bool IsDucked { get => _ducked; set { _ducked = value; ApplyGain(); } }
	public bool IsPaused { get => _paused; set { _paused = value; ApplyGain(); } }

	private void ApplyGain()
	{
		// Volumes are squared, so the slider's 0.7 becomes 0.49. Music is scaled by the effects
		// volume too, so muting and the main volume silence it as well; 0.7 and 0.6 give music
		// 0.49 × 0.36 ≈ 0.18.
		var effects = _muted ? 0f : (float)(_volume * _volume);
		_master.SetGains(
			_paused ? 0f : effects * (_ducked ? DuckedGain : 1),
			effects * (float)(_musicVolume * _musicVolume) * (_paused ? PausedMusicGain : 1));
	}

	public void SaveSettings()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
			// The bool is written as True or False, which bool.Parse reads back.
			File.WriteAllText(SettingsPath, string.Create(CultureInfo.InvariantCulture, $"{_volume};{_muted};{_musicVolume}"));
		}
		catch (Exception ex) { AppLog.Warn("The sound settings couldn't be saved", ex); }
	}

	public void Dispose() => _output?.Dispose();

	// One playing of a clip — resampled by its rate, scaled and panned.
	private sealed class Voice : ISampleProvider
	{
		private float[] _clip;
		private double _rate;
		/// <summary>
		/// Equal-power panning: the angle runs from 0 to π/2 as pan goes from -1 to 1. Pan 0 gives
		/// each side about 0.707 of the gain, so the loudness holds steady across the field.
		/// </summary>
		public Voice(float[] clip, float gain, double rate, float pan) { _clip = clip; _rate = rate; _left = gain * MathF.Cos((pan + 1) * MathF.PI / 4); _right = gain * MathF.Sin((pan + 1) * MathF.PI / 4); }
		public WaveFormat WaveFormat => Format;
		private readonly float _left, _right;
		private double _position;
		public int Read(float[] buffer, int offset, int count)
		{
			int frames = 0;
			// count covers both channels, so the loop runs over half as many frames.
			for (; frames < count / 2; frames++)
			{
				int i = (int)_position;
				// Interpolating needs the next sample, so a voice ends one sample short of its
				// clip. Returning fewer samples than asked is how the mixer learns the voice is
				// done and drops it.
				if (i + 1 >= _clip.Length) break;
				float f = (float)(_position - i);
				float v = _clip[i] + (_clip[i + 1] - _clip[i]) * f;
				buffer[offset + frames * 2] = v * _left;
				buffer[offset + frames * 2 + 1] = v * _right;
				// The rate is the pitch: at 2, every other sample is skipped, an octave up in half
				// the time.
				_position += _rate;
			}
			return frames * 2;
		}
	}

	// The game's sounds and the music, mixed and soft-limited; the gains may be set from
	// another thread. The music's buffer grows with how much is read.
	private sealed class Master : ISampleProvider
	{
		public WaveFormat WaveFormat => _effects.WaveFormat;
		private readonly ISampleProvider _effects, _music;
		/// <summary>
		/// These are set from the game thread while Read runs on the audio thread. Each is read
		/// once per buffer, so a buffer uses one value throughout, though the two gains are written
		/// one after the other.
		/// </summary>
		private volatile float _effectsGain;
		private volatile float _musicGain;
		public void SetGains(float effectsGain, float musicGain) { _effectsGain = effectsGain; _musicGain = musicGain; }
		private float[] _musicBuffer = new float[8192];

		public Master(ISampleProvider effects, ISampleProvider music) { _effects = effects; _music = music; }

		public int Read(float[] buffer, int offset, int count)
		{
			// The mixer reads fully, so read equals count even with nothing playing. The music
			// buffer grows to match and is never shrunk.
			var read = _effects.Read(buffer, offset, count);
			if (_musicBuffer.Length < count) _musicBuffer = new float[count];
			_music.Read(_musicBuffer, 0, read);
			var e = _effectsGain;
			var m = _musicGain;
			for (int i = 0; i < read; i++)
				buffer[offset + i] = MathF.Tanh(buffer[offset + i] * e + _musicBuffer[i] * m);
			return read;
		}
	}
}

/// <summary>The sounds themselves — small building blocks (a tone, a band of noise, a
/// frequency that slides) put together, each sound in its own shape.</summary>
internal static class SoundSynth
{
	public const int SampleRate = 44100;
	private const double Tau = 2 * Math.PI;

	/// <summary>
	/// Every Sound needs a case here. SoundBoard builds all clips at construction, so a missing one
	/// throws there.
	/// </summary>
	public static float[] Create(Sound sound) => sound switch
	{
		Sound.Fire       => Fire(thump: 110, floor: 45, length: .5,  decay: 9),
		Sound.HeavyFire  => Fire(thump: 90,  floor: 32, length: .75, decay: 6),
		Sound.Explosion  => Explosion(),

		Sound.Thunder     => Thunder(),
		Sound.StormBrewing => StormBrewing(),

		Sound.AsteroidFall => AsteroidFall(),

		Sound.LavaSplat  => LavaSplat(),
		Sound.Eruption   => Eruption(),
		Sound.DomeCrack  => DomeCrack(),
		Sound.DomeShatter => DomeShatter(),

		Sound.PowerUp  => Arpeggio([523.25, 659.25, 783.99, 1046.50], step: .075, length: .6),
		Sound.Reloaded => Reloaded(),

		Sound.Windstorm => Windstorm(),

		Sound.Victory => Arpeggio([392.00, 523.25, 659.25, 783.99], step: .13, length: 1.4),
		Sound.Defeat  => Defeat(),

		_ => throw new ArgumentOutOfRangeException(nameof(sound)),
	};

	// A cannon: a low thump (its own tone, dipping a little lower) and the blast behind
	// it — both draining away quickly. Only the length and decay (and how deep the thump
	// goes) differ between the two.
	private static float[] Fire(double thump, double floor, double length, double decay)
	{
		// Fixed seeds make each sound identical on every run.
		var rng = new Random(1);
		var body = new Osc(); var blast = new Filter();
		return Build(length, t => body.Sine(floor + thump * Math.Exp(-t * 18)) * Math.Exp(-t * decay)
			+ 1.6 * blast.Low(Noise(rng), 200 + 2500 * Math.Exp(-t * 20)) * Math.Exp(-t * 25));
	}

	// The round's defining sound — a blast with weight behind it (a low swell holding
	// under the crack as it clears) and a short tail of rumble.
	private static float[] Explosion()
	{
		var rng = new Random(2);
		var sub = new Osc(); var rumble = new Filter(); var rumble2 = new Filter();
		return Build(1.6, t =>
		{
			var swell = Math.Min(1, t / .005);                        // a quick fade-in, so no click
			var edge = 150 + 3000 * Math.Exp(-t * 6);                 // the crack itself
			var blast = rumble2.Low(rumble.Low(Noise(rng), edge), edge * 1.5);
			var weight = sub.Sine(30 + 60 * Math.Exp(-t * 8));        // a drop in the low end
			return swell * (3.5 * blast * Math.Exp(-t * 3.2) + .7 * weight * Math.Exp(-t * 4));
		});
	}

	// The storm: a crack, then the rolling rumble it trails — held for a while, dying away.
	private static float[] Thunder()
	{
		var rng = new Random(3);
		var crack = new Filter(); var rumble = new Filter(); var rumble2 = new Filter();
		return Build(2.8, t =>
		{
			var snap = crack.High(Noise(rng), 1500) * Math.Exp(-t * 30);
			var flutter = .6 + .4 * Math.Sin(Tau * 3.1 * t) * Math.Sin(Tau * 1.3 * t + 1);
			var edge = 250 + 800 * Math.Exp(-t * 3);
			var roll = rumble2.Low(rumble.Low(Noise(rng), edge), edge);
			return snap + 5 * roll * Math.Min(1, t / .02) * Math.Exp(-t * 1.1) * flutter;
		});
	}

	// A storm brewing: a low rumble that swells and trails off, with a slow flutter.
	private static float[] StormBrewing()
	{
		var rng = new Random(4);
		var lp1 = new Filter(); var lp2 = new Filter();
		return Build(2.5, t => lp2.Low(lp1.Low(Noise(rng), 140), 140) * Math.Sin(Math.PI * t / 2.5) * (.6 + .4 * Math.Sin(Tau * 2.3 * t)));
	}

	// An asteroid: a whistle sweeping down as it falls, its air covering the noise
	// behind, the whole thing rising into the drop itself.
	private static float[] AsteroidFall()
	{
		var rng = new Random(5);
		var whistle = new Osc(); var air = new Filter();
		return Build(2, t => Math.Pow(t / 2, 1.5) * (.5 * whistle.Sine(250 + 1600 * Math.Exp(-t * 1.1)) + 1.5 * air.Low(Noise(rng), 1800)));
	}

	// Lava: a short sizzle-and-snap where a molten drop strikes.
	private static float[] LavaSplat()
	{
		var rng = new Random(6);
		var hiss = new Filter(); var surface = new Filter();
		return Build(.2, t => surface.Low(hiss.High(Noise(rng), 1200), 5000) * Math.Exp(-t * 22) * (rng.NextDouble() < .3 ? 1.6 : 1));
	}

	// A vent erupting: a long roar (rising at once, easing off at the end) with a churning
	// bubble under it.
	private static float[] Eruption()
	{
		var rng = new Random(7);
		var rumble = new Filter(); var rumble2 = new Filter(); var churn = new Osc();
		return Build(2.5, t =>
		{
			var swell = Math.Min(1, t / .15) * Math.Min(1, (2.5 - t) / 1.2);
			var roaring = rumble2.Low(rumble.Low(Noise(rng), 350), 350);
			var bubbling = churn.Sine(110 + 70 * Math.Sin(7 * Tau * t)) * Math.Max(0, Math.Sin(5.3 * Tau * t) - .4);
			return swell * (5 * roaring + .35 * bubbling);
		});
	}

	// A domed base cracking: a burst of high glassy breaks, dying fast.
	private static float[] DomeCrack()
	{
		var rng = new Random(8);
		var partials = new (double freq, double decay)[] { (2200, 8), (3150, 10), (4720, 13), (6100, 16) };
		var oscs = partials.Select(_ => new Osc()).ToArray();
		return Build(.7, t =>
		{
			double v = 0;
			for (int i = 0; i < partials.Length; i++) v += oscs[i].Sine(partials[i].freq) * Math.Exp(-t * partials[i].decay);
			return v * .3 + Noise(rng) * Math.Exp(-t * 200);        // and the splinters themselves, quick
		});
	}

	// The dome going entirely: a crash of high noise and forty glints of glass scattered
	// over the first moments, trailing off.
	private static float[] DomeShatter()
	{
		var rng = new Random(9);
		var glints = Enumerable.Range(0, 40).Select(_ =>
			(start: Math.Pow(rng.NextDouble(), 2.0) * .6, freq: 2500 + rng.NextDouble() * 4500, decay: 20 + rng.NextDouble() * 25)).ToArray();
		var crash = new Filter();
		return Build(1.0, t =>
		{
			double v = crash.High(Noise(rng), 2500) * Math.Exp(-t * 9);
			foreach (var g in glints)
			{
				var u = t - g.start;
				if (u >= 0) v += .25 * Math.Sin(Tau * g.freq * u) * Math.Exp(-u * g.decay);
			}
			return v;
		});
	}

	// A few notes played one after another, each fading quick (the last rings on) — a
	// rising run for a power-up or a victory.
	private static float[] Arpeggio(double[] notes, double step, double length)
	{
		return Build(length, t =>
		{
			double v = 0;
			for (int i = 0; i < notes.Length; i++)
			{
				var u = t - i * step;
				// Notes start in order, so once one hasn't started, none after it have either.
				if (u < 0) break;
				var last = i == notes.Length - 1;
				var env = Math.Min(1, u / .005) * Math.Exp(-u * (last ? 2.5 : 9)) * Math.Min(1, (length - t) / .05);
				v += env * Triangle(notes[i] * u);
			}
			return v;
		});
	}

	// The defeat: four notes falling slowly, settling on a last low note with a slight wobble.
	private static float[] Defeat()
	{
		var notes = new[] { 392.00, 369.99, 349.23, 329.63 };
		return Build(1.8, t =>
		{
			// Each note lasts 0.28 s, and the last holds to the end. At t = 0.6, i = 2 and u =
			// 0.04.
			var i = Math.Min((int)(t / .28), notes.Length - 1); var u = t - i * .28;
			var last = i == notes.Length - 1;
			var wobble = last ? 1 + .012 * Math.Sin(5.5 * Tau * u) : 1.0;
			var env = Math.Min(1, u / .010) * (last ? Math.Min(1, (1.8 - t) / .6) : Math.Min(1, (.28 - u) / .03));
			return env * (.7 * Math.Sin(Tau * notes[i] * wobble * u) + .3 * Triangle(notes[i] * .5 * u));
		});
	}

	// The gun available again: two quick clicks, each a burst of noise and a short ring.
	private static float[] Reloaded()
	{
		var rng = new Random(10);
		var lp = new Filter(); var hp = new Filter();
		const double t0 = 0, t1 = .09;
		return Build(.22, t =>
		{
			double hit = 0;
			foreach (var s in new[] { t0, t1 })
			{
				var u = t - s;
				if (u >= 0) hit += Math.Exp(-u * 120) * Noise(rng) + .4 * Math.Sin(2 * Tau * 900 * u) * Math.Exp(-u * 60);
			}
			return lp.Low(hp.High(hit, 600), 6000);
		});
	}

	// The wind: gusting noise and a faint howl, fading in and out.
	private static float[] Windstorm()
	{
		var rng = new Random(11);
		var hp = new Filter(); var lp = new Filter(); var lp2 = new Filter(); var howl = new Osc();
		var length = 11.0;
		return Build(length, t =>
		{
			var env = Math.Min(1, t / 1.5) * Math.Min(1, (length - t) / 1.5);
			var gust = .55 + .45 * Math.Sin(Tau * .23 * t) * Math.Sin(Tau * .51 * t + 2);
			var cutoff = 300 + 900 * gust;
			var rush = lp2.Low(lp.Low(hp.High(Noise(rng), 150), cutoff), cutoff);
			return env * gust * (4 * rush + .12 * howl.Sine(480 + 220 * Math.Sin(Tau * .17 * t) + 120 * gust));
		});
	}

	// -- little building blocks

	private sealed class Osc
	{
		private double _phase;
		/// <summary>
		/// The phase is accumulated rather than computed from time, so the frequency can change
		/// every sample without a jump in the wave.
		/// </summary>
		public double Sine(double freq) { _phase += Tau * freq / SampleRate; return Math.Sin(_phase); }
	}

	private sealed class Filter
	{
		private double _low;
		/// <summary>
		/// A one-pole low-pass: at a cutoff of 1000 Hz, each sample moves about 0.133 of the way
		/// toward the input. High is the input minus that and shares the same state, so each Filter
		/// instance serves one signal path.
		/// </summary>
		public double Low(double x, double cutoff) { _low += (1 - Math.Exp(-Tau * cutoff / SampleRate)) * (x - _low); return _low; }
		public double High(double x, double cutoff) => x - Low(x, cutoff);
	}

	private static double Noise(Random rng) => rng.NextDouble() * 2 - 1;

	// A plain wave with a hollow sound to it — odd harmonics, falling off quickly.
	private static double Triangle(double cycles)
	{
		// p is the fraction of a cycle: 0 gives 1, 0.25 gives 0, and 0.5 gives -1.
		var p = cycles - Math.Floor(cycles);
		return 4 * Math.Abs(p - .5) - 1;
	}

	// A sound written out beforehand: normalized to full scale, with a short fade at both
	// ends so it can't click (the mixer limits anything above anyway).
	private static float[] Build(double seconds, Func<double, double> wave)
	{
		var samples = new float[(int)(seconds * SampleRate)];
		for (int i = 0; i < samples.Length; i++) samples[i] = (float)wave(i / (double)SampleRate);
		float peak = samples.Max(MathF.Abs);
		// 110 samples is about 2.5 ms. Clips shorter than 220 samples fade over half their length.
		int edge = Math.Min(samples.Length / 2, 110);
		for (int i = 0; i < samples.Length; i++)
		{
			float fade = Math.Min(1, (float)Math.Min(i, samples.Length - 1 - i) / edge);
			// A silent clip (peak 0) becomes zeros rather than dividing by zero.
			samples[i] = peak > 0 ? samples[i] / peak * fade : 0;
		}
		return samples;
	}
}
