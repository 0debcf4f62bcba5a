/*
 * Paints a red placeholder hint over a text box whose text is empty or only whitespace, after the
 * normal painting. The hint is drawn only, so Text stays empty, and text or focus changes
 * invalidate the control so the hint appears or disappears.
 */
namespace Plati;

internal sealed class MissingDataTextBox : TextBox
{
    protected override void WndProc(ref Message message)
    {
        base.WndProc(ref message);
        // The first message code draws through the window handle and the other two draw into the
        // device context carried in WParam. The hint is inset two pixels on each side, left
        // aligned, vertically centred and ended with an ellipsis when it is too wide.
        if ((message.Msg == 0x000F || message.Msg is 0x0317 or 0x0318) &&
            string.IsNullOrWhiteSpace(Text) && IsHandleCreated)
        {
            using var graphics = message.Msg == 0x000F ?
                Graphics.FromHwnd(Handle) : Graphics.FromHdc(message.WParam);
            var area = ClientRectangle;
            area.Inflate(-2, 0);
            TextRenderer.DrawText(graphics, Dictionar.T("Lipsa date"), Font, area,
                Color.Red, BackColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
                                       TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }
}

/// <summary>
/// TextBox.PlaceholderText is not in .NET Framework 4.8: the hint is kept per text box so the
/// forms that set it build and can read it back; the framework draws no cue text for it.
/// </summary>
internal static class TextBoxPlaceholder
{
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> hints = new();
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => hints.TryGetValue(box, out var hint) ? hint : "";
            set { hints.Remove(box); hints.Add(box, value); }
        }
    }
}
