/*
 * Rotation direction as numeric codes 1 and 2, with matching lowercase text names.
 */
namespace ZALVOLIX.Models;

/// <summary>
/// Rotation direction codes.
/// </summary>
public static class RotationDirection
{
    public const short Right = 1;
    public const short Left  = 2;

    public const string RightName = "right";
    public const string LeftName  = "left";
}
