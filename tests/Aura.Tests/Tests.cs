/*
 * Exercises AuraDriver against its built-in simulator, then runs the sample program as a child
 * process, once simulated and once against a Python device stub. Driver tests start a session with
 * Connected(), act on it, and check the simulator's register, PCM and flash counters via Counts.
 * Connecting and playback finish in the background, so tests poll with WaitFor rather than
 * asserting at once. Test data is found by walking up from the build output to the repository
 * root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Aura.Embedded;
using Xunit;

public class DriverTests
{
 /// <summary>
 /// Polls up to 600 times at 5 ms, about three seconds, then asserts the condition once more so a
 /// timeout fails the test.
 /// </summary>
 static void WaitFor(Func<bool> done) { for(int i=0; i<600 && !done(); i++) Thread.Sleep(5); Assert.True(done()); }
 /// <summary>
 /// Connecting finishes in the background, so this waits for Connected. Every test built on it
 /// starts from the 5 register writes of connecting.
 /// </summary>
 static AuraDriver Connected() { var d=new AuraDriver(true); d.Connect("SIM"); WaitFor(()=>d.Connected); return d; }
 static (ulong registers,ulong pcm,ulong flash) Counts(AuraDriver d) { d.GetSimulationStatistics(out var r,out var p,out var f); return (r,p,f); }
 /// <summary>
 /// Goes up five directories from the test binaries to the repository root.
 /// </summary>
 internal static string Root(string path)=>Path.GetFullPath("../../../../../"+path,AppContext.BaseDirectory);
 static string Data(string name)=>Root("01_Unityに入れる/Assets/StreamingAssets/AURA/"+name);
 static string Write(string text) { var path=Path.GetTempFileName(); File.WriteAllText(path,text); return path; }

 [Fact] public void VersionAndPorts() {
  Assert.StartsWith("AURA.Native ",AuraDriver.Version);
  // GetPorts must equal the serial device entries under /dev, in ordinal order.
  Assert.Equal(Directory.GetFiles("/dev").Where(f=>new[]{"/dev/ttyS","/dev/ttyUSB","/dev/ttyACM"}.Any(f.StartsWith)).Order(StringComparer.Ordinal),AuraDriver.GetPorts());
 }
 [Fact] public void SessionConnectsSendsKeptSettingsAndDisconnects() {
  // Note commands throw before connecting, but the levels and tone set here are kept. They show up
  // in the counters and in Status once connected.
  using var d=new AuraDriver(true); d.SetLevels(100,70,65); d.SetTone(3,1); Assert.Throws<AuraException>(()=>d.NoteOn(1,60));
  d.Connect("SIM"); Assert.Equal(AuraState.Connecting,d.State); WaitFor(()=>d.Connected); Assert.Equal((9ul,0ul,0ul),Counts(d));
  Assert.Equal("Connected port=SIM firmware=AURA-SIM 1.0 levels=100/70/65 drums=Apg/80 song=none position=0.00",d.Status);
  d.Disconnect(); Assert.Equal(AuraState.Disconnected,d.State);
 }
 [Fact] public void PortThatCannotBeOpenedEndsInError() {
  // Connect does not throw for a missing port. The failure only appears later as the Error state,
  // and LastError names the port.
  using var d=new AuraDriver(false); d.Connect("/dev/aura-missing"); WaitFor(()=>d.State==AuraState.Error); Assert.Contains("/dev/aura-missing",d.LastError);
 }
 [Fact] public void NoStatisticsWithoutSimulation() { using var d=new AuraDriver(false); Assert.Throws<AuraException>(()=>d.GetSimulationStatistics(out _,out _,out _)); }
 [Fact] public void LevelsTonesAndCcd() {
  using var d=Connected(); d.SetLevels(90,60,50); d.SetTone(16,2); d.LoadCcd(Data("PACKMENU.ccd"));
  Assert.Equal(5ul+3+4+3*4,Counts(d).registers);
  Assert.Contains("2行目",Assert.Throws<AuraException>(()=>d.LoadCcd(Write("1 0 128 200 128\n17 0 128 200 128"))).Message); Assert.Throws<AuraException>(()=>d.LoadCcd("/none"));
 }
 [Fact] public void MidiMessagesAndDrumModes() {
  using var d=Connected(); d.SendMidi(0x90,60,100); d.SendMidi(0x90,60,0); d.SendMidi(0xB0,7,90); d.SendMidi(0xC0,4); d.SendMidi(0xB0,64,127);
  d.SetDrums(AuraDrums.Pcm); d.NoteOn(10,36); d.NoteOff(10,36); d.SetDrums(AuraDrums.Off); d.NoteOn(10,38); d.SetDrums(AuraDrums.Apg); d.NoteOn(10,38);
  Assert.Equal((5ul+5+6+2,1ul,0ul),Counts(d));
 }
 [Fact] public void EffectsAreListedAndPlayedStepByStep() {
  using var d=Connected(); d.LoadEffects(Data("apg_effects.json")); Assert.Equal(new[]{"CANCEL","CURSOR","SELECT"},d.EffectNames);
  // SELECT is played step by step, so the test waits until the counter passes the baseline by 5.
  // Names not in the loaded list throw.
  d.PlayEffect("SELECT"); WaitFor(()=>Counts(d).registers==5+2*2+1); Assert.Throws<AuraException>(()=>d.PlayEffect("START"));
 }
 [Fact] public void RawRegisterWrites() {
  using var d=Connected(); d.WriteRegisters(new ushort[]{0x100,0x2000},new byte[]{1,2}); Assert.Equal(5ul+2,Counts(d).registers);
 }
 [Fact] public void SongPlaysPausesAndEnds() {
  using var d=Connected(); d.LoadMidi(Data("PACKMENU.MID")); d.SetTempo(6); d.Play(false); WaitFor(()=>d.Position>0.1);
  // While paused the position must stay the same across 50 ms.
  d.Pause(true); var position=d.Position; Thread.Sleep(50); Assert.Equal(position,d.Position);
  d.Pause(false); WaitFor(()=>!d.Playing); Assert.Equal(5ul+3*25+16,Counts(d).registers); // 3 voices of 25 writes, 16 notes off
  // A file holding only the MIDI header tag is rejected, and so is a tempo of zero.
  Assert.Throws<AuraException>(()=>d.LoadMidi(Write("MThd"))); Assert.Throws<AuraException>(()=>d.SetTempo(0));
 }
 [Fact] public void PcmPresetIsWrittenInBlocksOnlyWhenApproved() {
  using var d=Connected(); var path=Data("PACKMENU.MID"); // 327 bytes
  // Nothing is written unless the approval flag is true, and a missing file throws even with
  // approval.
  Assert.Throws<AuraException>(()=>d.WritePcmPreset(path,false)); Assert.Throws<AuraException>(()=>d.WritePcmPreset("/none",true));
  d.WritePcmPreset(path,true); Assert.Equal(AuraState.Transferring,d.State); WaitFor(()=>d.State==AuraState.Connected);
  Assert.Equal(100,d.PcmProgress); Assert.Equal(3ul,Counts(d).flash);
 }
}

public class SampleTests
{
 static Process Start(string file,params string[] args)=>Process.Start(new ProcessStartInfo(file,args){ RedirectStandardOutput=true, RedirectStandardError=true });
 static (int code,string output,string error) Run(params string[] args) {
  // Runs the built sample with dotnet and returns its exit code and both output streams.
  using var p=Start("dotnet",args.Prepend(AppContext.BaseDirectory+"Aura.C_.dll").ToArray()); var output=p.StandardOutput.ReadToEnd(); var error=p.StandardError.ReadToEnd(); p.WaitForExit(); return (p.ExitCode,output,error);
 }
 [Fact] public void WrongArgumentsExitWithOne() { var (code,_,error)=Run("--port"); Assert.Equal(1,code); Assert.Contains("--simulate または --port",error); }
 [Fact] public void SimulatedRunEndsWithItsCounts() { var (code,output,_)=Run("--simulate"); Assert.Equal(0,code); Assert.Matches(@"AURA_CSHARP_OK registers=[1-9]\d* pcm=[1-9]\d* flash=0",output); }
 [Fact] public void PortRunReachesTheDeviceStandIn() {
  using var device=Start("python3",DriverTests.Root("stubs/aura_device.py"));
  // The stub prints its port path as its first output line. After the sample exits, the rest of
  // its output lists the commands it received.
  var (code,output,_)=Run("--port",device.StandardOutput.ReadLine()); Assert.Equal(0,code); Assert.Contains("firmware=AURA-STUB 1.0",output);
  var received=device.StandardOutput.ReadToEnd(); Assert.Contains("W 00 00 64",received); Assert.Contains("P 24 64",received);
 }
}
