using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace XNua.LuaParser
{
    public partial class Parser
    {
        /// <summary>
        /// Parses Lua 5.0 source. A syntax error, reported by Lua as "chunk:line: message", is
        /// thrown as a ParseException with those three parts.
        /// </summary>
        public unsafe ProtoWrapper ParseString(string input, string chunkname)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            fixed (byte* buffer = bytes)
            {
                LoadFx fx;
                fx.Buffer = (sbyte*)buffer;
                fx.Length = bytes.Length;
                fx.Served = false;
                if (LuaNative.lua_load(this.L, LuaNative.ReadChunk, &fx, chunkname) != 0)
                {
                    string message = Marshal.PtrToStringUTF8((IntPtr)LuaNative.lua_tostring(this.L, -1));
                    LuaNative.lua_remove(this.L, -1);
                    Match parts = Regex.Match(message, @"^(.*?):(\d+): (.*)$", RegexOptions.Singleline);
                    throw new ParseException(parts.Groups[1].Value, parts.Groups[2].Value, parts.Success ? parts.Groups[3].Value : message);
                }
            }
            ProtoWrapper wrapper = new ProtoWrapper((Proto*)LuaNative.lua_topointer(this.L, -1));
            // The state keeps the Proto until it is closed.
            LuaNative.lua_remove(this.L, -1);
            return wrapper;
        }

        /// <summary>
        /// Writes the Lua 5.0 binary chunk of a parsed function to output.
        /// </summary>
        public unsafe void ProtoToByteCode(ProtoWrapper proto, Stream output)
        {
            GCHandle handle = GCHandle.Alloc(output);
            try
            {
                LuaNative.luaU_dump(this.L, proto.Proto, LuaNative.WriteChunk, (void*)GCHandle.ToIntPtr(handle));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
