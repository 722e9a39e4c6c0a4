/* lua50.c: a stand-in for the Lua 5.0 C library. It parses Lua source with the Lua 5.1 library
   (liblua5.1.so.0, opened at run time), takes the 5.1 bytecode and translates it into Lua 5.0
   bytecode. Only the calls XNua's parser uses are here: lua_open, lua_close, lua_gettop,
   lua_tostring, lua_remove, lua_topointer, lua_load and luaU_dump.
   Build: gcc -shared -fPIC -O2 -o liblua50.so lua50.c -ldl */

#include <dlfcn.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* ---- Memory ---- */

static void *xrealloc(void *p, size_t n)
{
  p = realloc(p, n ? n : 1);
  if (!p) abort();
  return p;
}

static void *xcalloc(size_t n, size_t size)
{
  void *p = calloc(n ? n : 1, size);
  if (!p) abort();
  return p;
}

static char *xstrdup(const char *s)
{
  return strcpy(xrealloc(NULL, strlen(s) + 1), s);
}

typedef struct Buf { char *p; size_t n, cap; } Buf;

static void put(Buf *b, const void *d, size_t n)
{
  if (b->n + n > b->cap) {
    b->cap = (b->n + n) * 2 + 64;
    b->p = xrealloc(b->p, b->cap);
  }
  memcpy(b->p + b->n, d, n);
  b->n += n;
}

/* ---- Prototypes and the state ---- */

typedef struct Const {
  int type;              /* 0 nil, 1 boolean, 3 number, 4 string */
  double num;            /* number, or the boolean as 0 / 1 */
  size_t len;            /* string size including the closing '\0' */
  char *str;
} Const;

typedef struct Proto {
  char *source;          /* NULL: the parent's */
  int line, nups, nparams, vararg, maxstack;
  int ncode, nk, np;
  unsigned *code;
  int *lines;            /* one per instruction */
  Const *k;
  struct Proto **p;
} Proto;

static void free_proto(Proto *f)
{
  int i;
  if (!f) return;
  for (i = 0; i < f->nk; i++) free(f->k[i].str);
  for (i = 0; i < f->np; i++) free_proto(f->p[i]);
  free(f->source);
  free(f->code);
  free(f->lines);
  free(f->k);
  free(f->p);
  free(f);
}

typedef struct Slot { char *str; Proto *proto; } Slot;

typedef struct lua_State {
  Slot *stack;
  int top, cap;
  Proto **owned;         /* every Proto pushed, freed by lua_close */
  int nowned, capowned;
} lua_State;

static Slot *slot(lua_State *L, int idx)
{
  int i;
  if (!L) return NULL;
  i = idx > 0 ? idx - 1 : L->top + idx;
  return i >= 0 && i < L->top ? &L->stack[i] : NULL;
}

static void push(lua_State *L, char *str, Proto *f)
{
  if (L->top == L->cap) {
    L->cap = L->cap * 2 + 8;
    L->stack = xrealloc(L->stack, L->cap * sizeof *L->stack);
  }
  L->stack[L->top].str = str;
  L->stack[L->top++].proto = f;
  if (f) {
    if (L->nowned == L->capowned) {
      L->capowned = L->capowned * 2 + 8;
      L->owned = xrealloc(L->owned, L->capowned * sizeof *L->owned);
    }
    L->owned[L->nowned++] = f;
  }
}

static void push_fmt(lua_State *L, const char *fmt, ...)
{
  va_list ap;
  int n;
  char *s;
  va_start(ap, fmt);
  n = vsnprintf(NULL, 0, fmt, ap);
  va_end(ap);
  s = xrealloc(NULL, n + 1);
  va_start(ap, fmt);
  vsnprintf(s, n + 1, fmt, ap);
  va_end(ap);
  push(L, s, NULL);
}

lua_State *lua_open(void)
{
  return xcalloc(1, sizeof(lua_State));
}

