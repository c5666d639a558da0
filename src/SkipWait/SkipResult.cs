/*
 * What one skip step achieved: Nothing to skip, Done (progress was made), Refused (stuck), or
 * Break (a stunning roar ends the whole request).
 */
namespace SpeedrunGym.Source.SkipWait;

internal enum SkipResult
{
    Nothing,
    Done,
    Refused,
    Break,
}
