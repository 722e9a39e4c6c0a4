/*
 * Names and order follow the Lua 5.0 instruction set.
 */
namespace XNua
{
    public enum LuaOpCode
    {
        /// <summary>
        /// Each value is given explicitly, so every instruction number is pinned to its name, from
        /// 0 through 34.
        /// </summary>
        OP_MOVE = 0,
        OP_LOADK = 1,
        OP_LOADBOOL = 2,
        OP_LOADNIL = 3,
        OP_GETUPVAL = 4,
        OP_GETGLOBAL = 5,
        OP_GETTABLE = 6,
        OP_SETGLOBAL = 7,
        OP_SETUPVAL = 8,
        OP_SETTABLE = 9,
        OP_NEWTABLE = 10,
        OP_SELF = 11,
        OP_ADD = 12,
        OP_SUB = 13,
        OP_MUL = 14,
        OP_DIV = 15,
        OP_POW = 16,
        OP_UNM = 17,
        OP_NOT = 18,
        OP_CONCAT = 19,
        OP_JMP = 20,
        OP_EQ = 21,
        OP_LT = 22,
        OP_LE = 23,
        OP_TEST = 24,
        OP_CALL = 25,
        OP_TAILCALL = 26,
        OP_RETURN = 27,
        OP_FORLOOP = 28,
        OP_TFORLOOP = 29,
        OP_TFORPREP = 30,
        OP_SETLIST = 31,
        OP_SETLISTO = 32,
        OP_CLOSE = 33,
        OP_CLOSURE = 34,
    }
}
