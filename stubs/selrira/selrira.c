/*
 * Stand-in for the native library selrira_5_0, the optimization engine's own library, which
 * belongs to its maker and can't be had here. It exports the functions that the C# bindings
 * declare with DllImport and does their bookkeeping for real: environments and tasks, streams,
 * callbacks, result codes, symbolic constants and stored settings. It holds no optimizer:
 * MSK_optimize walks one fixed interior-point run. build.sh derives the tables of names and
 * values (rescode.h, iparam.h, callbackcode.h, val.h) from the C# sources.
 */
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { VERSION_MAJOR = 5, VERSION_MINOR = 0, VERSION_BUILD = 1, VERSION_REVISION = 0 };

#define X(n, v) MSK_RES_##n = v,
enum rescode {
#include "rescode.h"
};
#undef X
#define X(n, v) MSK_IPAR_##n = v,
enum iparam {
#include "iparam.h"
};
#undef X
#define X(n, v) MSK_CALLBACK_##n = v,
enum callbackcode {
#include "callbackcode.h"
};
#undef X

enum rescodetype { RESPONSE_OK = 0, RESPONSE_WRN = 1, RESPONSE_TRM = 2, RESPONSE_ERR = 3, RESPONSE_UNK = 4 };
enum { NUM_STREAMS = 4, STREAM_LOG = 0, TEXT_LEN = 1024 };

struct symbol { const char *name; double value; };

#define X(n, v) {"MSK_RES_" #n, v},
static const struct symbol rescodes[] = {
#include "rescode.h"
};
#undef X
#define X(n, v) {"MSK_" #n, v},
static const struct symbol values[] = {
#include "val.h"
};
#undef X
#define COUNT(a) ((int)(sizeof(a) / sizeof((a)[0])))

/* The iparams whose values are one of the groups of constants, and that group's prefix. */
static const struct { int param; const char *group; } groups[] = {
  {MSK_IPAR_OPTIMIZER, "OPTIMIZER_"},
  {MSK_IPAR_BI_CLEAN_OPTIMIZER, "OPTIMIZER_"},
  {MSK_IPAR_MIO_ROOT_OPTIMIZER, "OPTIMIZER_"},
  {MSK_IPAR_MIO_NODE_OPTIMIZER, "OPTIMIZER_"},
  {MSK_IPAR_SENSITIVITY_OPTIMIZER, "OPTIMIZER_"},
  {MSK_IPAR_CPU_TYPE, "CPU_"},
  {MSK_IPAR_CHECK_CONVEXITY, "CHECK_CONVEXITY_"},
  {MSK_IPAR_FEASREPAIR_OPTIMIZE, "FEASREPAIR_OPTIMIZE_"},
  {MSK_IPAR_INTPNT_BASIS, "BI_"},
  {MSK_IPAR_INTPNT_ORDER_METHOD, "ORDER_METHOD_"},
  {MSK_IPAR_INTPNT_SCALING, "SCALING_"},
  {MSK_IPAR_SIM_SCALING, "SCALING_"},
  {MSK_IPAR_INTPNT_SOLVE_FORM, "SOLVE_"},
  {MSK_IPAR_SIM_SOLVE_FORM, "SOLVE_"},
  {MSK_IPAR_INTPNT_STARTING_POINT, "STARTING_POINT_"},
  {MSK_IPAR_MIO_BRANCH_DIR, "BRANCH_DIR_"},
  {MSK_IPAR_MIO_CONT_SOL, "MIO_CONT_SOL_"},
  {MSK_IPAR_MIO_MODE, "MIO_MODE_"},
  {MSK_IPAR_MIO_NODE_SELECTION, "MIO_NODE_SELECTION_"},
  {MSK_IPAR_PRESOLVE_USE, "PRESOLVE_MODE_"},
  {MSK_IPAR_READ_DATA_COMPRESSED, "COMPRESS_"},
  {MSK_IPAR_WRITE_DATA_COMPRESSED, "COMPRESS_"},
  {MSK_IPAR_READ_DATA_FORMAT, "DATA_FORMAT_"},
  {MSK_IPAR_WRITE_DATA_FORMAT, "DATA_FORMAT_"},
  {MSK_IPAR_READ_MPS_FORMAT, "MPS_FORMAT_"},
  {MSK_IPAR_READ_Q_MODE, "Q_READ_"},
  {MSK_IPAR_SENSITIVITY_TYPE, "SENSITIVITY_TYPE_"},
  {MSK_IPAR_SIM_PRIMAL_SELECTION, "SIM_SELECTION_"},
  {MSK_IPAR_SIM_DUAL_SELECTION, "SIM_SELECTION_"},
  {MSK_IPAR_SIM_NETWORK_DETECT_METHOD, "NETWORK_DETECT_"},
};

