/*
 * Tests the whole compile pipeline. Compiled parses Lua source, dumps it to bytecode, compiles
 * that into an assembly file, loads it and calls the main chunk. Each test then compares the
 * returned values with CLR values: Lua numbers come back as double, strings as string and booleans
 * as bool. One test writes a chunk byte by byte, so bytecode the parser never produced is also
 * compiled. Others drive the host API (stack, PCall, LuaDelegate) after a script has set globals.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using XNua;
using XNua.LuaParser;
using Xunit;

namespace XNua.Tests
{
    /// <summary>
    /// Compiles Lua source as the example does: parse, dump, compile to an assembly, load and run.
    /// </summary>
    public static class Compiled
    {
        /// <summary>
        /// A single temporary folder, created when the class is first used, receives every compiled
        /// assembly.
        /// </summary>
        static readonly string Dir = Directory.CreateTempSubdirectory("xnua-tests").FullName;
        /// <summary>
        /// Numbers each chunk so every assembly file and its main type get a name of their own,
        /// e.g. script1, then script2.
        /// </summary>
        static int count;

        /// <summary>
        /// Returns the type of the chunk's main function, named after the chunk name given to
        /// ParseString. The DLL is fully written and the parser disposed before the assembly is
        /// loaded.
        /// </summary>
        public static Type Compile(string source)
        {
            string name = "script" + ++count;
            string path = Path.Combine(Dir, name + ".dll");
            using (Parser parser = new Parser())
            {
                MemoryStream chunk = new MemoryStream();
                parser.ProtoToByteCode(parser.ParseString(source, name), chunk);
                // Rewind so ByteCodeToIL reads the dump from its first byte.
                chunk.Position = 0;
                parser.ByteCodeToIL(chunk, path);
            }
            // The main type is looked up by the bare chunk name, e.g. script3, with no namespace.
            return Assembly.LoadFrom(path).GetType(name);
        }

        /// <summary>
        /// Builds the main chunk around the state's globals table, calls it with no arguments and
        /// returns its results.
        /// </summary>
        public static object[] Run(LuaState L, string source)
        {
            LuaFunction main = (LuaFunction)Activator.CreateInstance(Compile(source), L.Globals);
            // Room for 32 results; every test here returns fewer (the most is 19).
            object[] results = new object[32];
            int n = main.Call(L, new object[0], results);
            // Call returns how many results it wrote, so resizing drops the unused null slots; a
            // script that returns nothing yields an empty array.
            Array.Resize(ref results, n);
            return results;
        }

        public static object[] Run(string source)
        {
            return Run(new LuaState(), source);
        }
    }

    public class PipelineTests
    {
        [Fact]
        public void ParseFileParseStringAndASyntaxError()
        {
            // The process id in the name keeps separate test runs from sharing one script file.
            string file = Path.Combine(Path.GetTempPath(), "xnua-parse-" + Environment.ProcessId + ".lua");
            File.WriteAllText(file, "local x = 1\nreturn x + 1\n");
            using (Parser parser = new Parser())
            {
                // Both entry points, file and string, are checked to produce a prototype that
                // dumps to a chunk of real size.
                foreach (ProtoWrapper proto in new[] { parser.ParseFile(file), parser.ParseString("print('hi')", "good") })
                {
                    MemoryStream chunk = new MemoryStream();
                    parser.ProtoToByteCode(proto, chunk);
                    Assert.True(chunk.Length > 40);
                }
                // The second line's "local = 2" has no name after local. The error must carry the
                // chunk name as Source, the line as the string "2", and a message with the word
                // near.
                ParseException e = Assert.Throws<ParseException>(() => parser.ParseString("local a = 1\nlocal = 2\n", "bad.lua"));
                Assert.Equal("bad.lua", e.Source);
                Assert.Equal("2", e.LineNum);
                Assert.Contains("near", e.MessageText);
                // Dispose runs here and again at the end of the using block; both calls have to
                // succeed.
                parser.Dispose();
            }
            File.Delete(file);
        }

        [Fact]
        public void ChunkCompilesIntoAnAssemblyFile()
        {
            // A fresh temp subfolder keeps chunk.dll apart from any file of that name written
            // before.
            string path = Path.Combine(Directory.CreateTempSubdirectory("xnua-il").FullName, "chunk.dll");
            using (Parser parser = new Parser())
            {
                MemoryStream chunk = new MemoryStream();
                parser.ProtoToByteCode(parser.ParseString("local function f() return 1 end\nreturn f() + 1", "chunk"), chunk);
                byte[] bytes = chunk.ToArray();
                // The dump must begin with these five bytes, the same ones the hand-built chunk
                // below writes first.
                Assert.Equal(new byte[] { 0x1b, (byte)'L', (byte)'u', (byte)'a', 0x50 }, bytes[..5]);
                parser.ByteCodeToIL(new MemoryStream(bytes), path);
            }
            Assembly assembly = Assembly.LoadFrom(path);
            // The assembly takes the chunk name, and the nested function f becomes chunk_1, a
            // LuaClosure subclass.
            Assert.Equal("chunk", assembly.GetName().Name);
            Assert.True(assembly.GetType("chunk_1").IsSubclassOf(typeof(LuaClosure)));
            LuaState L = new LuaState();
            object[] results = new object[1];
            ((LuaFunction)Activator.CreateInstance(assembly.GetType("chunk"), L.Globals)).Call(L, new object[0], results);
            // f() + 1 is 1 + 1, returned as a double.
            Assert.Equal(2.0, results[0]);
        }

        [Fact]
        public void ChunkInLua50sOwnLayoutWithLocvarsAndUpvalueNames()
        {
            // local a = 1; local function f() return a end; return f() + 41
            MemoryStream chunk = new MemoryStream();
            // The chunk is written by hand rather than by the parser, with local and upvalue names
            // filled in, and then compiled by ByteCodeToIL alone.
            BinaryWriter w = new BinaryWriter(chunk);
            // Writes a string as a length that counts its trailing NUL, then the bytes and the
            // NUL. For example, "a" becomes 2 followed by 'a', 0, and null becomes length 0 with
            // no bytes.
            Action<string> str = s => { w.Write((long)(s == null ? 0 : s.Length + 1)); if (s != null) w.Write(System.Text.Encoding.ASCII.GetBytes(s + "\0")); };
            // Packs an opcode and its A, B and C operands into one instruction word, using the
            // shift positions from OpSizes.
            Func<LuaOpCode, int, int, int, int> abc = (op, a, b, c) => (int)op | a << OpSizes.POS_A | b << OpSizes.POS_B | c << OpSizes.POS_C;
            // Writes an int array as its count followed by each element; new int[8] gives 8 and
            // then eight zeros.
            Action<int[]> ints = v => { w.Write(v.Length); foreach (int i in v) w.Write(i); };
            w.Write(new byte[] { 0x1b, (byte)'L', (byte)'u', (byte)'a', 0x50, 1, 4, 8, 4, 6, 8, 9, 9, 8 });
            w.Write(3.14159265358979323846e7);
            str("=lua50"); w.Write(0); w.Write(new byte[] { 0, 0, 0, 3 });
            ints(new int[8]);
            w.Write(2); str("a"); w.Write(1); w.Write(8); str("f"); w.Write(3); w.Write(8);
            w.Write(0);
            w.Write(2); w.Write((byte)3); w.Write(1.0); w.Write((byte)3); w.Write(41.0);
            w.Write(1);
            str(null); w.Write(1); w.Write(new byte[] { 1, 0, 0, 2 });
            ints(new int[3]); w.Write(0); w.Write(1); str("a"); w.Write(0); w.Write(0);
            // f's code reads upvalue 0 into register 0 and returns that one value; the final
            // RETURN with B 1 returns nothing.
            ints(new[] { abc(LuaOpCode.OP_GETUPVAL, 0, 0, 0), abc(LuaOpCode.OP_RETURN, 0, 2, 0), abc(LuaOpCode.OP_RETURN, 0, 1, 0) });
            // Main loads its first constant into a and builds f's closure. The MOVE right after
            // CLOSURE binds a as f's upvalue, before f is called and its result added to.
            ints(new[] { abc(LuaOpCode.OP_LOADK, 0, 0, 0), abc(LuaOpCode.OP_CLOSURE, 1, 0, 0), abc(LuaOpCode.OP_MOVE, 0, 0, 0),
                abc(LuaOpCode.OP_MOVE, 2, 1, 0), abc(LuaOpCode.OP_CALL, 2, 1, 2), abc(LuaOpCode.OP_ADD, 2, 2, 251),
                abc(LuaOpCode.OP_RETURN, 2, 2, 0), abc(LuaOpCode.OP_RETURN, 0, 1, 0) });
            // Rewind before compiling; the main type is then found under the name lua50.
            chunk.Position = 0;
            string path = Path.Combine(Directory.CreateTempSubdirectory("xnua-lua50").FullName, "lua50.dll");
            using (Parser parser = new Parser())
            {
                parser.ByteCodeToIL(chunk, path);
            }
            LuaState L = new LuaState();
            object[] results = new object[1];
            ((LuaFunction)Activator.CreateInstance(Assembly.LoadFrom(path).GetType("lua50"), L.Globals)).Call(L, new object[0], results);
            // 1 read through the upvalue plus 41 is 42.
            Assert.Equal(42.0, results[0]);
        }

        [Fact]
        public void LocalsGlobalsAndUpvalues()
        {
            // up() turns a into 3. The returned a is taken before outer()() runs up a second time,
            // so the results are 3, 10 and 5 (3 + 2).
            Assert.Equal(new object[] { 3.0, 10.0, 5.0 }, Compiled.Run(@"
                local a, b = 1, 2
                g = 10
                local function up() a = a + b; return a end
                up()
                local function outer() return function() return up() end end
                return a, g, outer()()"));
        }

        [Fact]
        public void ArithmeticComparisonAndLogic()
        {
            // a * b + 2 ^ 3 - 10 / 4 + '0' is 12 + 8 - 2.5 + 0 = 17.5, with the string '0' coerced
            // to a number. The last line checks that and/or return an operand rather than a
            // boolean, and that only nil and false are false, so not 0 is false.
            Assert.Equal(new object[] { 17.5, -3.0, 1024.0, "yyny", "ynyn", "yn", "x", false, 2.0, "small", true, false }, Compiled.Run(@"
                local a, b = 3, 4
                local function yn(c) if c then return 'y' else return 'n' end end
                local s, t = '', ''
                if a < b then s = s .. 'y' else s = s .. 'n' end
                if a <= b then s = s .. 'y' else s = s .. 'n' end
                if b < a then s = s .. 'y' else s = s .. 'n' end
                if a == 3 then s = s .. 'y' else s = s .. 'n' end
                if not (a < b) then t = 'n' else t = 'y' end
                t = t .. yn(a > b) .. yn('a' < 'b') .. yn(a ~= 3)
                return a * b + 2 ^ 3 - 10 / 4 + '0', -a, 2 ^ 10, s, t, yn(b >= a) .. yn(a >= b),
                    nil or 'x', false and 1, 1 and 2, a > b and 'big' or 'small', not nil, not 0"));
        }

        [Fact]
        public void Concatenation()
        {
            // Numbers become text when concatenated: 1 appears with no decimal part and 2.5 as
            // 2.5.
            Assert.Equal(new object[] { "n=1/2.5", "ab12" }, Compiled.Run("local x = 'b' return 'n=' .. 1 .. '/' .. 2.5, 'a' .. x .. 1 .. 2"));
        }

        [Fact]
        public void NumbersReadAndWriteWithADotUnderACommaLocale()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so these results show that number and string
            // conversions ignore the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try {
                Assert.Equal(new object[] { "1.5", 1.5, 4.5, "2.5" },
                    Compiled.Run("return tostring(1.5), tonumber('1.5'), '3.5' + 1, 10 / 4 .. ''"));
            } finally {
                // Restore the culture so later tests run under the original one.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void IfWhileRepeatAndBreak()
        {
            // The loop breaks at i == 7 before adding it, so s = 1 + ... + 6 = 21. repeat tests
            // after each decrement, so r goes from 21 down to 17. s = 21 takes the elseif branch.
            Assert.Equal(new object[] { 21.0, 17.0, "mid" }, Compiled.Run(@"
                local s, i = 0, 0
                while i < 10 do i = i + 1; if i == 7 then break end; s = s + i end
                local r = s
                repeat r = r - 1 until r < 18
                local m
                if s < 10 then m = 'low' elseif s < 30 then m = 'mid' else m = 'high' end
                return s, r, m"));
        }

        [Fact]
        public void NumericFor()
        {
            // Step -3 from 10 gives 10 7 4 1 and stops before -2. A loop whose start is already
            // past its limit runs zero times, leaving none empty.
            Assert.Equal(new object[] { "10 7 4 1 ", 15.0, "" }, Compiled.Run(@"
                local down, up, none = '', 0, ''
                for i = 10, 1, -3 do down = down .. i .. ' ' end
                for i = 1, 5 do up = up + i end
                for i = 1, 0 do none = none .. i end
                return down, up, none"));
        }

        [Fact]
        public void GenericFor()
        {
            // pairs visits all four entries, and ipairs gives 1*10 + 2*20 + 3*30 = 140. A table
            // placed directly after in is walked like pairs, as Lua 5.0 allows, so 7 + 8 = 15 and
            // last is x.
            Assert.Equal(new object[] { 4.0, 140.0, 15.0, "x" }, Compiled.Run(@"
                local keys, sum, plain, last = 0, 0, 0
                for k, v in pairs({x = 1, y = 2, 5, 6}) do keys = keys + 1 end
                for i, v in ipairs({10, 20, 30}) do sum = sum + i * v end
                for k, v in {7, 8} do plain = plain + v end
                for k in {x = 1} do last = k end
                return keys, sum, plain, last"));
        }

        [Fact]
        public void NextGoesOnAfterAStringKey()
        {
            // next must carry on past a string key to reach all four entries, summing 1 + 2 + 10 +
            // 20 = 33; the n > 10 guard caps the loop at 11 passes.
            Assert.Equal(new object[] { 4.0, 33.0 }, Compiled.Run(@"
                local n, sum = 0, 0
                for k, v in next, {x = 1, y = 2, 10, 20} do
                    n = n + 1; sum = sum + v
                    if n > 10 then break end
                end
                return n, sum"));
        }

        [Fact]
        public void AssembliesLoadedBeforeACoroutineStayVisible()
        {
            // An assembly loaded before coroutine.create must still let import_type find
            // System.Math afterwards.
            Assert.Equal(new object[] { true }, Compiled.Run(@"
                load_assembly('System.Private.CoreLib')
                coroutine.create(function() end)
                return import_type('System.Math') ~= nil"));
        }

        [Fact]
        public void FunctionsArgumentsAndResults()
        {
            // Lua 5.0 vararg functions get their extras in the table arg, counted by arg.n, so va
            // sees n = 2. count(multi(), multi()) gets 1 from the first call, cut to one value,
            // plus 3 from the last, giving 4.
            Assert.Equal(new object[] { 2.0, "p", "q", "r", 1.0, 4.0, 3.0, "done", 1.0, 2.0, 3.0 }, Compiled.Run(@"
                local function va(first, ...) return arg.n, first, arg[1], arg[2] end
                local function fixed(a, b) return a end
                local function multi() return 1, 2, 3 end
                local function count(...) return arg.n end
                local function tail(n) if n == 0 then return 'done' end return tail(n - 1) end
                local n, first, p, q = va('p', 'q', 'r')
                local t = {multi()}
                return n, first, p, q, fixed(1, 2, 3), count(multi(), multi()), table.getn(t), tail(10), multi()"));
        }

        [Fact]
        public void ClosuresShareAndCloseUpvalues()
        {
            // Both closures from counter share c, so get sees 2 and then 3. The numeric for gives
            // each closure its own i, and w is a fresh local on every pass, so both strings read
            // 123.
            Assert.Equal(new object[] { 2.0, 3.0, "123", "123" }, Compiled.Run(@"
                local function counter()
                    local c = 0
                    return function() c = c + 1; return c end, function() return c end
                end
                local inc, get = counter()
                inc(); inc()
                local before = get()
                inc()
                local fns, kept = {}, {}
                for i = 1, 3 do fns[i] = function() return i end end
                for _, v in ipairs({1, 2, 3}) do local w = v; kept[v] = function() return w end end
                return before, get(), fns[1]() .. fns[2]() .. fns[3](), kept[1]() .. kept[2]() .. kept[3]()"));

            // With the closure in slot 0 and Base and Top at 1, upvalueindex(1) and (2) must read
            // a and b in the order they were captured.
            LuaState L = new LuaState();
            L.Stack.Values[0] = (LuaClosure)Compiled.Run(L, "local a, b = 'one', 'two'; return function() return a .. b end")[0];
            L.Stack.Base = L.Stack.Top = 1;
            Assert.Equal("one", L.Stack.tostring(L.Stack.upvalueindex(1)));
            Assert.Equal("two", L.Stack.tostring(L.Stack.upvalueindex(2)));
        }

        [Fact]
        public void LargeTableConstructors()
        {
            // The first 110 characters of items are "1,...,40", so u holds 1 to 40 and three()
            // fills 41 to 43 with 1, 2, 3. That gives getn 43 and u[43] = 3.
            string items = string.Join(",", System.Linq.Enumerable.Range(1, 70));
            Assert.Equal(new object[] { 70.0, 32.0, 33.0, 51.0, 70.0, 43.0, 3.0 }, Compiled.Run(
                "local function three() return 1, 2, 3 end local t = {" + items + "} local u = {" + items.Substring(0, 110) + ", three()} " +
                "return table.getn(t), t[32], t[33], t[51], t[70], table.getn(u), u[43]"));
            // 300 numbers and 300 strings make large constructors with many constants; both tables
            // must come back whole.
            string numbers = string.Join(",", System.Linq.Enumerable.Range(1, 300));
            string strings = string.Join(",", System.Linq.Enumerable.Range(1, 300).Select(i => "'s" + i + "'"));
            Assert.Equal(new object[] { 300.0, 64.0, 100.0, 300.0, "s51", "s300" }, Compiled.Run(
                "local t = {" + numbers + "} local s = {" + strings + "} return table.getn(t), t[64], t[100], t[300], s[51], s[300]"));
        }

        [Fact]
        public void MethodCalls()
        {
            // obj:add(2) passes obj as self, giving 5 + 2 = 7. twice computes add(2) + 2 = 9, plus
            // 1 is 10.
            Assert.Equal(new object[] { 7.0, 10.0 }, Compiled.Run(@"
                local obj = {n = 5}
                function obj:add(x) return self.n + x end
                function obj.twice(self, x) return self:add(x) + x end
                return obj:add(2), obj:twice(2) + 1"));
        }

        [Fact]
        public void MetamethodsOfAMetatableSetFromCSharp()
        {
            LuaState L = new LuaState();
            // The script only builds the metatables; the C# below attaches mt to tables a, b and
            // a2, so the metamethods come from a metatable set outside Lua.
            Compiled.Run(L, @"
                mt = {}
                mt.__add = function(x, y) return x.v + y.v end
                mt.__sub = function(x, y) return x.v - y.v end
                mt.__mul = function(x, y) return x.v * y.v end
                mt.__div = function(x, y) return x.v / y.v end
                mt.__pow = function(x, y) return 'pow' end
                mt.__unm = function(x) return -x.v end
                mt.__eq = function(x, y) return x.v == y.v end
                mt.__lt = function(x, y) return x.v < y.v end
                mt.__le = function(x, y) return x.v <= y.v end
                mt.__concat = function(x, y) return 'cat' end
                mt.__index = function(t, k) return k .. '?' end
                mt.__newindex = function(t, k, v) rawset(t, k, v * 10) end
                mt.__call = function(self, x) return self.v + x end
                store = {}
                mt2 = {__index = {inherited = 'yes'}, __newindex = store}");
            // Globals hold LuaValues; O is the referenced object, here the mt table.
            LuaTable mt = (LuaTable)L.Globals["mt"].O;
            // Each entry is "global:v"; for example, "b:2" makes a global b whose v is 2.
            foreach (string name in new[] { "a:1", "b:2", "a2:1" })
            {
                LuaTable t = new LuaTable();
                t["v"] = double.Parse(name.Split(':')[1]);
                t.Metatable = mt;
                L.Globals[name.Split(':')[0]] = t;
            }
            LuaTable c = new LuaTable();
            c.Metatable = (LuaTable)L.Globals["mt2"].O;
            L.Globals["c"] = c;
            // a.w = 4 goes through __newindex, which rawsets 40, and a(5) uses __call for 1 + 5.
            // c.put is routed into store by a table __newindex, so c's own put stays nil.
            Assert.Equal(new object[] { 3.0, -1.0, 2.0, 0.5, "pow", -1.0, "cat", "cat", true, false, true, false, true, "missing?", 40.0, 6.0, "yes", 5.0, null },
                Compiled.Run(L, @"
                a.w = 4
                c.put = 5
                return a + b, a - b, a * b, a / b, a ^ b, -a, a .. '!', '!' .. a, a == a2, a == b, a < b, b <= a, a ~= b,
                    a.missing, rawget(a, 'w'), a(5), c.inherited, store.put, rawget(c, 'put')"));
        }

        [Fact]
        public void RuntimeErrorsReachTheHost()
        {
            // Each script fails at run time by calling nil, indexing a number, doing arithmetic,
            // concatenation or comparison on tables, using a table as a for limit, or indexing an
            // undefined global. Every one must surface as a RuntimeException.
            string[] scripts = { "local f; f()", "local n = 5; return n.field", "return {} + 1", "return {} .. 'x'",
                "return {} < {}", "for i = 1, {} do end", "undefined.field = 1" };
            foreach (string script in scripts)
                Assert.Throws<RuntimeException>(() => Compiled.Run(script));

            LuaState L = new LuaState();
            Compiled.Run(L, "function add(a, b) return a + b end function fail(x) return x.y end");
            LuaFunction add = (LuaFunction)L.Globals["add"].O, fail = (LuaFunction)L.Globals["fail"].O;
            object[] results = new object[1];
            // PCall takes fail and its argument 1.0 from stack slots 0 and 1 below Top, and
            // returns -1 instead of throwing when x.y fails.
            L.Stack.Values[0] = fail;
            L.Stack.Values[1] = 1.0;
            L.Stack.Top = 2;
            Assert.Equal(-1, fail.PCall(L, 1, 1));
            // After a caught error and again after a thrown one, add must still work on the same
            // state.
            add.Call(L, new object[] { 2.0, 3.0 }, results);
            Assert.Equal(5.0, results[0]);
            Assert.Throws<RuntimeException>(() => fail.Call(L, new object[] { 1.0 }, results));
            add.Call(L, new object[] { 2.0, 3.0 }, results);
            Assert.Equal(5.0, results[0]);
        }

        [Fact]
        public void Coroutines()
        {
            object[] r = Compiled.Run(@"
                local log = ''
                local co = coroutine.create(function(a, b)
                    local c = coroutine.yield(a + b)
                    local d, e = coroutine.yield(c * 2)
                    return d + e
                end)
                local _, x = coroutine.resume(co, 1, 2)
                local _, y = coroutine.resume(co, 10)
                local ok, z = coroutine.resume(co, 3, 4)
                local dead = coroutine.resume(co)
                local gen = coroutine.wrap(function(v) for i = 1, 3 do v = coroutine.yield(v + i) end return 'end' end)
                local w = gen(100) .. ' ' .. gen(200) .. ' ' .. gen(300) .. ' ' .. gen(0)
                local failed, err = coroutine.resume(coroutine.create(function() local f; f() end))
                return x, y, ok, z, dead, w, failed, err");
            // The first resume yields 1 + 2 = 3. Resuming with 10 makes c = 10 and yields 20, and
            // resuming with 3, 4 returns 7 with ok true. Resuming a dead coroutine gives false.
            // The wrapped generator yields 101, 202, 303 and then returns end.
            Assert.Equal(new object[] { 3.0, 20.0, true, 7.0, false, "101 202 303 end", false }, r[..7]);
            // The failed coroutine's error comes back as the exception object itself.
            Assert.IsType<RuntimeException>(r[7]);
        }

        [Fact]
        public void LuaDelegateCallsACompiledFunction()
        {
            LuaState L = new LuaState();
            Compiled.Run(L, "function f(a, b) return a + b, a * b, a .. b end");
            // callFunction returns the first result converted to the first return type: 2 + 3 = 5
            // as an int. The other results are written into args at the listed positions, 6.0 at 1
            // and "23" at 3. With one return type and no positions it still returns 5.
            LuaDelegate d = new LuaDelegate();
            d.function = (LuaFunction)L.Globals["f"].O;
            d.returnTypes = new[] { typeof(int), typeof(double), typeof(string) };
            object[] args = new object[4];
            Assert.Equal(5, d.callFunction(args, new object[] { 2, 3 }, new[] { 1, 3 }));
            Assert.Equal(new object[] { null, 6.0, null, "23" }, args);
            d.returnTypes = new[] { typeof(int) };
            Assert.Equal(5, d.callFunction(args, new object[] { 2, 3 }, new int[0]));
        }
    }
}
