using System;
using System.Collections.Generic;
using System.Text;
using evnerel;

namespace tests
{
  // Collects what a stream receives.
  class Collector : Stream
  {
    public StringBuilder text = new StringBuilder();
    public override void streamCB(string msg) { text.Append(msg); }
  }

  // Tells whether another thread can take the lock on o now.
  static class Lock
  {
    public static bool free(object o)
    {
      bool got = false;
      var other = new System.Threading.Thread(() =>
      {
        got = System.Threading.Monitor.TryEnter(o);
        if (got) System.Threading.Monitor.Exit(o);
      });
      other.Start();
      other.Join();
      return got;
    }
  }

  // Records the codes a run reports; answers 1 (stop) at the code stopAt, or throws there.
  class Recorder : Progress
  {
    public List<callbackcode> codes = new List<callbackcode>();
    public callbackcode? stopAt;
    public bool throwAtStop;
    public override int ProgressCB(callbackcode caller)
    {
      codes.Add(caller);
      if (caller != stopAt) return 0;
      if (throwAtStop) throw new InvalidOperationException("stop");
      return 1;
    }
  }

  // Answers every code it is handed with what answer makes of it.
  class Answer : Response
  {
    public Func<rescode, rescode> answer;
    public List<rescode> seen = new List<rescode>();
    public Answer(Func<rescode, rescode> answer) { this.answer = answer; }
    public override rescode responseCB(rescode r, string msg) { seen.Add(r); return answer(r); }
  }

  class Breaker : CBreak
  {
    public override void cbreakCB() { throw new evnerel.Error(rescode.trm_user_break); }
  }
}
