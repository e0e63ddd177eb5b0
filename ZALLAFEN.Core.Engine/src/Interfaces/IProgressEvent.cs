/*
 * Implementers expose two settable callbacks: one receiving a ProgressEventArgs per update, one
 * taking nothing to close.
 */
using ZALLAFEN.Core.Engine.EventObjects;

namespace ZALLAFEN.Core.Engine.Interfaces
{
    public delegate void UpdateDelegate(ProgressEventArgs e);
    public delegate void CloseDelegate();

    public interface IProgressEvent
    {
        UpdateDelegate OnUpdateProgress
        {
            get;
            set;
        }

        CloseDelegate OnCloseProgress
        {
            get;
            set;
        }
    }
}
