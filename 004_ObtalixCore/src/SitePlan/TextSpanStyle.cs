/*
 * Names the two text span styles: superscript and subscript.
 */
namespace Obtalix.Core.SitePlan;

public enum TextSpanStyle
{
    Superscript,
    Subscript
}
