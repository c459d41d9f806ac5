/*
 * Two-valued state where On is 0 and Off is 1, so default(OnOffState) is On.
 */
namespace VideoOS.Central.Server
{
    /// <summary>
    /// On or off state
    /// </summary>
    public enum OnOffState
    {
        On = 0,
        Off = 1
    }
}
