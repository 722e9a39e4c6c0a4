/*
 * Implements Lua's type: it overwrites the top slot with the type name of argument 1, which is "no
 * value" when there is none, and returns that single result.
 */
namespace XNua {
    public class LuaType : LuaFunction 
    {
        public LuaType(LuaReference globals)
            : base(globals) {
            
        }

        public override int Execute(LuaState L) {
            int end = L.Stack.Top - 1;
            L.Stack[end] = L.Stack.typename(1);
            return 1;
        }
    }
}
