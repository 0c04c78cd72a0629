// AURA.Native: the AURA SDK's native core under AuraDriver.cs; drives an AURA sound device on a serial port, or simulated.
// Registers (16-bit address, 8-bit value): 0-2 master, music, effects level; 3 drum mode; 4 drum volume; voice v (1-16
// the MIDI channels, 17 effects) at 0x100+(v-1)*16: +0 waveform, +1 duty, +2 volume, +3 pan, +4 key, +5 gate (velocity).
// Frames: 'W' addressHigh addressLow value; 'P' note velocity (PCM trigger); 'F' blockHigh blockLow n data[n] (flash
// command, n<=128); '?' (firmware request, answered with a line).
#include <algorithm>
#include <mutex>
#include <cstring>
#include <fstream>
#include <map>
#include <memory>
#include <sstream>
#include <thread>
#include <vector>
#ifdef _WIN32
#include <windows.h>
#include <io.h>
#define API extern "C" __declspec(dllexport) int
static int portOpen(const std::string& name) {
 HANDLE f=CreateFileA(("\\\\.\\"+name).c_str(),GENERIC_READ|GENERIC_WRITE,0,nullptr,OPEN_EXISTING,0,nullptr); COMMTIMEOUTS t{0,0,2000,0,2000};
 return f==INVALID_HANDLE_VALUE?-1:(SetCommTimeouts(f,&t),_open_osfhandle((intptr_t)f,0));
}
#else
#include <fcntl.h>
#include <glob.h>
#include <termios.h>
#include <unistd.h>
#define API extern "C" int
static int portOpen(const std::string& name) {
 int f=open(name.c_str(),O_RDWR|O_NOCTTY); termios t{}; if(f<0 || tcgetattr(f,&t)) return f;
 cfmakeraw(&t); cfsetspeed(&t,B115200); t.c_cc[VMIN]=0; t.c_cc[VTIME]=20; tcsetattr(f,TCSANOW,&t); return f;
}
#endif
using namespace std;

