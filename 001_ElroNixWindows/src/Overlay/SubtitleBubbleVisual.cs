/*
 * Draws a rounded translucent backing behind subtitle rows: a faint fill, a blurred dark contrast
 * bitmap shaped from the measured row widths, edge strokes, and a brief glow after each receipt.
 * Configure sets a target size. Growth applies at once, while shrinking eases from the size shown
 * at that moment after a short delay, and the layout size keeps the larger of old and new so the
 * animation has room. A 30 Hz render-priority timer invalidates the element until about 0.4 s
 * after the latest resize or receipt, then stops itself. The contrast bitmap is cached per row
 * layout and DPI; it is built by rendering rounded row shapes offscreen, blurring their alpha with
 * a separable Gaussian, and tinting the result.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ElroNix.Windows.Overlay;

/// <summary>Continuous cool-graphite subtitle field.</summary>
public sealed class SubtitleBubbleVisual:FrameworkElement,IDisposable
{
 /// <summary>
 /// _receipt starts at negative infinity, so the glow age is infinite and nothing glows before the
 /// first Receipt.
 /// </summary>
 double[] _widths=[];double _lineHeight,_started,_receipt=double.NegativeInfinity;
 Size _previous,_target;
 BitmapSource? _contrast;double _contrastScale,_contrastScaleY;
 const double ContrastPadding=34;
 Size _contrastSize;
 readonly DispatcherTimer _clock;
 double _strength=1;
 public SubtitleBubbleVisual()
 {
  IsHitTestVisible=false;
  _clock=new(DispatcherPriority.Render){Interval=TimeSpan.FromSeconds(1/30.0)};
  // 0.4 s covers both animations: a shrink finishes at 0.33 s (0.18 delay plus 0.15) and the glow
  // at 0.38 s.
  _clock.Tick+=(_,_)=>{InvalidateVisual();if(FutureLightVisual.Now-Math.Max(_receipt,_started)>.4)_clock.Stop();};
  IsVisibleChanged+=(_,_)=>{if(!IsVisible)_clock.Stop();};
 }
 internal void Configure(
  double width,double height,double[] measuredRows,double lineHeight,double opacity)
 {
  var target=new Size(width,height);
  // On the first call _target.Width is 0, so previous equals target and nothing animates. Later
  // calls start from the size currently shown, so an interrupted shrink continues smoothly.
  if(target!=_target){_previous=_target.Width==0?target:Current();_target=target;_started=FutureLightVisual.Now;}
  // The cached bitmap is dropped only when rows or line height change; EnsureContrast rebuilds it
  // lazily on the next render.
  if(!_widths.SequenceEqual(measuredRows)||_lineHeight!=lineHeight)_contrast=null;
  _widths=measuredRows;_lineHeight=lineHeight;
  // Opacity 0.72 gives strength 1 and 0.36 gives 0.5; anything at or above 1.008 clamps to 1.4.
  _strength=Math.Clamp(opacity/.72,0,1.4);
  Width=Math.Max(_previous.Width,width);Height=Math.Max(_previous.Height,height);
  InvalidateVisual();
  if(IsVisible&&SystemParameters.ClientAreaAnimation&&!SystemParameters.HighContrast)_clock.Start();
 }
 internal void Receipt() { _receipt=FutureLightVisual.Now; if(IsVisible&&SystemParameters.ClientAreaAnimation)_clock.Start(); }
 Size Current()
 {
  if(!SystemParameters.ClientAreaAnimation||SystemParameters.HighContrast)return _target;
  // t stays 0 for 0.18 s, then rises linearly to 1 over 0.15 s. Cubic ease-out at t=0.5 gives
  // 1−0.125=0.875.
  double t=Math.Clamp((FutureLightVisual.Now-_started-.18)/.15,0,1);
  var eased=1-Math.Pow(1-t,3);
  // An axis that grows jumps straight to its new value; only a shrinking axis interpolates.
  double Axis(double old,double next)=>next>=old?next:old+(next-old)*eased;
  return new(Axis(_previous.Width,_target.Width),Axis(_previous.Height,_target.Height));
 }
 protected override void OnRender(DrawingContext dc)
 {
  var visual=Current();if(visual.Width<1||visual.Height<1)return;
  var rect=new Rect(visual);
  // Everything below is clipped to the rounded outline; the matching Pop is the final statement.
  dc.PushClip(new RectangleGeometry(rect,7,7));
  // rgb is packed as 0xRRGGBB, and alpha is a fraction clamped into a byte.
  SolidColorBrush ColorBrush(uint rgb,double alpha)=>new(Color.FromArgb((byte)Math.Clamp(alpha*255,0,255),(byte)(rgb>>16),(byte)(rgb>>8),(byte)rgb));
  dc.DrawRoundedRectangle(ColorBrush(0x102029,.14*_strength),null,rect,7,7);
  EnsureContrast();
  if(_contrast!=null){dc.PushOpacity(.66*_strength);
   // The bitmap carries ContrastPadding of margin, so it is drawn shifted back by that amount to
   // line the row shapes up with the element's origin.
   dc.DrawImage(_contrast,new Rect(-ContrastPadding,-ContrastPadding,_contrastSize.Width,_contrastSize.Height));
   dc.Pop();}
  dc.DrawRoundedRectangle(
   ColorBrush(0xeaf8fc,.01*_strength),new Pen(ColorBrush(0x73818b,.27*_strength),.5),
   new Rect(.3,.3,visual.Width-.6,visual.Height-.6),6.7,6.7);
  var stroke=new LinearGradientBrush
  {MappingMode=BrushMappingMode.Absolute,StartPoint=new(2,0),EndPoint=new(Math.Max(12,visual.Width*.61),0)};
  foreach(var stop in new[]{(0,0.04),(.24,.52),(.65,.7),(1,.07)})stroke.GradientStops.Add(new(ColorBrush(0xf7fdff,stop.Item2*_strength).Color,stop.Item1));
  var geometry=new StreamGeometry();
  using(var context=geometry.Open()){
   context.BeginFigure(new(2.2,8),false,false);
   context.BezierTo(new(3.4,2.6),new(6.4,.5),new(11,.5),true,false);
   // The top highlight ends at 61% of the width, kept at least 12 and no further right than 8 DIPs
   // from the edge unless that is below 12.
   context.LineTo(new(Math.Max(12,Math.Min(visual.Width-8,visual.Width*.61)),.5),true,false);}
  dc.DrawGeometry(null,new Pen(stroke,.72){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},geometry);
  var side=new StreamGeometry();
  using(var context=side.Open()){
   context.BeginFigure(new(.8,11),false,false);context.LineTo(new(.8,Math.Max(12,visual.Height-11)),true,false);
   context.QuadraticBezierTo(new(1.2,visual.Height-4),new(6,visual.Height-1.5),true,false);}
  dc.DrawGeometry(null,new Pen(ColorBrush(0x8b979f,.24*_strength),.45),side);
  var lowerEdge=new StreamGeometry();
  using(var context=lowerEdge.Open()){
   context.BeginFigure(new(visual.Width*.37,visual.Height-.7),false,false);
   context.QuadraticBezierTo(new(visual.Width*.62,visual.Height+.1),new(visual.Width*.79,visual.Height-1.7),true,false);}
  dc.DrawGeometry(null,new Pen(ColorBrush(0x7e8e99,.16*_strength),.45),lowerEdge);
  double age=FutureLightVisual.Now-_receipt;
  // The glow rises with a 0.02 s time constant, decays with 0.105 s, is scaled by 1.8 and capped
  // at 1, then squared-ramps to zero over the last 0.1 s before 0.38 s. At an age of 0.05 s the
  // product is about 1.03, so the glow is capped at 1 with no fade.
  double glow=!SystemParameters.ClientAreaAnimation||age<0||age>=.38?0:
   Math.Min(1,1.8*(1-Math.Exp(-age/.02))*Math.Exp(-age/.105))*Math.Pow(Math.Clamp((.38-age)/.1,0,1),2);
  if(glow>0)
  {
   var arc=new StreamGeometry();
   using(var context=arc.Open())
   {context.BeginFigure(new(5.8,1.2),false,false);
    context.QuadraticBezierTo(new(.8,3),new(.8,8),true,false);
    context.LineTo(new(.8,Math.Min(visual.Height-7,23)),true,false);
    context.QuadraticBezierTo(new(1.1,Math.Min(visual.Height-3,28)),new(4.2,Math.Min(visual.Height-1,30)),true,false);}
    var charge=new LinearGradientBrush{MappingMode=BrushMappingMode.Absolute,StartPoint=new(0,0),EndPoint=new(0,Math.Min(30,visual.Height))};
    charge.GradientStops.Add(new(Colors.Transparent,0));charge.GradientStops.Add(new(ColorBrush(0xddffed,.85).Color,.25));
    charge.GradientStops.Add(new(ColorBrush(0xbdebd4,.4).Color,.65));charge.GradientStops.Add(new(Colors.Transparent,1));
   // Strength above 1 is capped here, so the glow never exceeds 0.58 times its curve.
   dc.PushOpacity(glow*.58*Math.Min(1,_strength));
   dc.DrawGeometry(null,new Pen(charge,1.15){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},arc);
   dc.Pop();
  }dc.Pop();
 }
 void EnsureContrast()
 {
  var dpi=VisualTreeHelper.GetDpi(this);
  // The bitmap is rebuilt when it is missing or the DPI scale has changed.
  if(_contrast!=null&&dpi.DpiScaleX==_contrastScale&&dpi.DpiScaleY==_contrastScaleY)return;
  _contrastScale=dpi.DpiScaleX;
  _contrastScaleY=dpi.DpiScaleY;
  _contrast=CreateContrast(
   _widths,_lineHeight,_contrastScale,_contrastScaleY);
  _contrastSize=new(_contrast.Width,_contrast.Height);
 }
 internal static BitmapSource CreateContrast(double[] widths,double lineHeight,double scaleX,double scaleY)
 {
  double[] Kernel(double sigma){
   // Radius is 3σ and weights are normalised to sum 1; at scale 1, σ=11 gives 67 taps.
   int radius=(int)Math.Ceiling(3*sigma);
   var values=Enumerable.Range(-radius,radius*2+1)
    .Select(x=>Math.Exp(-x*x/(2*sigma*sigma))).ToArray();
   var sum=values.Sum();
   for(int i=0;i<values.Length;i++)values[i]/=sum;return values;
  }
  // An empty row list measures as width 1, giving a 103×78 DIP canvas (1+34+68 wide, 10+68 high).
  var size=new Size(Math.Max(1,widths.DefaultIfEmpty(1).Max()+ContrastPadding)+68,
   Math.Max(1,widths.Length*lineHeight+10)+68);
  var field=new ContrastField(widths,lineHeight)
  {Width=size.Width,Height=size.Height};
  // The field sits in no visual tree, so layout must be forced before it is rendered to a bitmap.
  field.Measure(size);field.Arrange(new(size));field.UpdateLayout();
  var target=new RenderTargetBitmap((int)Math.Ceiling(size.Width*scaleX),(int)Math.Ceiling(size.Height*scaleY),96*scaleX,96*scaleY,
   PixelFormats.Pbgra32);
  target.Render(field);
  int width=target.PixelWidth,height=target.PixelHeight;
  var pixels=new byte[width*height*4];target.CopyPixels(pixels,width*4,0);
  var horizontal=Kernel(11*scaleX);var vertical=Kernel(11*scaleY);
  int hr=horizontal.Length/2,vr=vertical.Length/2;
  double[] temporary=new double[width*height];
  // The horizontal pass reads only the alpha byte (offset 3). Kernels are cut off at the edges
  // without renormalising, so the blur fades near the borders.
  for(int y=0;y<height;y++)for(int x=0;x<width;x++)for(int k=Math.Max(-hr,-x);k<=Math.Min(hr,width-1-x);k++)
   temporary[y*width+x]+=pixels[((y*width)+x+k)*4+3]*horizontal[k+hr];
  for(int y=0;y<height;y++)for(int x=0;x<width;x++)
  {
   double alpha=0;
   for(int k=Math.Max(-vr,-y);k<=Math.Min(vr,height-1-y);k++)
    alpha+=temporary[(y+k)*width+x]*vertical[k+vr];
   int i=(y*width+x)*4;
   // Colour bytes are scaled by alpha/255 to keep Pbgra32 premultiplied; in BGR order this tints
   // toward RGB (3,16,24), the field's colour.
   pixels[i]=(byte)Math.Round(24*alpha/255);
   pixels[i+1]=(byte)Math.Round(16*alpha/255);
   pixels[i+2]=(byte)Math.Round(3*alpha/255);
   pixels[i+3]=(byte)Math.Round(alpha);
  }
  var bitmap=BitmapSource.Create(
   width,height,96*scaleX,96*scaleY,
   PixelFormats.Pbgra32,null,pixels,width*4);
  // Frozen so the bitmap can be shared and cached.
  bitmap.Freeze();return bitmap;
 }
 sealed class ContrastField:FrameworkElement
 {
  double[] widths;double rowHeight;
  public ContrastField(double[] widths,double rowHeight){this.widths=widths;this.rowHeight=rowHeight;}
  protected override void OnRender(DrawingContext dc)
  {
   var brush=new SolidColorBrush(Color.FromRgb(3,16,24));
   // Each row is a rounded shape starting 9 DIPs left of the padding, extended by the padding
   // width, at least 32 DIPs tall, with a 13 DIP corner radius.
   for(int i=0;i<widths.Length;i++)
    dc.DrawRoundedRectangle(brush,null,
     new Rect(ContrastPadding-9,ContrastPadding+i*rowHeight-5,widths[i]+ContrastPadding,Math.Max(32,rowHeight+10)),13,13);
  }
 }
 internal bool ClockRunning=>_clock.IsEnabled;
 /// <summary>
 /// Builds the bitmap on demand if it is not cached.
 /// </summary>
 internal BitmapSource ContrastSnapshot{get{EnsureContrast();return _contrast!;}}
 internal double ReceiptAt=>_receipt;
 /// <summary>
 /// Stops the clock and drops the cached bitmap; a later render would rebuild it.
 /// </summary>
 public void Dispose(){_clock.Stop();_contrast=null;}
}
