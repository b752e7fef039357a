/*
 * Renders a flag for the given UI language as one inline SVG markup block, chosen by a switch on
 * the Language parameter. Each flag is sized by its own viewBox, and "xMidYMid slice" scales it to
 * cover its box, cropping whatever overflows. aria-hidden keeps the flag out of the accessibility
 * tree, so any label must come from the surrounding markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MelraNo.Core.Localization;

namespace MelraNo.Ui.Components;

/// <summary>
/// Inline SVG flag for each UI language, drawn from plain shapes with no external asset: the Italian
/// flag for Italian, the United Kingdom for English and Brazil for Portuguese. The flags keep their own
/// colours and fill their box.
/// </summary>
public class LanguageFlag : ComponentBase
{
    /// <summary>
    /// Any value other than the three handled languages renders nothing.
    /// </summary>
    [Parameter, EditorRequired] public UiLanguage Language { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        switch (Language)
        {
            case UiLanguage.Italian:
                // A 3×2 white field with a green stripe on the left and a red stripe on the right,
                // each one unit wide.
                builder.AddMarkupContent(0,
                    "<svg viewBox=\"0 0 3 2\" preserveAspectRatio=\"xMidYMid slice\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">"
                    + "<rect width=\"3\" height=\"2\" fill=\"#f1f2f1\"></rect>\r\n            "
                    + "<rect width=\"1\" height=\"2\" x=\"0\" fill=\"#008c45\"></rect>\r\n            "
                    + "<rect width=\"1\" height=\"2\" x=\"2\" fill=\"#cd212a\"></rect></svg>");
                break;
            case UiLanguage.English:
                // The clip path limits the thin red diagonals to alternating triangles of the
                // flag; it is looked up by its id "langflag-uk" through url(#langflag-uk).
                builder.AddMarkupContent(1,
                    "<svg viewBox=\"0 0 60 30\" preserveAspectRatio=\"xMidYMid slice\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">"
                    + "<clipPath id=\"langflag-uk\"><path d=\"M30,15 h30 v15 z v15 h-30 z h-30 v-15 z v-15 h30 z\"></path></clipPath>\r\n            "
                    + "<rect width=\"60\" height=\"30\" fill=\"#012169\"></rect>\r\n            "
                    + "<path d=\"M0,0 L60,30 M60,0 L0,30\" stroke=\"#fff\" stroke-width=\"6\"></path>\r\n            "
                    + "<path d=\"M0,0 L60,30 M60,0 L0,30\" clip-path=\"url(#langflag-uk)\" stroke=\"#c8102e\" stroke-width=\"4\"></path>\r\n            "
                    + "<path d=\"M30,0 v30 M0,15 h60\" stroke=\"#fff\" stroke-width=\"10\"></path>\r\n            "
                    + "<path d=\"M30,0 v30 M0,15 h60\" stroke=\"#c8102e\" stroke-width=\"6\"></path></svg>");
                break;
            case UiLanguage.Portuguese:
                // A green field, a yellow rhombus, a blue circle and a white arc drawn across the
                // circle.
                builder.AddMarkupContent(2,
                    "<svg viewBox=\"0 0 720 504\" preserveAspectRatio=\"xMidYMid slice\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">"
                    + "<rect width=\"720\" height=\"504\" fill=\"#009c3b\"></rect>\r\n            "
                    + "<path d=\"M360,66 654,252 360,438 66,252 Z\" fill=\"#ffdf00\"></path>\r\n            "
                    + "<circle cx=\"360\" cy=\"252\" r=\"105\" fill=\"#002776\"></circle>\r\n            "
                    + "<path d=\"M285,225 A140,140 0 0 1 441,291\" fill=\"none\" stroke=\"#fff\" stroke-width=\"24\"></path></svg>");
                break;
        }
    }
}