void lua_close(lua_State *L)
{
  int i;
  if (!L) return;
  for (i = 0; i < L->top; i++) free(L->stack[i].str);
  for (i = 0; i < L->nowned; i++) free_proto(L->owned[i]);
  free(L->stack);
  free(L->owned);
  free(L);
}

int lua_gettop(lua_State *L)
{
  return L ? L->top : 0;
}

const char *lua_tostring(lua_State *L, int idx)
{
  Slot *s = slot(L, idx);
  return s ? s->str : NULL;
}

const void *lua_topointer(lua_State *L, int idx)
{
  Slot *s = slot(L, idx);
  return s ? s->proto : NULL;
}

void lua_remove(lua_State *L, int idx)
{
  Slot *s = slot(L, idx);
  if (!s) return;
  free(s->str);          /* a Proto stays in L->owned */
  memmove(s, s + 1, (L->stack + L->top - s - 1) * sizeof *s);
  L->top--;
}

/* ---- The Lua 5.1 library ---- */

typedef const char *(*Reader51)(void *L, void *ud, size_t *size);
typedef int (*Writer51)(void *L, const void *p, size_t size, void *ud);

static struct {
  void *(*newstate)(void);
  int (*load)(void *L, Reader51 reader, void *ud, const char *name);
  int (*dump)(void *L, Writer51 writer, void *ud);
  const char *(*tolstring)(void *L, int idx, size_t *len);
  void (*settop)(void *L, int idx);
  void (*close)(void *L);
} lua51;

static int open51(void)
{
  static void *lib;
  if (!lib && (lib = dlopen("liblua5.1.so.0", RTLD_NOW | RTLD_LOCAL))) {
    lua51.newstate = (void *(*)(void))dlsym(lib, "luaL_newstate");
    lua51.load = (int (*)(void *, Reader51, void *, const char *))dlsym(lib, "lua_load");
    lua51.dump = (int (*)(void *, Writer51, void *))dlsym(lib, "lua_dump");
    lua51.tolstring = (const char *(*)(void *, int, size_t *))dlsym(lib, "lua_tolstring");
    lua51.settop = (void (*)(void *, int))dlsym(lib, "lua_settop");
    lua51.close = (void (*)(void *))dlsym(lib, "lua_close");
  }
  return lua51.newstate && lua51.load && lua51.dump && lua51.tolstring && lua51.settop
      && lua51.close;
}

typedef struct Text { const char *p; size_t n; } Text;

static const char *read51(void *L, void *ud, size_t *size)
{
  Text *t = ud;
  const char *p = t->p;
  (void)L;
  *size = t->n;
  t->p = NULL;
  t->n = 0;
  return p;
}

static int write51(void *L, const void *p, size_t size, void *ud)
{
  (void)L;
  put(ud, p, size);
  return 0;
}

/* ---- Reading the Lua 5.1 chunk ---- */

static const unsigned char head51[12] = {
  0x1b, 'L', 'u', 'a', 0x51, 0, 1, 4, sizeof(size_t), 4, 8, 0
};

typedef struct In { const unsigned char *p, *end; int bad; } In;

static void get(In *in, void *d, size_t n)
{
  if ((size_t)(in->end - in->p) < n) {
    in->bad = 1;
    memset(d, 0, n);
    return;
  }
  memcpy(d, in->p, n);
  in->p += n;
}

static int get_byte(In *in)
{
  unsigned char c;
  get(in, &c, 1);
  return c;
}

static int get_int(In *in)
{
  int v;
  get(in, &v, 4);
  return v;
}

/* An element count; each element takes at least `each` bytes of what is left. */
static int get_count(In *in, size_t each)
{
  int n = get_int(in);
  if (n < 0 || (size_t)n > (size_t)(in->end - in->p) / each) {
    in->bad = 1;
    return 0;
  }
  return n;
}

