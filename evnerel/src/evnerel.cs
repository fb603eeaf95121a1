/*
 * A managed wrapper over the native library selrira_5_0. It defines groups of integer constants,
 * exception types that carry native result codes, and callback base classes, plus Env and Task,
 * which each own a native pointer. Native calls return a rescode, which handle_res classifies and
 * turns into an Error or a Warning. Task first passes a non-ok code to its Response, if one is
 * set. To register a callback, the wrapper detaches any old one, runs the object's connect hooks,
 * pins it with a GCHandle and hands the native side both the handle and a delegate; a static or
 * instance trampoline later turns that handle back into the object. Dispose detaches every
 * callback before it deletes the native pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
#pragma warning disable 1591

namespace evnerel
{
  /// <summary>
  /// Console output is gated by the private flag dodebug, and while that flag is false both methods
  /// return without writing anything.
  /// </summary>
  public class Debug
  {
    private static bool dodebug = false;

    public static void WriteLine(string fmt, params object[] args)
    {
      if (dodebug) System.Console.WriteLine(fmt, args);
    }

    public static void Write(string fmt, params object[] args)
    {
      if (dodebug) System.Console.Write(fmt, args);
    }
  }

  public class Utils
  {
    public static byte[] String_to_UTF8(string s)
    { // convert the string to a byte[], UTF-8 encoded, 0-terminated
      System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
      // One byte more than the encoded length leaves room for the terminator, so "ab" gives a
      // 3-byte array {0x61, 0x62, 0}. Because "é" encodes to two bytes, it also gives 3 bytes.
      // Callers check s for null before calling, because GetByteCount does not accept null.
      byte[] utf8 = new byte[enc.GetByteCount(s) + 1];
      int i = enc.GetBytes(s, 0, s.Length, utf8, 0);
      // GetBytes returns the number of bytes it wrote, which equals GetByteCount, so i indexes the
      // one spare slot at the end.
      utf8[i] = 0;
      return utf8;
    }
    // convert UTF8-encoded 0-terminated nul to a Unicode string
    public static string UTF8_to_String(byte[] b)
    {
      // Scans for the first zero byte. For {0x68, 0x69, 0, 0x41}, n becomes 2 and the result is
      // "hi", so anything after the first zero is ignored. If the array contains no zero, the scan
      // runs past the end and throws IndexOutOfRangeException.
      int n = 0;
      while (b[n] != 0)
        ++n;
      char[] c = System.Text.Encoding.UTF8.GetChars(b, 0, n); // 0-termination is not part of Unicode string to return
      return new string(c);
    }
    public static unsafe string UTF8_to_String(byte *b)
    {
      // A null pointer gives the literal text "(null)" rather than an exception, so a stream
      // callback that receives no message still gets a string.
      if (b == null)
        return "(null)";
      int n = 0;
      while (b[n] != 0)
        ++n;
      // Copies the n bytes and the terminator into managed memory, so that the array overload can
      // find its terminator and decode the same bytes.
      byte[] b2 = new byte[n+1]; // create 0-terminated copy
      for (int i = 0; i < n + 1; ++i)
        b2[i] = b[i];
      return UTF8_to_String(b2);
    }
  }

  /// <summary>
  /// The small classes from here to miocontsoltype group named numeric constants that are passed to
  /// and from the native library as plain numbers. Val repeats the same values in one flat class
  /// with prefixed names; for example, solveform.dual and Val.solve_dual are both 2.
  /// </summary>
  public class solveform
  {
    public const int free = 0;
    public const int primal = 1;
    public const int dual = 2;
  }
  public class sensitivitytype
  {
    public const int basis = 0;
    public const int optimal_partition = 1;
  }
  public class qreadtype
  {
    public const int add = 0;
    public const int drop_lower = 1;
    public const int drop_upper = 2;
  }
  public class branchdir
  {
    public const int free = 0;
    public const int up = 1;
    public const int down = 2;
  }
  public class networkdetect
  {
    public const int free = 0;
    public const int simple = 1;
    public const int advanced = 2;
  }
  public class mpsformattype
  {
    public const int strict = 0;
    public const int relaxed = 1;
    public const int free = 2;
  }
  public class feasrepairtype
  {
    public const int optimize_none = 0;
    public const int optimize_penalty = 1;
    public const int optimize_combined = 2;
  }
  public class iomode
  {
    public const int read = 0;
    public const int write = 1;
    public const int readwrite = 2;
  }
  public class simseltype
  {
    public const int free = 0;
    public const int full = 1;
    public const int ase = 2;
    public const int devex = 3;
    public const int se = 4;
    public const int partial = 5;
  }
  public class miomode
  {
    public const int ignored = 0;
    public const int satisfied = 1;
    public const int lazy = 2;
  }
  public class scalingtype
  {
    public const int free = 0;
    public const int none = 1;
    public const int moderate = 2;
    public const int aggressive = 3;
  }
  public class dvalue
  {
    public const double infinity = +1.0e30;
  }
  public class mionodeseltype
  {
    public const int free = 0;
    public const int first = 1;
    public const int best = 2;
    public const int worst = 3;
    public const int hybrid = 4;
    public const int pseudo = 5;
  }
  public class onoffkey
  {
    public const int off = 0;
    public const int on = 1;
  }
  public class dataformat
  {
    public const int extension = 0;
    public const int mps = 1;
    public const int lp = 2;
    public const int mbt = 3;
    public const int op = 4;
    public const int xml = 5;
  }
  public class orderingtype
  {
    public const int free = 0;
    public const int appminloc1 = 1;
    public const int appminloc2 = 2;
    public const int graphpar1 = 3;
    public const int graphpar2 = 4;
    public const int none = 5;
  }
  public class presolvemode
  {
    public const int off = 0;
    public const int on = 1;
    public const int free = 2;
  }
  public class basindtype
  {
    public const int never = 0;
    public const int always = 1;
    public const int no_error = 2;
    public const int if_feasible = 3;
    public const int other = 4;
  }
  public class compresstype
  {
    public const int none = 0;
    public const int free = 1;
    public const int gzip = 2;
  }
  public class checkconvexitytype
  {
    public const int none = 0;
    public const int simple = 1;
  }
  public class startpointtype
  {
    public const int free = 0;
    public const int constant = 1;
  }
  public class value
  {
    public const int license_buffer_length = 20;
    public const int max_str_len = 1024;
  }
  public class optimizertype
  {
    public const int free = 0;
    public const int intpnt = 1;
    public const int conic = 2;
    public const int qcone = 3;
    public const int primal_simplex = 4;
    public const int dual_simplex = 5;
    public const int free_simplex = 6;
    public const int mixed_int = 7;
    public const int nonconvex = 8;
    public const int concurrent = 9;
  }
  public class cputype
  {
    public const int unknown = 0;
    public const int generic = 1;
    public const int intel_p3 = 2;
    public const int intel_p4 = 3;
    public const int amd_athlon = 4;
    public const int hp_parisc20 = 5;
    public const int intel_itanium2 = 6;
    public const int amd_opteron = 7;
    public const int powerpc_g5 = 8;
    public const int intel_pm = 9;
    public const int intel_core2 = 10;
  }
  public class miocontsoltype
  {
    public const int none = 0;
    public const int root = 1;
    public const int itg = 2;
    public const int itg_rel = 3;
  }
  /// <summary>
  /// Flat copy of the grouped constants. The wrapper code reads only Val, for max_str_len,
  /// license_buffer_length and infinity-free lookups, so changing a value here does not change the
  /// grouped class.
  /// </summary>
  public class Val
  {
    public const int solve_free = 0;
    public const int solve_primal = 1;
    public const int solve_dual = 2;
    public const int sensitivity_type_basis = 0;
    public const int sensitivity_type_optimal_partition = 1;
    public const int q_read_add = 0;
    public const int q_read_drop_lower = 1;
    public const int q_read_drop_upper = 2;
    public const int branch_dir_free = 0;
    public const int branch_dir_up = 1;
    public const int branch_dir_down = 2;
    public const int network_detect_free = 0;
    public const int network_detect_simple = 1;
    public const int network_detect_advanced = 2;
    public const int mps_format_strict = 0;
    public const int mps_format_relaxed = 1;
    public const int mps_format_free = 2;
    public const int feasrepair_optimize_none = 0;
    public const int feasrepair_optimize_penalty = 1;
    public const int feasrepair_optimize_combined = 2;
    public const int iomode_read = 0;
    public const int iomode_write = 1;
    public const int iomode_readwrite = 2;
    public const int sim_selection_free = 0;
    public const int sim_selection_full = 1;
    public const int sim_selection_ase = 2;
    public const int sim_selection_devex = 3;
    public const int sim_selection_se = 4;
    public const int sim_selection_partial = 5;
    public const int mio_mode_ignored = 0;
    public const int mio_mode_satisfied = 1;
    public const int mio_mode_lazy = 2;
    public const int scaling_free = 0;
    public const int scaling_none = 1;
    public const int scaling_moderate = 2;
    public const int scaling_aggressive = 3;
    public const double infinity = +1.0e30;
    public const int mio_node_selection_free = 0;
    public const int mio_node_selection_first = 1;
    public const int mio_node_selection_best = 2;
    public const int mio_node_selection_worst = 3;
    public const int mio_node_selection_hybrid = 4;
    public const int mio_node_selection_pseudo = 5;
    public const int off = 0;
    public const int on = 1;
    public const int data_format_extension = 0;
    public const int data_format_mps = 1;
    public const int data_format_lp = 2;
    public const int data_format_mbt = 3;
    public const int data_format_op = 4;
    public const int data_format_xml = 5;
    public const int order_method_free = 0;
    public const int order_method_appminloc1 = 1;
    public const int order_method_appminloc2 = 2;
    public const int order_method_graphpar1 = 3;
    public const int order_method_graphpar2 = 4;
    public const int order_method_none = 5;
    public const int presolve_mode_off = 0;
    public const int presolve_mode_on = 1;
    public const int presolve_mode_free = 2;
    public const int bi_never = 0;
    public const int bi_always = 1;
    public const int bi_no_error = 2;
    public const int bi_if_feasible = 3;
    public const int bi_other = 4;
    public const int compress_none = 0;
    public const int compress_free = 1;
    public const int compress_gzip = 2;
    public const int check_convexity_none = 0;
    public const int check_convexity_simple = 1;
    public const int starting_point_free = 0;
    public const int starting_point_constant = 1;
    /// <summary>
    /// putlicensedefaults rejects a non-null licensebuf with fewer elements than this.
    /// </summary>
    public const int license_buffer_length = 20;
    /// <summary>
    /// Size of the byte buffer in Exception, and the length to which every StringBuilder output
    /// argument is padded before a native call.
    /// </summary>
    public const int max_str_len = 1024;
    public const int optimizer_free = 0;
    public const int optimizer_intpnt = 1;
    public const int optimizer_conic = 2;
    public const int optimizer_qcone = 3;
    public const int optimizer_primal_simplex = 4;
    public const int optimizer_dual_simplex = 5;
    public const int optimizer_free_simplex = 6;
    public const int optimizer_mixed_int = 7;
    public const int optimizer_nonconvex = 8;
    public const int optimizer_concurrent = 9;
    public const int cpu_unknown = 0;
    public const int cpu_generic = 1;
    public const int cpu_intel_p3 = 2;
    public const int cpu_intel_p4 = 3;
    public const int cpu_amd_athlon = 4;
    public const int cpu_hp_parisc20 = 5;
    public const int cpu_intel_itanium2 = 6;
    public const int cpu_amd_opteron = 7;
    public const int cpu_powerpc_g5 = 8;
    public const int cpu_intel_pm = 9;
    public const int cpu_intel_core2 = 10;
    public const int mio_cont_sol_none = 0;
    public const int mio_cont_sol_root = 1;
    public const int mio_cont_sol_itg = 2;
    public const int mio_cont_sol_itg_rel = 3;
  }

  /// <summary>
  /// Inside this namespace, the name Exception refers to this class rather than System.Exception,
  /// so the catch (Exception e) in CBreak catches only these result-code exceptions.
  /// </summary>
  public class Exception : System.Exception
  {
    protected rescode  code;
    protected string name;
    protected string msg;

    [DllImport("selrira_5_0")] private static extern int MSK_getcodedisc(rescode  c, byte[] name, byte[] msg);

    public Exception(rescode  _code, string _msg)
    {
      // The native call writes the code's zero-terminated symbolic name into buf, and
      // UTF8_to_String reads up to the first zero byte. Passing null for the message buffer
      // requests only the name, and the call's return value is ignored.
      byte[] buf = new byte[Val.max_str_len];
      MSK_getcodedisc(_code, buf, null);
      this.code = _code;
      this.name = Utils.UTF8_to_String(buf);
      // _msg may be null, because Error(code), Warning(code) and every handle_res pass null.
      // Message then returns null instead of the base class default text.
      this.msg  = _msg;
    }

    public rescode  Code { get { return code; } }
    public string Name { get { return name; } }
    public override string Message { get { return msg; } }
  }

  /// <summary>
  /// Thrown by handle_res for codes that the native side puts in the err class.
  /// </summary>
  public class Error : Exception
  {
    public Error(rescode  _code) : base(_code, null) {}
    public Error(rescode  _code, string msg) : base(_code, msg) {}
  }

  /// <summary>
  /// Thrown for the trm and wrn classes alike, so a warning or termination code still interrupts
  /// the caller as an exception.
  /// </summary>
  public class Warning : Exception
  { 
    public Warning(rescode  _code) : base(_code, null) {}
    public Warning(rescode  _code, string msg) : base(_code, msg) {}
  }

  public class NullArrayException : System.Exception
  {
    public NullArrayException(string msg) : base(msg)
    { 
    }
  }

  public class ArrayLengthException : System.Exception
  {
    /// <summary>
    /// These names are kept only to build the message text.
    /// </summary>
    string _funcname, _parmname;
    public ArrayLengthException(string funcname, string parmname)
    { 
      this._funcname = funcname;
      this._parmname = parmname;
    }
    public override string ToString()
    {
      // For ("putlicensedefaults", "licensebuf"), this gives "The array 'licensebuf' is too short
      // in call to function 'putlicensedefaults'" and then a newline and the trace. Before the
      // exception is thrown, StackTrace is null and concatenates as nothing.
      return "The array '" + _parmname + "' is too short in call to function '" + _funcname + "'\n" + this.StackTrace;
    }
    public override string Message
    {
      get 
      {
        return "The array '" + _parmname + "' is too short in call to function '" + _funcname + "'\n" + this.StackTrace;
      }
    }
  }

  public class CallbackConnectException : System.Exception
  {
    public CallbackConnectException() {}
    public override string ToString()
    {
      return "Callback object already connected to a different object.";
    }
    /// <summary>
    /// A callback object is pinned to one target at a time; fixself throws CallbackConnectException
    /// if this object already holds a GCHandle, so one instance cannot be connected to two streams
    /// or environments at once.
    /// </summary>
    public override string Message
    {
      get 
      {
        return "Callback object already connected to a different object.";
      }
    }
  }

  /// <summary>
  /// Holds at most one GCHandle to itself while it is connected, and cb_obj_used records whether
  /// that handle is allocated. Fixed turns the handle into the IntPtr that the native side stores
  /// and hands back to the trampolines.
  /// </summary>
  public abstract class Callback
  {
    protected bool cb_obj_used;
    /// <summary>
    /// A normal GCHandle keeps this object reachable even though the native side holds only an
    /// IntPtr to it, so the object cannot be collected while it is registered.
    /// </summary>
    protected GCHandle cb_obj;

    public Callback()
    {
      cb_obj_used = false;
    }

    protected void fixself()
    {
      if (!cb_obj_used)
      { 
        // Allocates the handle only when none is held. Allocating another would replace the field
        // and lose the first handle, so the method throws instead.
        cb_obj = GCHandle.Alloc(this);
        cb_obj_used = true;
      } else
      {
        throw new CallbackConnectException();
      }
    }

    protected void unfixself()
    {
      if (cb_obj_used)
      {
        // The handle is freed at most once per fixself; unfixself on an unconnected object does
        // nothing.
        cb_obj.Free();
        // Clearing the flag lets the same object be connected again later, for example when
        // set_streamCB replaces a stream with itself.
        cb_obj_used = false;
      }
    }
    
    public IntPtr Fixed
    {
      get 
      {
        // Returns IntPtr.Zero when the object is not connected. The setters read this only after
        // _connect, so the native side always receives an allocated handle.
        if ( cb_obj_used )
        {
          return GCHandle.ToIntPtr(cb_obj);
        } else
        {
          return IntPtr.Zero;
        }
      }
    }
  }

  /// <summary>
  /// Has no GCHandle or delegate, because only Task.handle_res calls it, from managed code.
  /// responseCB returns the code that Task then classifies, so returning ok suppresses the
  /// exception for that call.
  /// </summary>
  public abstract class Response
  {
    protected Response() {}
    
    public virtual void connect(Task task) {}
    public virtual void disconnect() {}
    public abstract rescode responseCB(rescode r, string msg);
  }

  public abstract class Stream : Callback
  {
    // Unsafe version
    public unsafe delegate void StreamCallbackType(IntPtr handle, byte *msg); 
    /// <summary>
    /// Keeps the delegate alive while the native side holds its function pointer. cb_obj, by
    /// contrast, keeps the Stream object itself alive.
    /// </summary>
    GCHandle cb_fun;
    public abstract void streamCB(string msg);

    /// <summary>
    /// Native code calls this static trampoline with the Fixed handle. It casts the handle back to
    /// the Stream that registered it and decodes the UTF-8 message. Every exception is swallowed
    /// here, so none escapes into native code, and a failing streamCB simply loses that message.
    /// </summary>
    unsafe static void _streamCB(IntPtr handle, byte *msg)
    {
       try
       {
	         ((Stream)((GCHandle)handle).Target).streamCB(Utils.UTF8_to_String(msg)); 
       } catch (System.Exception)
       {
       }
    }

    protected Stream() {}
    /// <summary>
    /// These hooks do nothing by default. _connect calls the overload for the specific target first
    /// and then the one that takes only whichstream, so a subclass can override whichever it needs.
    /// </summary>
    public virtual void connect(Task task, streamtype whichstream) {}
    public virtual void connect(Env env, streamtype whichstream) {}
    public virtual void connect(streamtype whichstream) {}
    public virtual void disconnect() {}

    /// <summary>
    /// Valid only between _connect and _disconnect, while cb_fun holds an allocated delegate.
    /// </summary>
    public StreamCallbackType StreamCallbackFunc
    { 
      get 
      {
        return (StreamCallbackType)cb_fun.Target;
      }
    }

    /// <summary>
    /// fixself runs before the delegate handle is allocated, so a second connect throws before it
    /// allocates a new cb_fun.
    /// </summary>
    unsafe void _connect()
    { 
      fixself();
      cb_fun = GCHandle.Alloc(new StreamCallbackType(_streamCB));
    }

    /// <summary>
    /// Steps run in this order: subclass hooks, then pinning the object, then allocating the
    /// delegate. The caller, Env or Task, then reads Fixed and StreamCallbackFunc to register both
    /// with the native side.
    /// </summary>
    public void _connect(Task task, streamtype whichstream)
    {
      connect(task,whichstream);
      connect(whichstream);
      _connect();
    }
    public void _connect(Env env, streamtype whichstream)
    {
      connect(env,whichstream);
      connect(whichstream);
      _connect();
    }
    
    /// <summary>
    /// The callers unlink the native stream before this point, so the native side no longer calls
    /// the delegate when the handles are freed. The subclass disconnect hook runs last.
    /// </summary>
    public void _disconnect()
    {
      unfixself();
      cb_fun.Free();
      disconnect();
    }
  }

  public class StreamPrinter : Stream
  {
    string prefix;
    bool do_print;

    public StreamPrinter(string prefix, bool do_print)
    {
      this.prefix = prefix;
      this.do_print = do_print;
    }

    public override void streamCB(string msg)
    {
      // Writes prefix and message exactly as received and adds no newline. Env installs a
      // StreamPrinter with an empty prefix on the log stream by default.
      if (do_print) System.Console.Write("{0}{1}", prefix, msg);
    }
  }

  /// <summary>
  /// Works like Stream: cb_obj pins this object, cb_fun keeps the delegate alive, and a static
  /// trampoline relays native calls to ProgressCB. The native side receives the int that ProgressCB
  /// returns.
  /// </summary>
  public abstract class Progress : Callback
  {
    public delegate int ProgressCallbackType(IntPtr task, IntPtr handle, callbackcode  caller);
    GCHandle cb_fun;
    public abstract int ProgressCB(callbackcode  caller);
    
    /// <summary>
    /// handle is the Fixed value that was passed to MSK_putcallbackfunc. No exception from
    /// ProgressCB reaches native code, because every exception is turned into a return value of 1.
    /// </summary>
    static int _progressCB(IntPtr task, IntPtr handle, callbackcode  caller)
    {
      int ret = 0;
      try
      {
        ret = ((Progress)((GCHandle)handle).Target).ProgressCB(caller);
      } catch (evnerel.Exception)
      {
        ret = 1; // stop
      } catch (System.Exception)
      {
        ret = 1; // stop
      }
      return ret;
    }
    
    public ProgressCallbackType ProgressFunc
    {
      get 
      {
        return (ProgressCallbackType)cb_fun.Target;
      }
    }

    protected Progress() {}
   
    public virtual void connect(Task task) {}
    public virtual void connect() {}
    public virtual void disconnect() {}
   
    /// <summary>
    /// The hooks run before fixself, and the delegate is allocated last. Task.ProgressCB then
    /// registers ProgressFunc together with Fixed.
    /// </summary>
    public virtual void _connect(Task task)
    {
      connect(task);
      connect();
      fixself();
      cb_fun = GCHandle.Alloc(new ProgressCallbackType(_progressCB));
    }

    public virtual void _disconnect()
    {
      unfixself();
      cb_fun.Free();
      disconnect();
    }
  }

  /// <summary>
  /// Follows the same pinning scheme as Stream and Progress. The delegate wraps the instance method
  /// _cbreak, so the delegate itself also keeps this object reachable.
  /// </summary>
  public abstract class CBreak : Callback
  {
    public delegate rescode CBreakCallbackType(IntPtr handle);
    GCHandle cb_fun;
    public abstract void cbreakCB();
    
    /// <summary>
    /// Maps exceptions to a result code: a evnerel.Exception returns its own Code, any other
    /// exception returns err_api_internal, and normal return gives ok.
    /// </summary>
    rescode _cbreak(IntPtr handle)
    {
      rescode ret = rescode.ok;
      try
      {
        ((CBreak)((GCHandle)handle).Target).cbreakCB();
      } catch (Exception e)
      {
        ret = e.Code;
      } catch (System.Exception)
      {
        ret = rescode.err_api_internal;
      }
      return ret;
    }

    protected CBreak() {}
    
    public CBreakCallbackType CBreakFunc
    { 
      get 
      {
        return (CBreakCallbackType)cb_fun.Target;
      }
    }

    public virtual void connect(Env env) {}
    public virtual void connect() {}
    public virtual void disconnect() {}

    /// <summary>
    /// Called from the Env.CBreakCB setter, which afterwards passes CBreakFunc and Fixed to
    /// MSK_putctrlcfunc.
    /// </summary>
    public virtual void _connect(Env env)
    {
      connect(env);
      connect();
      fixself();
      cb_fun = GCHandle.Alloc(new CBreakCallbackType(_cbreak));
    }
    
    public virtual void _disconnect()
    {
      unfixself();
      cb_fun.Free();
      disconnect();
    }
  }

  /// <summary>
  /// Owns one native environment pointer, together with the managed callbacks registered on it.
  /// Instance methods that call into native code lock on this object, whereas the static ones run
  /// without a lock.
  /// </summary>
  public sealed class Env : System.IDisposable
  {
    private IntPtr native_env;

    private CBreak cbreakCB;
    /// <summary>
    /// Holds one slot per stream, indexed by (int)streamtype. Dispose clears the four streams log,
    /// err, msg and wrn.
    /// </summary>
    private Stream[] strmCB;
    private string lastErrorMessage;

    /// <summary>
    /// The delegate is marshalled to a function pointer. Only the Stream's cb_fun handle keeps it
    /// alive after this call returns.
    /// </summary>
    [DllImport("selrira_5_0")] private static extern rescode
    MSK_linkfunctoenvstream(IntPtr env,streamtype whichstream,
		 IntPtr handle,Stream.StreamCallbackType func);
    [DllImport("selrira_5_0")] private static extern int
    MSK_unlinkfuncfromenvstream(IntPtr env,streamtype whichstream);
    [DllImport("selrira_5_0")] private static extern rescode
    MSK_putctrlcfunc(IntPtr env,CBreak.CBreakCallbackType ctrlcfunc,IntPtr handle);

    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_makeenv(out IntPtr env, IntPtr usrptr, IntPtr usrmalloc, IntPtr usrfree, [MarshalAs(UnmanagedType.LPStr)] string usrmemlog);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_getresponseclass(rescode r,out rescodetype rc);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_deleteenv(ref IntPtr env);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_getbuildinfo([MarshalAs(UnmanagedType.LPStr)] StringBuilder buildstate,[MarshalAs(UnmanagedType.LPStr)] StringBuilder builddate,[MarshalAs(UnmanagedType.LPStr)] StringBuilder buildtool);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_echointro(IntPtr env,[MarshalAs(UnmanagedType.I4)] int longver);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_getcodedisc([MarshalAs(UnmanagedType.I4)] rescode  code,[MarshalAs(UnmanagedType.LPStr)] StringBuilder symname,[MarshalAs(UnmanagedType.LPStr)] StringBuilder str);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_getsymbcondim(IntPtr env,out int num,out int maxlen);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_getversion(out int major,out int minor,out int build,out int revision);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_iparvaltosymnam(IntPtr env,[MarshalAs(UnmanagedType.I4)] iparam whichparam,[MarshalAs(UnmanagedType.I4)] int whichvalue,[MarshalAs(UnmanagedType.LPStr)] StringBuilder symbolicname);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_linkfiletoenvstream(IntPtr env,[MarshalAs(UnmanagedType.I4)] streamtype whichstream,byte[] filename,[MarshalAs(UnmanagedType.I4)] int append);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_initenv(IntPtr env);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_putdllpath(IntPtr env,byte[] dllpath);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_putlicensedefaults(IntPtr env,byte[] licensefile,int[] licensebuf,[MarshalAs(UnmanagedType.I4)] int licwait,[MarshalAs(UnmanagedType.I4)] int licdebug);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_putkeepdlls(IntPtr env,[MarshalAs(UnmanagedType.I4)] int keepdlls);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_putcpudefaults(IntPtr env,[MarshalAs(UnmanagedType.I4)] int cputype,[MarshalAs(UnmanagedType.I4)] int sizel1,[MarshalAs(UnmanagedType.I4)] int sizel2);
    [DllImport("selrira_5_0")] private static extern rescode 
    MSK_symnamtovalue(byte[] name,[MarshalAs(UnmanagedType.LPStr)] StringBuilder value);

    public IntPtr Native { get { return native_env; } }

    /// <summary>
    /// There is no range check, so a streamtype whose index falls outside the array throws
    /// IndexOutOfRangeException.
    /// </summary>
    public Stream get_streamCB(streamtype which)
    {
      return strmCB[(int)which];
    }

    /// <summary>
    /// Replacing a stream first unlinks the native side and then frees the old object's handles, so
    /// native code never calls into a freed delegate. The new stream is then connected and linked.
    /// Passing null only detaches, and passing the current stream again disconnects it and
    /// reconnects it cleanly. The results of the link and unlink calls are not checked.
    /// </summary>
    public void set_streamCB(streamtype which, Stream s)
    {
      int whichidx = (int)which;
      if (strmCB[whichidx] != null)
      {
        MSK_unlinkfuncfromenvstream(native_env,which);
        strmCB[whichidx]._disconnect();
        strmCB[whichidx] = null;
      }
      if (s != null)
      {
        strmCB[whichidx] = s;
        strmCB[whichidx]._connect(this,which);
        MSK_linkfunctoenvstream(native_env,which,strmCB[whichidx].Fixed,strmCB[whichidx].StreamCallbackFunc);
      }
    }

    /// <summary>
    /// Uses the same detach-then-attach order as set_streamCB. Clearing the native registration
    /// with a null function comes before _disconnect frees the handles.
    /// </summary>
    public CBreak CBreakCB
    {
      get { return cbreakCB; }
      set
      {
        if (cbreakCB != null)
        {
          MSK_putctrlcfunc(native_env,null,IntPtr.Zero);
          cbreakCB._disconnect();
          cbreakCB = null;
        }
        if (value != null)
        {
          cbreakCB = value;
          cbreakCB._connect(this);
          MSK_putctrlcfunc(native_env,cbreakCB.CBreakFunc,cbreakCB.Fixed);
        }
      }
    }

    /// <summary>
    /// Asks the native side for the class of r. err throws Error, while trm and wrn throw Warning,
    /// and every other class, including ok, returns normally. msg is always null here, so these
    /// exceptions carry a null Message.
    /// </summary>
    internal static void handle_res(rescode r)
    {
      rescodetype rc = rescodetype.ok;
      string msg = null;
      MSK_getresponseclass(r,out rc);
      switch (rc)
      {
        case rescodetype.err : throw new Error(r,msg);
        case rescodetype.trm : throw new Warning(r,msg);
        case rescodetype.wrn : throw new Warning(r,msg);
        default: return;
      }
    }
  
    public Env()
    {
      native_env = IntPtr.Zero;
      // No custom allocator or user pointer is passed. If creation fails, handle_res throws before
      // strmCB exists, and the constructor leaves no callbacks behind.
      rescode r  = MSK_makeenv(out native_env, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, null);
      handle_res(r);

      strmCB = new Stream[4];

      for (int i=0; i < 4; ++i)
        strmCB[i] = null;

      cbreakCB = null;
      // By default, log output goes to the console with no prefix. Setting the log stream replaces
      // this printer.
      set_streamCB(streamtype.log, new StreamPrinter("",true));
      lastErrorMessage = "";
    }

    public Env(string memlog)
    {
      native_env = IntPtr.Zero;
      // Same as the default constructor, except that memlog is passed to the native side as an
      // ANSI string, or as null.
      rescode r  = MSK_makeenv(out native_env, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, memlog);
      handle_res(r);

      strmCB = new Stream[4];

      for (int i=0; i < 4; ++i)
        strmCB[i] = null;

      cbreakCB = null;
      set_streamCB(streamtype.log, new StreamPrinter("",true));
      lastErrorMessage = "";
    }

    public void Dispose()
    {
      // Skips all teardown when the pointer is IntPtr.Zero.
      if (native_env != IntPtr.Zero)
      {
        // Callbacks are detached before the environment is deleted, so their GCHandles are freed
        // and the native side stops using them first.
        CBreakCB = null;
        set_streamCB(streamtype.log,null);
        set_streamCB(streamtype.err,null);
        set_streamCB(streamtype.msg,null);
        set_streamCB(streamtype.wrn,null);
        MSK_deleteenv(ref native_env);
      }
    }
 
    /// <summary>
    /// Each non-null builder is first padded to Val.max_str_len (1024) characters, to give the
    /// native side room to write.
    /// </summary>
    public static void getbuildinfo ( StringBuilder buildstate, StringBuilder builddate, StringBuilder buildtool )
    {
      rescode r = rescode.ok;
      if (buildstate != null)
        buildstate.Length = Val.max_str_len;
      if (builddate != null)
        builddate.Length = Val.max_str_len;
      if (buildtool != null)
        buildtool.Length = Val.max_str_len;
      r = MSK_getbuildinfo(buildstate,builddate,buildtool);
      handle_res(r);
    }

    public void echointro ( int longver )
    {
      // Locking on the Env serializes native calls made through the same instance. The finally
      // block releases the lock even when handle_res throws.
      System.Threading.Monitor.Enter(this);
      try
      {
        rescode res = rescode.ok;
        IntPtr env_ = this.Native;
        res = MSK_echointro(env_,longver);
        handle_res(res);
      }
      finally
      {
        System.Threading.Monitor.Exit(this);
      }
    }

    public static void getcodedisc ( rescode  code, StringBuilder symname, StringBuilder str )
    {
      rescode r = rescode.ok;
      // Padding with '\0' gives the marshaller a buffer large enough for the native side to write
      // into. A null builder is passed to the native side as null.
      if (symname != null)
        symname.Length = Val.max_str_len;
      if (str != null)
        str.Length = Val.max_str_len;
      r = MSK_getcodedisc(code,symname,str);
      handle_res(r);
    }

    public void getsymbcondim ( out int num, out int maxlen )
    {
      System.Threading.Monitor.Enter(this);
      try
      {
        rescode res = rescode.ok;
        IntPtr env_ = this.Native;
        res = MSK_getsymbcondim(env_,out num,out maxlen);
        handle_res(res);
      }
      finally
      {
        System.Threading.Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Static and unlocked, because it needs no environment pointer.
    /// </summary>
    public static void getversion ( out int major, out int minor, out int build, out int revision )
    {
      rescode r = rescode.ok;
      r = MSK_getversion(out major,out minor,out build,out revision);
      handle_res(r);
    }

    public void iparvaltosymnam ( iparam whichparam, int whichvalue, StringBuilder symbolicname )
    {
      System.Threading.Monitor.Enter(this);
      try
      {
        rescode res = rescode.ok;
        IntPtr env_ = this.Native;
        // As in the static methods, the output builder is padded to 1024 characters so the native
        // side can write the symbolic name.
        if (symbolicname != null)
          symbolicname.Length = Val.max_str_len;
        res = MSK_iparvaltosymnam(env_,whichparam,whichvalue,symbolicname);
        handle_res(res);
      }
      finally
      {
        System.Threading.Monitor.Exit(this);
      }
    }

    public void linkfiletostream ( streamtype whichstream, string filename, int append )
    {
      System.Threading.Monitor.Enter(this);
      try
      {
        rescode res = rescode.ok;
        IntPtr env_ = this.Native;
        byte[] filename_ = null;
        // The path is sent as zero-terminated UTF-8, and a null filename reaches the native call
        // as a null pointer.
        if (filename != null)
          filename_ = Utils.String_to_UTF8(filename);
        res = MSK_linkfiletoenvstream(env_,whichstream,filename_,append);
        handle_res(res);
      }
      finally
      {
        System.Threading.Monitor.Exit(this);
      }
    }

    public void init (  )
    {
      System.Threading.Monitor.Enter(this);
      try
      {
        rescode res = rescode.ok;
        IntPtr env_ = this.Native;
        res = MSK_initenv(env_);
        handle_res(res);
      }
      finally
      {
        System.Threading.Monitor.Exit(this);
      }
    }

    public void putdllpath ( string dllpath )
    {
      System.Threading.Monitor.Enter(this);
      try
      {
        rescode res = rescode.ok;
        IntPtr env_ = this.Native;
        byte[] dllpath_ = null;
        // dllpath is converted the same way as filename in linkfiletostream: zero-terminated
        // UTF-8, or null.
        if (dllpath != null)
          dllpath_ = Utils.String_to_UTF8(dllpath);
        res = MSK_putdllpath(env_,dllpath_);
        handle_res(res);
      }
      finally
      {
        System.Threading.Monitor.Exit(this);
      }
    }

    public void putlicensedefaults ( string licensefile, int[] licensebuf, int licwait, int licdebug )
    {
      System.Threading.Monitor.Enter(this);
      rescode res = rescode.ok;
      IntPtr env_ = this.Native;
      byte[] licensefile_ = null;
      if (licensefile != null)
        licensefile_ = Utils.String_to_UTF8(licensefile);
      // A null licensebuf skips the length check. Otherwise the buffer needs at least 20 elements,
      // so a length of 10 throws ArrayLengthException while 20 or 25 passes. The handle_res call
      // beside the check receives res, which is still ok, and so returns.
      if (licensebuf != null)
      {
      	int val_len_licensebuf = (int)Val.license_buffer_length;
        { handle_res(res); if (val_len_licensebuf > licensebuf.Length) throw new ArrayLengthException("putlicensedefaults","licensebuf"); };
      }
      // Called with licensebuf unchanged; the native side reads at most the first 20 elements that
      // the check guarantees.
      res = MSK_putlicensedefaults(env_,licensefile_,licensebuf,licwait,licdebug);
      handle_res(res);
      System.Threading.Monitor.Exit(this);
    }

    public void putkeepdlls ( int keepdlls )
    {
      System.Threading.Monitor.Enter(this);
      try
      {
        rescode res = rescode.ok;
        IntPtr env_ = this.Native;
        res = MSK_putkeepdlls(env_,keepdlls);
        handle_res(res);
      }
      finally
      {
        System.Threading.Monitor.Exit(this);
      }
    }

    public void putcpudefaults ( int cputype, int sizel1, int sizel2 )
    {
      System.Threading.Monitor.Enter(this);
      try
      {
        rescode res = rescode.ok;
        IntPtr env_ = this.Native;
        res = MSK_putcpudefaults(env_,cputype,sizel1,sizel2);
        handle_res(res);
      }
      finally
      {
        System.Threading.Monitor.Exit(this);
      }
    }

    /// <summary>
    /// The result of MSK_symnamtovalue goes to handle_res, so an unknown name raises an Error.
    /// value is padded to 1024 characters before the call.
    /// </summary>
    public static void symnamtovalue ( string name, StringBuilder value )
    {
      rescode r = rescode.ok;
      byte[] name_ = null;
      if (name != null)
        name_ = Utils.String_to_UTF8(name);
      if (value != null)
        value.Length = Val.max_str_len;
      r = MSK_symnamtovalue(name_,value);
      handle_res(r);
    }
  }

  /// <summary>
  /// Owns one native task created from an Env, along with its stream, progress and response
  /// callbacks. Its private handle_res lets a Response rewrite a result code before that code is
  /// classified.
  /// </summary>
  public sealed class Task : System.IDisposable
  {
    private IntPtr native_task;

    private Progress progressCB;
    private Response responseCB;
    /// <summary>
    /// Indexed by (int)streamtype, like Env.strmCB, but no default stream is installed here.
    /// </summary>
    private Stream[] strmCB;

    [DllImport("selrira_5_0")] private static extern rescode
    MSK_maketask(IntPtr env,out IntPtr task);
    [DllImport("selrira_5_0")] private static extern rescode
    MSK_deletetask(ref IntPtr task);
    [DllImport("selrira_5_0")] private static extern rescode
    MSK_linkfunctotaskstream(IntPtr task,streamtype whichstream,
		 IntPtr handle,Stream.StreamCallbackType func);
    [DllImport("selrira_5_0")] private static extern int
    MSK_unlinkfuncfromtaskstream(IntPtr task,streamtype whichstream);
    [DllImport("selrira_5_0")] private static extern rescode
    MSK_putcallbackfunc(IntPtr task,Progress.ProgressCallbackType func,IntPtr handle);
    [DllImport("selrira_5_0")] private static extern rescode
    MSK_optimize(IntPtr task);

    public IntPtr Native { get { return native_task; } }

    public Stream get_streamCB(streamtype which)
    {
      return strmCB[(int)which];
    }

    /// <summary>
    /// Follows the same unlink, disconnect, connect and link order as Env.set_streamCB, but on the
    /// task's streams.
    /// </summary>
    public void set_streamCB(streamtype which, Stream s)
    {
      int whichidx = (int)which;
      if (strmCB[whichidx] != null)
      {
        MSK_unlinkfuncfromtaskstream(native_task,which);
        strmCB[whichidx]._disconnect();
        strmCB[whichidx] = null;
      }
      if (s != null)
      {
        strmCB[whichidx] = s;
        strmCB[whichidx]._connect(this,which);
        MSK_linkfunctotaskstream(native_task,which,strmCB[whichidx].Fixed,strmCB[whichidx].StreamCallbackFunc);
      }
    }

    public Progress ProgressCB
    {
      get { return progressCB; }
      set
      {
        // The native progress callback is cleared with a null function before the old object's
        // handles are freed.
        if (progressCB != null)
        {
          MSK_putcallbackfunc(native_task,null,IntPtr.Zero);
          progressCB._disconnect();
          progressCB = null;
        }
        if (value != null)
        {
          progressCB = value;
          progressCB._connect(this);
          MSK_putcallbackfunc(native_task,progressCB.ProgressFunc,progressCB.Fixed);
        }
      }
    }

    /// <summary>
    /// Only calls the managed connect and disconnect hooks, because nothing is registered with the
    /// native side.
    /// </summary>
    public Response ResponseCB
    {
      get { return responseCB; }
      set
      {
        if (responseCB != null)
        {
          responseCB.disconnect();
          responseCB = null;
        }
        if (value != null)
        {
          responseCB = value;
          responseCB.connect(this);
        }
      }
    }

    /// <summary>
    /// A non-ok code goes first to the response callback, if one is set; what it returns is
    /// classified as Env.handle_res does.
    /// </summary>
    private void handle_res(rescode r)
    {
      // For example, if the response returns ok for a warning code, Env.handle_res returns without
      // throwing. An ok code never reaches the response.
      if (r != rescode.ok && responseCB != null)
        r = responseCB.responseCB(r,null);
      Env.handle_res(r);
    }

    public Task(Env env)
    {
      // responseCB is still null at this point, so a failure goes straight to Env.handle_res and
      // throws before strmCB is allocated.
      rescode r = MSK_maketask(env.Native, out native_task);
      handle_res(r);

      strmCB = new Stream[4];
    }

    public void Dispose()
    {
      if (native_task != IntPtr.Zero)
      {
        // Every callback is detached before the native task is deleted, so no handle is freed
        // while the native side still holds it.
        ProgressCB = null;
        ResponseCB = null;
        set_streamCB(streamtype.log,null);
        set_streamCB(streamtype.err,null);
        set_streamCB(streamtype.msg,null);
        set_streamCB(streamtype.wrn,null);
        MSK_deletetask(ref native_task);
      }
    }

    public void optimize (  )
    {
      // Locks on the Task, so two optimize calls on the same instance do not overlap. The result
      // goes through Task.handle_res, which means ResponseCB sees any non-ok code first.
      System.Threading.Monitor.Enter(this);
      try
      {
        rescode res = rescode.ok;
        IntPtr task_ = this.Native;
        res = MSK_optimize(task_);
        handle_res(res);
      }
      finally
      {
        System.Threading.Monitor.Exit(this);
      }
    }
  }
}
