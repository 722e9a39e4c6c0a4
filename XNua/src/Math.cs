/*
 * Math library functions written as host functions, with one class per function. Each Execute
 * turns its arguments into doubles with ToNumber, runs the matching System.Math operation, and
 * leaves one number in the frame's top slot. It then returns 1, so LuaFunction.Call hands that
 * single value to PosCall, which copies it down to the caller.
 */
using System;

namespace XNua {
    public class Abs : LuaFunction {
        public Abs(LuaReference globals)
            : base(globals) {

        }
        /// <summary>
        /// Every math function reads its argument at Base and overwrites the last slot with the
        /// result. A call with no arguments has Top equal to Base, so it reads and writes Base - 1.
        /// </summary>
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // With extra arguments the result overwrites the last one. For example, abs(-3, 7)
            // with Base 4 and Top 6 puts 3 in slot 5, and Call reads the result from Top - 1 = 5.
            L.Stack[last] = Math.Abs(L.Stack[firstArg].ToNumber());
            return 1;
        }
    }

    public class ACos : LuaFunction {
        public ACos(LuaReference globals)
            : base(globals) {

        }
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // Math.Acos gives NaN for an input outside -1 to 1, and the result is in radians.
            L.Stack[last] = Math.Acos(L.Stack[firstArg].ToNumber());
            return 1;
        }
    }

    public class ASin : LuaFunction {
        public ASin(LuaReference globals)
            : base(globals) {

        }
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // As with ACos, an input outside -1 to 1 gives NaN.
            L.Stack[last] = Math.Asin(L.Stack[firstArg].ToNumber());
            return 1;
        }
    }

    public class ATan : LuaFunction {
        public ATan(LuaReference globals)
            : base(globals) {

        }
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // The result lies between -PI/2 and PI/2. ATan2 gives the full-circle angle instead.
            L.Stack[last] = Math.Atan(L.Stack[firstArg].ToNumber());
            return 1;
        }
    }

    public class ATan2 : LuaFunction {
        public ATan2(LuaReference globals)
            : base(globals) {

        }
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // The first argument is y and the second is x, following Math.Atan2(y, x).
            L.Stack[last] = Math.Atan2(L.Stack[firstArg].ToNumber(),
                L.Stack[firstArg + 1].ToNumber());
            return 1;
        }
    }

    public class Ceil : LuaFunction {
        public Ceil(LuaReference globals)
            : base(globals) {

        }
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // Rounds toward positive infinity and keeps a double: 2.1 gives 3 and -2.1 gives -2.
            L.Stack[last] = Math.Ceiling(L.Stack[firstArg].ToNumber());
            return 1;
        }
    }

    public class Cos : LuaFunction {
        public Cos(LuaReference globals)
            : base(globals) {

        }
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // The argument is in radians, so cos(PI) gives -1.
            L.Stack[last] = Math.Cos(L.Stack[firstArg].ToNumber());
            return 1;
        }
    }

    public class Deg : LuaFunction {
        public Deg(LuaReference globals)
            : base(globals) {

        }
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // Dividing by PI/180 converts radians to degrees: PI gives 180.
            L.Stack[last] = L.Stack[firstArg].ToNumber() / (Math.PI / 180);
            return 1;
        }
    }

    public class Exp : LuaFunction {
        public Exp(LuaReference globals)
            : base(globals) {

        }
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // A large input overflows to positive infinity, for example exp(1000).
            L.Stack[last] = Math.Exp(L.Stack[firstArg].ToNumber());
            return 1;
        }
    }

    public class Floor : LuaFunction {
        public Floor(LuaReference globals)
            : base(globals) {

        }
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // Rounds toward negative infinity: 2.9 gives 2 and -2.1 gives -3.
            L.Stack[last] = Math.Floor(L.Stack[firstArg].ToNumber());
            return 1;
        }
    }

    public class Log : LuaFunction {
        public Log(LuaReference globals)
            : base(globals) {

        }
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // Natural logarithm. Zero gives -Infinity and a negative input gives NaN.
            L.Stack[last] = Math.Log(L.Stack[firstArg].ToNumber());
            return 1;
        }
    }

    public class Log10 : LuaFunction {
        public Log10(LuaReference globals)
            : base(globals) {

        }
        public override int Execute(LuaState L) {
            int firstArg = L.Stack.Base;
            int last = L.Stack.Top - 1;
            // Base-10 logarithm: 1000 gives 3, zero gives -Infinity and a negative input gives
            // NaN.
            L.Stack[last] = Math.Log10(L.Stack[firstArg].ToNumber());
            return 1;
        }
    }
}
