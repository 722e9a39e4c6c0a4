/*
 * Fills a LuaState's global table with the standard library. Each function object is built with
 * the globals reference and stored under its Lua name, either directly in _G or in a fresh table
 * that is assigned into _G first. InstallStdLib runs the base, math, table, os and coroutine
 * installers in that order, then adds the assembly-loading and type-import entries. The installers
 * only assign entries, so running one again replaces its functions and tables with new instances.
 */
using System;
using System.Reflection;

namespace XNua {
    public class LuaBaseLib {
        public static void InstallStdLib(LuaState L) {
            LuaReference _G = L.Globals;
            InstallBaseLib(L);
            InstallMathLib(L);
            InstallTableLib(L);
            InstallOsLib(L);
            InstallCoroutineLib(L);

            _G["load_assembly"] = new LoadAssembly(_G);
            _G["import_type"] = new ImportType(_G);
            // Stored as the false singleton, so a script that tests _XBOX360 takes its false
            // branch.
            _G["_XBOX360"] = FalseClass.Instance;
        }
        public static void InstallBaseLib(LuaState L) {
            LuaReference _G = L.Globals;
            // The global table refers to itself, so _G.print and print resolve to the same object.
            _G["_G"] = _G;
            _G["next"] = new Next(_G);
            _G["pairs"] = new PairsFactory(_G);
            _G["ipairs"] = new IpairsFactory(_G);
            _G["rawequal"] = new RawEqual(_G);
            _G["rawget"] = new RawGet(_G);
            _G["rawset"] = new RawSet(_G);
            _G["tostring"] = new LuaToString(_G);
            _G["tonumber"] = new LuaToNumber(_G);
            _G["type"] = new LuaType(_G);
            // GetMethod chooses the overload by exact parameter types, so max wraps Math.Max(int,
            // int) and printf wraps Console.WriteLine(int), not the double or string overloads.
            _G["max"] = new MethodProxy(_G, typeof(System.Math).GetMethod("Max", new Type[] { typeof(int), typeof(int) }));
            _G["printf"] = new MethodProxy(_G, typeof(Console).GetMethod("WriteLine", new Type[] { typeof(int) }));
            _G["print"] = new LuaPrint(_G);
            _G["assert"] = new LuaAssert(_G);
        }

        public static void InstallOsLib(LuaState L) {
            LuaReference _G = L.Globals;
            // The os table is wrapped in a LuaValue before its entries are set, so they are
            // written through that value's string indexer.
            LuaValue OS = new LuaValue(new LuaTable());
            _G["os"] = OS;
            OS["clock"] = new LuaValue(new Clock(_G));
            OS["time"] = new LuaValue(new Time(_G));
        }

        public static void InstallMathLib(LuaState L) {
            LuaReference _G = L.Globals;
            LuaValue MathObj = new LuaTable();
            _G["math"] = MathObj;
            MathObj["abs"] = new Abs(_G);
            MathObj["acos"] = new ACos(_G);
            MathObj["asin"] = new ASin(_G);
            MathObj["atan"] = new ATan(_G);
            MathObj["atan2"] = new ATan2(_G);
            MathObj["ceil"] = new Ceil(_G);
            MathObj["cos"] = new Cos(_G);
            MathObj["deg"] = new Deg(_G);
            MathObj["exp"] = new Exp(_G);
            MathObj["floor"] = new Floor(_G);
            MathObj["log"] = new Log(_G);
            MathObj["log10"] = new Log10(_G);
            MathObj["max"] = new Max(_G);
            MathObj["min"] = new Min(_G);
            // The modulo function is exposed under the name "mod", not "fmod".
            MathObj["mod"] = new Modulo(_G);
            MathObj["pow"] = new Pow(_G);
            MathObj["rad"] = new Rad(_G);
            MathObj["sin"] = new Sin(_G);
            MathObj["sqrt"] = new Sqrt(_G);
            MathObj["tan"] = new Tan(_G);
        }

        public static void InstallCoroutineLib(LuaState L) {
            LuaReference _G = L.Globals;
            _G["coroutine"] = new LuaTable();
            // The table is read back from _G after it is stored, so the entries below land in the
            // same table object that _G holds.
            LuaValue cr = _G["coroutine"];
            cr["create"] = new CoCreate(_G);
            cr["resume"] = new CoResume(_G);
            cr["yield"] = new CoYield(_G);
            cr["wrap"] = new CoWrap(_G);
        }

        public static void InstallTableLib(LuaState L) {
            LuaReference _G = L.Globals;
            _G["table"] = new LuaTable();
            // The library table is read back from _G after being stored, and the entries are then
            // written through that value.
            LuaValue tb = _G["table"];

            tb["setn"] = new TableSetN(_G);
            tb["getn"] = new TableGetN(_G);
            tb["insert"] = new TableInsert(_G);
            tb["remove"] = new TableRemove(_G);
        }


    }

}
