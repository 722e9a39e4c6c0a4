/*
 * Contract to get and set a wrapped object's member as LuaValue.
 */
namespace XNua
{
    public interface IMemberWrapper
    {
        LuaValue GetValue(object wrapped);
        void SetValue(object wrapped, LuaValue val);
    }
}
