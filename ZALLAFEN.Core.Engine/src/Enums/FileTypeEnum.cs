/*
 * FileType members take implicit values 0 to 2, while SlashMode states its values explicitly.
 */
namespace ZALLAFEN.Core.Engine.Enums
{
    public enum FileType
    {
        file,
        directory,
        unknown
    }
    public enum SlashMode
    {
        Auto = 0,
        ForwardSlashMode = 1,
        BackwardSlashMode = 2
    }
}
