// A plain stand-in for the game's API.
namespace Vintagestory.API.MathTools;

public record Cuboidf(float X1, float Y1, float Z1, float X2, float Y2, float Z2);

public class Vec3d { public double X, Y, Z; }