typedef void (*streamfunc)(void *handle, const char *msg);
typedef int (*ctrlcfunc)(void *handle);
typedef int (*progressfunc)(void *task, void *handle, int caller);

struct stream { streamfunc func; void *handle; FILE *file; };

struct env {
  FILE *memlog;
  int initialised;
  struct stream streams[NUM_STREAMS];
  ctrlcfunc ctrlc;
  void *ctrlchandle;
  char dllpath[TEXT_LEN];
  int keepdlls, cputype, sizel1, sizel2;
  char licensefile[TEXT_LEN];
  int licwait, licdebug;
};

struct task {
  struct env *env;
  struct stream streams[NUM_STREAMS];
  progressfunc progress;
  void *progresshandle;
};

static void *logged_alloc(FILE *memlog, size_t size, const char *what)
{
  void *p = calloc(1, size);
  if (p && memlog)
    fprintf(memlog, "alloc %p %zu %s\n", p, size, what);
  return p;
}

static void logged_free(FILE *memlog, void *p, const char *what)
{
  if (memlog)
    fprintf(memlog, "free %p %s\n", p, what);
  free(p);
}

static struct stream *stream_at(struct stream *streams, int whichstream)
{
  return whichstream >= 0 && whichstream < NUM_STREAMS ? &streams[whichstream] : NULL;
}

static int link_stream(struct stream *streams, int whichstream, void *handle, streamfunc func)
{
  struct stream *s = stream_at(streams, whichstream);
  if (!s)
    return MSK_RES_ERR_INVALID_STREAM;
  s->func = func;
  s->handle = handle;
  return MSK_RES_OK;
}

static void stream_printf(struct stream *s, const char *fmt, ...)
{
  char text[TEXT_LEN];
  va_list args;
  va_start(args, fmt);
  vsnprintf(text, sizeof text, fmt, args);
  va_end(args);
  if (s->func)
    s->func(s->handle, text);
  if (s->file)
  {
    fputs(text, s->file);
    fflush(s->file);
  }
}

static void store_text(char *dest, const char *src)
{
  snprintf(dest, TEXT_LEN, "%s", src ? src : "");
}

static const char *build_state(void)
{
#ifdef __OPTIMIZE__
  return "optimized";
#else
  return "unoptimized";
#endif
}

static const char *build_date(void) { return __DATE__ " " __TIME__; }
static const char *build_tool(void) { return "gcc " __VERSION__; }

int MSK_makeenv(struct env **env, void *usrptr, void *usrmalloc, void *usrfree, const char *usrmemlog)
{
  FILE *memlog = NULL;
  *env = NULL;
  if (usrmemlog && !(memlog = fopen(usrmemlog, "w")))
    return MSK_RES_ERR_FILE_OPEN;
  *env = logged_alloc(memlog, sizeof **env, "env");
  if (!*env)
  {
    if (memlog)
      fclose(memlog);
    return MSK_RES_ERR_SPACE;
  }
  (*env)->memlog = memlog;
  return MSK_RES_OK;
}

int MSK_deleteenv(struct env **env)
{
  FILE *memlog;
  if (!*env)
    return MSK_RES_OK;
  for (int i = 0; i < NUM_STREAMS; ++i)
    if ((*env)->streams[i].file)
      fclose((*env)->streams[i].file);
  memlog = (*env)->memlog;
  logged_free(memlog, *env, "env");
  if (memlog)
    fclose(memlog);
  *env = NULL;
  return MSK_RES_OK;
}

int MSK_initenv(struct env *env)
{
  env->initialised = 1;
  return MSK_RES_OK;
}

int MSK_linkfunctoenvstream(struct env *env, int whichstream, void *handle, streamfunc func)
{
  return link_stream(env->streams, whichstream, handle, func);
}

