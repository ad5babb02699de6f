/*
 * Reads a character's role id, name and level from another process through IJdMemory by following
 * a pointer chain that starts at the image base plus JdMainProfile.GamePointerRva. Every pointer
 * and integer read goes through the bounds-checked Read helper. Any failed or out-of-range read
 * makes the lookup return false instead of throwing. TryRead walks the chain, checks a race field
 * and two fixed image-relative values, decodes a UTF-16 name, then walks the chain again and
 * rejects the result if any link changed. TryReadLevel wraps its own read between two TryRead
 * calls.
 */
using System.Collections.Generic; using System.Text;
namespace Lanvevex;
public interface IJdMemory { bool Read(long address, byte[] buffer); }
/// <summary>Character snapshot confirmed by an identical before/after read.</summary>
public sealed record JdCharacter(int RoleId, string Name);
public sealed class JdCharacterReader {
    private readonly IJdMemory memory; private readonly long imageBase;
    public JdCharacterReader(IJdMemory memory, long imageBase) => (this.memory, this.imageBase) = (memory, imageBase);
    /// <summary>
    /// Only addresses at or above 0x10000 whose whole range ends below 0x7fffffff0000 are passed to
    /// memory. The buffer is allocated even when false is returned.
    /// </summary>
    private bool Read(long address, int size, out byte[] bytes) {
        bytes = new byte[size];
        return address >= 0x10000 && address < 0x7fffffff0000L - size && memory.Read(address, bytes);
    }
    /// <summary>
    /// The 8 bytes are decoded by BitConverter and must fall in the same range Read accepts, so a
    /// null or small pointer fails here before anything dereferences it.
    /// </summary>
    private bool Pointer(long address, out long value) {
        value = 0;
        if (!Read(address, 8, out byte[] bytes)) return false;
        value = BitConverter.ToInt64(bytes);
        return value >= 0x10000 && value < 0x7fffffff0000L;
    }
    private bool Int(long address, out int value) {
        value = 0; if (!Read(address, 4, out byte[] bytes)) return false;
        value = BitConverter.ToInt32(bytes); return true;
    }
    /// <summary>
    /// The level is accepted only if TryRead equals expected both before and after, with record
    /// equality on role id and name. The core pointer must be unchanged and the int must read the
    /// same twice. Values outside 1 to 1000 are rejected.
    /// </summary>
    public bool TryReadLevel(JdCharacter expected, out int level) {
        level = 0; if (!TryRead(out JdCharacter? before) || before != expected) return false;
        if (!Pointer(imageBase + JdMainProfile.GamePointerRva, out long context)
         || !Pointer(context + 0x38, out long player)
         || !Pointer(player + 0x60, out long core)
         || !Int(core + 0x54c, out int first) || first is < 1 or > 1000) return false;
        if (!TryRead(out JdCharacter? after) || after != expected || !Pointer(player + 0x60, out long check)
         || check != core || !Int(core + 0x54c, out int second) || second != first) return false;
        level = first; return true;
    }
    public bool TryRead(out JdCharacter? character) {
        character = null;
        if (!Pointer(imageBase + JdMainProfile.GamePointerRva, out long context)
         || !Pointer(context + 0x38, out long player)
         || !Int(player + 0x178, out int race) || race != 2
         || !Pointer(player + 0x60, out long core)
         || !Pointer(player, out long shape) || shape != imageBase + 0x1076298
         || !Pointer(core, out long native) || native != imageBase + 0x1090928)
            return false;
        if (!Int(core + 0x540, out int roleId) || roleId <= 0
         || !Pointer(core + 0x1220, out long text)) return false;
        var name = new StringBuilder();
        bool terminated = false;
        // At most 64 UTF-16 units are read, 2 bytes at a time, and a name with no zero terminator
        // within them fails. Example: "Ann" reads three characters, then finds the zero at text +
        // 6.
        for (int i = 0; i < 64; i++) {
            if (!Read(text + i * 2, 2, out byte[] pair)) return false;
            char ch = (char)BitConverter.ToUInt16(pair);
            if (ch == 0) { terminated = true; break; }
            // A control character or U+FFFD aborts the whole read instead of being skipped.
            if (char.IsControl(ch) || ch == 0xfffd) return false; name.Append(ch);
        }
        if (!terminated || string.IsNullOrWhiteSpace(name.ToString())) return false;
        // The same chain is walked again. If any link differs, the object changed while the name
        // was being read, so the name is discarded.
        if (!Pointer(imageBase + JdMainProfile.GamePointerRva, out long check) || check != context
         || !Pointer(context + 0x38, out long check2) || check2 != player
         || !Int(player + 0x178, out int check3) || check3 != race
         || !Pointer(player + 0x60, out long check4) || check4 != core
         || !Int(core + 0x540, out int check5) || check5 != roleId
         || !Pointer(core + 0x1220, out long check6) || check6 != text) return false;
        character = new JdCharacter(roleId, name.ToString()); return true;
    }
}
