/*
 * Carries one dependency problem: the module, what requires it, its kind, and whether it is
 * optional.
 */
namespace Lanvevex
{
    public sealed record DependencyIssue(string Module, string RequiredBy, string Kind, bool Optional);
}
