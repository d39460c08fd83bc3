/*
 * String constants naming certificate element types, image fit modes and shape kinds. Code that
 * compares against them must match these exact uppercase values.
 */
namespace EBD_Ixvito.Models;

/// <summary>
/// Four element kinds. Any other string matches none of these constants.
/// </summary>
public static class CertificateElementType
{
    public const string Text = "TEXT";
    public const string Image = "IMAGE";
    public const string Shape = "SHAPE";
    public const string Signature = "SIGNATURE";
}

public static class CertificateImageFit
{
    public const string Contain = "CONTAIN";
    public const string Cover = "COVER";
    public const string Stretch = "STRETCH";
}

/// <summary>
/// Twelve shape names, from simple rectangles to stars and hearts, stored as uppercase strings.
/// </summary>
public static class CertificateShapeKind
{
    public const string Rectangle = "RECTANGLE";
    public const string Ellipse = "ELLIPSE";
    public const string Triangle = "TRIANGLE";
    public const string Diamond = "DIAMOND";
    public const string Line = "LINE";
    public const string Star = "STAR";
    public const string Pentagon = "PENTAGON";
    public const string Hexagon = "HEXAGON";
    public const string Parallelogram = "PARALLELOGRAM";
    public const string Arrow = "ARROW";
    public const string Cross = "CROSS";
    public const string Heart = "HEART";
}
