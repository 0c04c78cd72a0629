/*
 * Wraps a native audio library as a disposable object that owns a 64-bit handle. Every native call
 * returns an int, and Check turns any negative value into an AuraException carrying that code.
 * String results come back through Read's two-call sizing pattern, and list results are
 * newline-separated strings cut up by Split. Instance members reach the handle only through
 * Handle, which throws once Dispose has cleared it. Version and GetPorts are static and need no
 * driver instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Aura.Embedded
{
 /// <summary>
 /// Thrown for every negative native result, and for Read's retry limit; Code keeps the raw
 /// negative value.
 /// </summary>
 public sealed class AuraException:Exception {
  public int Code{get;}
  public AuraException(int code,string message):base(message){Code=code;}
 }
 public sealed class AuraDriver:IDisposable {
  /// <summary>
  /// Zero means "no native object". aura_create sets it in the constructor, and Dispose clears it.
  /// </summary>
  ulong handle;
  /// <summary>
  /// All entry points use the Cdecl convention, and string arguments are marshalled as UTF-8. Each
  /// buffer function takes a byte array plus its length n.
  /// </summary>
  static class Native {
   const string Library="AURA.Native"; const CallingConvention Call=CallingConvention.Cdecl;
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_version([Out] byte[] b,int n);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_create(int flags,out ulong h);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_destroy(ulong h);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_ports([Out] byte[] b,int n);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_connect(ulong h,[MarshalAs(UnmanagedType.LPUTF8Str)] string p);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_disconnect(ulong h);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_get_state(ulong h);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_get_status(ulong h,[Out] byte[] b,int n);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_get_firmware(ulong h,[Out] byte[] b,int n);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_get_last_error(ulong h,[Out] byte[] b,int n);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_set_levels(ulong h,int master,int music,int effects);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_set_tone(ulong h,int ch,int wave,int duty,int volume,int pan);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_load_ccd(ulong h,[MarshalAs(UnmanagedType.LPUTF8Str)] string p);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_load_effects(ulong h,[MarshalAs(UnmanagedType.LPUTF8Str)] string p);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_effect_names(ulong h,[Out] byte[] b,int n);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_load_midi(ulong h,[MarshalAs(UnmanagedType.LPUTF8Str)] string p,[MarshalAs(UnmanagedType.LPUTF8Str)] string ccd);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_play(ulong h,int loop);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_stop(ulong h);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_pause(ulong h,int paused);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_set_tempo(ulong h,double rate);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_get_position(ulong h,out double seconds);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_is_playing(ulong h);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_midi(ulong h,int status,int data1,int data2);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_note_on(ulong h,int channel,int note,int velocity);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_note_off(ulong h,int channel,int note);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_all_notes_off(ulong h);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_effect(ulong h,[MarshalAs(UnmanagedType.LPUTF8Str)] string name);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_set_drums(ulong h,int mode,int volume);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_write_pcm_preset(ulong h,[MarshalAs(UnmanagedType.LPUTF8Str)] string path,int approved);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_get_pcm_progress(ulong h,out int percent);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_write_registers(ulong h,ushort[] addresses,byte[] values,int count);
   [DllImport(Library,CallingConvention=Call)] internal static extern int aura_simulation_stats(ulong h,out ulong registers,out ulong pcm,out ulong flash);
  }
  /// <summary>
  /// Calls read(null,0) first to learn the size, then fills a buffer of exactly that size. If the
  /// fill call returns -8, it sizes and fills again, up to three attempts in total. The text is
  /// decoded as UTF-8 up to the first zero byte, or the whole buffer if there is none. Example:
  /// needed=6 for "hello" plus a terminator gives IndexOf=5 and the result "hello".
  /// </summary>
  static string Read(Func<byte[],int,int> read) {
   // Check(needed) throws on a negative size before anything is allocated, so no negative array
   // length is possible.
   for(int attempt=0; attempt<3; attempt++) { int needed=read(null,0); Check(needed); var data=new byte[needed]; int wrote=read(data,data.Length); if(wrote==-8)continue; Check(wrote); int end=Array.IndexOf(data,(byte)0); return Encoding.UTF8.GetString(data,0,end<0?data.Length:end); }
   // Reached only after three consecutive -8 fill results.
   throw new AuraException(-8,"文字列バッファのサイズが変動しています。再実行してください。");
  }
  /// <summary>
  /// Zero and positive values (counts, states, flags) pass straight through. For a negative code,
  /// the last-error text is read with handle 0 into an 8192-byte buffer. If nothing was written,
  /// the message falls back to "AURA error " plus the code. A negative input always ends in a
  /// throw.
  /// </summary>
  static void Check(int code){ if(code>=0)return; var data=new byte[8192]; int wrote=Native.aura_get_last_error(0,data,data.Length); int end=Array.IndexOf(data,(byte)0); string message=wrote>0?Encoding.UTF8.GetString(data,0,end<0?data.Length:end):"AURA error "+code; throw new AuraException(code,message);} 
  /// <summary>
  /// The guard every instance member goes through; after Dispose it raises ObjectDisposedException
  /// instead of passing 0 to native code.
  /// </summary>
  ulong Handle { get { if(handle==0) throw new ObjectDisposedException(nameof(AuraDriver)); return handle; } }
  /// <summary>
  /// Rejects anything other than a 64-bit Windows NT process before the native library is touched.
  /// simulated=true becomes flag 1. A failing create throws from Check inside the constructor.
  /// </summary>
  public AuraDriver(bool simulated=false) { if(IntPtr.Size!=8 || Environment.OSVersion.Platform!=PlatformID.Win32NT) throw new PlatformNotSupportedException("AURA SDKはWindows x64用です。"); Check(Native.aura_create(simulated?1:0,out handle)); }
  public static string Version=>Read(Native.aura_version);
  public static string[] GetPorts()=>Split(Read(Native.aura_ports));
  /// <summary>
  /// An empty string yields an empty array, not a one-element array holding "".
  /// </summary>
  static string[] Split(string value)=>value.Length==0?Array.Empty<string>():value.Split('\n');
  /// <summary>
  /// A non-negative result is cast directly to AuraState, so the native numbers must match the enum
  /// values.
  /// </summary>
  public AuraState State { get { int s=Native.aura_get_state(Handle); Check(s); return (AuraState)s; } }
  /// <summary>
  /// Reads State once and counts both Connected and Transferring as connected.
  /// </summary>
  public bool Connected { get { var s=State; return s==AuraState.Connected || s==AuraState.Transferring; } }
  public string Status=>Read((b,n)=>Native.aura_get_status(Handle,b,n));
  public string Firmware=>Read((b,n)=>Native.aura_get_firmware(Handle,b,n));
  public string LastError=>Read((b,n)=>Native.aura_get_last_error(Handle,b,n));
  /// <summary>
  /// Names arrive as one newline-separated string from the native side.
  /// </summary>
  public string[] EffectNames=>Split(Read((b,n)=>Native.aura_effect_names(Handle,b,n)));
  /// <summary>
  /// Any positive result counts as playing.
  /// </summary>
  public bool Playing { get { int r=Native.aura_is_playing(Handle); Check(r); return r!=0; } }
  /// <summary>
  /// The position is written through the out parameter and returned only if the call succeeds.
  /// </summary>
  public double Position { get { Check(Native.aura_get_position(Handle,out var v)); return v; } }
  public int PcmProgress { get { Check(Native.aura_get_pcm_progress(Handle,out var v)); return v; } }
  public void Connect(string port)=>Check(Native.aura_connect(Handle,port));
  public void Disconnect()=>Check(Native.aura_disconnect(Handle));
  /// <summary>
  /// The defaults are forwarded unchanged; no range checks are done here.
  /// </summary>
  public void SetLevels(int master=120,int music=80,int effects=80)=>Check(Native.aura_set_levels(Handle,master,music,effects));
  public void SetTone(int channel,int waveform,int duty=128,int volume=200,int pan=128)=>Check(Native.aura_set_tone(Handle,channel,waveform,duty,volume,pan));
  public void LoadCcd(string path)=>Check(Native.aura_load_ccd(Handle,path));
  public void LoadEffects(string path)=>Check(Native.aura_load_effects(Handle,path));
  /// <summary>
  /// A null ccdPath is marshalled as a null string pointer.
  /// </summary>
  public void LoadMidi(string path,string ccdPath=null)=>Check(Native.aura_load_midi(Handle,path,ccdPath));
  public void Play(bool loop=true)=>Check(Native.aura_play(Handle,loop?1:0));
  public void Stop()=>Check(Native.aura_stop(Handle));
  public void Pause(bool paused)=>Check(Native.aura_pause(Handle,paused?1:0));
  public void SetTempo(double multiplier)=>Check(Native.aura_set_tempo(Handle,multiplier));
  /// <summary>
  /// data2 defaults to 0 for messages that carry only one data byte.
  /// </summary>
  public void SendMidi(int status,int data1,int data2=0)=>Check(Native.aura_midi(Handle,status,data1,data2));
  public void NoteOn(int channel,int note,int velocity=100)=>Check(Native.aura_note_on(Handle,channel,note,velocity));
  public void NoteOff(int channel,int note)=>Check(Native.aura_note_off(Handle,channel,note));
  public void AllNotesOff()=>Check(Native.aura_all_notes_off(Handle));
  public void PlayEffect(string name)=>Check(Native.aura_effect(Handle,name));
  public void SetDrums(AuraDrums mode,int volume=80)=>Check(Native.aura_set_drums(Handle,(int)mode,volume));
  /// <summary>明示的なユーザー操作時のみ実行してください。</summary>
  public void WritePcmPreset(string path,bool explicitlyApproved)=>Check(Native.aura_write_pcm_preset(Handle,path,explicitlyApproved?1:0));
  /// <summary>
  /// The arrays are paired by index, and count is their shared length, so empty arrays send count
  /// 0. A null or unequal-length pair throws before any native call is made.
  /// </summary>
  public void WriteRegisters(ushort[] addresses, byte[] values) { if(addresses==null || values==null || addresses.Length!=values.Length) throw new ArgumentException("アドレスと値の配列長を揃えてください。"); Check(Native.aura_write_registers(Handle,addresses,values,addresses.Length)); }
  /// <summary>
  /// The three counters are filled only through the out parameters; a failure throws and no values
  /// are returned.
  /// </summary>
  public void GetSimulationStatistics(out ulong registerWrites,out ulong pcmTriggers,out ulong flashCommands){Check(Native.aura_simulation_stats(Handle,out registerWrites,out pcmTriggers,out flashCommands));}
  /// <summary>
  /// A repeated call returns early. The handle is zeroed before aura_destroy, so even if destroy
  /// fails and Check throws, the object still counts as disposed.
  /// </summary>
  public void Dispose() { if(handle==0) return; var current=handle; handle=0; Check(Native.aura_destroy(current)); }
 }
 /// <summary>
 /// Cast to int for aura_set_drums.
 /// </summary>
 public enum AuraDrums { Off=0, Apg=1, Pcm=2 }
 /// <summary>
 /// The numeric values are what aura_get_state returns, because State casts the result directly.
 /// </summary>
 public enum AuraState { Disconnected=0, Connecting=1, Connected=2, Transferring=3, Error=4, Disconnecting=5 }
}
