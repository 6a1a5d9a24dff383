/*
 * Turns script opcodes into movie requests and particle-bank edits; each handler reads its
 * operands, writes shared state on Host.Movie or Host.Particles, then advances the script by its
 * instruction length. Movie starters fill every FieldMovie field they use and set Request to 1,
 * and separate opcodes wait on Started or State to follow the playback. Particle opcodes first
 * reset the emitter, recording the actor, mode, rig and bone that later bank edits copy. Each bank
 * edit runs between BeginParticleBank and EndParticleBank, so an overlap bank is loaded before the
 * edit and stored back after it.
 */
using System;

namespace Bramezo.Field;

public sealed partial class FieldInterpreter
{
    // -- sec34: drawing, movies at 0x5417c ------------------------------------

    private void RegisterMovies()
    {
        Register(0x160, vm => vm.PlayMovie());
        Register(0x1a0, vm => vm.PlayMovieRange());
        Register(0x167, vm => vm.TextureMovie());
        // Waits for the movie to start: it yields every tick, and advances past itself only on the
        // tick it finds Started set, which it also clears.
        Register(0x161, vm =>
        {
            FieldMovie movie = vm.Host.Movie;
            if (movie.Started != 0)
            {
                movie.Started = 0;
                vm.Advance(2);
            }
            vm.Yielded = true;
        });
        // Stores the current movie frame in the variable whose index is the word at offset 2.
        Register(0x185, vm => { vm.Set(vm.U16(2), vm.Host.Movie.Frame); vm.Advance(4); });
        Register(0x1cb, vm => { vm.Host.Movie.StopRequests++; vm.Yielded = true; vm.Advance(2); });
        // Yields without advancing until the movie State drops to 0, then moves on after one more
        // yield.
        Register(0x1cc, vm =>
        {
            if (vm.Host.Movie.State == 0)
                vm.Advance(2);
            vm.Yielded = true;
        });
    }

    /// <summary>
    /// Reads file, sector, last frame and a control word; the control word's bits 6 and 7 become
    /// Flags and its low nibble picks the drawing layout.
    /// </summary>
    private void PlayMovie()
    {
        // The request only opens while the field runs; otherwise the script waits.
        if (!Host.FieldRunning)
        {
            Yielded = true;
            return;
        }
        FieldMovie movie = Host.Movie;
        movie.File = (short)ImmediateOrVariable(2);
        movie.Sector = (ushort)ImmediateOrVariable(4);
        movie.LastFrame = (short)ImmediateOrVariable(6);
        int c = ImmediateOrVariable(8);
        movie.Flags = c & 0xC0;
        movie.Width = 320;
        movie.Height = 256;
        movie.Mode = (short)(c & 0x0F);
        movie.FirstFrame = 1;
        // Only modes 0, 1 and 2 set the rectangle, State and Depth24; any other low nibble leaves
        // those fields as the last movie left them.
        switch (c & 0x0F)
        {
        case 0:
            movie.X0 = 320; movie.Y0 = 0; movie.X1 = 320; movie.Y1 = 256;
            movie.State = 1; movie.Depth24 = 0; break;
        case 1:
            movie.X0 = movie.Y0 = movie.X1 = 0;
            movie.Y1 = 256; movie.State = 0; movie.Depth24 = 0; break;
        case 2:
            movie.X0 = movie.Y0 = movie.X1 = 0;
            movie.Y1 = 256; movie.State = 0; movie.Depth24 = 1; break;
        }
        movie.CueList = 0xFF;
        movie.Loop = 0;
        movie.Request = 1;
        Yielded = true;
        // Ten bytes: the two-byte opcode plus four two-byte operands.
        Advance(10);
    }

