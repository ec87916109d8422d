/*
 * Names the kinds of preview; Unknown comes first, so it is the default value.
 */
namespace DALSARIO.Explorer.Core.Preview;

public enum PreviewKind { Unknown, Image, Text, Thumbnail }
