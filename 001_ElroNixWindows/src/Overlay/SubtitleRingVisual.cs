/*
 * Draws a 24-pixel activity ring driven by a SubtitleRingMotion, plus shared subtitle font
 * metrics. State advances the motion to now, retargets it and starts a 30 Hz timer that advances
 * and redraws until the motion settles and 0.6 s pass after the last change. Lifetime decides
 * whether that timer runs, and is rerun on visibility and system setting changes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ElroNix.Core.Presentation;
namespace ElroNix.Windows.Overlay;
/// <summary>Animated activity ring drawn as a WPF element: outer frame, unified wave rings and
/// snap-to-done.</summary>
internal sealed class SubtitleRingVisual:FrameworkElement,IDisposable{
    readonly SubtitleRingMotion _motion;
    readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// _last is when the motion was last advanced; _changed is when the target state last changed.
    /// </summary>
    double _last,_changed;
    internal SubtitleRingVisual(){_motion=new(SubtitleActivityState.Idle);_last=FutureLightVisual.Now;Width=Height=24;IsHitTestVisible=false;
        _timer=new(System.Windows.Threading.DispatcherPriority.Render){Interval=TimeSpan.FromSeconds(1.0/30.0)};
        // Stops once Omega is below .001 and the last change is over .6 s old.
        _timer.Tick+=(_,_)=>{Advance();InvalidateVisual();if(_motion.Sample.Omega<.001&&FutureLightVisual.Now-_changed>.6)_timer.Stop();};
        IsVisibleChanged+=(_,_)=>Lifetime();
        SystemParameters.StaticPropertyChanged+=SystemChanged;}
    void SystemChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs args)=>Dispatcher.InvokeAsync(Lifetime);
    /// <summary>
    /// Reduced mode follows disabled client-area animation or high contrast; negative elapsed time
    /// is clamped to zero.
    /// </summary>
    void Advance(){var n=FutureLightVisual.Now;_motion.SetReduced(!SystemParameters.ClientAreaAnimation||SystemParameters.HighContrast);_motion.Advance(Math.Max(0,n-_last));_last=n;}
    /// <summary>
    /// _changed moves only when the state differs, so repeating a state doesn't extend the .6 s
    /// window.
    /// </summary>
    internal void State(SubtitleActivityState state){Advance();if(_motion.State!=state)_changed=FutureLightVisual.Now;_motion.Retarget(state);InvalidateVisual();Lifetime();}
    void Lifetime(){Advance();if(IsVisible&&!_motion.Reduced&&(_motion.Sample.Omega>.001||FutureLightVisual.Now-_changed<.6))_timer.Start();else _timer.Stop();InvalidateVisual();}
    internal bool ClockRunning=>_timer.IsEnabled;
    protected override void OnRender(DrawingContext dc){
        // Splits 0xRRGGBB into channels, e.g. 0x73818b gives 0x73, 0x81, 0x8b.
        Brush B(byte a,uint rgb)=>new SolidColorBrush(Color.FromArgb(a,(byte)(rgb>>16),(byte)(rgb>>8),(byte)rgb));
        dc.PushTransform(new ScaleTransform(.2,.2));// 120 px design viewBox → 24 px
        var s=_motion.Sample;var container=new Rect(7.5,7,105,105);
        dc.DrawRoundedRectangle(B(3,0xeaf8fc),new Pen(B(69,0x73818b),1.12),container,32.8,32.8);
        var stream=new LinearGradientBrush{StartPoint=new Point(0,0),EndPoint=new Point(1,0)};
        // Pairs are (offset, alpha); .52*255 truncates to 132.
        foreach(var(o,a)in new[]{(0, .04),(.24, .52),(.65, .7),(1, .07)})stream.GradientStops.Add(new(Color.FromArgb((byte)(a*255),0xf7,0xfd,0xff),o));
        dc.DrawGeometry(null,new Pen(stream,1.6){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},Geometry.Parse("M16.8,28 C21.5,14.7 32,7.5 48,7.4 L76,7.4"));
        dc.DrawGeometry(null,new Pen(B(82,0x8b979f),1),Geometry.Parse("M10.2,43 L10.2,74 C10.2,89 17,101 31,106"));
        dc.DrawGeometry(null,new Pen(B(33,0x7e8e99),.6),Geometry.Parse("M43,109.4 C59,112 78,109.7 87,104.5"));
        dc.DrawEllipse(null,new Pen(B(38,0x09222b),8.6),new Point(60,60),27.2,27.2);
        var rgb=s.Rgb;var color=Color.FromRgb((byte)(rgb.X*255),(byte)(rgb.Y*255),(byte)(rgb.Z*255));
        var wave=new LinearGradientBrush{StartPoint=new Point(.15,.08),EndPoint=new Point(.88,1)};
        foreach(var(o,a)in new[]{(0, .78),(.41, .94),(.57, .88),(1, .76)}){var c=color;c.A=(byte)(a*255);wave.GradientStops.Add(new(c,o));}
        var pen=new Pen(wave,s.Width){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
        // The secondary arc reuses the pen at a fixed angular offset; this Pop removes only the
        // opacity, and the final Pop removes the scale.
        DrawArc(dc,pen,s.Phase,s.Length);dc.PushOpacity(s.SecondaryOpacity);DrawArc(dc,pen,s.Phase+183.2622359425795,s.Secondary);dc.Pop();
        dc.Pop();}
    /// <summary>
    /// Points lie on the radius-27.2 circle at (60,60); with y pointing down, growing angles run
    /// clockwise, matching the sweep.
    /// </summary>
    static void DrawArc(DrawingContext dc,Pen pen,double phase,double length){Point P(double degrees){var r=degrees*Math.PI/180;return new(60+27.2*Math.Cos(r),60+27.2*Math.Sin(r));}
        if(length<=.001)return;
        if(length>170.85264035528473){dc.DrawEllipse(null,pen,new(60,60),27.2,27.2);return;}// duplicate-point arcs are unstable, full rings stable
        // Length becomes degrees through the divisor: 42.73 from phase 0 ends near 90°.
        var end=phase+length/(170.90264035528475)*360;var g=new StreamGeometry();using(var c=g.Open()){c.BeginFigure(P(phase),false,false);c.ArcTo(P(end),new Size(27.2,27.2),0,end-phase>180,SweepDirection.Clockwise,true,false);}
        dc.DrawGeometry(null,pen,g);}
    /// <summary>
    /// The static event would otherwise keep this element alive.
    /// </summary>
    public void Dispose(){_timer.Stop();SystemParameters.StaticPropertyChanged-=SystemChanged;}
}
/// <summary>Subtitle typography: one shared font stack and typeface (weight 400), measured in
/// WPF DIP.</summary>
internal static class SubtitleTypography{
    internal static readonly FontFamily Family=new("Segoe UI, Microsoft YaHei UI");
    internal static readonly Typeface Typeface=new(Family,FontStyles.Normal,FontWeights.Normal,FontStretches.Normal);
    internal static FormattedText Measure(string text,double size,double pixelsPerDip)=>new(text,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,Typeface,size,Brushes.White,null,TextFormattingMode.Display,pixelsPerDip);
    /// <summary>
    /// Rounds up to whole device pixels: 18.3 DIP at 1.25 is 22.875 px, ceiled to 23, which is 18.4
    /// DIP.
    /// </summary>
    internal static double LineHeight(double size,double pixelsPerDip)=>Math.Ceiling(Measure("字幕Ag",size,pixelsPerDip).Height*pixelsPerDip)/pixelsPerDip;}