    /// <summary>
    /// Like PlayMovie, it yields in place while the field is not running, so the instruction runs
    /// again next tick.
    /// </summary>
    private void PlayMovieRange()
    {
        if (!Host.FieldRunning)
        {
            Yielded = true;
            return;
        }
        FieldMovie movie = Host.Movie;
        // The mode byte at offset 12 gives Operand one bit per operand, 0x80 for the first down to
        // 0x08 for the fifth.
        int mode = U8(12);
        movie.File = (short)Operand(2, mode, 0x80);
        movie.Sector = (ushort)Operand(4, mode, 0x40);
        movie.FirstFrame = (short)Operand(6, mode, 0x20);
        movie.LastFrame = (short)Operand(8, mode, 0x10);
        movie.CueList = (short)Operand(10, mode, 0x08);
        // Whole-screen drawing.
        movie.Width = 320; movie.Flags = 0x40; movie.Depth24 = 1;
        movie.X0 = movie.Y0 = movie.X1 = 0; movie.Height = 256; movie.Y1 = 256;
        // Mode keeps only the low nibble of whatever the previous request left there.
        movie.Loop = 0; movie.Mode &= 15; movie.State = 0; movie.Request = 1;
        Yielded = true;
        Advance(13);
    }

    /// <summary>
    /// Unlike the other two starters, it neither waits for the field nor yields, so the script
    /// keeps running in the same tick.
    /// </summary>
    private void TextureMovie()
    {
        FieldMovie movie = Host.Movie;
        movie.File = (short)ImmediateOrVariable(2);
        movie.Sector = (ushort)ImmediateOrVariable(4);
        movie.FirstFrame = (short)ImmediateOrVariable(6);
        movie.LastFrame = (short)ImmediateOrVariable(8);
        int mode = ImmediateOrVariable(10) & 0xFFFF;
        // For example, a mode word of 254 (0xFE) sets Loop, gives Flags 0x40 and Mode 0x0E.
        movie.Loop = (short)(mode == 254 ? 1 : 0);
        movie.X0 = movie.X1 = (short)ImmediateOrVariable(12);
        movie.Y0 = movie.Y1 = (short)ImmediateOrVariable(14);
        movie.Width = (short)ImmediateOrVariable(16);
        movie.Height = (short)ImmediateOrVariable(18);
        movie.Flags = mode & 0x40;
        movie.CueList = 0xFF;
        movie.State = 2;
        movie.Depth24 = 0;
        movie.Mode = (short)(mode & 0x0F);
        movie.Request = 1;
        Advance(20);
    }

    // -- sec35: particles at 0x544bc ------------------------------------------

