namespace Lanvevex;

// Declared with the shape its callers need; written in its own issue, it throws until then.

public static class FreshClientDestination
{
    public static string Validate(string folder, bool staging) => throw new NotImplementedException();
    public static void Commit(string staging, string target) => throw new NotImplementedException();
}
