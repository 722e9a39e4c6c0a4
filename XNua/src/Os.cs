using System;

namespace XNua {
    public class Clock : LuaFunction {
        public Clock(LuaReference globals)
            : base(globals) {

        }
        /// <summary>
        /// The processor time this process has used, in seconds, as C's clock() counts it.
        /// </summary>
        public override int Execute(LuaState L) {

            double d;
            d = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds;

            L.Stack[L.Stack.Top++] = d;
            return 1;
        }
    }

    public class Time : LuaFunction {
        public Time(LuaReference globals)
            : base(globals) {

        }
        /// <summary>
        /// Pushes the current time for no argument, nil, or a table missing year, month or day.
        /// For a table with year, month and day it pushes the time of that local date, with hour
        /// 12, min 0 and sec 0 when absent. Any other argument is a runtime error, as in Lua.
        /// </summary>
        public override int Execute(LuaState L) {
            LuaValue arg = L.Stack.Top > L.Stack.Base ? L.Stack[L.Stack.Base] : new LuaValue(NilClass.Instance);
            if (arg.O == null || (arg.O != NilClass.Instance && !(arg.O is LuaTable)))
                throw new RuntimeException("bad argument #1 to `time' (table expected)");
            if (arg.O != null) {
                LuaTable d = arg.O as LuaTable;
                if (arg.O == NilClass.Instance || (d != null && (d["year"].O == NilClass.Instance
                        || d["month"].O == NilClass.Instance
                        || d["day"].O == NilClass.Instance))) {
                    // call os.time() with no parameters.
                    // Lua counts the time in seconds since 1970-01-01 UTC
                    double time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    L.Stack[L.Stack.Top] = time;
                    L.Stack.Top++;
                } else if (d != null) {
                    DateTime date = new DateTime((int)d["year"].ToNumber(), (int)d["month"].ToNumber(), (int)d["day"].ToNumber(),
                        d["hour"].O == NilClass.Instance ? 12 : (int)d["hour"].ToNumber(),
                        d["min"].O == NilClass.Instance ? 0 : (int)d["min"].ToNumber(),
                        d["sec"].O == NilClass.Instance ? 0 : (int)d["sec"].ToNumber(), DateTimeKind.Local);
                    L.Stack[L.Stack.Top] = (double)new DateTimeOffset(date).ToUnixTimeSeconds();
                    L.Stack.Top++;
                }
            }
            return 1;
        }
    }
}