    private void RegisterParticles()
    {
        // Actor 255 is turned into actor 0 both for the reset and for the recorded actor; the
        // mode, rig and bone operands follow at offsets 3, 5 and 7.
        Register(0x18f, vm =>
        {
            int actor = vm.ActorOperand(2);
            vm.ResetParticles(actor == 255 ? 0 : actor, actor == 255 ? 0 : actor, 3);
            vm.Advance(9);
        });
        // Here only the reset target maps 255 to 0, so the recorded actor can stay 255; operands
        // follow at offsets 4, 6 and 8.
        Register(0x1c2, vm =>
        {
            int actor = vm.ImmediateOrVariable(2);
            vm.ResetParticles(actor == 255 ? 0 : actor, actor, 4);
            vm.Advance(10);
        });
        Register(0x190, vm =>
        {
            FieldParticles particles = vm.Host.Particles;
            particles.Selected = vm.ImmediateOrVariable(2);
            FieldParticleBank bank = vm.BeginParticleBank();
            bank.SpeedScale = 1;
            // The bank's actor is the one recorded by the last reset, not an operand.
            bank.Actor = (short)particles.ResetActor;
            bank.Word00 = 0;
            particles.BankActor = bank.Actor;
            bank.Angle = 0;
            bank.Count = (short)vm.ImmediateOrVariable(4);
            bank.Delay = (short)vm.ImmediateOrVariable(6);
            bank.EmissionTicks = (short)vm.ImmediateOrVariable(8);
            // Clears every view entry, including both halves later written by 0x1c8 and 0x1c9.
            Array.Clear(bank.Views);
            vm.EndParticleBank();
            // Each particle opcode adds 4 to Budget.
            vm.Budget += 4;
            vm.Advance(10);
        });
        Register(0x191, vm =>
        {
            FieldParticleBank bank = vm.BeginParticleBank();
            int mode = vm.U8(14);
            bank.StartX = (short)vm.Operand(2, mode, 0x80);
            bank.StartY = (short)vm.Operand(4, mode, 0x40);
            bank.StartZ = (short)vm.Operand(6, mode, 0x20);
            bank.EndX = (short)vm.Operand(8, mode, 0x10);
            bank.EndY = (short)vm.Operand(10, mode, 0x08);
            bank.EndZ = (short)vm.Operand(12, mode, 0x04);
            vm.EndParticleBank();
            vm.Budget += 4;
            vm.Advance(15);
        });
        Register(0x192, vm =>
        {
            FieldParticleBank bank = vm.BeginParticleBank();
            int mode = vm.U8(14);
            bank.Speed = vm.Operand(2, mode, 0x80);
            bank.GravityX = (short)vm.Operand(4, mode, 0x40);
            bank.GravityY = (short)vm.Operand(6, mode, 0x20);
            bank.GravityZ = (short)vm.Operand(8, mode, 0x10);
            bank.StartRange = (short)vm.Operand(10, mode, 0x08);
            bank.EndRange = (short)vm.Operand(12, mode, 0x04);
            vm.EndParticleBank();
            vm.Budget += 4;
            vm.Advance(15);
        });
        Register(0x193, vm =>
        {
            FieldParticles particles = vm.Host.Particles;
            FieldParticleBank bank = vm.BeginParticleBank();
            bank.StartDelay = (short)vm.ImmediateOrVariable(2);
            bank.EndDelay = (short)vm.ImmediateOrVariable(4);
            bank.Shape = (short)vm.ImmediateOrVariable(6);
            int spread = vm.ImmediateOrVariable(8), wall = vm.ImmediateOrVariable(10);
            // Shift binds tighter than OR: spread lands in bit 0, wall in bit 1, and the reset
            // mode is ORed over them; spread 1, wall 1, mode 0x10 gives 0x13.
            bank.Flags = (ushort)(spread | wall << 1 | particles.Mode);
            bank.Rig = (short)particles.Rig;
            bank.Bone = (short)particles.Bone;
            vm.EndParticleBank();
            vm.Budget += 4;
            vm.Advance(12);
        });
        Register(0x194, vm =>
        {
            FieldParticleBank bank = vm.BeginParticleBank();
            int mode = vm.U8(10);
            bank.Width = (short)vm.Operand(2, mode, 0x80);
            bank.Height = (short)vm.Operand(4, mode, 0x40);
            bank.Depth = 0;
            bank.WidthDelta = (short)vm.Operand(6, mode, 0x20);
            bank.HeightDelta = (short)vm.Operand(8, mode, 0x10);
            bank.DepthDelta = 0;
            vm.EndParticleBank();
            vm.Budget += 4;
            vm.Advance(11);
        });
        Register(0x195, vm =>
        {
            FieldParticleBank bank = vm.BeginParticleBank();
            int mode = vm.U8(14);
            bank.Red = (byte)vm.Operand(2, mode, 0x80);
            bank.Green = (byte)vm.Operand(4, mode, 0x40);
            bank.Blue = (byte)vm.Operand(6, mode, 0x20);
            bank.RedDelta = (byte)vm.Operand(8, mode, 0x10);
            bank.GreenDelta = (byte)vm.Operand(10, mode, 0x08);
            bank.BlueDelta = (byte)vm.Operand(12, mode, 0x04);
            vm.EndParticleBank();
            vm.Budget += 4;
            vm.Advance(15);
        });
        Register(0x1a5, vm =>
        {
            FieldParticleBank bank = vm.BeginParticleBank();
            int b = vm.ImmediateOrVariable(2);
            bank.SpeedScale = (short)b;
            // ORs the operand into the high byte and keeps the low flags from 0x193; an operand of
            // 3 adds 0x0300, and bits above 15 are lost to the ushort cast.
            bank.Flags = (ushort)(bank.Flags | vm.ImmediateOrVariable(4) << 8);
            bank.Angle = (short)vm.ImmediateOrVariable(6);
            vm.EndParticleBank();
            vm.Budget += 4;
            vm.Advance(8);
        });
        Register(0x1bd, vm =>
        {
            // Operand 1 sets 0x80, 2 sets 0x40, anything else adds no bit; the instruction still
            // spans eight bytes.
            int bits = vm.ImmediateOrVariable(2) switch { 1 => 0x0080, 2 => 0x0040, _ => 0x0000 };
            FieldParticleBank bank = vm.BeginParticleBank();
            bank.Flags = (ushort)(bank.Flags | bits);
            vm.EndParticleBank();
            vm.Budget += 4;
            vm.Advance(8);
        });
        // Writes view entries 0 to 7 for 0x1c8 and 8 to 15 for 0x1c9.
        Register(0x1c8, vm => vm.ParticleViews(0));
        Register(0x1c9, vm => vm.ParticleViews(4));
        Register(0x196, vm =>
        {
            vm.Budget += 4;
            // While Pictures.ScriptRerun is set, the emitter is not started, but the opcode is
            // still consumed.
            if (!vm.Host.Pictures.ScriptRerun)
                vm.Host.StartParticles(vm.Actor);
            vm.Advance(2);
        });
        Register(0x197, vm =>
        {
            vm.Budget += 4;
            vm.Host.StopParticles(vm.Actor, vm.U8(2));
            vm.Advance(3);
        });
    }

