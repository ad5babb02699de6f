/*
 * Formats a finite float floored to one decimal place, otherwise "?".
 */
namespace Lanvevex;

public static class JdAttributeNumber
{
    public static string OneDecimal(float value) => float.IsFinite(value) ? (Math.Floor((Math.Abs(value) < 7.9228163e+28f ? (double)(decimal)value : value) * 10) / 10).ToString("0.0") : "?";
}
