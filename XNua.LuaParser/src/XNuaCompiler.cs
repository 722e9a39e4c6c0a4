/*
 * Compiles a Lua 5.0 binary chunk into a .NET assembly that is saved to disk. ProduceAssembly
 * checks the header. ReadFunction then walks the chunk recursively and builds a flat list of
 * Function records. A first pass over that list defines every type and constructor; a second pass
 * emits each constant table and Execute method and creates the type. The passes are split because
 * a CLOSURE instruction in one function emits a call to the constructor of a nested function that
 * comes later in the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using XNua;

namespace XNua.LuaParser
{
    /// <summary>
    /// Turns a Lua 5.0 binary chunk into a .NET assembly. Each function prototype becomes a public
    /// class deriving from LuaClosure: the main chunk is the class name, the nested functions follow
    /// depth first as name_1, name_2, ... Each instruction of a function is an IL label; the jumps,
    /// tests, loops and returns branch in IL, every other instruction is a call of a LuaClosure method.
    /// </summary>
    public static class XNuaCompiler
    {
        /// <summary>
        /// Holds what is read from one function prototype, plus the builders Define makes for it so
        /// the later passes and the enclosing function can reach them.
        /// </summary>
        private class Function
        {
            public string Name;
            public int NumUpvalues;
            public int NumParams;
            public bool IsVararg;
            public int MaxStackSize;
            /// <summary>
            /// Each entry is a bool, a double, a string, or null; EmitConstants keeps this order,
            /// so LoadK and RK indexes line up with it.
            /// </summary>
            public object[] Constants;
            public Function[] Functions;
            public int[] Code;
            public TypeBuilder Type;
            public FieldBuilder ConstantsField;
            public ConstructorBuilder Constructor;
        }

        public static void ProduceAssembly(Stream input, string directory, string name, string extension)
        {
            BinaryReader reader = new BinaryReader(input);
            // A short stream yields fewer than 14 bytes and fails the length test; beyond the
            // length, only the signature and version byte are checked.
            byte[] header = reader.ReadBytes(14);
            if (header.Length < 14 || header[0] != 0x1b || header[1] != 'L' || header[2] != 'u' || header[3] != 'a' || header[4] != 0x50)
            {
                throw new LoadException("not a Lua 5.0 binary chunk");
            }
            // endianness, sizeof(int), sizeof(size_t), sizeof(Instruction), SIZE_OP, SIZE_A, SIZE_B,
            // SIZE_C, sizeof(lua_Number) and the test number
            int sizeT = header[7];
            // Reads the test number only to step past it; BinaryReader reads it, like every later
            // int and double, as little-endian.
            reader.ReadDouble();
            List<Function> functions = new List<Function>();
            ReadFunction(reader, sizeT, name, functions);

            // typeof(object).Assembly is given as the core library that the emitted metadata
            // refers to.
            PersistedAssemblyBuilder assembly = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
            ModuleBuilder module = assembly.DefineDynamicModule(name);
            // Every constructor must exist before any Execute is emitted, since a CLOSURE emits
            // newobj on a nested function's constructor.
            foreach (Function f in functions)
            {
                Define(module, f);
            }
            foreach (Function f in functions)
            {
                EmitConstants(f);
                EmitExecute(f);
                f.Type.CreateType();
            }
            assembly.Save(Path.Combine(directory, name + extension));
        }

        /// <summary>
        /// Reads a length of 8 bytes when the header's size_t is 8, else 4, then that many bytes
        /// ending in a NUL: "abc" is stored with length 4 and comes back without the zero. A length
        /// of 0 marks an absent string and gives null.
        /// </summary>
        private static string ReadString(BinaryReader reader, int sizeT)
        {
            long size = sizeT == 8 ? (long)reader.ReadUInt64() : reader.ReadUInt32();
            if (size == 0)
            {
                return null;
            }
            byte[] bytes = reader.ReadBytes((int)size);
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length - 1);
        }

        /// <summary>
        /// Reads fields in the order Lua 5.0 dumps them, keeping what the compiler uses and
        /// stepping over the source name, line defined, line info, local variable records (name,
        /// start pc, end pc) and upvalue names.
        /// </summary>
        private static Function ReadFunction(BinaryReader reader, int sizeT, string name, List<Function> functions)
        {
            Function f = new Function();
            // The record is listed before its children are read, so names follow preorder: a chunk
            // "m" whose first child has one child and whose second child has none gives m, m_1,
            // m_2 (the grandchild), then m_3.
            f.Name = functions.Count == 0 ? name : name + "_" + functions.Count;
            functions.Add(f);
            ReadString(reader, sizeT);
            reader.ReadInt32();
            f.NumUpvalues = reader.ReadByte();
            f.NumParams = reader.ReadByte();
            f.IsVararg = reader.ReadByte() != 0;
            f.MaxStackSize = reader.ReadByte();
            int n = reader.ReadInt32();
            reader.ReadBytes(4 * n);
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                ReadString(reader, sizeT);
                reader.ReadInt32();
                reader.ReadInt32();
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                ReadString(reader, sizeT);
            }
            f.Constants = new object[reader.ReadInt32()];
            for (int i = 0; i < f.Constants.Length; i++)
            {
                // The tag is the Lua type: 1 boolean, 3 number, 4 string; any other tag stores
                // null.
                switch (reader.ReadByte())
                {
                    case 1: f.Constants[i] = reader.ReadByte() != 0; break;
                    case 3: f.Constants[i] = reader.ReadDouble(); break;
                    case 4: f.Constants[i] = ReadString(reader, sizeT); break;
                    default: f.Constants[i] = null; break;
                }
            }
            f.Functions = new Function[reader.ReadInt32()];
            for (int i = 0; i < f.Functions.Length; i++)
            {
                // Nested prototypes come before the code, so each child's whole subtree is read
                // and listed before the parent's instructions.
                f.Functions[i] = ReadFunction(reader, sizeT, name, functions);
            }
            f.Code = new int[reader.ReadInt32()];
            for (int i = 0; i < f.Code.Length; i++)
            {
                f.Code[i] = reader.ReadInt32();
            }
            return f;
        }

        /// <summary>
        /// The class, its static constants and its constructor (LuaReference globals).
        /// </summary>
        private static void Define(ModuleBuilder module, Function f)
        {
            f.Type = module.DefineType(f.Name, TypeAttributes.Public | TypeAttributes.Class, typeof(LuaClosure));
            // The array is static, so all closures made from one prototype share one constant
            // array.
            f.ConstantsField = f.Type.DefineField("Constants", typeof(LuaValue[]), FieldAttributes.Public | FieldAttributes.Static);
            f.Constructor = f.Type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new Type[] { typeof(LuaReference) });
            ILGenerator il = f.Constructor.GetILGenerator();
            // Chains to LuaClosure(LuaReference), then stores an empty UpValue array sized to the
            // upvalue count; the binding calls after the creating CLOSURE fill its slots.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, typeof(LuaClosure).GetConstructor(new Type[] { typeof(LuaReference) }));
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldc_I4, f.NumUpvalues);
            il.Emit(OpCodes.Newarr, typeof(UpValue));
            il.Emit(OpCodes.Stfld, typeof(LuaClosure).GetField("UpVals"));
            il.Emit(OpCodes.Ret);
        }

        private static void EmitConstants(Function f)
        {
            // The array is built in the type initializer, so it exists before Execute first reads
            // Constants.
            ILGenerator il = f.Type.DefineTypeInitializer().GetILGenerator();
            il.Emit(OpCodes.Ldc_I4, f.Constants.Length);
            il.Emit(OpCodes.Newarr, typeof(LuaValue));
            il.Emit(OpCodes.Stsfld, f.ConstantsField);
            for (int i = 0; i < f.Constants.Length; i++)
            {
                il.Emit(OpCodes.Ldsfld, f.ConstantsField);
                il.Emit(OpCodes.Ldc_I4, i);
                object k = f.Constants[i];
                if (k is double)
                {
                    il.Emit(OpCodes.Ldc_R8, (double)k);
                    il.Emit(OpCodes.Newobj, typeof(LuaValue).GetConstructor(new Type[] { typeof(double) }));
                }
                else if (k is string)
                {
                    il.Emit(OpCodes.Ldstr, (string)k);
                    il.Emit(OpCodes.Newobj, typeof(LuaValue).GetConstructor(new Type[] { typeof(string) }));
                }
                else
                {
                    // Null, from a nil constant or an absent string, becomes nil; any other value
                    // here is a bool, mapped to its shared singleton.
                    Type type = k == null ? typeof(NilClass) : (bool)k ? typeof(TrueClass) : typeof(FalseClass);
                    il.Emit(OpCodes.Ldsfld, type.GetField("Instance"));
                    il.Emit(OpCodes.Newobj, typeof(LuaValue).GetConstructor(new Type[] { typeof(LuaReference) }));
                }
                il.Emit(OpCodes.Stelem, typeof(LuaValue));
            }
            il.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Emits this.method(L, [Constants,] args...).
        /// </summary>
        private static void EmitCall(ILGenerator il, Function f, string method, bool constants, params int[] args)
        {
            // Loads this, the LuaState, the optional constants, then each int as a literal, so
            // args must match the helper's parameters in order; a bool parameter such as Enter's
            // isVararg takes 0 or 1.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            if (constants)
            {
                il.Emit(OpCodes.Ldsfld, f.ConstantsField);
            }
            foreach (int arg in args)
            {
                il.Emit(OpCodes.Ldc_I4, arg);
            }
            // Instance keeps the lookup unambiguous, because LuaClosure also has private static
            // Arith and SetList under those names. Any value the helper returns stays on the IL
            // stack for the branch or Ret that follows.
            il.Emit(OpCodes.Call, typeof(LuaClosure).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
        }

        private static void EmitExecute(Function f)
        {
            MethodBuilder execute = f.Type.DefineMethod("Execute", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(int), new Type[] { typeof(LuaState) });
            ILGenerator il = execute.GetILGenerator();
            // There is one label per pc plus one past the end, so a skip to pc + 2 from the last
            // instruction still has a target.
            Label[] labels = new Label[f.Code.Length + 1];
            for (int pc = 0; pc < labels.Length; pc++)
            {
                labels[pc] = il.DefineLabel();
            }
            EmitCall(il, f, "Enter", false, f.NumParams, f.IsVararg ? 1 : 0, f.MaxStackSize);
            // These three variables track the binding pseudo-instructions: the register of the
            // newest closure, the number of upvalues it needs, and the number bound so far.
            int closure = 0;
            int upvalues = 0;
            int upvalue = 0;
            for (int pc = 0; pc < f.Code.Length; pc++)
            {
                il.MarkLabel(labels[pc]);
                int i = f.Code[pc];
                LuaOpCode op = (LuaOpCode)(i & OpSizes.MASK_OP);
                int a = (int)((uint)i >> OpSizes.POS_A);
                int b = (i >> OpSizes.POS_B) & OpSizes.MASK_B;
                int c = (i >> OpSizes.POS_C) & OpSizes.MASK_C;
                int bx = (i >> OpSizes.POS_Bx) & OpSizes.MASK_Bx;
                // Bx is biased by MASK_Bx >> 1. A Bx equal to that bias gives sBx 0; one less
                // gives -1.
                int sbx = bx - (OpSizes.MASK_Bx >> 1);
                if (upvalue < upvalues)
                {
                    // the pseudo-instructions after a CLOSURE: where each upvalue comes from
                    EmitCall(il, f, op == LuaOpCode.OP_MOVE ? "UpValLocal" : "UpValShared", false, closure, upvalue++, b);
                    continue;
                }
                switch (op)
                {
                    case LuaOpCode.OP_MOVE: EmitCall(il, f, "Move", false, a, b); break;
                    case LuaOpCode.OP_LOADK: EmitCall(il, f, "LoadK", true, a, bx); break;
                    case LuaOpCode.OP_LOADBOOL:
                        EmitCall(il, f, "LoadBool", false, a, b);
                        if (c != 0)
                        {
                            il.Emit(OpCodes.Br, labels[pc + 2]);
                        }
                        break;
                    case LuaOpCode.OP_LOADNIL: EmitCall(il, f, "LoadNil", false, a, b); break;
                    case LuaOpCode.OP_GETUPVAL: EmitCall(il, f, "GetUpVal", false, a, b); break;
                    case LuaOpCode.OP_GETGLOBAL: EmitCall(il, f, "GetGlobal", true, a, bx); break;
                    case LuaOpCode.OP_GETTABLE: EmitCall(il, f, "GetTable", true, a, b, c); break;
                    case LuaOpCode.OP_SETGLOBAL: EmitCall(il, f, "SetGlobal", true, a, bx); break;
                    case LuaOpCode.OP_SETUPVAL: EmitCall(il, f, "SetUpVal", false, a, b); break;
                    case LuaOpCode.OP_SETTABLE: EmitCall(il, f, "SetTable", true, a, b, c); break;
                    case LuaOpCode.OP_NEWTABLE: EmitCall(il, f, "NewTable", false, a); break;
                    case LuaOpCode.OP_SELF: EmitCall(il, f, "Self", true, a, b, c); break;
                    case LuaOpCode.OP_ADD:
                    case LuaOpCode.OP_SUB:
                    case LuaOpCode.OP_MUL:
                    case LuaOpCode.OP_DIV:
                    // The five binary operators share one helper, which switches on the opcode
                    // passed as an int.
                    case LuaOpCode.OP_POW: EmitCall(il, f, "Arith", true, a, b, c, (int)op); break;
                    case LuaOpCode.OP_UNM: EmitCall(il, f, "Unm", false, a, b); break;
                    case LuaOpCode.OP_NOT: EmitCall(il, f, "Not", false, a, b); break;
                    case LuaOpCode.OP_CONCAT: EmitCall(il, f, "Concat", false, a, b, c); break;
                    // Targets are relative to the next instruction: a JMP at pc 5 with sBx 2 goes
                    // to label 8, and with sBx -1 goes to label 5 itself.
                    case LuaOpCode.OP_JMP: il.Emit(OpCodes.Br, labels[pc + 1 + sbx]); break;
                    case LuaOpCode.OP_EQ:
                    case LuaOpCode.OP_LT:
                    case LuaOpCode.OP_LE:
                        // skips the next instruction when the comparison differs from A
                        EmitCall(il, f, op == LuaOpCode.OP_EQ ? "Eq" : op == LuaOpCode.OP_LT ? "Lt" : "Le", true, b, c);
                        il.Emit(a != 0 ? OpCodes.Brfalse : OpCodes.Brtrue, labels[pc + 2]);
                        break;
                    case LuaOpCode.OP_TEST:
                        EmitCall(il, f, "Test", false, a, b, c);
                        il.Emit(OpCodes.Brtrue, labels[pc + 2]);
                        break;
                    // MaxStackSize lets Call reset Top to the frame's end after a call with a
                    // fixed result count.
                    case LuaOpCode.OP_CALL: EmitCall(il, f, "Call", false, a, b, c, f.MaxStackSize); break;
                    // A tail call runs as an ordinary call with C 0, which keeps every result and
                    // leaves Top past them, so a following RETURN with B 0 can pass them on.
                    case LuaOpCode.OP_TAILCALL: EmitCall(il, f, "Call", false, a, b, 0, f.MaxStackSize); break;
                    case LuaOpCode.OP_RETURN:
                        EmitCall(il, f, "Return", false, a, b);
                        // The count from Return is still on the IL stack and becomes Execute's
                        // result.
                        il.Emit(OpCodes.Ret);
                        break;
                    case LuaOpCode.OP_FORLOOP:
                        EmitCall(il, f, "ForLoop", false, a);
                        il.Emit(OpCodes.Brtrue, labels[pc + 1 + sbx]);
                        break;
                    case LuaOpCode.OP_TFORLOOP:
                        EmitCall(il, f, "TForLoop", false, a, c, f.MaxStackSize);
                        il.Emit(OpCodes.Brtrue, labels[pc + 2]);
                        break;
                    case LuaOpCode.OP_TFORPREP:
                        EmitCall(il, f, "TForPrep", false, a);
                        // After TForPrep swaps a table for a Pairs iterator, control jumps by sBx
                        // as in a JMP.
                        il.Emit(OpCodes.Br, labels[pc + 1 + sbx]);
                        break;
                    case LuaOpCode.OP_SETLIST: EmitCall(il, f, "SetList", false, a, bx); break;
                    // The element count is taken from Top, which SetListO then resets to the frame
                    // size.
                    case LuaOpCode.OP_SETLISTO: EmitCall(il, f, "SetListO", false, a, bx, f.MaxStackSize); break;
                    case LuaOpCode.OP_CLOSE: EmitCall(il, f, "Close", false, a); break;
                    case LuaOpCode.OP_CLOSURE:
                        // Emits this.Closure(L, A, new Nested(this.globals)), so the nested
                        // function shares its creator's globals.
                        Function nested = f.Functions[bx];
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Ldc_I4, a);
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Ldfld, typeof(LuaFunction).GetField("globals"));
                        il.Emit(OpCodes.Newobj, nested.Constructor);
                        il.Emit(OpCodes.Call, typeof(LuaClosure).GetMethod("Closure", BindingFlags.NonPublic | BindingFlags.Instance));
                        closure = a;
                        upvalues = nested.NumUpvalues;
                        upvalue = 0;
                        break;
                }
            }
            // This point is reached only by running past the last instruction or jumping to
            // Code.Length, and the function then returns no values.
            il.MarkLabel(labels[f.Code.Length]);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
        }
    }
}
