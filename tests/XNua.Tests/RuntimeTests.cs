/*
 * Exercises the runtime without the compiler. The Lua helper calls functions from a new state's
 * globals, either through LuaFunction.Call with CLR arguments or by laying out a stack frame as
 * compiled code does, and converts the results back to CLR objects. Sample and Box are CLR types
 * the interop tests import and call, and Recorder is a host function that captures the frame it
 * ran on. The assembly attribute runs all tests one at a time, since some replace process-wide
 * state such as Trace listeners and Console output.
 */
using System;
using System.Diagnostics;
using System.IO;
using XNua;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XNua.Tests
{
    /// <summary>
    /// Gives the interop tests one member of each kind, including an overload pair that differs
    /// only in parameter type.
    /// </summary>
    public class Sample
    {
        public static string Greeting { get { return "hi"; } }
        public int Count;
        public string Name { get; set; }

        public Sample() { }
        public Sample(int count) { Count = count; }

        public static int Twice(int x) { return 2 * x; }
        public int Bump(int by) { Count += by; return Count; }
        public string Describe(int x) { return "int " + x; }
        public string Describe(string s) { return "string " + s; }
    }

    /// <summary>
    /// Has only an int constructor, so building it from Lua needs the double argument converted.
    /// </summary>
    public class Box
    {
        public int Value;
        public Box(int value) { Value = value; }
    }

    /// <summary>
    /// A host function that records its arguments and returns them with the base it ran on.
    /// </summary>
    public class Recorder : LuaFunction
    {
        public LuaValue[] Args;
        public int Base;
        public Recorder() : base(null) { }
        /// <summary>
        /// Copies the frame from Base up to Top, pushes one string above it and returns the count
        /// 1; called with t and "k", it returns "got 2".
        /// </summary>
        public override int Execute(LuaState L)
        {
            Base = L.Stack.Base;
            Args = new LuaValue[L.Stack.Top - L.Stack.Base];
            Array.Copy(L.Stack.Values, L.Stack.Base, Args, 0, Args.Length);
            L.Stack.Values[L.Stack.Top++] = "got " + Args.Length;
            return 1;
        }
    }

    public static class Lua
    {
        /// <summary>
        /// Calls f with CLR arguments through LuaFunction.Call, keeping up to 8 results; a negative
        /// count is clamped to zero, giving an empty array.
        /// </summary>
        public static object[] Call(LuaState L, LuaValue f, params object[] args)
        {
            object[] results = new object[8];
            int n = ((LuaFunction)f.O).Call(L, args, results);
            Array.Resize(ref results, Math.Max(n, 0));
            return results;
        }

        /// <summary>Calls f as a script does, from a frame whose Base is 3, and returns its results.</summary>
        public static LuaValue[] Run(LuaState L, LuaReference f, params LuaValue[] args)
        {
            // f goes in slot 3 with its arguments after it, so two arguments set Top to 6. After
            // the call, every slot from 3 up to Top holds a result.
            L.Stack.Base = 3;
            L.Stack.Values[3] = f;
            args.CopyTo(L.Stack.Values, 4);
            L.Stack.Top = 4 + args.Length;
            f.Call(L, -1, 1);
            LuaValue[] results = new LuaValue[L.Stack.Top - 3];
            Array.Copy(L.Stack.Values, 3, results, 0, results.Length);
            // Reset Base to 0 so direct uses of the stack afterwards start from the bottom.
            L.Stack.Base = 0;
            return results;
        }

        public static object[] CallV(LuaState L, LuaValue f, params LuaValue[] args)
        {
            // CLRObject turns each LuaValue into its CLR form, e.g. a number into a double and nil
            // into null.
            return Array.ConvertAll(Run(L, f.O, args), v => v.CLRObject);
        }

        public static LuaTable Table(params LuaValue[] items)
        {
            LuaTable t = new LuaTable();
            // Lua arrays start at 1, so items[0] goes under key 1.
            for (int i = 0; i < items.Length; i++) t.SetNum(i + 1, items[i]);
            return t;
        }

        /// <summary>Runs action and returns what it wrote to the Trace listeners.</summary>
        public static string Traced(Action action)
        {
            StringWriter w = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(w);
            Trace.Listeners.Add(listener);
            // Flushing inside the try pushes buffered text to the writer before the listener is
            // removed.
            try { action(); Trace.Flush(); } finally { Trace.Listeners.Remove(listener); }
            return w.ToString();
        }

        public static string Console(Action action)
        {
            // Swaps Console.Out for a string writer and restores it even when action throws.
            TextWriter old = System.Console.Out;
            StringWriter w = new StringWriter();
            System.Console.SetOut(w);
            try { action(); } finally { System.Console.SetOut(old); }
            return w.ToString();
        }
    }

    public class RuntimeTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own state.
        /// </summary>
        LuaState L = new LuaState();

        LuaValue G(string name) { return L.Globals[name]; }

        [Fact]
        public void NewStateHasTheStandardLibrary()
        {
            // Every base library name must be bound to a non-nil value; _G must be the globals
            // table itself and _XBOX360 the false singleton.
            foreach (string name in "_G next pairs ipairs rawequal rawget rawset tostring tonumber type max printf print assert load_assembly import_type".Split(' '))
                Assert.NotEqual(LuaTypes.LUA_TNIL, G(name).type);
            Assert.Same(L.Globals, G("_G").O);
            Assert.Same(FalseClass.Instance, G("_XBOX360").O);
            // The first word of each line names a library table; the remaining words must be
            // functions in it.
            string[] libs = { "math abs acos asin atan atan2 ceil cos deg exp floor log log10 max min mod pow rad sin sqrt tan",
                "table setn getn insert remove", "os clock time", "coroutine create resume yield wrap" };
            foreach (string lib in libs)
            {
                string[] names = lib.Split(' ');
                for (int i = 1; i < names.Length; i++)
                    Assert.Equal(LuaTypes.LUA_TFUNCTION, G(names[0])[names[i]].type);
            }
        }

        [Fact]
        public void BaseFunctions()
        {
            // print writes to Trace, each argument followed by a tab and then a line end.
            Assert.Equal("1\tx\t" + Environment.NewLine, Lua.Traced(() => Lua.Call(L, G("print"), 1.0, "x")));
            // assert with a true value prints nothing. On failure it writes its message arguments
            // to the console, tab-separated, and with only nil it writes "assertion failed!".
            Assert.Equal("", Lua.Console(() => Lua.Call(L, G("assert"), true, "no")));
            Assert.Equal("bad\t2\t" + Environment.NewLine, Lua.Console(() => Lua.Call(L, G("assert"), false, "bad", 2.0)));
            Assert.Equal("assertion failed!" + Environment.NewLine, Lua.Console(() => Lua.CallV(L, G("assert"), NilClass.Instance)));

            Assert.Equal("number", Lua.Call(L, G("type"), 1.0)[0]);
            // type looks only at its first argument.
            Assert.Equal("string", Lua.Call(L, G("type"), "s", 2.0)[0]);
            Assert.Equal("nil", Lua.CallV(L, G("type"), NilClass.Instance)[0]);
            Assert.Equal("table", Lua.CallV(L, G("type"), new LuaTable())[0]);
            Assert.Equal("function", Lua.CallV(L, G("type"), G("print"))[0]);
            Assert.Equal("boolean", Lua.Call(L, G("type"), false)[0]);

            Assert.Equal("12", Lua.Call(L, G("tostring"), 12.0)[0]);
            Assert.Equal(42.0, Lua.Call(L, G("tonumber"), "42")[0]);
            Assert.Equal(true, Lua.Call(L, G("rawequal"), "a", "a")[0]);
            Assert.Equal(false, Lua.Call(L, G("rawequal"), 1.0, 2.0)[0]);

            // rawset and rawget bypass t's __index table, so key 1 reads as nil even though the
            // fallback table has an entry at 1.
            LuaTable t = new LuaTable();
            LuaTable meta = new LuaTable();
            meta[MetaMethods.Index] = Lua.Table("fallback");
            t.Metatable = meta;
            Lua.CallV(L, G("rawset"), t, "k", "v");
            Assert.Equal("v", t["k"].CLRObject);
            Assert.Equal("v", Lua.CallV(L, G("rawget"), t, "k")[0]);
            Assert.Null(Lua.CallV(L, G("rawget"), t, 1.0)[0]);
        }

        [Fact]
        public void NextPairsAndIpairs()
        {
            LuaTable t = Lua.Table(10.0, 20.0, 30.0);
            t["x"] = "a";
            t["y"] = "b";
            // Storing nil leaves no entry, so gone must never appear while iterating.
            t["gone"] = NilClass.Instance;

            // next from nil starts with the array part in order; after the last array key, 3, it
            // moves on to a string key.
            object[] r = Lua.CallV(L, G("next"), t, NilClass.Instance);
            Assert.Equal(new object[] { 1.0, 10.0 }, r);
            Assert.Equal(new object[] { 3.0, 30.0 }, Lua.CallV(L, G("next"), t, 2.0));
            Assert.IsType<string>(Lua.CallV(L, G("next"), t, 3.0)[0]);

            LuaValue pairs = new LuaValue((LuaReference)Lua.CallV(L, G("pairs"), t)[0]);
            string seen = "";
            LuaValue key = NilClass.Instance;
            // Drives the iterator from pairs the way a generic for does. Each pass feeds back the
            // previous key, rebuilt as a LuaValue of the right type, and the loop stops once fewer
            // than two results come back.
            for (r = Lua.CallV(L, pairs, t, key); r.Length == 2; r = Lua.CallV(L, pairs, t, key))
            {
                seen += r[0] + "=" + r[1] + " ";
                key = r[0] is string ? new LuaValue((string)r[0]) : new LuaValue((double)r[0]);
            }
            Assert.StartsWith("1=10 2=20 3=30 ", seen);
            Assert.Contains("x=a ", seen);
            Assert.Contains("y=b ", seen);
            Assert.DoesNotContain("gone", seen);

            // With t[3] cleared, the ipairs iterator returns nothing for control value 2.
            t.SetNum(3, NilClass.Instance);
            LuaValue ipairs = new LuaValue((LuaReference)Lua.CallV(L, G("ipairs"), t)[0]);
            Assert.Equal(new object[] { 1.0, 10.0 }, Lua.CallV(L, ipairs, t, 0.0));
            Assert.Equal(new object[] { 2.0, 20.0 }, Lua.CallV(L, ipairs, t, 1.0));
            Assert.Empty(Lua.CallV(L, ipairs, t, 2.0));
        }

        [Fact]
        public void MaxAndPrintfGoThroughMethodProxy()
        {
            // max is held as a MethodProxy yet still returns the larger argument; printf writes 5
            // and a line end to the console and returns no values.
            Assert.IsType<MethodProxy>(G("max").O);
            Assert.Equal(7.0, Lua.Call(L, G("max"), 3.0, 7.0)[0]);
            Assert.Equal("5" + Environment.NewLine, Lua.Console(() => Assert.Empty(Lua.Call(L, G("printf"), 5.0))));
        }

        [Fact]
        public void MathLibrary()
        {
            LuaValue math = G("math");
            // Each case lists the name, the expected result, then the arguments. For example,
            // mod(-5, 3) must be -2, keeping the dividend's sign as C fmod does.
            object[][] cases = {
                new object[] { "abs", 2.0, -2.0 }, new object[] { "acos", 0.0, 1.0 }, new object[] { "asin", Math.PI / 2, 1.0 },
                new object[] { "atan", Math.PI / 4, 1.0 }, new object[] { "atan2", Math.PI / 2, 1.0, 0.0 }, new object[] { "ceil", 2.0, 1.2 },
                new object[] { "cos", -1.0, Math.PI }, new object[] { "deg", 180.0, Math.PI }, new object[] { "exp", Math.E, 1.0 },
                new object[] { "floor", -2.0, -1.5 }, new object[] { "log", 1.0, Math.E }, new object[] { "log10", 2.0, 100.0 },
                new object[] { "max", 5.0, 1.0, 5.0, 3.0 }, new object[] { "min", 2.0, 4.0, 2.0, 6.0 }, new object[] { "mod", -2.0, -5.0, 3.0 },
                new object[] { "pow", 1024.0, 2.0, 10.0 }, new object[] { "rad", Math.PI, 180.0 }, new object[] { "sin", 1.0, Math.PI / 2 },
                new object[] { "sqrt", 4.0, 16.0 }, new object[] { "tan", 1.0, Math.PI / 4 },
            };
            foreach (object[] c in cases)
            {
                object[] args = new object[c.Length - 2];
                Array.Copy(c, 2, args, 0, args.Length);
                object[] r = Lua.Call(L, math[(string)c[0]], args);
                Assert.Single(r);
                // A 1e-12 tolerance absorbs rounding in the trigonometric results.
                Assert.True(Math.Abs((double)c[1] - (double)r[0]) < 1e-12, c[0] + " gave " + r[0]);
            }
        }

        [Fact]
        public void TableLibrary()
        {
            LuaValue table = G("table");
            LuaTable t = Lua.Table("a", "b", "c");
            Assert.Equal(3.0, Lua.CallV(L, table["getn"], t)[0]);

            // insert without a position appends, and at position 1 shifts the rest up, giving z a
            // b c d; no n field appears on a table that had none.
            Lua.CallV(L, table["insert"], t, "d");
            Lua.CallV(L, table["insert"], t, 1.0, "z");
            Assert.Equal(5.0, Lua.CallV(L, table["getn"], t)[0]);
            Assert.Equal("z a b c d", string.Join(" ", t[1.0], t[2.0], t[3.0], t[4.0], t[5.0]));
            Assert.Same(NilClass.Instance, t["n"].O);

            // remove without a position takes the last element. remove at 2 shifts later elements
            // down and clears the old last slot.
            Assert.Equal(new object[] { "d" }, Lua.CallV(L, table["remove"], t));
            Assert.Equal(new object[] { "a" }, Lua.CallV(L, table["remove"], t, 2.0));
            Assert.Equal("z b c", string.Join(" ", t[1.0], t[2.0], t[3.0]));
            Assert.Same(NilClass.Instance, t[4.0].O);
            Assert.Equal(3.0, Lua.CallV(L, table["getn"], t)[0]);

            // setn records 10 in SizeN, and getn reports it although only 3 elements exist.
            Lua.CallV(L, table["setn"], t, 10.0);
            Assert.Equal(10.0, Lua.CallV(L, table["getn"], t)[0]);
            Assert.Equal(10, t.SizeN);

            // A table with a numeric n field has it raised by insert, from 1 to 2.
            LuaTable withN = Lua.Table("a");
            withN["n"] = 1.0;
            Lua.CallV(L, table["insert"], withN, "b");
            Assert.Equal(2.0, withN["n"].N);

            // On an empty table, getn is 0 and remove returns nothing; insert puts the value at 1.
            LuaTable empty = new LuaTable();
            Assert.Equal(0.0, Lua.CallV(L, table["getn"], empty)[0]);
            Assert.Empty(Lua.CallV(L, table["remove"], empty));
            Lua.CallV(L, table["insert"], empty, "x");
            Assert.Equal("x", empty[1.0].CLRObject);
        }

        [Fact]
        public void OsClockAndTime()
        {
            // os.clock must be a small non-negative number of seconds. os.time with nil, no
            // argument or an empty table gives the current Unix time within ten seconds, and a
            // number argument is an error.
            double clock = (double)Lua.Call(L, G("os")["clock"])[0];
            Assert.InRange(clock, 0, 3600);
            double now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (LuaValue[] args in new[] { new LuaValue[] { NilClass.Instance }, new LuaValue[0], new LuaValue[] { new LuaTable() } })
                Assert.InRange((double)Lua.CallV(L, G("os")["time"], args)[0], now - 10, now + 10);
            Assert.Throws<RuntimeException>(() => Lua.CallV(L, G("os")["time"], 5.0));
        }

        [Fact]
        public void OsTimeOfADateTable()
        {
            LuaTable midnight = new LuaTable(), noon = new LuaTable();
            midnight["year"] = 2000.0; midnight["month"] = 1.0; midnight["day"] = 1.0; midnight["hour"] = 0.0;
            noon["year"] = 2000.0; noon["month"] = 1.0; noon["day"] = 2.0;
            double t0 = (double)Lua.CallV(L, G("os")["time"], midnight)[0];
            // 946684800 is the Unix time of midnight UTC on 1 January 2000, and the result must
            // differ from it by the local offset, so the table is read as local time. noon omits
            // hour, which must then count as 12: one day plus 12 hours is 129600 seconds.
            Assert.Equal(946684800 - TimeZoneInfo.Local.GetUtcOffset(new DateTime(2000, 1, 1)).TotalSeconds, t0);
            Assert.Equal(129600.0, (double)Lua.CallV(L, G("os")["time"], noon)[0] - t0);
        }

        [Fact]
        public void ClrInterop()
        {
            // load_assembly returns nothing whether or not the assembly exists; import_type gives
            // nil for an unknown type.
            Assert.Empty(Lua.Call(L, G("load_assembly"), "XNua.Tests"));
            Assert.Empty(Lua.Call(L, G("load_assembly"), "No.Such.Assembly"));
            Assert.Null(Lua.Call(L, G("import_type"), "XNua.Tests.NoSuchType")[0]);
            // Run keeps the result as a LuaValue, whose CLRObject is the imported Type.
            LuaValue type = Lua.Run(L, G("import_type").O, "XNua.Tests.Sample")[0];
            Assert.Equal(typeof(Sample), type.CLRObject);

            // Indexing the type wrapper with L reaches static members, here the property Greeting
            // and the method Twice.
            Assert.Equal("hi", type.O[L, "Greeting"].CLRObject);
            Assert.Equal(8.0, Lua.CallV(L, type.O[L, "Twice"], 4.0)[0]);

            // Calling a type builds an instance: with 5.0, Count is 5; with no argument the result
            // is still a Sample; and a Box built from 7.0 holds 7.
            LuaValue obj = Lua.Run(L, type.O, 5.0)[0];
            Assert.Equal(5, ((Sample)obj.CLRObject).Count);
            Assert.IsType<Sample>(Lua.CallV(L, type)[0]);
            Assert.Equal(7, ((Box)Lua.CallV(L, new LuaTypeWrapper(typeof(Box)), 7.0)[0]).Value);

            // Field and property writes convert the Lua number and string; Bump takes the instance
            // as its first argument, like self, giving 2 + 3 = 5.
            obj.O[L, "Count"] = 2.0;
            obj.O[L, "Name"] = "box";
            Assert.Equal(2.0, obj.O[L, "Count"].N);
            Assert.Equal("box", obj.O[L, "Name"].CLRObject);
            Assert.Equal(5.0, Lua.CallV(L, obj.O[L, "Bump"], obj, 3.0)[0]);
            // The Lua argument's type picks the Describe overload, a number the int one and a
            // string the string one; an unknown member reads as nil.
            Assert.Equal("int 4", Lua.CallV(L, obj.O[L, "Describe"], obj, 4.0)[0]);
            Assert.Equal("string s", Lua.CallV(L, obj.O[L, "Describe"], obj, "s")[0]);
            Assert.Same(NilClass.Instance, obj.O[L, "Missing"].O);

            // A boolean fits neither Describe overload, so PCall with Describe in slot 0 and obj,
            // true after it returns -1.
            LuaFunction describe = (LuaFunction)obj.O[L, "Describe"].O;
            L.Stack.Values[0] = describe;
            L.Stack.Values[1] = obj;
            L.Stack.Values[2] = TrueClass.Instance;
            L.Stack.Top = 3;
            Assert.Equal(-1, describe.PCall(L, 1, 1));
        }

        [Fact]
        public void OverloadsTakeTheMostExactMatch()
        {
            // Math.Abs, Math.Max and StringBuilder.Append have many overloads; a double argument
            // must keep 2.5 intact, and Append(42.0) must produce "42".
            Lua.Call(L, G("load_assembly"), "System.Private.CoreLib");
            LuaValue math = Lua.Run(L, G("import_type").O, "System.Math")[0];
            Assert.Equal(2.5, Lua.CallV(L, math.O[L, "Abs"], -2.5)[0]);
            Assert.Equal(2.5, Lua.CallV(L, math.O[L, "Max"], 1.5, 2.5)[0]);
            LuaValue sb = Lua.Run(L, Lua.Run(L, G("import_type").O, "System.Text.StringBuilder")[0].O)[0];
            Lua.CallV(L, sb.O[L, "Append"], sb, 42.0);
            Assert.Equal("42", sb.CLRObject.ToString());
        }

        [Fact]
        public void WeakTablesKeepWhatIsStillHeld()
        {
            // key and value stay held by these locals for the whole test, so neither weak mode may
            // drop their entry.
            LuaTable key = new LuaTable(), value = new LuaTable();
            foreach (string mode in new[] { "k", "v" })
            {
                LuaTable t = new LuaTable(), meta = new LuaTable();
                t["a"] = 1.0;
                t["b"] = 2.0;
                t[key] = value;
                // An entry whose key and value nothing else holds: the collection takes it.
                new Action(() => t[new LuaTable()] = new LuaTable())();
                // The mode is set only after the entries exist; a is then written again and must
                // read back 3.
                meta[MetaMethods.Mode] = mode;
                t.Metatable = meta;
                t["a"] = 3.0;
                // Collect, run finalizers and collect again, so anything released by finalizers is
                // gone too before the table is read.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                Assert.Equal(3.0, t["a"].N);
                Assert.Same(value, t[key].O);
                double sum = 0;
                // Walks t with next, where numbers add their value and a table value adds 100. a =
                // 3, b = 2 and the held value give 105, a surviving unheld entry would raise the
                // sum, and sum < 1000 bounds the walk.
                for (LuaValue[] r = Lua.Run(L, G("next").O, t, NilClass.Instance); r.Length == 2 && sum < 1000; r = Lua.Run(L, G("next").O, t, r[0]))
                    sum += r[1].O == null ? r[1].N : 100;
                Assert.Equal(105.0, sum);
                // Assigning the same metatable again must keep the held entry.
                t.Metatable = meta;
                Assert.Same(value, t[key].O);
            }
        }

        [Fact]
        public void HostCalls()
        {
            LuaValue max = G("math")["max"];
            object[] results = new object[2];
            // With CLR values and result types, 9.5f takes part in the comparison and the result
            // comes back as the int 9. With LuaValues, 4.0 stays a double, and calling a plain
            // table throws.
            Assert.Equal(1, ((LuaFunction)max.O).Call(new object[] { 3, 9.5f }, new[] { typeof(int) }, results));
            Assert.Equal(9, results[0]);
            Assert.Equal(1, ((LuaFunction)max.O).Call(new LuaValue[] { 1.0, 4.0 }, results));
            Assert.Equal(4.0, results[0]);
            Assert.Throws<RuntimeException>(() => Lua.Run(L, new LuaTable()));
        }

        [Fact]
        public void MetamethodsFromAFrameAboveZero()
        {
            LuaTable t = new LuaTable();
            LuaTable meta = new LuaTable();
            LuaTable store = new LuaTable();
            store["inherited"] = "yes";
            meta[MetaMethods.Index] = store;
            meta[MetaMethods.NewIndex] = store;
            t.Metatable = meta;
            // A frame above zero, Base 5 and Top 9, checks that metamethod calls work above Top
            // and leave Base and Top as they were.
            L.Stack.Base = 5;
            L.Stack.Top = 9;

            // Indexing with L follows the __index and __newindex tables, while the raw read
            // without L sees neither inherited nor put in t.
            Assert.Equal("yes", t[L, "inherited"].CLRObject);
            Assert.Same(NilClass.Instance, t["inherited"].O);
            t[L, "put"] = 1.0;
            Assert.Same(NilClass.Instance, t["put"].O);
            Assert.Equal(1.0, store["put"].N);

            Recorder index = new Recorder(), newIndex = new Recorder();
            meta[MetaMethods.Index] = index;
            meta[MetaMethods.NewIndex] = newIndex;
            // A function __index gets t and the key as two arguments, in a frame based one past
            // the old Top: 9 + 1 = 10.
            Assert.Equal("got 2", t[L, "k"].CLRObject);
            Assert.Same(t, index.Args[0].O);
            Assert.Equal("k", index.Args[1].CLRObject);
            Assert.Equal(9 + 1, index.Base);
            // 100 writes through __newindex must leave no growth behind: Top and Base end at 9 and
            // 5.
            for (int i = 0; i < 100; i++)
                t[L, "w"] = 2.0;
            Assert.Equal(new object[] { t.CLRObject, "w", 2.0 }, Array.ConvertAll(newIndex.Args, v => v.CLRObject));
            Assert.Equal(9, L.Stack.Top);
            Assert.Equal(5, L.Stack.Base);
            Assert.Same(NilClass.Instance, t["w"].O);

            // Even with Top at the stack's last slot, both metamethods must run and Top must end
            // where it started.
            L.Stack.Top = L.Stack.Values.Length - 1;
            Assert.Equal("got 2", t[L, "k"].CLRObject);
            int full = L.Stack.Top = L.Stack.Values.Length - 1;
            t[L, "w"] = 3.0;
            Assert.Equal(3.0, newIndex.Args[2].N);
            Assert.Equal(full, L.Stack.Top);
        }

        [Fact]
        public void StackIndicesFromTheTopAndInlineNumbers()
        {
            LuaTable withN = Lua.Table("a", "b"), plain = Lua.Table("a", "b");
            withN["n"] = 7.0;
            // Negative indices count down from Top 5, so -2 is slot 3 (withN) and -1 is slot 4
            // (plain), while index 1 is Base, slot 2.
            L.Stack.Base = 2;
            L.Stack.Values[2] = 1.5;
            L.Stack.Values[3] = withN;
            L.Stack.Values[4] = plain;
            L.Stack.Top = 5;
            Assert.False(L.Stack.isstring(1));
            Assert.False(L.Stack.isuserdata(1));
            Assert.Equal(7, L.Stack.aux_getn(-2));
            // aux_setn updates an existing n field, here to 4; on a table without n it sets SizeN
            // and adds no n key.
            L.Stack.aux_setn(-2, 4);
            Assert.Equal(4.0, withN["n"].N);
            L.Stack.aux_setn(-1, 9);
            Assert.Equal(9, plain.SizeN);
            Assert.Same(NilClass.Instance, plain["n"].O);
            Assert.Equal(5, L.Stack.Top);
        }

        [Fact]
        public void CallMetamethodOnATable()
        {
            LuaTable t = new LuaTable();
            LuaTable meta = new LuaTable();
            Recorder handler = new Recorder();
            meta[MetaMethods.Call] = handler;
            t.Metatable = meta;
            // The table sits in slot 4 with two arguments after it. __call receives t itself as an
            // extra first argument, three in all, and its one result replaces the table in slot 4,
            // leaving Top at 5.
            L.Stack.Base = 2;
            L.Stack.Values[4] = t;
            L.Stack.Values[5] = "a";
            L.Stack.Values[6] = 1.0;
            L.Stack.Top = 7;
            t.Call(L, 1, 3);
            Assert.Equal(new object[] { t.CLRObject, "a", 1.0 }, Array.ConvertAll(handler.Args, v => v.CLRObject));
            Assert.Equal("got 3", L.Stack.Values[4].CLRObject);
            Assert.Equal(5, L.Stack.Top);
        }
    }
}
