/*
 * Possible outcome kinds of an update: installed, rolled back, or broken.
 */
namespace Brinoto.Platform.Updates
{
    public enum UpdateOutcomeKind
    {
        Installed,
        RolledBack,
        Broken,
    }
}
