/*
 * Runs each Lua coroutine on its own background thread with its own LuaState, passing control back
 * and forth through two semaphores so that the caller and the coroutine take turns. Resume copies
 * arguments onto the coroutine's stack, releases the resume handle and blocks on the yield handle;
 * Yield does the reverse from inside the coroutine thread. When the function returns or throws a
 * RuntimeException, the thread marks the coroutine dead and releases the yield handle one last
 * time. The Co* classes expose create, resume, yield and wrap as Lua functions.
 */
using System;
using System.Threading;

namespace XNua
{
    public class LuaCoroutine : LuaReference
    {
        private LuaFunction mainFunction;
        private Thread coThread;
        /// <summary>
        /// Set on the coroutine thread once the function has finished; later Resume calls take the
        /// false-and-error path instead.
        /// </summary>
        private bool dead;
        /// <summary>
        /// Read by Resume after it wakes, to choose false instead of true as the first result.
        /// </summary>
        private bool error;

        private LuaState coState;

        public LuaCoroutine(LuaFunction func)
        {
            mainFunction = func;
            dead = false;
            error = false;

            // Both handles are acquired at once, so each later Acquire blocks until the other
            // thread calls Release.
            Semaphore resumeHandle = new Semaphore(1);
            resumeHandle.Acquire();
            Semaphore yieldHandle = new Semaphore(1);
            yieldHandle.Acquire();

            coState = new LuaState();

            // The function sits in the new stack's first slot.
            coState.Stack.Values[coState.Stack.Top++].O = func;
            coState.ResumeHandle = resumeHandle;
            coState.YieldHandle = yieldHandle;

            coThread = new Thread(Start);
            coThread.IsBackground = true;
            coThread.Start();
        }

        public void Start()
        {

            // The thread stays blocked here until the first Resume releases this handle.
            coState.ResumeHandle.Acquire();

            try
            {
                mainFunction.Call(coState, -1, 1);
            }
            catch (RuntimeException e)
            {
                error = true;
                // The wrapped exception replaces whatever was on the stack, so Resume hands back
                // exactly one value after false.
                coState.Stack.Values[coState.Stack.Base].O = new LuaObjectWrapper(e);
                coState.Stack.Top = coState.Stack.Base + 1;
            }
            dead = true;

            // This last release wakes the Resume that is waiting on the yield handle.
            coState.YieldHandle.Release();
        }

        public int Resume(LuaState L)
        {
            if (!dead)
            {
                // The slot at Base holds the coroutine, so only the slots above it are arguments:
                // Base 10 and Top 13 give 2 arguments, in slots 11 and 12.
                int nArgs = L.Stack.Top - L.Stack.Base - 1;
                L.Stack.Top -= nArgs;

                for (int i = 0; i < nArgs; i++)
                {
                    coState.Stack.Values[coState.Stack.Top] = L.Stack.Values[L.Stack.Top + i];
                    coState.Stack.Top += 1;
                }
                coState.ResumeArgs = nArgs;
                coState.ResumeHandle.Release();
                // Blocks until the coroutine yields or finishes.
                coState.YieldHandle.Acquire();

                // Everything from the coroutine's current Base to Top is taken as the yielded or
                // returned values.
                int args = coState.Stack.Top - coState.Stack.Base;
                L.Stack.Check(args);
                coState.Stack.Top -= args;

                L.Stack.Values[L.Stack.Top++].O = (error) ? (LuaReference)FalseClass.Instance : TrueClass.Instance;

                for (int i = 0; i < args; i++)
                {
                    L.Stack.Values[L.Stack.Top++] = coState.Stack.Values[coState.Stack.Top + i];
                }

                return args + 1;
            }

            // Resuming a dead coroutine returns false and an error object.
            L.Stack.Values[L.Stack.Top++].O = FalseClass.Instance;
            L.Stack.Values[L.Stack.Top++].O = new LuaObjectWrapper(new Exception("cannot resume dead coroutine"));
            return 2;
        }
        public static int Yield(LuaState co)
        {
            // Wakes the resumer, then blocks until the next Resume; the resumer's argument count
            // becomes this call's result count.
            co.YieldHandle.Release();
            co.ResumeHandle.Acquire();

            return co.ResumeArgs;
        }
    }

    public class CoCreate : LuaFunction
    {
        public CoCreate(LuaReference globals)
            : base(globals)
        {

        }
        public override int Execute(LuaState L)
        {
            // A non-function first argument makes this cast throw InvalidCastException.
            LuaFunction func = (LuaFunction)L.Stack.Values[L.Stack.Base].O;
            LuaCoroutine coroutine = new LuaCoroutine(func);

            L.Stack.Values[L.Stack.Top++].O = coroutine;

            return 1;
        }
    }

    public class CoResume : LuaFunction
    {
        public CoResume(LuaReference globals)
            : base(globals)
        {

        }
        public override int Execute(LuaState L)
        {
            LuaCoroutine coroutine = (LuaCoroutine)L.Stack.Values[L.Stack.Base].O;
            return coroutine.Resume(L);
        }
    }

    public class CoYield : LuaFunction
    {
        public CoYield(LuaReference globals)
            : base(globals)
        {

        }
        public override int Execute(LuaState L)
        {
            return LuaCoroutine.Yield(L);
        }
    }

    public class CoWrapper : LuaFunction
    {
        private LuaCoroutine coWrapped;
        public CoWrapper(LuaReference globals, LuaCoroutine coWrapped) : base(globals)
        {
            this.coWrapped = coWrapped;
        }
        public override int Execute(LuaState L)
        {
            // Resume skips the slot at Base as the coroutine's: here that is the wrapper's own slot.
            L.Stack.Base--;
            int result = coWrapped.Resume(L);
            L.Stack.Base++;
            // The status value sits just below the results; on true it is dropped from the count,
            // and on false the wrapped exception is rethrown.
            if (L.Stack.Values[L.Stack.Top - result].O == TrueClass.Instance)
                return result - 1;
            else
                throw (Exception)L.Stack.Values[L.Stack.Top - 1].CLRObject;
        }
    }
    public class CoWrap : LuaFunction
    {
        public CoWrap(LuaReference globals) : base(globals)
        {
        }

        public override int Execute(LuaState L)
        {
            LuaFunction func = (LuaFunction)L.Stack.Values[L.Stack.Base].O;
            LuaCoroutine coroutine = new LuaCoroutine(func);

            L.Stack.Values[L.Stack.Top++].O = new CoWrapper(globals, coroutine);

            return 1;
        }
    }
}
