namespace Bramezo.Battling;

/// <summary>The battle scene: the terrain, both fighters' starting points and facings, and the camera.</summary>
public sealed class BattlingScene
{
    public readonly BattlingTerrain Terrain;
    public readonly BattlingArctangent Arctangent;
    public BattlingVector First, Second;
    public int FirstFacing, SecondFacing;
    public readonly BattlingCamera Camera = new();
    public const int FirstStartX = 16000;
    public const int SecondStartX = 16512;
    public const int StartZ = 16256;
    public const int CameraInitCentre = 16384;

    public BattlingScene(BattlingTerrain terrain, BattlingArctangent arctangent)
    {
        Terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
        Arctangent = arctangent ?? throw new ArgumentNullException(nameof(arctangent));
    }

    /// <summary>Places both fighters on the terrain facing each other and draws the camera's
    /// distance, angle and height around the arena centre.</summary>
    public void Start(ref BattlingRandom random)
    {
        // The fighters start 256 either side of x 16256 on the row z 16256.
        First = new BattlingVector(FirstStartX, 0, StartZ);
        Second = new BattlingVector(SecondStartX, 0, StartZ);
        // Y is set to 0 before sampling, because Height adds the position's own y back.
        First.Y = Terrain.Height(First, true, out _);
        Second.Y = Terrain.Height(Second, true, out _);
        // Both facings come from the direction from the second fighter to the first. The second
        // fighter turns a further 0x800.
        int yaw = Arctangent.Atan2(First.X - Second.X, First.Z - Second.Z);
        FirstFacing = yaw;
        SecondFacing = yaw + 0x800;
        // The draws run in this order: distance 0x800 to 0x27FF, facing, then height. Reordering
        // them changes the camera that a given seed produces.
        int distance = (random.Next() & 0x1FFF) + 0x800;
        // For a non-negative draw the facing runs from 0x500 to 0xAFF.
        int facing = random.Next() % 0x600 + 0x500;
        Camera.Eye.X = CameraInitCentre + (BattlingMath.Sin(facing) * distance >> 12);
        Camera.Eye.Z = CameraInitCentre + (BattlingMath.Cos(facing) * distance >> 12);
        // The eye height runs from -1024 to -3071.
        Camera.Eye.Y = -((random.Next() & 0x7FF) + 0x400);
        Camera.Reference = new(0, 0, 0);
        Camera.Divisor = 0x40;
        Camera.Side = -1;
        Camera.Mirrored = true;
    }

    /// <summary>Steps the camera after both fighters.</summary>
    public void AdvanceCamera() => Camera.Update(First, Second, Terrain, Arctangent, 0);
}