static char *get_str(In *in, size_t *len)
{
  size_t n;
  char *s = NULL;
  get(in, &n, sizeof n);
  if (n > (size_t)(in->end - in->p)) {
    in->bad = 1;
    n = 0;
  }
  if (n) {
    s = xrealloc(NULL, n);
    get(in, s, n);
    s[n - 1] = '\0';
  }
  if (len) *len = n;
  return s;
}

static Proto *get_func(In *in)
{
  Proto *f = xcalloc(1, sizeof *f);
  int i, n;
  f->source = get_str(in, NULL);
  f->line = get_int(in);
  get_int(in);                                   /* lastlinedefined */
  f->nups = get_byte(in);
  f->nparams = get_byte(in);
  f->vararg = get_byte(in);
  f->maxstack = get_byte(in);
  f->ncode = get_count(in, 4);
  f->code = xcalloc(f->ncode, sizeof *f->code);
  for (i = 0; i < f->ncode; i++) f->code[i] = (unsigned)get_int(in);
  f->nk = get_count(in, 1);
  f->k = xcalloc(f->nk, sizeof *f->k);
  for (i = 0; i < f->nk; i++) {
    Const *k = &f->k[i];
    k->type = get_byte(in);
    if (k->type == 1) k->num = get_byte(in);
    else if (k->type == 3) get(in, &k->num, 8);
    else if (k->type == 4) k->str = get_str(in, &k->len);
    else if (k->type != 0) in->bad = 1;
  }
  f->np = get_count(in, 1);
  f->p = xcalloc(f->np, sizeof *f->p);
  for (i = 0; i < f->np && !in->bad; i++) f->p[i] = get_func(in);
  n = get_count(in, 4);
  if (n != f->ncode) in->bad = 1;
  f->lines = xcalloc(f->ncode, sizeof *f->lines);
  for (i = 0; i < n && i < f->ncode; i++) f->lines[i] = get_int(in);
  n = get_count(in, 1);                          /* locvars: skipped */
  for (i = 0; i < n && !in->bad; i++) {
    free(get_str(in, NULL));
    get_int(in);
    get_int(in);
  }
  n = get_count(in, 1);                          /* upvalue names: skipped */
  for (i = 0; i < n && !in->bad; i++) free(get_str(in, NULL));
  return f;
}

static Proto *undump51(const Buf *b)
{
  In in = { (const unsigned char *)b->p, (const unsigned char *)b->p + b->n, 0 };
  unsigned char h[12];
  Proto *f;
  get(&in, h, 12);
  if (in.bad || memcmp(h, head51, 12)) return NULL;
  f = get_func(&in);
  if (in.bad) {
    free_proto(f);
    return NULL;
  }
  return f;
}

/* ---- Translation 5.1 -> 5.0 ---- */

enum {                   /* Lua 5.0 opcodes (LuaOpCode.cs) */
  OP_MOVE, OP_LOADK, OP_LOADBOOL, OP_LOADNIL, OP_GETUPVAL, OP_GETGLOBAL, OP_GETTABLE,
  OP_SETGLOBAL, OP_SETUPVAL, OP_SETTABLE, OP_NEWTABLE, OP_SELF, OP_ADD, OP_SUB, OP_MUL, OP_DIV,
  OP_POW, OP_UNM, OP_NOT, OP_CONCAT, OP_JMP, OP_EQ, OP_LT, OP_LE, OP_TEST, OP_CALL, OP_TAILCALL,
  OP_RETURN, OP_FORLOOP, OP_TFORLOOP, OP_TFORPREP, OP_SETLIST, OP_SETLISTO, OP_CLOSE, OP_CLOSURE
};

enum {                   /* the Lua 5.1 opcodes handled by name */
  V_LOADK = 1, V_GETGLOBAL = 5, V_GETTABLE = 6, V_SETGLOBAL = 7, V_SETTABLE = 9, V_SELF = 11,
  V_ADD = 12, V_MOD = 16, V_POW = 17, V_LEN = 20, V_JMP = 22, V_EQ = 23, V_LE = 25, V_TEST = 26,
  V_TESTSET = 27, V_FORLOOP = 31, V_FORPREP = 32, V_TFORLOOP = 33, V_SETLIST = 34,
  V_CLOSURE = 36, V_VARARG = 37
};

