using System;

namespace XNua {
    public class Clock : LuaFunction {
        public Clock(LuaReference globals)
            : base(globals) {

        }
        /// <summary>
        /// Only minutes, seconds and milliseconds of wall time are counted, so the value wraps
        /// every hour. For example, 12:34.5 gives 754.5.
        /// </summary>
        public override int Execute(LuaState L) {

            double d;
            d = (DateTime.Now.Minute * 60d + DateTime.Now.Second + DateTime.Now.Millisecond / 1000d);

            L.Stack[L.Stack.Top++] = d;
            return 1;
        }
    }

    public class Time : LuaFunction {
        public Time(LuaReference globals)
            : base(globals) {

        }
        /// <summary>
        /// Pushes a value only for a table argument missing year, month or day. In every other case
        /// it still reports one result without pushing.
        /// </summary>
        public override int Execute(LuaState L) {
            if (L.Stack[L.Stack.Base].O != null) {
                if (L.Stack[L.Stack.Base].O is LuaTable) {
                    LuaTable d = (LuaTable)L.Stack[L.Stack.Base].O;
                    if (d["year"].O == NilClass.Instance
                        || d["month"].O == NilClass.Instance
                        || d["day"].O == NilClass.Instance) {
                        // call os.time() with no parameters.
                        double time = (double) (DateTime.Now.ToFileTime() * 0.0000001);
                        // the Lua Time since 1/1/1970 and .Net since 1/1/1601
                        L.Stack[L.Stack.Top] = time;
                        L.Stack.Top++;
                    } 
                }
            }
            return 1;
        }
    }
}