int MSK_unlinkfuncfromenvstream(struct env *env, int whichstream)
{
  return link_stream(env->streams, whichstream, NULL, NULL);
}

int MSK_linkfiletoenvstream(struct env *env, int whichstream, const char *filename, int append)
{
  struct stream *s = stream_at(env->streams, whichstream);
  if (!s)
    return MSK_RES_ERR_INVALID_STREAM;
  if (s->file)
    fclose(s->file);
  s->file = NULL;
  if (filename && !(s->file = fopen(filename, append ? "a" : "w")))
    return MSK_RES_ERR_FILE_OPEN;
  return MSK_RES_OK;
}

int MSK_putctrlcfunc(struct env *env, ctrlcfunc func, void *handle)
{
  env->ctrlc = func;
  env->ctrlchandle = func ? handle : NULL;
  return MSK_RES_OK;
}

int MSK_getresponseclass(int r, int *rc)
{
  if (r == MSK_RES_OK)
    *rc = RESPONSE_OK;
  else if (r >= 50 && r <= 999)
    *rc = RESPONSE_WRN;
  else if (r >= 1000 && r <= 3999)
    *rc = RESPONSE_ERR;
  else if (r >= 4000)
    *rc = RESPONSE_TRM;
  else
    *rc = RESPONSE_UNK;
  return MSK_RES_OK;
}

int MSK_getcodedisc(int code, char *symname, char *str)
{
  for (int i = 0; i < COUNT(rescodes); ++i)
  {
    if ((int)rescodes[i].value != code)
      continue;
    if (symname)
      strcpy(symname, rescodes[i].name);
    if (str)
    {
      /* the name's words: "MSK_RES_ERR_NO_INIT_ENV" gives "Err no init env" */
      const char *p = rescodes[i].name + strlen("MSK_RES_");
      int n = 0;
      for (; *p; ++p, ++n)
        str[n] = *p == '_' ? ' ' : (char)(n ? tolower((unsigned char)*p) : *p);
      str[n] = '\0';
    }
    return MSK_RES_OK;
  }
  return MSK_RES_ERR_IN_ARGUMENT;
}

int MSK_getversion(int *major, int *minor, int *build, int *revision)
{
  *major = VERSION_MAJOR;
  *minor = VERSION_MINOR;
  *build = VERSION_BUILD;
  *revision = VERSION_REVISION;
  return MSK_RES_OK;
}

int MSK_getbuildinfo(char *buildstate, char *builddate, char *buildtool)
{
  if (buildstate)
    strcpy(buildstate, build_state());
  if (builddate)
    strcpy(builddate, build_date());
  if (buildtool)
    strcpy(buildtool, build_tool());
  return MSK_RES_OK;
}

int MSK_putdllpath(struct env *env, const char *dllpath)
{
  store_text(env->dllpath, dllpath);
  return MSK_RES_OK;
}

int MSK_putkeepdlls(struct env *env, int keepdlls)
{
  env->keepdlls = keepdlls;
  return MSK_RES_OK;
}

int MSK_putcpudefaults(struct env *env, int cputype, int sizel1, int sizel2)
{
  env->cputype = cputype;
  env->sizel1 = sizel1;
  env->sizel2 = sizel2;
  return MSK_RES_OK;
}

int MSK_putlicensedefaults(struct env *env, const char *licensefile, const int *licensebuf, int licwait,
                           int licdebug)
{
  store_text(env->licensefile, licensefile);
  env->licwait = licwait;
  env->licdebug = licdebug;
  return MSK_RES_OK;
}

int MSK_echointro(struct env *env, int longver)
{
  struct stream *log = &env->streams[STREAM_LOG];
  stream_printf(log, "selrira_5_0 stand-in, version %d.%d.%d.%d\n", VERSION_MAJOR, VERSION_MINOR,
                VERSION_BUILD, VERSION_REVISION);
  if (longver)
  {
    stream_printf(log, "build: %s, %s, %s\n", build_state(), build_date(), build_tool());
    stream_printf(log, "dll path: %s\n", env->dllpath);
    stream_printf(log, "keep dlls: %d\n", env->keepdlls);
    stream_printf(log, "cpu type: %d, l1 cache: %d, l2 cache: %d\n", env->cputype, env->sizel1, env->sizel2);
    stream_printf(log, "licence file: %s, wait: %d, debug: %d\n", env->licensefile, env->licwait,
                  env->licdebug);
  }
  return MSK_RES_OK;
}

