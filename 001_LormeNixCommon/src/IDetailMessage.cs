/*
 * Contract for objects that expose a read-only detail message string.
 */
namespace LormeNix.Common
{
    public interface IDetailMessage
    {
        string DetailMessage { get;  }
    }
}
