/*
 * Delegate signatures converting between CLR objects, LuaValue, and Lua stack slots.
 */
namespace XNua
{
    internal delegate LuaValue ConvFromCLR(object val);
    internal delegate object ConvToCLR(ref LuaValue val);
    internal delegate void ConvToLua(LuaState L, int index, object val);
}
