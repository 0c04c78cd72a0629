// AURA.Native: the AURA SDK's native core. It drives an AURA sound device on a serial port, or a simulated one inside
// the library. C exports for AuraDriver.cs: each returns an int, 0 or more on success (or a size, a state, a flag),
// below 0 an error code whose message is kept as the last error.
//
// Register map (16-bit address, 8-bit value):
//   0x0000 master level, 0x0001 music level, 0x0002 effects level, 0x0003 drum mode (0 off, 1 APG, 2 PCM), 0x0004 drum volume
//   0x0100+(v-1)*0x10 voice v (1-16: MIDI channels, 17: effects voice): +0 waveform, +1 duty, +2 volume, +3 pan,
//   +4 key (MIDI note), +5 gate (velocity; 0 = off)
// Frames to the device:
//   'W' addressHigh addressLow value              register write
//   'P' sample velocity                           PCM trigger (the sample is the drum note)
//   'F' blockHigh blockLow length data[length]    flash command: one block (at most 128 bytes) of a PCM preset
//   '?'                                           firmware request; the device answers with one line of text ending in '\n'
#include <algorithm>
#include <chrono>
#include <condition_variable>
#include <cstdint>
#include <cstdio>
#include <cstring>
#include <map>
#include <memory>
#include <mutex>
#include <string>
#include <thread>
#include <vector>
#ifdef _WIN32
#include <windows.h>
#define API extern "C" __declspec(dllexport) int
typedef HANDLE Port; static const Port NoPort=INVALID_HANDLE_VALUE;
static Port portOpen(const std::string& name) {
 HANDLE f=CreateFileA(("\\\\.\\"+name).c_str(),GENERIC_READ|GENERIC_WRITE,0,nullptr,OPEN_EXISTING,0,nullptr); if(f==INVALID_HANDLE_VALUE) return f;
 DCB d{}; d.DCBlength=sizeof d; GetCommState(f,&d); d.BaudRate=115200; d.ByteSize=8; d.Parity=NOPARITY; d.StopBits=ONESTOPBIT; SetCommState(f,&d);
 COMMTIMEOUTS t{0,0,2000,0,2000}; SetCommTimeouts(f,&t); return f;
}
static bool portWrite(Port f,const uint8_t* d,int n){ DWORD w=0; return WriteFile(f,d,n,&w,nullptr) && (int)w==n; }
static int portRead(Port f,uint8_t* d,int n){ DWORD r=0; return ReadFile(f,d,n,&r,nullptr)?(int)r:-1; }
static void portClose(Port f){ CloseHandle(f); }
#else
#include <dirent.h>
#include <fcntl.h>
#include <termios.h>
#include <unistd.h>
#define API extern "C" __attribute__((visibility("default"))) int
typedef int Port; static const Port NoPort=-1;
static Port portOpen(const std::string& name) {
 int f=open(name.c_str(),O_RDWR|O_NOCTTY); if(f<0) return NoPort;
 termios t{}; tcgetattr(f,&t); cfmakeraw(&t); cfsetspeed(&t,B115200); t.c_cc[VMIN]=0; t.c_cc[VTIME]=20; tcsetattr(f,TCSANOW,&t); return f;
}
static bool portWrite(Port f,const uint8_t* d,int n){ return write(f,d,n)==n; }
static int portRead(Port f,uint8_t* d,int n){ return (int)read(f,d,n); }
static void portClose(Port f){ close(f); }
#endif