/* The 5.0 opcode of each 5.1 opcode that keeps its meaning; -1: handled apart. */
static const signed char same[38] = {
  OP_MOVE, OP_LOADK, OP_LOADBOOL, OP_LOADNIL, OP_GETUPVAL, OP_GETGLOBAL, OP_GETTABLE,
  OP_SETGLOBAL, OP_SETUPVAL, OP_SETTABLE, OP_NEWTABLE, OP_SELF, OP_ADD, OP_SUB, OP_MUL, OP_DIV,
  -1, OP_POW, OP_UNM, OP_NOT, -1, OP_CONCAT, -1, OP_EQ, OP_LT, OP_LE, -1, -1, OP_CALL,
  OP_TAILCALL, OP_RETURN, -1, -1, -1, -1, OP_CLOSE, OP_CLOSURE, -1
};

/* 5.1 fields: op 6 bits at 0, A 8 at 6, C 9 at 14, B 9 at 23, Bx 18 at 14. */
#define OP(i) ((int)((i) & 63))
#define GA(i) ((int)((i) >> 6 & 255))
#define GC(i) ((int)((i) >> 14 & 511))
#define GB(i) ((int)((i) >> 23 & 511))
#define GBX(i) ((int)((i) >> 14 & 0x3ffff))
#define TARGET(f, pc) ((pc) + 1 + GBX((f)->code[pc]) - 131071)

/* 5.0 fields: op 6 bits at 0, C 9 at 6, B 9 at 15, A 8 at 24, Bx 18 at 6. */
#define ABC(o, a, b, c) \
  ((unsigned)(o) | (unsigned)(c) << 6 | (unsigned)(b) << 15 | (unsigned)(a) << 24)
#define ABX(o, a, bx) ((unsigned)(o) | (unsigned)(bx) << 6 | (unsigned)(a) << 24)

static int rk(int x)     /* 5.1 constant bit 256 -> 5.0 constant 250 + k */
{
  return x & 256 ? 250 + (x & 255) : x;
}

static int rk_b(int op)
{
  return op == V_SETTABLE || (op >= V_ADD && op <= V_POW) || (op >= V_EQ && op <= V_LE);
}

static int rk_c(int op)
{
  return op == V_GETTABLE || op == V_SELF || rk_b(op);
}

typedef struct Out { unsigned *code; int *lines; int n, line; } Out;  /* code NULL: count only */

static void emit(Out *o, unsigned i)
{
  if (o->code) {
    o->code[o->n] = i;
    o->lines[o->n] = o->line;
  }
  o->n++;
}

static void emit_jump(Out *o, int op, int a, int to)
{
  emit(o, ABX(op, a, to - (o->n + 1) + 131071));
}

static int num_const(Proto *f, double v)
{
  int i;
  for (i = 0; i < f->nk; i++)
    if (f->k[i].type == 3 && f->k[i].num == v) return i;
  f->k = xrealloc(f->k, (f->nk + 1) * sizeof *f->k);
  memset(&f->k[f->nk], 0, sizeof *f->k);
  f->k[f->nk].type = 3;
  f->k[f->nk].num = v;
  return f->nk++;
}

/* The JMP at pc starts a generic for: it leads to a TFORLOOP whose JMP comes back to pc + 1. */
static int is_gfor(const Proto *f, int pc)
{
  int t = TARGET(f, pc);
  return t > pc && t + 1 < f->ncode && OP(f->code[t]) == V_TFORLOOP
      && OP(f->code[t + 1]) == V_JMP && TARGET(f, t + 1) == pc + 1;
}

/* Emits the 5.0 code for the 5.1 instruction at pc; pos[] holds each 5.1 instruction's new
   position. Returns NULL, or what is not Lua 5.0. */