static const struct symbol *find_symbol(const char *name)
{
  if (!name)
    return NULL;
  for (int i = 0; i < COUNT(rescodes); ++i)
    if (strcmp(rescodes[i].name, name) == 0)
      return &rescodes[i];
  for (int i = 0; i < COUNT(values); ++i)
    if (strcmp(values[i].name, name) == 0)
      return &values[i];
  return NULL;
}

int MSK_symnamtovalue(const char *name, char *value)
{
  const struct symbol *s = find_symbol(name);
  if (!s)
  {
    value[0] = '\0';
    return MSK_RES_ERR_IN_ARGUMENT;
  }
  sprintf(value, "%g", s->value);
  return MSK_RES_OK;
}

int MSK_getsymbcondim(struct env *env, int *num, int *maxlen)
{
  *num = COUNT(rescodes) + COUNT(values);
  *maxlen = 0;
  for (int i = 0; i < *num; ++i)
  {
    const char *name = i < COUNT(rescodes) ? rescodes[i].name : values[i - COUNT(rescodes)].name;
    if ((int)strlen(name) > *maxlen)
      *maxlen = (int)strlen(name);
  }
  return MSK_RES_OK;
}

int MSK_iparvaltosymnam(struct env *env, int whichparam, int whichvalue, char *symbolicname)
{
  for (int g = 0; g < COUNT(groups); ++g)
  {
    if (groups[g].param != whichparam)
      continue;
    for (int i = 0; i < COUNT(values); ++i)
    {
      const char *name = values[i].name + strlen("MSK_");
      if (strncmp(name, groups[g].group, strlen(groups[g].group)) == 0 && values[i].value == whichvalue)
      {
        strcpy(symbolicname, values[i].name);
        return MSK_RES_OK;
      }
    }
  }
  return MSK_RES_ERR_IN_ARGUMENT;
}

int MSK_maketask(struct env *env, struct task **task)
{
  *task = NULL;
  if (!env->initialised)
    return MSK_RES_ERR_NO_INIT_ENV;
  *task = logged_alloc(env->memlog, sizeof **task, "task");
  if (!*task)
    return MSK_RES_ERR_SPACE;
  (*task)->env = env;
  return MSK_RES_OK;
}

int MSK_deletetask(struct task **task)
{
  if (*task)
    logged_free((*task)->env->memlog, *task, "task");
  *task = NULL;
  return MSK_RES_OK;
}

int MSK_linkfunctotaskstream(struct task *task, int whichstream, void *handle, streamfunc func)
{
  return link_stream(task->streams, whichstream, handle, func);
}

int MSK_unlinkfuncfromtaskstream(struct task *task, int whichstream)
{
  return link_stream(task->streams, whichstream, NULL, NULL);
}

int MSK_putcallbackfunc(struct task *task, progressfunc func, void *handle)
{
  task->progress = func;
  task->progresshandle = func ? handle : NULL;
  return MSK_RES_OK;
}

/* No optimizer: one interior-point run of fixed steps, with the ctrl-c and progress callbacks. */
int MSK_optimize(struct task *task)
{
  static const struct { int code; const char *name; } steps[] = {
    {MSK_CALLBACK_BEGIN_INTPNT, "begin_intpnt"},
    {MSK_CALLBACK_INTPNT, "intpnt"},
    {MSK_CALLBACK_INTPNT, "intpnt"},
    {MSK_CALLBACK_INTPNT, "intpnt"},
    {MSK_CALLBACK_END_INTPNT, "end_intpnt"},
  };
  struct env *env = task->env;
  for (int i = 0; i < COUNT(steps); ++i)
  {
    if (env->ctrlc)
    {
      int r = env->ctrlc(env->ctrlchandle);
      if (r != MSK_RES_OK)
        return r;
    }
    stream_printf(&task->streams[STREAM_LOG], "step %d: %s\n", i + 1, steps[i].name);
    if (task->progress && task->progress(task, task->progresshandle, steps[i].code))
      return MSK_RES_TRM_USER_CALLBACK;
  }
  return MSK_RES_OK;
}
