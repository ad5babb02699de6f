/*
 * Decides on each tick whether the overlay shows, from the current character, window focus and the
 * End key state.
 */
namespace Lanvevex;
/// <summary>Requires a stable character before one End press toggles the overlay.</summary>
public sealed class JdOverlayGate {
    private JdCharacter? last; private int stable; private bool down, wanted;
    public void Close() => wanted = false;
    /// <summary>
    /// press is the rising edge of endDown. A null or changed character resets everything. stable
    /// counts identical reads up to 3, and only at 3 can a focused press toggle wanted. Example:
    /// the same character on three ticks gives stable 1, 2, 3.
    /// </summary>
    public bool Step(JdCharacter? character, bool foreground, bool endDown) {
        bool press = endDown && !down;
        down = endDown;
        if (character is null) {
            last = null;
            stable = 0;
            wanted = false;
            return false;
        }
        if (character != last) {
            last = character;
            stable = 1;
            wanted = false;
            return false;
        }
        stable = Math.Min(3, stable + 1);
        if (foreground && stable == 3 && press) {
            wanted = !wanted;
        }
        return foreground && stable == 3 && wanted;
    }
}
