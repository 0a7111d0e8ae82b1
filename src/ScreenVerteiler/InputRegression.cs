/*
 * Runs a self-check of the input and drag logic and returns how many checks passed; the first
 * failed check throws an exception whose message is that check's name. Pure checks come first:
 * press and release matching across tick wraparound, drag classification, and Shift-state bit
 * merging. Then a live Engine, whose private fields are read through reflection, is driven with a
 * message pump to test the identify overlay timing. Last, each attached display is checked for
 * agreement between its physical DPI and the window's DPI, and the values are recorded in
 * DpiEvidence.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using static Melnevan.ScreenVerteiler.InputHooks;

namespace Melnevan.ScreenVerteiler;
/// <summary>
/// chk increments count before testing, so the returned total is the number of checks that passed;
/// a failure stops the run at the first false value.
/// </summary>
internal static class InputRegression{internal static int Run(){int count=0;void chk(bool value,string name){count++;if(!value)throw new Exception(name);}
// The DPI functions are declared here so the check near the end can compare the thread's awareness
// context without a shared interop wrapper.
[DllImport("user32.dll")]static extern nint GetThreadDpiAwarenessContext();[DllImport("user32.dll")]static extern bool AreDpiAwarenessContextsEqual(nint a,nint b);IntPtr h=(nint)123,h2=(nint)45;Point p=new(420,330);
    // The three start values cover plain ticks, a range that wraps past uint.MaxValue, and a range
    // that wraps below zero. For start 5, down is 5-20, which wraps to uint.MaxValue-14. For start
    // uint.MaxValue-10, up wraps to 19. The unchecked arithmetic lets this happen without an
    // overflow exception.
    foreach(uint start in new uint[]{100,unchecked(uint.MaxValue-10),5}){uint down=start-20,up=start+30,late=start+31;
        // The press and release share sequence 10 and point p, and the release carries a frame
        // built from the same handles and start tick, so each negative check below changes exactly
        // one of these values.
        var frame=new DragFrame(h,10,DragKind.Move,true,false,start,h2);var d=new MouseSample(p,down,false,10,null,10);var u=new MouseSample(p,up,true,11,frame,10);
        chk(Begin(d,null,start,9,true),"unreleased matching Down begins");
        chk(Begin(d,u,start,9,false),"queued matching release remains valid when physical button is already up");chk(Begin(d,u,start,9,true),"queued UP after native START permits mouse drag");chk(!Begin(d,u,late,9,true),"completed click cannot begin keyboard move");
        chk(!Begin(d,null,start,10,true),"consumed Down cannot begin again");chk(!Begin(d,null,down-1,0,true),"future Down cannot belong to old native START");chk(!Begin(d,u with{Time=start},start,0,true),"completed same-tick click is conservative");
        // Every Release call here varies a single argument from the one passing call: the
        // sequence, the handle, the second handle, the start tick, the missing frame, an early
        // time, or an end tick before up.
        chk(Release(u,h,10,start,h2,late),"matching immutable release across timestamp wrap");chk(!Release(u,h,0,start,h2,late),"keyboard fallback DownSequence zero rejects mouse UP");chk(!Release(u,h,12,start,h2,late),"UP belongs to exactly one Down");chk(!Release(u,124,10,start,h2,late),"UP belongs to matching HWND");
        chk(!Release(u,h,10,start,46,late),"reused HWND identity rejected");chk(!Release(u,h,10,start+1,h2,late),"different native START rejected");chk(!Release(u with{Frame=null},h,10,start,h2,late),"missing drag-frame rejected");chk(!Release(u with{Time=start-1},h,10,start,h2,late),"old UP before native START rejected");chk(!Release(u,h,10,start,h2,up-1),"future UP relative to native END rejected");
        // Checks that a with-expression on the record creates a new value and leaves the captured
        // release unchanged.
        var before=u;u=u with{Point=new(2800,700),Shift=false};chk(before.Point==p&&before.Shift,"release position and modifier immutable");}
    // The press at tick 100 is checked against tick 22000. Only the final flag decides the result,
    // so no age limit applies to a press that is still held.
    var old=new MouseSample(p,100,false,100,null,100);chk(!Begin(old,null,22000u,0,false),"lost mouse UP without physical press cannot begin keyboard movement");chk(Begin(old,null,22000u,0,true),"long held mouse allowed without arbitrary age cutoff");
    Rectangle f=new(100,100,800,600),small=new(160,140,800,600),dpi=new(1400,160,1200,900);
    // The geometry-only classification from small is reused as the previous kind, so a later size
    // jump to dpi keeps Move at every evidence level.
    foreach(int evidence in new[]{0,1,2}){var pre=DragDecision.Classify(f,small,evidence,false,false,DragKind.Unknown);chk(pre==DragKind.Move,"geometry establishes custom title move");chk(DragDecision.Classify(f,dpi,evidence,false,true,pre)==DragKind.Move,"established move retained through DPI size transition");chk(DragDecision.Classify(f,dpi,evidence,true,false,pre)==DragKind.Move,"established move retained through restore transition");
        // Evidence 2 is skipped here because these checks cover only the lower levels, where no
        // earlier Move has been established.
        if(evidence!=2){chk(DragDecision.Classify(f,dpi,evidence,false,true,DragKind.Unknown)==DragKind.Unknown,"unproven custom DPI size change not forced to Move");chk(DragDecision.Classify(f,dpi,evidence,true,false,DragKind.Unknown)==DragKind.Unknown,"unproven restore remains unknown");}}
    // Evidence values 10 through 17 must yield Resize even when the previous kind was Move and
    // both transition flags are set.
    foreach(int evidence in Enumerable.Range(10,8))chk(DragDecision.Classify(f,dpi,evidence,true,true,DragKind.Move)==DragKind.Resize,"explicit resize overrides previous move and transitions");
    chk(DragDecision.Classify(f,new(100,100,850,650),1,false,false,DragKind.Move)==DragKind.Resize,"manual resize ends move despite previous geometry");chk(DragDecision.Classify(f,new(120,130,850,650),1,false,false,DragKind.Move)==DragKind.Unknown,"ambiguous ordinary resize stays unknown");
    // Bit 1 is left and bit 2 is right. The generic key 0x10 is assigned a side by its scan code,
    // 42 for left and 54 for right, so releasing it clears only that side's bit.
    int shift=KeyShift(0,0x10,42,true);chk(shift==1,"generic left Shift normalizes to left");shift=KeyShift(shift,0xa1,54,true);chk(shift==3,"both Shift keys held");shift=KeyShift(shift,0x10,42,false);chk(shift==2,"generic left UP preserves right");chk(KeyShift(shift,0x10,54,false)==0,"generic right UP clears without stale generic bit");
    // Bit 4 stands for a Shift press with no known side. It is set only when neither side bit is
    // present.
    chk(AsyncShift(false,false,false)==0,"lost KeyUp reconciles to released");chk(AsyncShift(true,false,true)==1,"generic async state does not duplicate left");chk(AsyncShift(false,true,true)==2,"generic async state does not duplicate right");chk(AsyncShift(true,true,true)==3,"both sides reconcile");chk(AsyncShift(false,false,true)==4,"generic-only state represented");
    Form owner=new(){ShowInTaskbar=false};using(owner){_=owner.Handle;using(var senderRegressionEngine=new Engine(owner,new Settings(),_=>{},true)){var overlay=(Overlay)typeof(Engine).GetField("overlay",Private)!.GetValue(senderRegressionEngine)!;var input=(InputHooks)typeof(Engine).GetField("input",Private)!.GetValue(senderRegressionEngine)!;var d=senderRegressionEngine.Monitors[0];senderRegressionEngine.Identify(d);chk(overlay.Visible,"identify starts visible");
        // A press sample is injected directly into the hook's private down field, so DrainInput
        // sees a mouse press with no real input.
        typeof(InputHooks).GetField("down",Private)!.SetValue(input,new MouseSample(N.Cursor,(uint)Environment.TickCount,false,999,null,999));senderRegressionEngine.DrainInput();chk(!overlay.Visible,"mouse-down invalidation hides identify when timer cancelled");
        // Identify is called again after 950 ms. After the next 950 ms the overlay must still be
        // shown, and after a further 950 ms it must be hidden, so each call follows its own
        // deadline.
        senderRegressionEngine.Identify(d);Pump(950);senderRegressionEngine.Identify(d);Pump(950);chk(overlay.Visible,"old identify timeout cannot hide replacement");Pump(950);chk(!overlay.Visible,"replacement identify expires at its own deadline");
        senderRegressionEngine.Identify(d);senderRegressionEngine.Pause(true);chk(!overlay.Visible,"pause cancels identification");senderRegressionEngine.Pause(false);
        senderRegressionEngine.Identify(d);senderRegressionEngine.Suspend();chk(!overlay.Visible,"suspend cancels identification");senderRegressionEngine.Resume();
        senderRegressionEngine.Identify(d);senderRegressionEngine.Refresh();chk(!overlay.Visible,"display refresh cancels identification");
        // Setting shift to 7 sets all three bits. Pumping messages alone must let the hook's
        // reconciliation clear Shift.
        typeof(InputHooks).GetField("shift",Private)!.SetValue(input,7);Pump(100);chk(!input.Shift,"own hook pump repairs lost KeyUp without session event");
        // The preview replaces the cancelled identification in the same overlay. Waiting 1900 ms
        // shows the old timer cannot hide it.
        senderRegressionEngine.Identify(d);senderRegressionEngine.Cancel();overlay.Preview(d.Screen.Bounds,senderRegressionEngine.Zones(d),0);Pump(1900);chk(overlay.Visible&&overlay.Identification==null,"cancelled old identification cannot hide newer preview");
        // Dispose is called while an identify timer is pending. The short pump lets any queued
        // timer tick run against the disposed overlay.
        senderRegressionEngine.Cancel();senderRegressionEngine.Identify(d);senderRegressionEngine.Dispose();Pump(30);chk(overlay.IsDisposed,"dispose cancels overlay timer safely");}}
    // Sleeping 2 ms between DoEvents calls keeps timers and hook callbacks running without a busy
    // loop at full CPU.
    void Pump(int ms){var deadline=Environment.TickCount64+ms;while(Environment.TickCount64<deadline){Application.DoEvents();Thread.Sleep(2);}}
    // -4 is the per-monitor-aware-v2 context handle, so later DPI readings only count if the
    // thread runs in that mode.
    chk(AreDpiAwarenessContextsEqual(GetThreadDpiAwarenessContext(),new IntPtr(-4)),"DPI verification runs in actual PMv2 thread");
    // The window is placed 70 pixels inside each screen's working area so it lands on that
    // monitor. DoEvents runs before the DPI reads so the window has been shown.
    foreach(var screen in Screen.AllScreens){using var visible=new Form{StartPosition=FormStartPosition.Manual,ShowInTaskbar=false};visible.Bounds=new(screen.WorkingArea.Left+70,screen.WorkingArea.Top+70,400,300);visible.Show();Application.DoEvents();var physicalDpi=N.PhysicalDpi(visible.Handle);var windowDpi=N.GetDpiForWindow(visible.Handle);DpiEvidence.Add(new Tuple<string,uint,uint,string,string>(screen.DeviceName,physicalDpi,windowDpi,N.VisibleRect(visible.Handle).ToString(),N.Minimum(visible.Handle).ToString()));chk(physicalDpi==windowDpi,"monitor scale factor agrees with PMv2 window DPI on available display");visible.Close();}
    return count;}
/// <summary>
/// Holds one tuple per screen: the device name, physical DPI, window DPI, visible rectangle, and
/// minimum size as text.
/// </summary>
internal static readonly List<object> DpiEvidence=[];
/// <summary>
/// Used by the reflection lookups to reach the private instance fields of Engine and InputHooks.
/// </summary>
private static readonly BindingFlags Private=BindingFlags.Instance|BindingFlags.NonPublic;}
