using System;
using Bramezo.Battling;

namespace Bramezo.Field;

/// <summary>The field&rsquo;s three sound voices, handed each frame to the nearest sounding
/// actors.</summary>
public sealed class FieldSoundSources
{
    public const int Voices = 3;
    /// <summary>The actor each voice plays for; <c>0xffff</c> for none.</summary>
    public readonly ushort[] Actor = { 0xffff, 0xffff, 0xffff };
    public readonly ushort[] Sound = { 0xffff, 0xffff, 0xffff };
    /// <summary>The scene&rsquo;s distance bound; a source farther away sounds as if it stood
    /// at the bound.</summary>
    public int Range = 0x3ff;
    /// <summary>Which point the distance is taken from: the controlled actor, the camera eye
    /// or the camera target.</summary>
    public int ListenerMode;

    /// <summary>Silences the voice that plays for the actor.</summary>
    public void Release(IFieldSound sound, int actor)
    {
        for (int voice = 0; voice < Voices; voice++)
            if (Actor[voice] == (ushort)actor)
            {
                // Voice n plays on channel n * 2.
                sound.StopChannel(voice * 2);
                Sound[voice] = 0xffff;
                Actor[voice] = 0xffff;
                break;
            }
    }

    /// <summary>The volume a source carries at a distance, falling off toward the
    /// range.</summary>
    public int Volume(int distance, int volume)
    {
        // A Range whose low 16 bits are zero throws DivideByZeroException on the next division.
        int range = (short)Range;
        if (range < distance) distance = range;
        // For example, with Range 0x3ff and volume 127: distance 0x200 gives product >> 16 = 63
        // and a result of 65, and distance 0 gives 127.
        int product = 0x7f0000 / range * distance;
        uint scaled = (uint)((128 - (product >> 16)) << 16);
        uint divided = (uint)(scaled * 0x0204_0811UL >> 32);
        return ((int)divided + ((int)(scaled - divided) >>> 1) >>> 6) * volume >>> 16;
    }

    /// <summary>Stereo position 0..127 from a screen x: <c>x*26214&gt;&gt;16</c>,
    /// x&gt;320→319, x&lt;0→0.</summary>
    public static int Pan(int x)
    {
        if (x > 320) x = 319;
        if (x < 0) x = 0;
        // 26214 / 65536 is about 0.4. Both 319 and 320 give 127, and 0 gives 0.
        return x * 26214 >> 16;
    }

    /// <summary>Keeps the three nearest sounding actors: voices already playing for one of them
    /// are repositioned, the rest are stopped, and a newly kept actor takes the first free
    /// voice.</summary>
    public void Frame(FieldInterpreter vm)
    {
        var host = vm.Host;
        Fixed3 Listener() => (ListenerMode switch
        {
            0 => host.ActorPosition(host.ControlledActor),
            1 => host.Camera.EyeDrawn,
            _ => host.Camera.TargetDrawn,
        }).Integer;
        var sound = host.Sound;
        // This runs before any position is read. The listener is only fetched once the first
        // sounding actor is found, so a frame with none reads no position.
        if (ListenerMode is < 0 or > 2) return; // no listener selected, no pass

        Fixed3 listener = default;
        bool havePos = false;
        // A source at 0xffff or farther is never kept. An id of -1 marks an empty pick, which a
        // ushort SoundId can never produce.
        Span<int> bestDist = stackalloc int[Voices] { 0xffff, 0xffff, 0xffff };
        Span<int> bestId = stackalloc int[Voices] { -1, -1, -1 };
        Span<int> bestVol = stackalloc int[Voices];
        Span<int> bestActor = stackalloc int[Voices];
        Span<bool> repointed = stackalloc bool[Voices];
        Span<bool> stillPlaying = stackalloc bool[Voices];

        // A nearer source displaces the farthest of the three kept so far.
        for (int actor = 0; actor < vm.Entities.Length; actor++)
        {
            var entity = vm.Entities[actor];
            if (entity.SoundMode == 0xff) continue;

            if (!havePos) { listener = Listener(); havePos = true; }
            Fixed3 pos = host.ActorPosition(actor).Integer;
            // Coordinates are cut to 16 bits before subtracting.
            int dx = (short)listener.X - (short)pos.X;
            int dy = (short)listener.Y - (short)pos.Y;
            int dz = (short)listener.Z - (short)pos.Z;
            int distance;
            {
                var d = new BattlingVector(dx, dy, dz);
                distance = BattlingMath.Length(in d);

                int farthest = bestDist[0] < bestDist[1] ? (bestDist[1] < bestDist[2] ? 2 : 1) : (bestDist[0] < bestDist[2] ? 2 : 0);
                // A tie does not displace, so among equally distant sources the earlier actor
                // stays.
                if (distance >= bestDist[farthest]) continue;
                bestDist[farthest] = distance;
                bestId[farthest] = entity.SoundId;
                bestActor[farthest] = actor;
                bestVol[farthest] = entity.SoundVolume;
            }
        }

        // Voices already playing for a kept actor stay.
        for (int best = 0; best < Voices; best++)
        {
            if (bestId[best] == -1) continue;
            for (int held = 0; held < Voices; held++)
            {
                // Matching is by actor, not sound, so a kept actor whose SoundId has changed keeps
                // playing the sound already assigned.
                if (Actor[held] != (ushort)bestActor[best]) continue;
                stillPlaying[held] = true;
                repointed[best] = true;
                break;
            }
        }

        // Cease departed voices.
        for (int voice = 0; voice < Voices; voice++)
        {
            // Stopping departed voices before the assignment loop frees their voices for newly
            // kept actors in the same frame.
            if (!stillPlaying[voice] && Sound[voice] != 0xffff)
            {
                sound.StopChannel(voice * 2);
                Sound[voice] = 0xffff;
                Actor[voice] = 0xffff;
            }
        }

        for (int best = 0; best < Voices; best++)
        {
            if (bestId[best] == -1) continue;
            if (repointed[best])
            {
                // Already playing for this actor: reposition only.
                for (int held = 0; held < Voices; held++)
                {
                    if (Actor[held] != (ushort)bestActor[best]) continue;
                    int volume = Volume(bestDist[best], bestVol[best]);
                    int pan = Pan(host.ActorScreenPoint(bestActor[best], 0).Item1);
                    sound.SetChannelVolume(held * 2, volume);
                    sound.PanChannel(held * 2, pan);
                }
            }
            else
            {
                // Assign to the first free voice.
                for (int voice = 0; voice < Voices; voice++)
                {
                    if (Sound[voice] != 0xffff) continue;

                    Sound[voice] = (ushort)bestId[best];
                    Actor[voice] = (ushort)bestActor[best];
                    int volume = Volume(bestDist[best], bestVol[best]);
                    int pan = Pan(host.ActorScreenPoint(bestActor[best], 0).Item1);
                    // The channel is stopped before the new sound is started on it.
                    sound.StopChannel(voice * 2);
                    sound.PlayOnChannel(bestId[best], voice * 2, (short)volume, pan);
                    break;
                }
            }
        }
    }
}
