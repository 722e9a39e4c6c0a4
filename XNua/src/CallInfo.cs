/*
 * Mutable value record of three integer fields, with no behavior of its own.
 */
namespace XNua
{
    public struct CallInfo
    {
        public int MaxTop;
        public int LastBase;
        public int NResults;
    }
}