static const char *xlate_one(Proto *f, int pc, const int *pos, Out *o)
{
  unsigned i = f->code[pc];
  int op = OP(i), a = GA(i), b = GB(i), c = GC(i), k, t = TARGET(f, pc);
  o->line = f->lines[pc];
  if ((op == V_JMP || op == V_FORPREP || op == V_FORLOOP) && (t < 1 || t > f->ncode))
    return "a jump out of the code";
  switch (op) {
  case V_MOD: return "the operator '%'";
  case V_LEN: return "the operator '#'";
  case V_VARARG: return "'...' as an expression";
  case V_TEST: emit(o, ABC(OP_TEST, a, a, c)); break;
  case V_TESTSET: emit(o, ABC(OP_TEST, a, b, c)); break;
  case V_FORPREP:        /* the body's first MOVE is reached only by the FORLOOP */
    emit(o, ABC(OP_SUB, a, a, a + 2));
    emit_jump(o, OP_JMP, 0, pos[t]);
    emit(o, ABC(OP_MOVE, a + 3, a, 0));
    break;
  case V_FORLOOP: emit_jump(o, OP_FORLOOP, a, pos[t - 1] + 2); break;
  case V_TFORLOOP: emit(o, ABC(OP_TFORLOOP, a, 0, c - 1)); break;
  case V_JMP:
    if (pc > 0 && OP(f->code[pc - 1]) == V_TFORLOOP) {
      emit_jump(o, OP_JMP, 0, pos[t - 1] + 1);   /* back to the first MOVE */
    } else if (is_gfor(f, pc)) {                 /* TFORPREP, then MOVEs for the body */
      a = GA(f->code[t]);
      c = GC(f->code[t]);
      if (a + 2 * c + 5 > 255) return "a generic for this high in the stack";
      if (f->maxstack < a + 2 * c + 5) f->maxstack = a + 2 * c + 5;
      emit_jump(o, OP_TFORPREP, a, pos[t]);
      for (k = c - 1; k >= 0; k--) emit(o, ABC(OP_MOVE, a + 3 + k, a + 2 + k, 0));
    } else {
      emit_jump(o, OP_JMP, 0, pos[t]);
    }
    break;
  case V_SETLIST:
    if (c == 1 && b == 0) {
      emit(o, ABX(OP_SETLISTO, a, 0));
    } else if (c == 1) {                         /* runs of 32, each after its own table copy */
      for (k = 0; k < b; k += 32) {
        if (k) emit(o, ABC(OP_MOVE, a + k, a, 0));
        emit(o, ABX(OP_SETLIST, a + k, k + (b - k < 32 ? b - k : 32) - 1));
      }
    } else {                                     /* past item 50: one SETTABLE per item */
      if (b == 0) return "a call ending a table constructor past item 50";
      if (c == 0) return "a table constructor this long";   /* C in the next word */
      for (k = 1; k <= b; k++) {
        int n = num_const(f, (c - 1) * 50.0 + k);
        if (n <= 261) {
          emit(o, ABC(OP_SETTABLE, a, 250 + n, a + k));
        } else {                                 /* past 261: LOADK into the free R(A+B+1) */
          if (a + b + 1 >= 250) return "a table constructor this high in the stack";
          if (f->maxstack < a + b + 2) f->maxstack = a + b + 2;
          emit(o, ABX(OP_LOADK, a + b + 1, n));
          emit(o, ABC(OP_SETTABLE, a, a + b + 1, a + k));
        }
      }
    }
    break;
  default:
    if (op >= 38) return "an unknown instruction";
    if (op == V_LOADK || op == V_GETGLOBAL || op == V_SETGLOBAL || op == V_CLOSURE)
      emit(o, ABX(same[op], a, GBX(i)));
    else
      emit(o, ABC(same[op], a, rk_b(op) ? rk(b) : b, rk_c(op) ? rk(c) : c));
  }
  return NULL;
}

