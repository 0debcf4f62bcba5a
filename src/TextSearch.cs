/*
 * Accent- and case-insensitive search for the search boxes. Mono's CompareInfo.IndexOf with
 * IgnoreNonSpace does not fold Ș/ș (comma below), so both texts are folded here: decomposed, with
 * the combining marks dropped, then upper-cased; "Șerban" then matches "serban".
 */
using System.Globalization;
using System.Text;

namespace Plati;

static class TextSearch
{
    static string Fold(string s) => new string(s.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).ToUpperInvariant();
    internal static int IndexOf(string text, string term) => Fold(text).IndexOf(Fold(term), StringComparison.Ordinal);
}