namespace {
enum { BadHandle=-1, BadArgument=-2, Offline=-3, NoFile=-4, BadFormat=-5, NotFound=-6, Denied=-7, SmallBuffer=-8, NotSimulated=-9 };
enum { Disconnected, Connecting, Connected, Transferring, Failed };
const char* stateNames[]={"Disconnected","Connecting","Connected","Transferring","Error"};
const char* drumNames[]={"Off","Apg","Pcm"};
struct Event { double time; int status, data1, data2; };
struct Handle {
 mutex m; thread worker; bool simulated, quit=false, playing=false, paused=false, loop=false; int state=Disconnected, port=-1;
 string portName, firmware, error, preset; size_t sent=0;
 map<int,int> kept={{0,120},{1,80},{2,80},{3,1},{4,80}}; int keys[18]={}; uint64_t registers=0, pcm=0, flash=0;
 map<string,vector<int>> effects; vector<int> effect; size_t effectStep=0; double effectWait=0;
 vector<Event> song; size_t next=0; double length=0, position=0, tempo=1;
};
typedef unique_lock<mutex> Lock;
thread_local string lastError;
mutex handlesLock; map<uint64_t,shared_ptr<Handle>> handles; uint64_t lastHandle=0;

int fail(Handle* p,int code,const string& message){ lastError=message; if(p) p->error=message; return code; }
int text(const string& s,char* b,int n) {
 int needed=(int)s.size()+1; if(!b || n<=0) return needed;
 if(n<needed) return SmallBuffer;
 memcpy(b,s.c_str(),needed); return needed;
}
string join(const string& list,const string& item){ return list.empty()?item:list+"\n"+item; }
int readFile(Handle* p,const char* path,string& data) {
 ifstream f(path?path:"",ios::binary); data.assign(istreambuf_iterator<char>(f),{}); return f.is_open()?0:fail(p,NoFile,string("ファイルを開けません: ")+(path?path:""));
}
shared_ptr<Handle> take(uint64_t h,bool remove=false){ lock_guard<mutex> l(handlesLock); auto p=handles.count(h)?handles[h]:nullptr; if(remove) handles.erase(h); return p; }
#define INVALID fail(nullptr,BadHandle,"無効なハンドルです。")
#define LOCKED auto held=take(h); if(!held) return INVALID; Handle* p=held.get(); Lock lock(p->m)
#define ONLINE if(!online(p)) return fail(p,Offline,"デバイスに接続されていません。")
bool online(Handle* p){ return p->state==Connected || p->state==Transferring; }
void closePort(Handle* p){ if(p->port>=0) close(p->port); p->port=-1; }

// Every frame, while connected: the simulated device counts it, a real one receives it.
void send(Handle* p,const string& f) {
 if(!online(p)) return;
 if(p->simulated) (f[0]=='W'?p->registers:f[0]=='P'?p->pcm:p->flash)++;
 else write(p->port,f.data(),f.size());
}
void reg(Handle* p,int address,int value){ send(p,{'W',char(address>>8),char(address),char(value)}); }
int voice(int v){ return 0x100+(v-1)*16; }
// Levels, drums and tones are kept, and sent again on each connect.
void keep(Handle* p,int address,const int* values,int n){ for(int i=0;i<n;i++) reg(p,address+i,p->kept[address+i]=values[i]); }
void silence(Handle* p,int voices){ for(int v=1;v<=voices;v++) reg(p,voice(v)+5,0); }
void stop(Handle* p){ if(p->playing) silence(p,16); p->playing=false; p->position=0; p->next=0; }
int setTone(Handle* p,const int* v) {
 if(v[0]<1 || v[0]>16) return fail(p,BadArgument,"チャンネルは1から16です。");
 keep(p,voice(v[0]),v+1,4); return 0;
}
// CCD: "channel waveform duty volume pan" a line; '#' starts a comment.
int loadCcd(Handle* p,const char* path) {
 string data, line; if(int r=readFile(p,path,data)) return r; istringstream file(data);
 for(int n=1; getline(file,line); n++) {
  istringstream s(line.substr(0,line.find('#'))); int v[5]; string rest;
  if(!(s>>v[0]) && s.eof()) continue;
  if(!s || !(s>>v[1]>>v[2]>>v[3]>>v[4]) || s>>rest || setTone(p,v)<0) return fail(p,BadFormat,string(path)+"の"+to_string(n)+"行目が正しくありません。");
 }
 return 0;
}
// Notes, CC 7 (volume), CC 10 (pan), program (waveform); channel 10 by drum mode.
void midi(Handle* p,int status,int data1,int data2) {
 int type=status&0xF0, channel=(status&15)+1, v=voice(channel); if(type==0x90 && !data2) type=0x80;
 if(channel==10 && (type==0x80 || type==0x90) && p->kept[3]!=1){ if(p->kept[3]==2 && type==0x90) send(p,{'P',char(data1),char(data2)}); }
 else if(type==0x90){ p->keys[channel]=data1; reg(p,v+4,data1); reg(p,v+5,data2); }
 else if(type==0x80){ if(p->keys[channel]==data1) reg(p,v+5,0); }
 else if(type==0xB0 && (data1==7 || data1==10)) reg(p,v+(data1==7?2:3),data2);
 else if(type==0xC0) reg(p,v,data1);
}
// A Standard MIDI File (format 0 or 1) as channel messages timed in seconds; returns its length.
double readSong(const string& d,vector<Event>& song) {
 size_t i=0; auto byte=[&]{ if(i>=d.size()) throw 0; return (int)(uint8_t)d[i++]; };
 auto number=[&](int n){ int v=0; while(n--) v=v<<8|byte(); return v; };
 auto variable=[&]{ int v=0,c; do { c=byte(); v=v<<7|(c&127); } while(c&128); return v; };
 if(number(4)!=0x4D546864 || number(4)!=6 || number(2)>1) throw 0;
 int tracks=number(2), division=number(2); if(!division) throw 0;
 vector<Event> all; long end=0;
 for(int t=0; t<tracks; t++) {
  number(4); size_t stop=number(4)+i; long tick=0; int running=0;
  while(i<stop) {
   tick+=variable(); int status=byte();
   if(status==0xFF){ int type=byte(), n=variable(); if(type==0x51 && n==3) all.push_back({double(tick),-1,number(3),0}); else i+=n; }
   else if(status>=0xF0) i+=variable();
   else { if(status<0x80){ if(!running) throw 0; i--; status=running; } running=status; int a=byte(); all.push_back({double(tick),status,a,(status&0xE0)==0xC0?0:byte()}); }
  }
  end=max(end,tick);
 }
 stable_sort(all.begin(),all.end(),[](auto& x,auto& y){ return x.time<y.time; });
 double seconds=0, perTick=0.5/division, last=0;
 for(auto e:all){ seconds+=(e.time-last)*perTick; last=e.time; e.time=seconds; if(e.status<0) perTick=e.data1/1e6/division; else song.push_back(e); }
 return seconds+(end-last)*perTick;
}
// In the worker, unlocked: open the port and ask the device for its firmware.
void handshake(Handle* p,Lock& lock) {
 string name=p->portName, firmware, error; int f=-1; lock.unlock();
 if(p->simulated){ this_thread::sleep_for(chrono::milliseconds(20)); firmware="AURA-SIM 1.0"; }
 else if((f=portOpen(name))<0) error="ポートを開けません: "+name;
 else { uint8_t c='?'; write(f,&c,1); while(read(f,&c,1)==1 && c!='\n') firmware+=char(c); if(firmware.empty()) error="デバイスが応答しません: "+name; }
 lock.lock();
 if(p->state!=Connecting || !error.empty()){ if(f>=0) close(f); if(p->state==Connecting){ p->state=Failed; p->error=error; } return; }
 p->port=f; p->firmware=firmware; p->state=Connected;
 for(auto& [address,value]:p->kept) reg(p,address,value);
}
// Every 2 ms: the handshake, a flash block, the effect's next step, the song's due events.
void work(Handle* p) {
 Lock lock(p->m); auto last=chrono::steady_clock::now();
 while(!p->quit) {
  lock.unlock(); this_thread::sleep_for(chrono::milliseconds(2)); lock.lock();
  auto now=chrono::steady_clock::now(); double elapsed=chrono::duration<double>(now-last).count(); last=now;
  if(p->state==Connecting) handshake(p,lock);
  if(p->state==Transferring) {
   size_t n=min<size_t>(128,p->preset.size()-p->sent), block=p->sent/128; if(n) send(p,string{'F',char(block>>8),char(block),char(n)}+p->preset.substr(p->sent,n));
   if((p->sent+=n)==p->preset.size() && online(p)) p->state=Connected;
  }
  if(!online(p)) continue;
  if(!p->effect.empty() && (p->effectWait-=elapsed)<=0) {
   int v=voice(17); p->effectWait=0.06;
   if(p->effectStep<p->effect.size()){ reg(p,v+4,p->effect[p->effectStep++]); reg(p,v+5,p->kept[2]); } else { reg(p,v+5,0); p->effect.clear(); }
  }
  if(p->playing && !p->paused) {
   p->position+=elapsed*p->tempo;
   while(p->next<p->song.size() && p->song[p->next].time<=p->position){ auto& e=p->song[p->next++]; midi(p,e.status,e.data1,e.data2); }
   if(p->next==p->song.size() && p->position>=p->length){ if(p->loop){ p->position=0; p->next=0; } else stop(p); }
  }
 }
}
}

