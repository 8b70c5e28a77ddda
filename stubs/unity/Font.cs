// Stand-in for Unity's Font: a named font asset (the built-in one comes from Resources.GetBuiltinResource).
namespace UnityEngine;

public sealed class Font : Object
{
}
