/*
 * Implementers must expose a readable and writable ErrorEventArgs property.
 */
using ZALLAFEN.Core.Engine.EventObjects;

namespace ZALLAFEN.Core.Engine.Interfaces
{
    public interface ISIMessage
    {
        ErrorEventArgs Error
        {
            get;
            set;
        }
    }
}
