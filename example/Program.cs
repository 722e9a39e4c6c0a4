/*
 * Turns a Lua script file into a .NET assembly and runs it. The parser reads the file into a
 * prototype, dumps it to bytecode in memory, and compiles that bytecode into a DLL in the
 * temporary folder, named after the script. The DLL is then loaded, and the type that carries the
 * script's name is built around the new state's globals and called. Parse and runtime errors are
 * printed and exit with 1; a wrong argument count exits with 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using XNua;
using XNua.LuaParser;

namespace XNua.Example
{
    /// <summary>
    /// Compiles the Lua 5.0 script named on the command line into an assembly in the temporary
    /// folder, then runs its main chunk on a new LuaState and shows what the script prints.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- script.lua");
                return 2;
            }
            string name = Path.GetFileNameWithoutExtension(args[0]);
            string assemblyPath = Path.Combine(Path.GetTempPath(), name + ".dll");
            try
            {
                using (Parser parser = new Parser())
                {
                    ProtoWrapper proto = parser.ParseFile(args[0]);
                    MemoryStream chunk = new MemoryStream();
                    parser.ProtoToByteCode(proto, chunk);
                    // Rewind the dump so ByteCodeToIL reads it from its first byte.
                    chunk.Position = 0;
                    parser.ByteCodeToIL(chunk, assemblyPath);
                }
                Assembly assembly = Assembly.LoadFrom(assemblyPath);
                LuaState L = new LuaState();
                Trace.Listeners.Add(new ConsoleTraceListener());
                LuaFunction main = (LuaFunction)Activator.CreateInstance(assembly.GetType(name), L.Globals);
                main.Call(L, new object[0], new object[0]);
                return 0;
            }
            catch (ParseException e)
            {
                Console.Error.WriteLine(e.Source + ":" + e.LineNum + ": " + e.MessageText);
            }
            catch (RuntimeException e)
            {
                Console.Error.WriteLine("runtime error: " + e.Message);
            }
            return 1;
        }
    }
}