    // -- sec37: particle editing over the bank at 0x183c00 ---------------------

    private FieldParticleBank BeginParticleBank()
    {
        FieldParticles particles = Host.Particles;
        FieldParticleBank bank = particles.Current;
        // The bank reference is taken before LoadOverlap, and EndParticleBank must follow every
        // call so the overlap copy is stored back.
        if (particles.OverlapSelected)
            particles.LoadOverlap(Host.Movie, Host.DialogueWindows.Portraits);
        return bank;
    }

    private void EndParticleBank()
    {
        FieldParticles particles = Host.Particles;
        if (particles.OverlapSelected)
            particles.StoreOverlap(Host.Movie, Host.DialogueWindows.Portraits);
    }

    private void ResetParticles(int actor, int recorded, int first)
    {
        FieldParticles particles = Host.Particles;
        // Mode, rig and bone are read from the script before Reset and MapMode run, so both see
        // the new values.
        particles.ResetActor = recorded;
        particles.Mode = ImmediateOrVariable(first);
        particles.Rig = ImmediateOrVariable(first + 2);
        particles.Bone = ImmediateOrVariable(first + 4);
        particles.Reset(actor);
        particles.MapMode();
        Budget += 4;
    }

    /// <summary>
    /// first is 0 or 4; entry first * 2 + i gets the operand at offset 2 + 2i, chosen by mode bit
    /// 0x80 &gt;&gt; i, so the eighth operand uses bit 0x01.
    /// </summary>
    private void ParticleViews(int first)
    {
        FieldParticleBank bank = BeginParticleBank();
        short[] views = bank.Views;
        int mode = U8(18);
        for (int i = 0; i < 8; i++)
            views[first * 2 + i] = (short)Operand(2 + 2 * i, mode, 0x80 >> i);
        EndParticleBank();
        Budget += 4;
        // Nineteen bytes: opcode, eight two-byte operands and the mode byte at offset 18.
        Advance(19);
    }
}
