/*
 * xUnit tests of task runs on an initialised environment. An uninterrupted optimize reports a
 * fixed series of five progress codes and writes one numbered log line per code. Stopping the run,
 * by answering 1 from progress, by throwing from it, or by a break callback on the environment,
 * ends it with a warning. A response callback can then rewrite the termination code into no
 * exception, a warning or an error. Disposing a task releases its callbacks for a second task.
 */
using System.Collections.Generic;
using evnerel;
using Xunit;

namespace tests
{
  public class TaskTests
  {
    /// <summary>
    /// The series one uninterrupted run reports: a begin, three iterations, an end.
    /// </summary>
    static readonly callbackcode[] run =
    {
      callbackcode.begin_intpnt, callbackcode.intpnt, callbackcode.intpnt, callbackcode.intpnt,
      callbackcode.end_intpnt
    };

    static Env ready()
    {
      var env = new Env();
      env.init();
      return env;
    }

    [Fact]
    public void a_task_needs_an_initialised_environment()
    {
      var env = new Env();
      var e = Assert.Throws<evnerel.Error>(() => new Task(env));
      Assert.Equal(rescode.err_no_init_env, e.Code);
      env.Dispose();
    }

    [Fact]
    public void progress_sees_the_run_in_order_and_the_log_its_steps()
    {
      var env = ready();
      var task = new Task(env);
      var progress = new Recorder();
      var log = new Collector();
      task.ProgressCB = progress;
      task.set_streamCB(streamtype.log, log);
      task.optimize();
      Assert.Equal(run, progress.codes);
      // Log steps are numbered from 1, one line per progress code.
      Assert.Equal("step 1: begin_intpnt\nstep 2: intpnt\nstep 3: intpnt\nstep 4: intpnt\nstep 5: end_intpnt\n",
                   log.text.ToString());
      task.Dispose();
      env.Dispose();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void progress_that_answers_stop_or_throws_ends_the_run(bool throwAtStop)
    {
      var env = ready();
      var task = new Task(env);
      var progress = new Recorder { stopAt = callbackcode.intpnt, throwAtStop = throwAtStop };
      task.ProgressCB = progress;
      // Answering 1 and throwing both end the run as the same warning. The codes stop at the first
      // intpnt, so nothing after the stop is reported.
      var e = Assert.Throws<Warning>(() => task.optimize());
      Assert.Equal(rescode.trm_user_callback, e.Code);
      Assert.Equal("MSK_RES_TRM_USER_CALLBACK", e.Name);
      Assert.Equal(new[] { callbackcode.begin_intpnt, callbackcode.intpnt }, progress.codes);
      Assert.True(Lock.free(task));
      task.Dispose();
      env.Dispose();
    }

    [Fact]
    public void a_response_decides_what_a_stopped_run_throws()
    {
      var env = ready();
      var task = new Task(env);
      task.ProgressCB = new Recorder { stopAt = callbackcode.begin_intpnt };
      // Answering ok swallows the termination, so optimize returns normally after the response saw
      // trm_user_callback once.
      var quiet = new Answer(r => rescode.ok);
      task.ResponseCB = quiet;
      task.optimize();
      Assert.Equal(new List<rescode> { rescode.trm_user_callback }, quiet.seen);

      var same = new Answer(r => r);
      task.ResponseCB = same;
      // The exception follows the answered code: here trm_ and wrn_ codes throw Warning, and the
      // err_ code throws Error.
      Assert.Equal(rescode.trm_user_callback, Assert.Throws<Warning>(() => task.optimize()).Code);
      task.ResponseCB = new Answer(r => rescode.err_space);
      Assert.Equal(rescode.err_space, Assert.Throws<evnerel.Error>(() => task.optimize()).Code);
      task.ResponseCB = new Answer(r => rescode.wrn_large_bound);
      Assert.Equal(rescode.wrn_large_bound, Assert.Throws<Warning>(() => task.optimize()).Code);

      // With no progress callback the run is never stopped, so the response is never asked.
      task.ProgressCB = null;
      var unused = new Answer(r => r);
      task.ResponseCB = unused;
      task.optimize();
      Assert.Empty(unused.seen);
      task.Dispose();
      env.Dispose();
    }

    [Fact]
    public void a_ctrl_c_break_stops_the_run_with_its_code()
    {
      var env = ready();
      var task = new Task(env);
      var progress = new Recorder();
      task.ProgressCB = progress;
      env.CBreakCB = new Breaker();
      // The break callback throws before the first progress code, and the run ends as a warning
      // carrying its code.
      var e = Assert.Throws<Warning>(() => task.optimize());
      Assert.Equal(rescode.trm_user_break, e.Code);
      Assert.Empty(progress.codes);

      env.CBreakCB = null;
      task.optimize();
      Assert.Equal(run, progress.codes);
      task.Dispose();
      env.Dispose();
    }

    [Fact]
    public void disposing_a_task_frees_its_callbacks_for_another()
    {
      var env = ready();
      var log = new Collector();
      var progress = new Recorder();
      var first = new Task(env);
      first.set_streamCB(streamtype.log, log);
      first.ProgressCB = progress;
      first.Dispose();
      // The second Dispose must be harmless. The same collector can then be connected to another
      // task, which a stream still connected would refuse.
      first.Dispose();

      var second = new Task(env);
      second.set_streamCB(streamtype.log, log);
      second.ProgressCB = progress;
      second.optimize();
      Assert.Equal(run, progress.codes);
      second.Dispose();
      env.Dispose();
    }
  }
}
