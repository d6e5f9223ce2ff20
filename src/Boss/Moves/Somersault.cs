/*
 * Holds fixed tuning numbers for the somersault. The Karmelita values are compile-time constants,
 * and the air range, apex and wall margin are read-only properties that compute nothing.
 */
namespace Vespa.Boss.Moves;

/// The somersault's numbers: Karmelita's brakes and rise, the range of quiet air (0.4-0.55),
/// the highest apex (10.5) and the margin kept off the walls.
internal static class Somersault
{
  public const float KarmelitaBrakeX = 0.9f;
  public const float KarmelitaBrakeY = 0.875f;
  public const float KarmelitaRise = 0.36f;
  public const int KarmelitaPose = 5;
  public const int KarmelitaUncurl = 0;
  public const int KarmelitaLift = 4;
  public static float MinAir => 0.4f;
  public static float MaxAir => 0.55f;
  public static float ApexMax => 10.5f;
  public static float WallMargin => 1.2f;
}