namespace {
enum { E_HANDLE=-1, E_ARGUMENT=-2, E_OFFLINE=-3, E_FILE=-4, E_FORMAT=-5, E_NOTFOUND=-6, E_DENIED=-7, E_BUFFER=-8, E_PORT=-9, E_NOTSIMULATED=-10 };
enum { DISCONNECTED, CONNECTING, CONNECTED, TRANSFERRING, FAILED, DISCONNECTING };
const char* stateNames[]={"Disconnected","Connecting","Connected","Transferring","Error","Disconnecting"};
const char* drumNames[]={"Off","Apg","Pcm"};
typedef std::unique_lock<std::mutex> Lock;

struct Handle {
 std::mutex m; std::condition_variable wake; std::thread worker;
 bool simulated=false, quit=false; int state=DISCONNECTED; Port port=NoPort;
 std::string portName, firmware, error;
 int levels[3]={120,80,80}, drums=1, drumVolume=80, tones[18][4]={}, keys[18]={}; uint32_t tonesSet=0;
 uint64_t registers=0, pcm=0, flash=0;
};

thread_local std::string lastError;
std::mutex handlesLock; std::map<uint64_t,std::shared_ptr<Handle>> handles; uint64_t lastHandle=0;

int fail(Handle* p,int code,const std::string& message){ lastError=message; if(p) p->error=message; return code; }
int text(const std::string& s,char* b,int n) {
 int needed=(int)s.size()+1; if(!b || n<=0) return needed;
 if(n<needed) return fail(nullptr,E_BUFFER,"バッファが小さすぎます。"); memcpy(b,s.c_str(),needed); return needed;
}
std::shared_ptr<Handle> find(uint64_t h){ std::lock_guard<std::mutex> l(handlesLock); auto i=handles.find(h); return i==handles.end()?nullptr:i->second; }
#define LOCKED auto p=find(h); if(!p) return fail(nullptr,E_HANDLE,"無効なハンドルです。"); Lock lock(p->m)
#define ONLINE if(!online(p.get())) return fail(p.get(),E_OFFLINE,"デバイスに接続されていません。")
bool online(Handle* p){ return p->state==CONNECTED || p->state==TRANSFERRING; }
void closePort(Handle* p){ if(p->port!=NoPort) portClose(p->port); p->port=NoPort; }

// Every frame goes through here: the simulated device counts it by kind, a real one receives it on the port.
void send(Handle* p,const uint8_t* f,int n) {
 if(!online(p)) return;
 if(p->simulated){ (f[0]=='W'?p->registers:f[0]=='P'?p->pcm:p->flash)++; return; }
 if(!portWrite(p->port,f,n)){ closePort(p); p->state=FAILED; p->error="デバイスへの送信に失敗しました: "+p->portName; }
}
void reg(Handle* p,int address,int value){ uint8_t f[]={'W',uint8_t(address>>8),uint8_t(address),uint8_t(value)}; send(p,f,4); }
int voice(int v){ return 0x100+(v-1)*0x10; }
void sendLevels(Handle* p){ for(int i=0;i<3;i++) reg(p,i,p->levels[i]); }
void sendDrums(Handle* p){ reg(p,3,p->drums); reg(p,4,p->drumVolume); }
void sendTone(Handle* p,int v){ for(int i=0;i<4;i++) reg(p,voice(v)+i,p->tones[v][i]); }

// The connect handshake, in the worker: open the port and ask the device for its firmware, without the handle's lock.
void handshake(Handle* p,Lock& lock) {
 std::string name=p->portName, firmware, error; Port f=NoPort; lock.unlock();
 if(p->simulated){ std::this_thread::sleep_for(std::chrono::milliseconds(20)); firmware="AURA-SIM 1.0"; }
 else if((f=portOpen(name))==NoPort) error="ポートを開けません: "+name;
 else { uint8_t c='?'; portWrite(f,&c,1); while(firmware.size()<64 && portRead(f,&c,1)==1 && c!='\n') if(c!='\r') firmware+=char(c); if(firmware.empty()) error="デバイスが応答しません: "+name; }
 lock.lock();
 if(p->state!=CONNECTING || !error.empty()){ if(f!=NoPort) portClose(f); if(p->state==CONNECTING){ p->state=FAILED; p->error=error; } return; }
 p->port=f; p->firmware=firmware; p->state=CONNECTED;
 sendLevels(p); sendDrums(p); for(int v=1;v<=16;v++) if(p->tonesSet>>v&1) sendTone(p,v);
}

void work(Handle* p) {
 Lock lock(p->m);
 while(!p->quit) {
  p->wake.wait_for(lock,std::chrono::milliseconds(2));
  if(p->state==CONNECTING) handshake(p,lock);
 }
}
}

API aura_version(char* b,int n){ return text("AURA.Native 1.0.0",b,n); }
API aura_ports(char* b,int n) {
 std::vector<std::string> ports;
#ifdef _WIN32
 std::vector<char> names(65536); DWORD size=QueryDosDeviceA(nullptr,names.data(),(DWORD)names.size());
 for(const char* s=names.data(); size && *s; s+=strlen(s)+1) if(!strncmp(s,"COM",3)) ports.push_back(s);
#else
 if(DIR* d=opendir("/dev")) { while(dirent* e=readdir(d)) for(const char* prefix:{"ttyS","ttyUSB","ttyACM"}) if(!strncmp(e->d_name,prefix,strlen(prefix))) ports.push_back(std::string("/dev/")+e->d_name); closedir(d); }
#endif
 std::sort(ports.begin(),ports.end()); std::string list; for(auto& s:ports) list+=(list.empty()?"":"\n")+s; return text(list,b,n);
}
API aura_create(int flags,uint64_t* h) {
 auto p=std::make_shared<Handle>(); p->simulated=flags&1;
 std::lock_guard<std::mutex> l(handlesLock); *h=++lastHandle; handles[*h]=p; p->worker=std::thread(work,p.get()); return 0;
}
API aura_destroy(uint64_t h) {
 std::shared_ptr<Handle> p; { std::lock_guard<std::mutex> l(handlesLock); auto i=handles.find(h); if(i==handles.end()) return fail(nullptr,E_HANDLE,"無効なハンドルです。"); p=i->second; handles.erase(i); }
 { Lock lock(p->m); p->quit=true; } p->wake.notify_all(); p->worker.join(); closePort(p.get()); return 0;
}
API aura_connect(uint64_t h,const char* port) {
 LOCKED; if(!port || !*port) return fail(p.get(),E_ARGUMENT,"ポート名を指定してください。");
 closePort(p.get()); p->portName=port; p->firmware.clear(); p->state=CONNECTING; p->wake.notify_all(); return 0;
}
API aura_disconnect(uint64_t h){ LOCKED; closePort(p.get()); p->state=DISCONNECTED; return 0; }
API aura_get_state(uint64_t h){ LOCKED; return p->state; }
API aura_get_firmware(uint64_t h,char* b,int n){ LOCKED; return text(p->firmware,b,n); }
API aura_get_last_error(uint64_t h,char* b,int n){ if(!h) return text(lastError,b,n); LOCKED; return text(p->error,b,n); }
API aura_get_status(uint64_t h,char* b,int n) {
 LOCKED; char s[512];
 snprintf(s,sizeof s,"%s port=%s firmware=%s levels=%d/%d/%d drums=%s/%d",stateNames[p->state],p->portName.c_str(),p->firmware.c_str(),p->levels[0],p->levels[1],p->levels[2],drumNames[p->drums],p->drumVolume);
 return text(s,b,n);
}
API aura_simulation_stats(uint64_t h,uint64_t* registers,uint64_t* pcm,uint64_t* flash) {
 LOCKED; if(!p->simulated) return fail(p.get(),E_NOTSIMULATED,"シミュレーションのハンドルではありません。");
 *registers=p->registers; *pcm=p->pcm; *flash=p->flash; return 0;
}