/* Translates f and its nested functions in place; on failure returns what is not Lua 5.0
   and its line. */
static const char *translate(Proto *f, int *line)
{
  int *pos = xcalloc(f->ncode + 1, sizeof *pos), pass, pc;
  Out o = { NULL, NULL, 0, 0 };
  const char *err = NULL;
  for (pass = 0; pass < 2 && !err; pass++) {     /* pass 0 counts, pass 1 writes */
    o.n = 0;
    for (pc = 0; pc < f->ncode && !err; pc++) {
      if (pass == 0) pos[pc] = o.n;
      err = xlate_one(f, pc, pos, &o);
    }
    if (pass == 0 && !err) {
      pos[f->ncode] = o.n;
      o.code = xcalloc(o.n, sizeof *o.code);
      o.lines = xcalloc(o.n, sizeof *o.lines);
    }
  }
  free(pos);
  if (err) {
    *line = o.line;
    free(o.code);
    free(o.lines);
    return err;
  }
  free(f->code);
  free(f->lines);
  f->code = o.code;
  f->lines = o.lines;
  f->ncode = o.n;
  f->vararg = f->vararg & 4 ? 1 : 0;             /* 5.1 NEEDSARG: the `arg' table */
  for (pc = 0; pc < f->np && !err; pc++) err = translate(f->p[pc], line);
  return err;
}

/* ---- lua_load ---- */

static int newline(const char *s, size_t n, size_t *i, int *line)   /* skips one line break */
{
  char c = s[*i];
  if (c != '\n' && c != '\r') return 0;
  (*i)++;
  if (*i < n && (s[*i] == '\n' || s[*i] == '\r') && s[*i] != c) (*i)++;
  (*line)++;
  return 1;
}

static int long_bracket(const char *s, size_t n, size_t *i, int *line)  /* skips [==[ ... ]==] */
{
  size_t j = *i + 1, lev, e;
  if (*i >= n || s[*i] != '[') return 0;
  while (j < n && s[j] == '=') j++;
  if (j >= n || s[j] != '[') return 0;
  lev = j - *i - 1;
  for (j++; j < n; ) {
    if (s[j] == ']') {
      for (e = j + 1; e < n && s[e] == '='; e++) ;
      if (e < n && s[e] == ']' && e - j - 1 == lev) {
        *i = e + 1;
        return 1;
      }
    }
    if (!newline(s, n, &j, line)) j++;
  }
  *i = n;
  return 1;
}

/* The line of the first '%' outside strings and comments, or 0 (5.0 has no '%' token). */
static int find_mod(const char *s, size_t n)
{
  size_t i = 0;
  int line = 1;
  while (i < n) {
    char c = s[i];
    if (newline(s, n, &i, &line) || long_bracket(s, n, &i, &line)) continue;
    if (c == '%') return line;
    if (c == '-' && i + 1 < n && s[i + 1] == '-') {
      i += 2;
      if (!long_bracket(s, n, &i, &line))
        while (i < n && s[i] != '\n' && s[i] != '\r') i++;
    } else if (c == '"' || c == '\'') {
      for (i++; i < n && s[i] != c; ) {
        if (s[i] == '\\' && i + 1 < n && s[i + 1] != '\n' && s[i + 1] != '\r') i += 2;
        else if (!newline(s, n, &i, &line)) i++;
      }
      i++;
    } else {
      i++;
    }
  }
  return 0;
}

typedef const char *(*lua_Chunkreader)(lua_State *L, void *data, size_t *size);

