/*
 * xUnit facts for the environment: allocations balanced in a memory log, stream callbacks and
 * linked files, the intro text and the settings it echoes, array-length checks, result-code names
 * and descriptions, version and build info, and symbolic name lookups and counts. Several also
 * call Lock.free after a failing call, checking that no thread is left holding the environment's
 * monitor.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using evnerel;
using Xunit;

namespace tests
{
  public class EnvTests
  {
    [Fact]
    public void create_and_dispose_releases_every_allocation()
    {
      // Without a memory log; the second Dispose must be harmless, and Native ends as IntPtr.Zero.
      var quiet = new Env();
      quiet.Dispose();
      quiet.Dispose();
      Assert.Equal(IntPtr.Zero, quiet.Native);

      string memlog = Path.GetTempFileName();
      // With a file path, the environment writes one line per allocation or release, shaped as a
      // word ("alloc" or "free") followed by an address.
      var env = new Env(memlog);
      env.init();
      var task = new Task(env);
      task.Dispose();
      env.Dispose();
      // Read only after both disposals, so the releases are already in the file.
      var lines = File.ReadAllLines(memlog).Select(l => l.Split(' ')).ToList();
      File.Delete(memlog);
      // Both lists are sorted because releases need not follow allocation order; equal sorted
      // lists mean each allocated address was freed exactly once.
      var allocs = lines.Where(w => w[0] == "alloc").Select(w => w[1]).OrderBy(p => p).ToList();
      var frees = lines.Where(w => w[0] == "free").Select(w => w[1]).OrderBy(p => p).ToList();
      Assert.Equal(2, allocs.Count); // the environment and the task
      Assert.Equal(allocs, frees);
    }

    [Fact]
    public void streams_receive_the_intro_until_replaced_or_removed()
    {
      var env = new Env();
      var first = new Collector();
      var second = new Collector();
      env.set_streamCB(streamtype.log, first);
      env.echointro(0);
      Assert.StartsWith("selrira_5_0 stand-in, version 5.0", first.text.ToString());

      // Replacing the callback sends the next intro only to the second collector. Removing it
      // sends the third intro to neither. So the two texts are equal only if each got exactly one
      // intro.
      env.set_streamCB(streamtype.log, second);
      env.echointro(0);
      env.set_streamCB(streamtype.log, null);
      env.echointro(0);
      Assert.Null(env.get_streamCB(streamtype.log));
      Assert.Equal(first.text.ToString(), second.text.ToString());
      env.Dispose();
    }

    [Fact]
    public void a_linked_file_is_appended_to_or_truncated()
    {
      string file = Path.GetTempFileName();
      var env = new Env();
      env.set_streamCB(streamtype.log, null);
      // Mode 0 truncates and mode 1 appends. With echointro(0) writing one line, truncate, intro,
      // append, intro gives two lines.
      env.linkfiletostream(streamtype.log, file, 0);
      env.echointro(0);
      env.linkfiletostream(streamtype.log, file, 1);
      env.echointro(0);
      // A null file name unlinks the stream, which closes the file before it is read.
      env.linkfiletostream(streamtype.log, null, 0);
      Assert.Equal(2, File.ReadAllLines(file).Length);

      env.linkfiletostream(streamtype.log, file, 0);
      env.echointro(0);
      // A path under a regular file cannot be opened, so linking the message stream fails with
      // err_file_open.
      var e = Assert.Throws<evnerel.Error>(() => env.linkfiletostream(streamtype.msg, Path.Combine(file, "log"), 0));
      Assert.Equal(rescode.err_file_open, e.Code);
      Assert.True(Lock.free(env));
      env.Dispose();
      // The log link made with mode 0 truncated the file and is still in place after the failed
      // call, so only one intro line remains once disposal closes it.
      Assert.Single(File.ReadAllLines(file));
      File.Delete(file);
    }

    [Fact]
    public void echointro_shows_the_stored_settings()
    {
      var env = new Env();
      var log = new Collector();
      env.set_streamCB(streamtype.log, log);
      env.putdllpath("/opt/plugins");
      env.putkeepdlls(1);
      // The settings are stored here and only show up in the intro printed with echointro(1). The
      // expected text shows that Val.cpu_intel_core2 is printed as 10.
      env.putcpudefaults(Val.cpu_intel_core2, 32, 4096);
      env.putlicensedefaults("site.lic", new int[Val.license_buffer_length], 7, 1);
      env.echointro(1);
      env.Dispose();
      string text = log.text.ToString();
      Assert.Contains("build: ", text);
      Assert.Contains("dll path: /opt/plugins\n", text);
      Assert.Contains("keep dlls: 1\n", text);
      Assert.Contains("cpu type: 10, l1 cache: 32, l2 cache: 4096\n", text);
      Assert.Contains("licence file: site.lic, wait: 7, debug: 1\n", text);
    }

    [Fact]
    public void a_short_licensebuf_is_refused()
    {
      var env = new Env();
      // A buffer of Val.license_buffer_length ints is accepted above. One of 19 ints throws, and
      // the message quotes the parameter name.
      var e = Assert.Throws<ArrayLengthException>(() => env.putlicensedefaults(null, new int[19], 0, 0));
      Assert.Contains("'licensebuf'", e.Message);
      env.Dispose();
    }

    [Fact]
    public void result_codes_have_names_and_descriptions()
    {
      var sym = new StringBuilder();
      var str = new StringBuilder();
      // Fills the symbolic name and a readable description; Program passes null for the
      // description.
      Env.getcodedisc(rescode.err_license, sym, str);
      Assert.Equal("MSK_RES_ERR_LICENSE", sym.ToString());
      Assert.Equal("Err license", str.ToString());

      var err = new evnerel.Error(rescode.trm_user_break);
      Assert.Equal(rescode.trm_user_break, err.Code);
      Assert.Equal("MSK_RES_TRM_USER_BREAK", err.Name);
      // A value with no named code is refused with err_in_argument.
      var unknown = Assert.Throws<evnerel.Error>(() => Env.getcodedisc((rescode)7, sym, null));
      Assert.Equal(rescode.err_in_argument, unknown.Code);
    }

    [Fact]
    public void selrira_exceptions_carry_code_and_name()
    {
      // An error built from a code and a message keeps that message, and derives its Name from the
      // code.
      selrira.Error err = new selrira.Error(rescode.err_space, "no room");
      Assert.IsAssignableFrom<evnerel.Exception>(err);
      Assert.Equal(rescode.err_space, err.Code);
      Assert.Equal("MSK_RES_ERR_SPACE", err.Name);
      Assert.Equal("no room", err.Message);
      selrira.Warning wrn = new selrira.Warning(rescode.wrn_large_bound);
      Assert.Equal(rescode.wrn_large_bound, wrn.Code);
      Assert.Equal("MSK_RES_WRN_LARGE_BOUND", wrn.Name);
    }

    [Fact]
    public void version_and_build_info()
    {
      Env.getversion(out int major, out int minor, out int build, out int revision);
      // Only major and minor are pinned; build and revision may be anything.
      Assert.Equal((5, 0), (major, minor));
      var state = new StringBuilder();
      var date = new StringBuilder();
      var tool = new StringBuilder();
      Env.getbuildinfo(state, date, tool);
      Assert.NotEqual("", state.ToString());
      Assert.NotEqual("", date.ToString());
      Assert.StartsWith("gcc ", tool.ToString());
    }

    [Fact]
    public void symbolic_names_give_their_values()
    {
      var value = new StringBuilder();
      // The value comes back as text, so MSK_INFINITY is parsed with the invariant culture before
      // it is compared with Val.infinity.
      Env.symnamtovalue("MSK_OPTIMIZER_PRIMAL_SIMPLEX", value);
      Assert.Equal("4", value.ToString());
      Env.symnamtovalue("MSK_INFINITY", value);
      Assert.Equal(Val.infinity, double.Parse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture));
      Env.symnamtovalue("MSK_RES_TRM_USER_CALLBACK", value);
      Assert.Equal("4007", value.ToString());
      var unknown = Assert.Throws<evnerel.Error>(() => Env.symnamtovalue("MSK_NO_SUCH_NAME", value));
      Assert.Equal(rescode.err_in_argument, unknown.Code);
    }

    [Fact]
    public void parameter_values_have_symbolic_names()
    {
      var env = new Env();
      var name = new StringBuilder();
      // Maps a value of an integer parameter back to the symbolic name of that value.
      env.iparvaltosymnam(iparam.optimizer, Val.optimizer_primal_simplex, name);
      Assert.Equal("MSK_OPTIMIZER_PRIMAL_SIMPLEX", name.ToString());
      env.iparvaltosymnam(iparam.intpnt_basis, Val.bi_if_feasible, name);
      Assert.Equal("MSK_BI_IF_FEASIBLE", name.ToString());
      env.iparvaltosymnam(iparam.sim_network_detect_method, Val.network_detect_advanced, name);
      Assert.Equal("MSK_NETWORK_DETECT_ADVANCED", name.ToString());

      // iparam.log takes no symbolic values, and 99 is no optimizer value; both cases throw
      // err_in_argument.
      var outside = Assert.Throws<evnerel.Error>(() => env.iparvaltosymnam(iparam.log, 1, name));
      Assert.Equal(rescode.err_in_argument, outside.Code);
      var novalue = Assert.Throws<evnerel.Error>(() => env.iparvaltosymnam(iparam.optimizer, 99, name));
      Assert.Equal(rescode.err_in_argument, novalue.Code);
      Assert.True(Lock.free(env));
      env.Dispose();
    }

    [Fact]
    public void symbolic_constants_count_every_code_and_value()
    {
      // The expected names are each rescode member upper-cased with the prefix MSK_RES_, plus each
      // public Val field with MSK_. For example, trm_user_callback becomes
      // MSK_RES_TRM_USER_CALLBACK, a name of 25 characters. getsymbcondim must report how many
      // names there are and the length of the longest one.
      var names = Enum.GetNames(typeof(rescode)).Select(n => "MSK_RES_" + n.ToUpperInvariant())
        .Concat(typeof(Val).GetFields().Select(f => "MSK_" + f.Name.ToUpperInvariant())).ToList();
      var env = new Env();
      env.getsymbcondim(out int num, out int maxlen);
      env.Dispose();
      Assert.Equal(names.Count, num);
      Assert.Equal(names.Max(n => n.Length), maxlen);
    }
  }
}