API aura_version(char* b,int n){ return text("AURA.Native 1.0.0",b,n); }
API aura_ports(char* b,int n) {
 string list;
#ifdef _WIN32
 char names[65536]; DWORD size=QueryDosDeviceA(nullptr,names,sizeof names);
 for(const char* s=names; size && *s; s+=strlen(s)+1) if(!strncmp(s,"COM",3)) list=join(list,s);
#else
 glob_t found{}; if(!glob("/dev/tty{ACM,S,USB}*",GLOB_BRACE,nullptr,&found)) for(size_t i=0; i<found.gl_pathc; i++) list=join(list,found.gl_pathv[i]);
 globfree(&found);
#endif
 return text(list,b,n);
}
API aura_create(int flags,uint64_t* h) {
 auto p=make_shared<Handle>(); p->simulated=flags&1;
 lock_guard<mutex> l(handlesLock); *h=++lastHandle; handles[*h]=p; p->worker=thread(work,p.get()); return 0;
}
API aura_destroy(uint64_t h) {
 auto p=take(h,true); if(!p) return INVALID;
 { Lock lock(p->m); p->quit=true; } p->worker.join(); closePort(p.get()); return 0;
}
API aura_connect(uint64_t h,const char* port){ LOCKED; closePort(p); p->portName=port?port:""; p->state=Connecting; return 0; }
API aura_disconnect(uint64_t h){ LOCKED; stop(p); closePort(p); p->state=Disconnected; return 0; }
API aura_get_state(uint64_t h){ LOCKED; return p->state; }
API aura_get_firmware(uint64_t h,char* b,int n){ LOCKED; return text(p->firmware,b,n); }
API aura_get_last_error(uint64_t h,char* b,int n){ if(!h) return text(lastError,b,n); LOCKED; return text(p->error,b,n); }
API aura_get_status(uint64_t h,char* b,int n) {
 LOCKED; char s[512];
 snprintf(s,sizeof s,"%s port=%s firmware=%s levels=%d/%d/%d drums=%s/%d song=%s position=%.2f",stateNames[p->state],p->portName.c_str(),p->firmware.c_str(),
  p->kept[0],p->kept[1],p->kept[2],drumNames[p->kept[3]],p->kept[4],p->song.empty()?"none":!p->playing?"stopped":p->paused?"paused":"playing",p->position);
 return text(s,b,n);
}
API aura_simulation_stats(uint64_t h,uint64_t* registers,uint64_t* pcm,uint64_t* flash) {
 LOCKED; if(!p->simulated) return fail(p,NotSimulated,"シミュレーションではありません。"); *registers=p->registers; *pcm=p->pcm; *flash=p->flash; return 0;
}
API aura_set_levels(uint64_t h,int master,int music,int effects){ LOCKED; int v[]={master,music,effects}; keep(p,0,v,3); return 0; }
API aura_set_tone(uint64_t h,int channel,int waveform,int duty,int volume,int pan){ LOCKED; int v[]={channel,waveform,duty,volume,pan}; return setTone(p,v); }
API aura_load_ccd(uint64_t h,const char* path){ LOCKED; return loadCcd(p,path); }
API aura_set_drums(uint64_t h,int mode,int volume) {
 LOCKED; if(mode<0 || mode>2) return fail(p,BadArgument,"ドラムモードが正しくありません。");
 int v[]={mode,volume}; keep(p,3,v,2); return 0;
}
API aura_midi(uint64_t h,int status,int data1,int data2){ LOCKED; ONLINE; midi(p,status,data1,data2); return 0; }
API aura_note_on(uint64_t h,int channel,int note,int velocity){ return aura_midi(h,0x90|((channel-1)&15),note,velocity); }
API aura_note_off(uint64_t h,int channel,int note){ return aura_midi(h,0x80|((channel-1)&15),note,0); }
API aura_all_notes_off(uint64_t h){ LOCKED; ONLINE; p->effect.clear(); silence(p,17); return 0; }
// apg_effects.json: effect names to MIDI notes, as {"SELECT":[76,83],"CANCEL":[71,64]}.
API aura_load_effects(uint64_t h,const char* path) {
 LOCKED; string s; vector<int>* notes=nullptr; if(int r=readFile(p,path,s)) return r; p->effects.clear();
 for(size_t i=0,end; i<s.size(); i++)
  if(s[i]=='"' && (end=s.find('"',i+1))!=string::npos){ notes=&p->effects[s.substr(i+1,end-i-1)]; i=end; }
  else if(isdigit((uint8_t)s[i]) && notes){ char* after; notes->push_back((int)strtol(&s[i],&after,10)); i=after-s.data()-1; }
 return 0;
}
API aura_effect_names(uint64_t h,char* b,int n){ LOCKED; string list; for(auto& e:p->effects) list=join(list,e.first); return text(list,b,n); }
API aura_effect(uint64_t h,const char* name) {
 LOCKED; ONLINE; string key=name?name:""; auto e=p->effects.find(key); if(e==p->effects.end()) return fail(p,NotFound,"効果音がありません: "+key);
 p->effect=e->second; p->effectStep=0; p->effectWait=0; return 0;
}
API aura_write_registers(uint64_t h,const uint16_t* addresses,const uint8_t* values,int count){ LOCKED; ONLINE; for(int i=0;i<count;i++) reg(p,addresses[i],values[i]); return 0; }
API aura_load_midi(uint64_t h,const char* path,const char* ccd) {
 LOCKED; string data; vector<Event> song; double length; if(int r=readFile(p,path,data)) return r;
 try { length=readSong(data,song); } catch(int) { return fail(p,BadFormat,"MIDIファイルではありません: "+string(path)); }
 if(int r=ccd?loadCcd(p,ccd):0) return r;
 stop(p); p->song=song; p->length=length; return 0;
}
API aura_play(uint64_t h,int loop){ LOCKED; ONLINE; p->playing=true; p->paused=false; p->loop=loop; return 0; }
API aura_stop(uint64_t h){ LOCKED; stop(p); return 0; }
API aura_pause(uint64_t h,int paused){ LOCKED; p->paused=paused; return 0; }
API aura_set_tempo(uint64_t h,double rate){ LOCKED; if(!(rate>0)) return fail(p,BadArgument,"テンポは0より大きくしてください。"); p->tempo=rate; return 0; }
API aura_get_position(uint64_t h,double* seconds){ LOCKED; *seconds=p->position; return 0; }
API aura_is_playing(uint64_t h){ LOCKED; return p->playing; }
API aura_write_pcm_preset(uint64_t h,const char* path,int approved) {
 LOCKED; if(!approved) return fail(p,Denied,"PCMプリセットの書き込みには明示的なユーザー操作が必要です。"); ONLINE;
 if(int r=readFile(p,path,p->preset)) return r;
 p->sent=0; p->state=Transferring; return 0;
}
API aura_get_pcm_progress(uint64_t h,int* percent){ LOCKED; *percent=p->preset.empty()?100:int(p->sent*100/p->preset.size()); return 0; }
