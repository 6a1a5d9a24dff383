/*
 * Turns a sprite bank's frames and decoded animations into a PortableCharacterBank and a
 * dictionary of RGBA textures keyed by texture id. The first loop makes one texture for each
 * usable source frame, then a plain and a mirrored frame entry, and a one-sample clip for each.
 * The second loop decodes each animation and keeps only samples whose frame was built in the first
 * loop; animations 0 and 1 are also given the names "idle" and "walk". If no idle clip results,
 * the first frame stands in, and the bank's rate comes from the decoded motion rate or falls back
 * to 30.
 */
using System.Globalization;
using System.Numerics;
using CalnoDex.Imaging;
using CalnoDex.World;
using Bramezo.Disc;

namespace Bramezo.Ui;

/// <summary>Converts game sprites into engine-native portable sprite banks.</summary>
public static class PortableCharacterBankBuilder
{
    /// <summary>
    /// Default for pixelSize, which is passed as the bank's first argument.
    /// </summary>
    public const float DefaultPixelSize = 15f / 1280f;

    public static (PortableCharacterBank Bank, Dictionary<string, RasterImage> Textures) FromSpriteBank(
        SpriteBank bank, SpriteHost host, SpriteSheet sheet, int variant, string namePrefix,
        float pixelSize = DefaultPixelSize, ICollection<(int Offset, int Length, int Sheet, int Frame)>? reads = null)
    {
        Dictionary<string, RasterImage> textures = new(StringComparer.Ordinal);
        List<PortableCharacterFrame> frames = [];
        List<PortableCharacterClip> clips = [];
        HashSet<int> animatedFrames = [];

        int frameCount = bank.FrameCount;
        // Source frames are numbered 1 to FrameCount inclusive. A frame that throws, is null or
        // has a zero dimension is skipped and never enters animatedFrames.
        for (int source = 1; source <= frameCount; source++)
        {
            SpriteFrame? frame;
            try { frame = bank.Frame(source, sheet, variant); }
            catch { continue; }
            if (frame == null || frame.Image.Width <= 0 || frame.Image.Height <= 0) continue;

            // Example: source 7 with prefix "hero" gives frame id "7", texture "hero_f7", mirror
            // id "7.m", and clips "frame.7" and "frame.7.m".
            string key = source.ToString(CultureInfo.InvariantCulture);
            string textureId = namePrefix + "_f" + key;
            textures[textureId] = new RasterImage(frame.Image.Width, frame.Image.Height,
                RasterFormat.Rgba8, frame.Image.Pixels);
            // When the optional reads collection is given, each built frame's Reads tuples are
            // appended to it in frame order.
            if (reads != null)
                foreach ((int offset, int length, int sourceSheet, int sourceFrame) in frame.Reads)
                    reads.Add((offset, length, sourceSheet, sourceFrame));
            Vector2 spriteOffset = new(frame.Left, frame.Top);
            Vector2 spriteSize = new(frame.Image.Width, frame.Image.Height);
            frames.Add(new PortableCharacterFrame(key, textureId, spriteOffset, spriteSize,
                Blend: "mix"));
            // The mirrored frame shares the same texture and only sets FlipH, so no
            // second image is stored.
            string mirrorId = key + ".m";
            frames.Add(new PortableCharacterFrame(mirrorId, textureId, spriteOffset, spriteSize,
                FlipH: true, Blend: "mix"));
            clips.Add(new PortableCharacterClip("frame." + source, [key], [1]));
            clips.Add(new PortableCharacterClip("frame." + source + ".m", [mirrorId], [1]));
            animatedFrames.Add(source);
        }

        SpriteAnimations animations = new(bank, host);
        int clipCount = bank.AnimationCount;
        for (int sourceClip = 0; sourceClip < clipCount; sourceClip++)
        {
            IReadOnlyList<SpriteClip> decoded;
            try { decoded = animations.Decode(sourceClip); }
            catch { continue; }
            if (decoded.Count == 0) continue;

            // Only the first decoded clip of each animation is used.
            SpriteClip source = decoded[0];
            List<string> sampleFrames = new(source.Samples.Count);
            List<int> durations = new(source.Samples.Count);
            foreach (SpriteSample sample in source.Samples)
            {
                // Samples that name a skipped frame are dropped, and ticks below 1 become 1, so
                // every kept sample lasts at least one tick.
                if (!animatedFrames.Contains(sample.Frame)) continue;
                sampleFrames.Add(sample.Frame.ToString(CultureInfo.InvariantCulture));
                durations.Add(Math.Max(1, sample.Ticks));
            }
            if (sampleFrames.Count == 0) continue;

            string name = sourceClip switch
            {
                0 => "idle",
                1 => "walk",
                _ => "animation." + sourceClip
            };
            // A negative LoopFrom means the clip does not loop. Otherwise LoopFrom is clamped into
            // the kept samples; for example, LoopFrom 9 with 4 kept samples becomes 3.
            PortableCharacterClip clip = new(name, sampleFrames, durations, source.LoopFrom >= 0,
                source.LoopFrom >= 0 ? Math.Clamp(source.LoopFrom, 0, Math.Max(0, sampleFrames.Count - 1)) : 0,
                Instant: source.Instant);
            clips.Add(clip);
            // Slot 0/1 are the same source clips under engine names.
            if (sourceClip is 0 or 1)
                clips.Add(clip with { Name = "animation." + sourceClip });
        }

        // Without an idle clip (animation 0 missing, failing or left empty), the first frame entry
        // becomes a looping one-sample "idle" and "animation.0". This is skipped when no frames
        // were built.
        bool hasIdle = false;
        for (int i = 0; i < clips.Count; i++)
            if (clips[i].Name == "idle") { hasIdle = true; break; }
        if (!hasIdle && frames.Count > 0)
        {
            clips.Add(new PortableCharacterClip("idle", [frames[0].Id], [1], true));
            clips.Add(new PortableCharacterClip("animation.0", [frames[0].Id], [1], true));
        }

        // A MotionHz of zero or below falls back to 30.
        return (new PortableCharacterBank(pixelSize, animations.MotionHz > 0 ? animations.MotionHz : 30f,
            GroundOrigin: true, CameraFacing: true, frames, clips), textures);
    }
}
