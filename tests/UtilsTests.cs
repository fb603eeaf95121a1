/*
 * Checks zero-terminated UTF-8 conversion in both directions, including through a raw pointer.
 * Also checks the connect and disconnect bookkeeping of a stream callback.
 */
using System;
using evnerel;
using Xunit;

namespace tests
{
  public class UtilsTests
  {
    [Fact]
    public void utf8_round_trip_is_zero_terminated()
    {
      byte[] e = Utils.String_to_UTF8("é");
      // Two UTF-8 bytes for the character plus the terminating 0.
      Assert.Equal(new byte[] { 0xC3, 0xA9, 0 }, e);
      string text = "Grüße, 世界";
      Assert.Equal(text, Utils.UTF8_to_String(Utils.String_to_UTF8(text)));
      // bytes after the first 0 are not part of the text
      Assert.Equal("ab", Utils.UTF8_to_String(new byte[] { 0x61, 0x62, 0, 0x63, 0 }));
    }

    [Fact]
    public unsafe void utf8_pointer_overload_reads_to_the_terminator_and_names_null()
    {
      // A null pointer yields the text "(null)" rather than an exception.
      Assert.Equal("(null)", Utils.UTF8_to_String((byte*)null));
      byte[] b = Utils.String_to_UTF8("Grüße");
      fixed (byte* p = b)
        Assert.Equal("Grüße", Utils.UTF8_to_String(p));
    }

    [Fact]
    public void a_stream_connected_twice_throws()
    {
      var s = new Collector();
      s._connect((Env)null, streamtype.log);
      // Connecting pins the callback, so Fixed is set; a second connect throws until _disconnect
      // clears it.
      Assert.NotEqual(IntPtr.Zero, s.Fixed);
      Assert.Throws<CallbackConnectException>(() => s._connect((Env)null, streamtype.msg));
      s._disconnect();
      Assert.Equal(IntPtr.Zero, s.Fixed);
      s._connect((Env)null, streamtype.msg);
      s._disconnect();
    }
  }
}
