/*
 * Sets up an environment, prints its intro, its version and the symbolic names of a result code
 * and of an optimizer value. It shows that an integer parameter without symbolic values raises an
 * error. It then runs one optimization on a task, sending the log stream and each progress code to
 * the console.
 */
using System;
using System.Text;
using evnerel;

// Prints each code of the run it is connected to.
class PrintProgress : Progress
{
  public override int ProgressCB(callbackcode caller)
  {
    Console.WriteLine("progress: {0}", caller);
    // Answering 0 lets the run go on; the task tests show that answering 1 ends it with a
    // trm_user_callback warning.
    return 0;
  }
}

static class Program
{
  static void Main()
  {
    using (var env = new Env())
    {
      // A task created on an environment that has not been initialised throws err_no_init_env.
      env.init();
      env.echointro(1);

      Env.getversion(out int major, out int minor, out int build, out int revision);
      Console.WriteLine("version: {0}.{1}.{2}.{3}", major, minor, build, revision);

      // The builder is reused: each lookup replaces its contents rather than appending.
      var name = new StringBuilder();
      Env.getcodedisc(rescode.trm_user_callback, name, null);
      Console.WriteLine("rescode.trm_user_callback: {0}", name);
      env.iparvaltosymnam(iparam.optimizer, Val.optimizer_intpnt, name);
      Console.WriteLine("optimizer {0}: {1}", Val.optimizer_intpnt, name);
      try
      {
        env.iparvaltosymnam(iparam.log, 1, name); // log takes a number, not a symbolic value
      }
      catch (evnerel.Error e)
      {
        Console.WriteLine("iparam.log has no symbolic values: {0}", e.Name);
      }

      // The nested using disposes the task before the environment that owns it.
      using (var task = new Task(env))
      {
        task.set_streamCB(streamtype.log, new StreamPrinter("task: ", true));
        task.ProgressCB = new PrintProgress();
        task.optimize();
      }
    }
  }
}
