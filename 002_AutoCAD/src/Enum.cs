/*
 * Declares two enums; AnnotationAlignmentInfo is stored in one byte.
 */
using System.Windows;

public enum TextCategory
{
    Default,
    FoamAnnotation
}

public enum AnnotationAlignmentInfo : byte
{
    Unknow,
    LeftUp,
    LeftDown,
    RightUp,
    RightDown,
    Middle
}
