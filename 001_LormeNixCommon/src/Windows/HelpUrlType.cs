/*
 * Kinds of help location; Unknown comes first, so it is the default value.
 */
namespace LormeNix.Common.Windows
{
    enum HelpUrlType
    {
        Unknown,
        AbsoluteFilePath,
        FileName,
        AbsoluteUrl,
        RelativeUrl
    }
}
