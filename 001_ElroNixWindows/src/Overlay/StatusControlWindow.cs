/*
 * A small borderless topmost window that shows either a ring or a larger light visual for subtitle
 * activity. It offers a start, stop, edit, main-window and exit menu, and while editing it lets
 * the user drag it, reporting screen points through events. Raw mouse messages go through a
 * window-procedure hook installed once the native handle exists; the hook keeps clicks from
 * activating the window, matches press timing and distance to detect double clicks, and captures
 * the mouse for drags. A half-second timer runs only while the light visual is enabled and the
 * window is visible and not minimized, telling the light whether the window can currently be
 * drawn.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ElroNix.Core.Presentation;
using ElroNix.Platform.Windows;
namespace ElroNix.Windows.Overlay;

/// <summary>Small, separately movable, always-available subtitle activity signal and transport handle.</summary>
sealed class StatusControlWindow:Window
{
 const int WmCancelMode=0x001F,WmMouseActivate=0x0021,WmWindowPosChanged=0x0047,WmContextMenu=0x007B,WmDisplayChange=0x007E;
 const int WmMouseMove=0x0200,WmLButtonDown=0x0201,WmLButtonUp=0x0202,WmLButtonDblClk=0x0203,WmRButtonDown=0x0204;
 const int WmCaptureChanged=0x0215,WmDpiChanged=0x02E0,MaNoActivate=3,MkLButton=1,SmCxDoubleClick=36,SmCyDoubleClick=37;
 readonly SubtitleRingVisual _ring;
 internal readonly FutureLightVisual Future;
 internal MenuItem StartItem{get;}=new();
 internal MenuItem StopItem{get;}=new();
 internal MenuItem ExitItem{get;}=new();
 internal ContextMenu TransportMenu{get;}
 HwndSource? _source;
 readonly DispatcherTimer _visibilityPoll;
 /// <summary>
 /// _clickPending means a first press is waiting for a possible second one; _clickReleased records
 /// that the left button went up after that press.
 /// </summary>
 bool _futureEnabled,_editing,_dragging,_clickPending,_clickReleased;
 /// <summary>
 /// Message time of the last press; unsigned subtraction in SecondPress still gives elapsed
 /// milliseconds when the tick count wraps.
 /// </summary>
 uint _clickTime;
 NativeWindows.Point _clickPoint;
 internal event Action<NativeWindows.Point>? DragStarted,DragMoved;
 internal event Action? DragPreparing,DragEnded;
 internal bool VisibilityPolling=>_visibilityPoll.IsEnabled;
 internal bool DragCaptured=>_dragging&&NativeWindows.GetCapture()==Handle;
 /// <summary>
 /// Zero until the native window has been created.
 /// </summary>
 internal nint Handle=>new WindowInteropHelper(this).Handle;
 internal event Action? EditRequested,StartRequested,StopRequested,MainRequested,ExitRequested,MenuOpening;
 internal bool DoubleClickAdjust{get;set;}
 /// <summary>The overlay preferences last applied or committed by the controller.</summary>
 internal SubtitlePreferences PreferencesValue{get;set;}=new();
 internal StatusControlWindow()
 {
  WindowStyle=WindowStyle.None;AllowsTransparency=true;ResizeMode=ResizeMode.NoResize;ShowInTaskbar=false;ShowActivated=false;Topmost=true;
  // Nearly transparent rather than transparent: a layered window passes clicks through pixels of alpha 0.
  Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(1,0,0,0));
  Width=Height=24;Title="ElroNix 字幕状态";Icon=ProductBrand.WindowIcon;
  _ring=new SubtitleRingVisual();Future=new FutureLightVisual{Visibility=Visibility.Collapsed};
  var host=new Grid();host.Children.Add(_ring);host.Children.Add(Future);Content=host;
  StartItem.Header="开始翻译";StopItem.Header="停止翻译";ExitItem.Header="退出软件";
  var editItem=new MenuItem{Header="调整字幕"};var mainItem=new MenuItem{Header="显示主界面"};
  StartItem.Click+=HandleStartClick;StopItem.Click+=HandleStopClick;editItem.Click+=HandleEditClick;mainItem.Click+=HandleMainClick;ExitItem.Click+=HandleExitClick;
  TransportMenu=new ContextMenu{PlacementTarget=this,Placement=System.Windows.Controls.Primitives.PlacementMode.MousePoint};
  foreach(var item in new Control[]{StartItem,StopItem,new Separator(),editItem,mainItem,new Separator(),ExitItem})TransportMenu.Items.Add(item);
  // Background priority lets ticks yield to input and rendering.
  _visibilityPoll=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(500)};_visibilityPoll.Tick+=HandlePollTick;
  SourceInitialized+=HandleSourceInitialized;StateChanged+=HandleStateChanged;IsVisibleChanged+=HandleVisibleChanged;
  MouseRightButtonUp+=HandleRightButtonUp;ContextMenuOpening+=HandleMenuOpening;
 }
 internal void SetState(SubtitleActivityState state,FutureLightMode mode){_ring.State(state);Future.Configure(mode);AutomationProperties.SetName(this,"ElroNix："+state);}
 internal void SetTransport(bool canStart,bool canStop)=>(StartItem.IsEnabled,StopItem.IsEnabled)=(canStart,canStop);
 /// <summary>
 /// When enabled, the window takes the size FutureLightLayout gives for percent; otherwise it
 /// returns to 24×24. Exactly one of the two visuals is shown, and then polling is re-evaluated.
 /// </summary>
 internal void SetFuture(bool enabled,int percent=100)
 {
  _futureEnabled=enabled;Future.SetSize(percent);
  Width=enabled?FutureLightLayout.Width(percent):24;Height=enabled?FutureLightLayout.Height(percent):24;
  _ring.Visibility=enabled?Visibility.Collapsed:Visibility.Visible;
  Future.Visibility=enabled?Visibility.Visible:Visibility.Collapsed;Future.Enable(enabled);UpdateVisibilityPolling();
 }
 void UpdateVisibilityPolling()
 {
  // Refreshes once immediately so the light does not wait 500 ms for its first answer.
  if(_futureEnabled&&IsVisible&&WindowState!=WindowState.Minimized){RefreshHostVisibility();_visibilityPoll.Start();}
  else{_visibilityPoll.Stop();Future.HostAvailable(false);}
 }
 void RefreshHostVisibility()=>Future.HostAvailable(NativeWindows.Drawable(Handle));
 internal void RefreshFutureGeometry()=>Future.RefreshGeometry();
 void OpenTransportMenu()
 {
  // Clears any pending click and drag so the menu never opens in the middle of a gesture.
  if(!IsVisible)return;_clickPending=false;EndDrag();MenuOpening?.Invoke();TransportMenu.IsOpen=true;
 }
 internal void SetEditing(bool editing)
 {
  _editing=editing;if(!editing){_clickPending=false;EndDrag();}
 }
 bool SecondPress(NativeWindows.Point point)
 {
  var timestamp=(uint)NativeWindows.GetMessageTime();
  // DPI is floored at 96 so the double-click metrics are never scaled below the default.
  uint dpi=Math.Max(96,NativeWindows.GetDpiForWindow(Handle));
  // A second press counts only after the first was released, within the double-click time, and
  // within half the system double-click rectangle on each axis; if that metric is 4 px, a press 2
  // px away matches and one 3 px away does not.
  var pressed=_clickPending&&_clickReleased&&timestamp-_clickTime<=NativeWindows.GetDoubleClickTime()
   &&Math.Abs(point.X-_clickPoint.X)<=NativeWindows.GetSystemMetricsForDpi(SmCxDoubleClick,dpi)/2
   &&Math.Abs(point.Y-_clickPoint.Y)<=NativeWindows.GetSystemMetricsForDpi(SmCyDoubleClick,dpi)/2;
  // A matched pair clears the pending state, so a third press starts a new pair instead of forming
  // another double click.
  _clickPending=!pressed;_clickReleased=false;_clickPoint=point;_clickTime=timestamp;
  return pressed;
 }
 NativeWindows.Point ScreenPoint(nint position)
 {
  // The low and high words of lParam are signed client coordinates; the short casts keep negative
  // positions correct before they are converted to screen space.
  NativeWindows.Point point=new(){X=(short)(position.ToInt64()&0xffff),Y=(short)((position.ToInt64()>>16)&0xffff)};
  NativeWindows.ClientToScreen(Handle,ref point);return point;
 }
 void BeginDrag(NativeWindows.Point point)
 {
  // If SetCapture does not take effect, no drag starts, although DragPreparing has already fired.
  if(!_editing||_dragging)return;DragPreparing?.Invoke();_clickPending=false;NativeWindows.SetCapture(Handle);
  if(NativeWindows.GetCapture()!=Handle)return;_dragging=true;DragStarted?.Invoke(point);
 }
 void EndDrag()
 {
  // _dragging is cleared before ReleaseCapture, so the capture-changed message this triggers
  // re-enters EndDrag harmlessly and DragEnded fires once.
  if(!_dragging)return;_dragging=false;if(NativeWindows.GetCapture()==Handle)NativeWindows.ReleaseCapture();DragEnded?.Invoke();
 }
 nint Hook(nint hwnd,int message,nint wParam,nint lParam,ref bool handled)
 {
  if(message==WmContextMenu){OpenTransportMenu();handled=true;return 0;}
  // Deferred so the geometry refresh runs after this message has finished processing.
  if(message==WmDisplayChange||message==WmDpiChanged||message==WmWindowPosChanged)
   Dispatcher.InvokeAsync(Future.RefreshGeometry);
  // Returning MA_NOACTIVATE keeps a click from activating the window.
  if(message==WmMouseActivate){handled=true;return MaNoActivate;}
  if(message==WmLButtonDown||message==WmLButtonDblClk)
  {
   // A double click is either a native double-click message or two single presses matched by
   // SecondPress.
   var point=ScreenPoint(lParam);var doubleClick=message==WmLButtonDblClk||SecondPress(point);
   if(doubleClick)_clickPending=false;
   // Edit is requested only when double-click adjustment is on; the drag attempt that follows does
   // nothing unless editing.
   if(doubleClick&&DoubleClickAdjust)EditRequested?.Invoke();
   BeginDrag(point);handled=true;return 0;
  }
  if(message==WmLButtonUp&&_clickPending)_clickReleased=true;
  if(message==WmRButtonDown)_clickPending=false;
  if(message==WmMouseMove&&_dragging)
  {
   // If the left button is no longer down, a missed release is assumed and the drag ends.
   if((wParam.ToInt64()&MkLButton)!=0)DragMoved?.Invoke(ScreenPoint(lParam));else EndDrag();
   handled=true;return 0;
  }
  if(message==WmLButtonUp&&_dragging){EndDrag();handled=true;return 0;}
  // Loss of capture or cancel mode aborts a pending click and any drag, without marking the
  // message handled.
  if(message==WmCaptureChanged||message==WmCancelMode){_clickPending=false;EndDrag();}
  return 0;
 }
 internal void Shutdown()
 {
  // The drag and menu are closed before the visuals are disposed, and the hook is removed before
  // Close so teardown messages no longer reach it.
  EndDrag();TransportMenu.IsOpen=false;_visibilityPoll.Stop();
  Future.Dispose();_ring.Dispose();
  _source?.RemoveHook(Hook);Close();
 }
 void HandlePollTick(object? sender,EventArgs e)=>RefreshHostVisibility();
 void HandleMenuOpening(object? sender,ContextMenuEventArgs e)=>MenuOpening?.Invoke();
 void HandleRightButtonUp(object? sender,MouseButtonEventArgs e){OpenTransportMenu();e.Handled=true;}
 /// <summary>
 /// Disabled items never raise requests, even if a click still arrives.
 /// </summary>
 void HandleStartClick(object? sender,RoutedEventArgs e){if(StartItem.IsEnabled)StartRequested?.Invoke();}
 void HandleStopClick(object? sender,RoutedEventArgs e){if(StopItem.IsEnabled)StopRequested?.Invoke();}
 void HandleExitClick(object? sender,RoutedEventArgs e)=>ExitRequested?.Invoke();
 void HandleEditClick(object? sender,RoutedEventArgs e)=>EditRequested?.Invoke();
 void HandleMainClick(object? sender,RoutedEventArgs e)=>MainRequested?.Invoke();
 void HandleStateChanged(object? sender,EventArgs e)=>UpdateVisibilityPolling();
 void HandleVisibleChanged(object? sender,DependencyPropertyChangedEventArgs e)
 {
  // Hiding the window cancels a pending click, any drag and the open menu.
  if(!IsVisible){_clickPending=false;EndDrag();TransportMenu.IsOpen=false;}
  UpdateVisibilityPolling();
 }
 void HandleSourceInitialized(object? sender,EventArgs e)
 {
  // The hook can only be added here, because the native handle first exists at SourceInitialized.
  _source=HwndSource.FromHwnd(Handle);_source.AddHook(Hook);NativeWindows.NoActivation(Handle);
 }
}