int lua_load(lua_State *L, lua_Chunkreader reader, void *data, const char *chunkname)
{
  const char *name = chunkname ? chunkname : "?", *err;
  Buf text = { NULL, 0, 0 }, bin = { NULL, 0, 0 };
  Text t;
  Proto *f = NULL;
  void *S;
  int line = 0;
  for (;;) {
    size_t size = 0;                             /* the reader may set only 4 bytes */
    const char *p = reader(L, data, &size);
    if (!p || !size) break;
    put(&text, p, size);
  }
  if (!open51() || !(S = lua51.newstate())) {
    free(text.p);
    push_fmt(L, "%s: cannot open liblua5.1.so.0", name);
    return 1;
  }
  t.p = text.p;
  t.n = text.n;
  if (lua51.load(S, read51, &t, "=")) {          /* "=": the message starts ":line:" */
    const char *msg = lua51.tolstring(S, -1, NULL);
    if (!msg) msg = "cannot load";
    push_fmt(L, "%s%s%s", name, *msg == ':' ? "" : ": ", msg);
  } else if (lua51.dump(S, write51, &bin) != 0 || !(f = undump51(&bin))) {
    push_fmt(L, "%s: cannot read the Lua 5.1 chunk", name);
  } else {
    if (!(err = translate(f, &line)) && (line = find_mod(text.p, text.n)))
      err = "the operator '%'";                  /* folded away by 5.1, as in 5 % 2 */
    if (err) {
      push_fmt(L, "%s:%d: %s is not Lua 5.0", name, line, err);
      free_proto(f);
      f = NULL;
    } else {
      free(f->source);
      f->source = xstrdup(name);
      push(L, NULL, f);
    }
  }
  lua51.settop(S, 0);
  lua51.close(S);
  free(text.p);
  free(bin.p);
  return f ? 0 : 1;
}

/* ---- luaU_dump: the Lua 5.0 chunk ---- */

typedef int (*lua_Chunkwriter)(lua_State *L, const void *p, size_t size, void *data);

static void put_byte(Buf *b, int v)
{
  unsigned char c = (unsigned char)v;
  put(b, &c, 1);
}

static void put_int(Buf *b, int v)
{
  put(b, &v, 4);
}

static void put_str(Buf *b, const char *s, size_t len)   /* len counts the '\0'; 0: none */
{
  put(b, &len, sizeof len);
  if (len) put(b, s, len);
}

static void dump_func(Buf *b, const Proto *f, const char *parent)
{
  const char *src = f->source ? f->source : parent;
  int i;
  if (src && parent && !strcmp(src, parent)) put_str(b, NULL, 0);
  else put_str(b, src, src ? strlen(src) + 1 : 0);
  put_int(b, f->line);
  put_byte(b, f->nups);
  put_byte(b, f->nparams);
  put_byte(b, f->vararg);
  put_byte(b, f->maxstack);
  put_int(b, f->ncode);
  for (i = 0; i < f->ncode; i++) put_int(b, f->lines[i]);
  put_int(b, 0);                                 /* locvars: none */
  put_int(b, 0);                                 /* upvalue names: none */
  put_int(b, f->nk);
  for (i = 0; i < f->nk; i++) {
    const Const *k = &f->k[i];
    put_byte(b, k->type);
    if (k->type == 1) put_byte(b, k->num != 0);
    else if (k->type == 3) put(b, &k->num, 8);
    else if (k->type == 4) put_str(b, k->str, k->len);
  }
  put_int(b, f->np);
  for (i = 0; i < f->np; i++) dump_func(b, f->p[i], src);
  put_int(b, f->ncode);
  for (i = 0; i < f->ncode; i++) put_int(b, (int)f->code[i]);
}

void luaU_dump(lua_State *L, const Proto *f, lua_Chunkwriter writer, void *data)
{
  static const unsigned char head[] = {
    0x1b, 'L', 'u', 'a', 0x50, 0, 4, sizeof(size_t), 4, 6, 8, 9, 9, 8
  };
  const int one = 1;
  const double check = 3.14159265358979323846e7;
  Buf b = { NULL, 0, 0 };
  if (!f) return;
  put(&b, head, sizeof head);
  b.p[5] = *(const char *)&one;                  /* endianness: 1 = little */
  put(&b, &check, 8);
  dump_func(&b, f, NULL);
  writer(L, b.p, b.n, data);
  free(b.p);
}
