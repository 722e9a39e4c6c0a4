/*
 * Binds a native Lua library. Empty structs stand for the Lua state and function prototype, and
 * LuaNative declares its exports plus two callbacks: one feeds source text to lua_load, the other
 * copies luaU_dump output into a managed Stream. Parser either borrows a caller's lua_State or
 * opens its own, and on Dispose it closes only a state it opened. ParseFile passes a file's text
 * and name to ParseString, and ByteCodeToIL splits a path and hands it to XNuaCompiler.
 */
using System;
using XNua.LuaParser;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// The native Lua state and function prototype, opaque to managed code.
/// </summary>
public struct lua_State
{
}

public struct Proto
{
}

internal unsafe delegate sbyte* lua_Chunkreader(lua_State* L, void* u, uint* size);
internal unsafe delegate int lua_Chunkwriter(lua_State* L, void* p, uint size, void* u);

internal static class LuaNative
{
    [DllImport("lua50"), SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* lua_topointer(lua_State* L, int idx);
    [DllImport("lua50"), SuppressUnmanagedCodeSecurity]
    public static extern unsafe void lua_remove(lua_State* L, int idx);
    [DllImport("lua50"), SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* lua_tostring(lua_State* L, int idx);
    [DllImport("lua50"), SuppressUnmanagedCodeSecurity]
    public static extern unsafe int lua_gettop(lua_State* L);
    [DllImport("lua50"), SuppressUnmanagedCodeSecurity]
    public static extern unsafe void lua_close(lua_State* L);
    [DllImport("lua50"), SuppressUnmanagedCodeSecurity]
    public static extern unsafe lua_State* lua_open();
    [DllImport("lua50"), SuppressUnmanagedCodeSecurity]
    public static extern unsafe int lua_load(lua_State* L, lua_Chunkreader reader, void* data, string chunkname);
    [DllImport("lua50"), SuppressUnmanagedCodeSecurity]
    public static extern unsafe void luaU_dump(lua_State* L, Proto* f, lua_Chunkwriter writer, void* data);

    /// <summary>
    /// The reader returns the whole buffer on its first call and null on every call after that,
    /// which the Served flag tracks. When Length is 0 even the first call returns null, with size
    /// set to 0.
    /// </summary>
    internal static unsafe sbyte* ReadChunk(lua_State* L, void* u, uint* size)
    {
        // The userdata is a LoadFx: the buffer, its length and an "already served" flag.
        LoadFx* fx = (LoadFx*)u;
        if (!fx->Served)
        {
            fx->Served = true;
            *(int*)size = fx->Length;
            return fx->Length > 0 ? fx->Buffer : null;
        }
        return null;
    }

    /// <summary>
    /// u must be an IntPtr form of a GCHandle whose target is a Stream. Each call copies size bytes
    /// from native memory into a new array, appends them to the stream, and returns 1.
    /// </summary>
    internal static unsafe int WriteChunk(lua_State* L, void* p, uint size, void* u)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(u));
        Stream target = (Stream)handle.Target;
        byte[] buffer = new byte[(int)size];
        Marshal.Copy(new IntPtr(p), buffer, 0, (int)size);
        target.Write(buffer, 0, (int)size);
        return 1;
    }
}

namespace XNua.LuaParser
{
    /// <summary>
    /// What ReadChunk hands to lua_load: the buffer, its length, and whether it was served.
    /// </summary>
    internal unsafe struct LoadFx
    {
        /// <summary>
        /// Read-only to the reader: it must stay valid and unmoved while lua_load runs.
        /// </summary>
        public sbyte* Buffer;
        public int Length;
        /// <summary>
        /// Starts false for a new load, so the buffer is handed out exactly once.
        /// </summary>
        public bool Served;
    }

    public class ProtoWrapper
    {
        private unsafe global::Proto* proto;

        public unsafe ProtoWrapper(global::Proto* proto)
        {
            this.Proto = proto;
        }

        public unsafe global::Proto* Proto
        {
            get
            {
                return this.proto;
            }
            set
            {
                this.proto = value;
            }
        }
    }

    public class ParseException : Exception
    {
        private string lineNum;
        private string messageText;

        /// <summary>
        /// source is stored in Exception.Source, not in Message, so Message keeps the base default.
        /// </summary>
        public ParseException(string source, string lineNum, string messageText)
        {
            this.Source = source;
            this.LineNum = lineNum;
            this.MessageText = messageText;
        }

        public string LineNum
        {
            get
            {
                return this.lineNum;
            }
            set
            {
                this.lineNum = value;
            }
        }

        public string MessageText
        {
            get
            {
                return this.messageText;
            }
            set
            {
                this.messageText = value;
            }
        }
    }

    public partial class Parser : IDisposable
    {
        /// <summary>
        /// True only when this instance opened L itself, which is what allows CloseState to close
        /// it.
        /// </summary>
        private bool ownState;
        private unsafe lua_State* L;


        public unsafe Parser(lua_State* l)
        {
            this.ownState = false;
            this.L = l;
        }

        public unsafe Parser()
        {
            this.ownState = true;
            this.L = LuaNative.lua_open();
        }

        /// <summary>
        /// Clearing ownState after lua_close means a second Dispose does not close the state again.
        /// A borrowed state is never closed here.
        /// </summary>
        private unsafe void CloseState()
        {
            if (this.ownState)
            {
                LuaNative.lua_close(this.L);
                this.ownState = false;
            }
        }

        public ProtoWrapper ParseFile(string filename)
        {
            return ParseString(File.ReadAllText(filename), filename);
        }

        public void ByteCodeToIL(Stream input, string filepath)
        {
            // For "scripts/a.luc" the three parts are name "a", extension ".luc" and directory
            // "scripts".
            string name = Path.GetFileNameWithoutExtension(filepath);
            string extension = Path.GetExtension(filepath);
            string directory = Path.GetDirectoryName(filepath);
            XNuaCompiler.ProduceAssembly(input, directory, name, extension);
        }

        /// <summary>
        /// When disposing is false nothing is released, so the native state is freed only through
        /// Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.CloseState();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
