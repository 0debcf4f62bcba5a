/*
 * A customer choice that displays only its name in lists.
 */
namespace Plati;

internal record CustomerChoice(int Id, string Name) { public override string ToString() => Name; }
