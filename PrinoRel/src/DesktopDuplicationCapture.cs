/*
 * Captures the Windows desktop through DXGI Desktop Duplication, with one session per monitor
 * output, and composes the monitors that overlap a requested desktop rectangle into one bitmap
 * plus a list of changed rectangles. TryCapture takes a shared lock and lets EnsureInitialized
 * build the sessions lazily, keyed by the current screen layout. It then calls Update on each
 * relevant session, maps each session's local dirty rectangles into target coordinates and draws
 * the cached monitor images into a fresh bitmap. Any failure disposes all sessions and blocks new
 * attempts for five seconds. Static counters and a bounded event log record how frames were
 * handled and feed the diagnostic snapshot and report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
namespace PrinoRel {
 internal static class DesktopDuplicationCapture {
  /// <summary>
  /// Owns the D3D11 device, the duplication, a CPU-readable staging texture and a persistent bitmap
  /// for one output. Update must have produced a bitmap before Draw is called.
  /// </summary>
  private sealed class OutputSession:IDisposable{
   public readonly Rectangle Bounds;public readonly string Label;
   private readonly Output1 output1;
   private readonly SharpDX.Direct3D11.Device device;
   private readonly Texture2D stagingTexture;
   private readonly OutputDuplication duplication;
   private readonly int surfaceWidth;
   private readonly int surfaceHeight;
   /// <summary>
   /// Keeps the last complete monitor image across frames, so later frames only copy their dirty
   /// rectangles into it. While it is null, the next frame is forced to be a full update.
   /// </summary>
   private Bitmap currentBitmap;
   private readonly List<Rectangle> dirtyRectangles=new List<Rectangle>();
   /// <summary>
   /// These are in output-local surface pixels and describe only the most recent Update call.
   /// </summary>
   public IReadOnlyList<Rectangle> DirtyRectangles{get{return dirtyRectangles;}}
   public bool Changed{get;private set;}
   public OutputSession(Adapter1 sourceAdapter,Output sourceOutput){
    var description=sourceOutput.Description;
    Label=sourceAdapter.Description1.Description.Trim()+" | "+description.DeviceName;
    // Bounds are in virtual desktop coordinates. An empty rectangle means the output has no
    // desktop area, and such an output is rejected.
    Bounds=Rectangle.FromLTRB(description.DesktopBounds.Left,description.DesktopBounds.Top,description.DesktopBounds.Right,description.DesktopBounds.Bottom);
    if(Bounds.Width<=0||Bounds.Height<=0)throw new NotSupportedException("Der Grafikausgang ist keinem Desktop zugeordnet.");
    // Only unrotated outputs are accepted, because the row copy in Update maps surface pixels
    // straight onto Bounds without any transform.
    if(description.Rotation!= SharpDX.DXGI.DisplayModeRotation.Identity && description.Rotation!=SharpDX.DXGI.DisplayModeRotation.Unspecified)throw new NotSupportedException("Gedrehte Monitore verwenden vorerst die GDI-Rückfallebene.");
    try{device=new SharpDX.Direct3D11.Device(sourceAdapter,DeviceCreationFlags.BgraSupport);}
    catch(Exception exception){throw new InvalidOperationException("D3D11-Gerät konnte nicht erstellt werden.",exception);}
    // If QueryInterface itself fails, output1 is still null, which is why it is disposed with ?.
    // here.
    try{output1=sourceOutput.QueryInterface<Output1>();duplication=output1.DuplicateOutput(device);}
    catch(Exception exception){device.Dispose();output1?.Dispose();throw new InvalidOperationException("IDXGIOutputDuplication konnte nicht erstellt werden.",exception);}
    try{
    OutputDuplicateDescription duplicationDescription=duplication.Description;
    // The size comes from the duplication mode rather than from Bounds, because CopyResource needs
    // the staging texture to match the acquired desktop texture exactly.
    surfaceWidth=duplicationDescription.ModeDescription.Width;
    surfaceHeight=duplicationDescription.ModeDescription.Height;
    // Staging usage with CPU read access allows the texture to be mapped. BGRA byte order matches
    // the memory layout of Format32bppArgb, so rows can be copied byte for byte.
    stagingTexture=new Texture2D(device,new Texture2DDescription{CpuAccessFlags=CpuAccessFlags.Read,BindFlags=BindFlags.None,Format=Format.B8G8R8A8_UNorm,Width=surfaceWidth,Height=surfaceHeight,OptionFlags=ResourceOptionFlags.None,MipLevels=1,ArraySize=1,SampleDescription=new SampleDescription(1,0),Usage=ResourceUsage.Staging});
    }
    catch{duplication.Dispose();output1.Dispose();device.Dispose();throw;}
   }
   /// <summary>
   /// Returns whether a monitor image exists at all. Changed separately reports whether pixels were
   /// copied during this call.
   /// </summary>
   public bool Update(){
    Changed=false;dirtyRectangles.Clear();
    SharpDX.DXGI.Resource desktopResource=null;
    // The first frame waits up to 80 ms. Later calls poll with a zero timeout so that an idle
    // desktop does not block the capture.
    int timeout=currentBitmap==null?80:0;
    OutputDuplicateFrameInformation frameInformation;
    Result result=duplication.TryAcquireNextFrame(timeout,out frameInformation,out desktopResource);
    // A timeout means no new frame arrived, so the previous image stays valid. The result is false
    // only if nothing has ever been captured.
    if(result==(Result)SharpDX.DXGI.ResultCode.WaitTimeout)return currentBitmap!=null;
    if(result.Failure)throw new SharpDXException(result);
    try{
     bool fullUpdate=currentBitmap==null;
     bool metadataFailed=false;
     if(fullUpdate)DesktopDuplicationCapture.initialFullFrameCount++;
     if(!fullUpdate&&frameInformation.TotalMetadataBufferSize>0){
      DesktopDuplicationCapture.metadataFrameCount++;
      // Each array is sized as if the whole metadata buffer held only that rectangle type: 16
      // bytes per dirty rectangle and 24 per move rectangle, plus two spare entries. For example,
      // 96 bytes gives 8 dirty slots and 6 move slots.
      int dirtyCapacity=Math.Max(1,frameInformation.TotalMetadataBufferSize/16+2);
      var moveRectangles=new OutputDuplicateMoveRectangle[Math.Max(1,frameInformation.TotalMetadataBufferSize/24+2)];
      try{
       int moveBufferSize;
       duplication.GetFrameMoveRects(moveRectangles.Length*24,moveRectangles,out moveBufferSize);
       // The reported byte count is converted to entries and clamped to the array length, so a
       // larger reported size cannot index past the array.
       int movedCount=Math.Min(moveRectangles.Length,Math.Max(0,moveBufferSize/24));
       for(int index=0;index<movedCount;index++){
        var destination=moveRectangles[index].DestinationRect;
        // Moves are not replayed on the bitmap. Instead, the destination area is clipped to the
        // surface and re-copied from the new frame like a dirty rectangle.
        var movedRectangle=Rectangle.FromLTRB(Math.Max(0,destination.Left),Math.Max(0,destination.Top),Math.Min(surfaceWidth,destination.Right),Math.Min(surfaceHeight,destination.Bottom));
        if(movedRectangle.Width>0&&movedRectangle.Height>0)dirtyRectangles.Add(movedRectangle);
       }
      }
      catch{fullUpdate=true;metadataFailed=true;}
      var rawDirtyRectangles=new RawRectangle[dirtyCapacity];
      try{
       int dirtyBufferSize;
       duplication.GetFrameDirtyRects(rawDirtyRectangles.Length*16,rawDirtyRectangles,out dirtyBufferSize);
       int dirtyCount=Math.Min(rawDirtyRectangles.Length,Math.Max(0,dirtyBufferSize/16));
       for(int index=0;index<dirtyCount;index++){
        var rawRectangle=rawDirtyRectangles[index];
        var rectangle=Rectangle.FromLTRB(Math.Max(0,rawRectangle.Left),Math.Max(0,rawRectangle.Top),Math.Min(surfaceWidth,rawRectangle.Right),Math.Min(surfaceHeight,rawRectangle.Bottom));
        if(rectangle.Width>0&&rectangle.Height>0)dirtyRectangles.Add(rectangle);
       }
      }
      catch{fullUpdate=true;metadataFailed=true;}
      if(metadataFailed)DesktopDuplicationCapture.fallbackMetadataErrorFrameCount++;
     }
     else if(!fullUpdate&&frameInformation.AccumulatedFrames>0){
      DesktopDuplicationCapture.fallbackNoMetadataFrameCount++;
      fullUpdate=true;
     }
     // A full update discards any partial rectangles and replaces them with one rectangle covering
     // the whole surface.
     if(fullUpdate){dirtyRectangles.Clear();dirtyRectangles.Add(new Rectangle(0,0,surfaceWidth,surfaceHeight));}
     DesktopDuplicationCapture.lastDirtyRectangleCount=dirtyRectangles.Count;
     long dirtyArea=0;
     foreach(Rectangle rectangle in dirtyRectangles)dirtyArea+=(long)rectangle.Width*rectangle.Height;
     long surfaceArea=Math.Max(1L,(long)surfaceWidth*surfaceHeight);
     // Move and dirty rectangles can overlap, so the summed area is clamped to 100. For example,
     // one 100×100 rectangle on a 1920×1080 surface gives 10000·100/2073600 ≈ 0.48 percent.
     DesktopDuplicationCapture.lastDirtyAreaPercent=Math.Min(100d,dirtyArea*100d/surfaceArea);
     Changed=dirtyRectangles.Count>0;
     // The desktop resource is released early here. The outer finally still releases the frame.
     if(!Changed){desktopResource?.Dispose();desktopResource=null;return currentBitmap!=null;}
     using(desktopResource){
      using(var desktopTexture=desktopResource.QueryInterface<Texture2D>()){
       device.ImmediateContext.CopyResource(desktopTexture,stagingTexture);
      }
     }
     var mapped=device.ImmediateContext.MapSubresource(stagingTexture,0,MapMode.Read,SharpDX.Direct3D11.MapFlags.None);
     try{
      // Reusing the existing bitmap means that only the dirty rectangles are overwritten, and the
      // rest keeps the previous frame's pixels.
      var bitmap=currentBitmap??new Bitmap(surfaceWidth,surfaceHeight,PixelFormat.Format32bppArgb);
      var lockRectangle=new Rectangle(0,0,surfaceWidth,surfaceHeight);
      var bitmapData=bitmap.LockBits(lockRectangle,ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);
      try{
       foreach(Rectangle rectangle in dirtyRectangles){
        int rowBytes=rectangle.Width*4;
        for(int row=rectangle.Top;row<rectangle.Bottom;row++){
         // The source advances by the mapped RowPitch and the destination by the bitmap Stride,
         // since either may include padding beyond width·4. For example, a rectangle at Left 10,
         // row 5 starts 5·RowPitch+40 bytes into the source.
         IntPtr source=IntPtr.Add(mapped.DataPointer,row*mapped.RowPitch+rectangle.Left*4);
         Utilities.CopyMemory(IntPtr.Add(bitmapData.Scan0,row*bitmapData.Stride+rectangle.Left*4),source,rowBytes);
        }
       }
      }finally{bitmap.UnlockBits(bitmapData);}
      currentBitmap=bitmap;
     }finally{device.ImmediateContext.UnmapSubresource(stagingTexture,0);}
    }finally{duplication.ReleaseFrame();}
    return currentBitmap!=null;
   }
   public void Draw(Graphics graphics,Rectangle targetDesktop){
    if(currentBitmap==null)throw new InvalidOperationException("Für den Monitor liegt noch kein Desktopbild vor.");
    // The monitor is drawn at an offset from the target origin. For example, a monitor at (1920,0)
    // in a target starting at (0,0) is drawn at x=1920.
    graphics.DrawImageUnscaled(currentBitmap,new Point(Bounds.Left-targetDesktop.Left,Bounds.Top-targetDesktop.Top));
   }
   public void Dispose(){
    currentBitmap?.Dispose();duplication?.Dispose();stagingTexture?.Dispose();output1?.Dispose();device?.Dispose();
   }
  }
  /// <summary>
  /// Guards the sessions, counters, configuration key and event log. The counter increments in
  /// Update run under this lock because TryCapture holds it.
  /// </summary>
  private static readonly object Gate=new object();
  private static readonly List<OutputSession> Sessions=new List<OutputSession>();
  private static readonly List<string> DiagnosticEvents=new List<string>();
  /// <summary>
  /// Holds the screen-layout string the current sessions were built for. It is empty when no
  /// sessions exist.
  /// </summary>
  private static string configurationKey="";
  /// <summary>
  /// Until this time has passed, TryCapture returns false without touching any devices.
  /// </summary>
  private static DateTime retryAfterUtc=DateTime.MinValue;
  private static long metadataFrameCount=0;
  private static long fallbackNoMetadataFrameCount=0;
  private static long fallbackMetadataErrorFrameCount=0;
  private static long initialFullFrameCount=0;
  private static int lastDirtyRectangleCount=0;
  private static double lastDirtyAreaPercent=0;
  internal struct DiagnosticSnapshot{
   public long MetadataFrames;
   public long FallbackNoMetadataFrames;
   public long FallbackMetadataErrorFrames;
   public long InitialFullFrames;
   public int LastDirtyRectangleCount;
   public double LastDirtyAreaPercent;
  }
  public static DiagnosticSnapshot GetDiagnosticSnapshot(){
   lock(Gate){
    return new DiagnosticSnapshot{
     MetadataFrames=metadataFrameCount,
     FallbackNoMetadataFrames=fallbackNoMetadataFrameCount,
     FallbackMetadataErrorFrames=fallbackMetadataErrorFrameCount,
     InitialFullFrames=initialFullFrameCount,
     LastDirtyRectangleCount=lastDirtyRectangleCount,
     LastDirtyAreaPercent=lastDirtyAreaPercent
    };
   }
  }
  private static int initializationAttempts=0;
  private static int successfulCaptures=0;
  private static bool successReported=false;
  /// <summary>
  /// desktopBounds is in virtual desktop coordinates. On success, bitmap is a new bitmap for the
  /// caller, and the dirty rectangles are in that bitmap's coordinates.
  /// </summary>
  public static bool TryCapture(Rectangle desktopBounds,out Bitmap bitmap,out List<Rectangle> dirtyRectangles){
   bitmap=null;
   dirtyRectangles=new List<Rectangle>();
   lock(Gate){
    if(DateTime.UtcNow<retryAfterUtc)return false;
    try{
     EnsureInitialized();
     var relevantSessions=Sessions.FindAll(session=>desktopBounds.IntersectsWith(session.Bounds));
     if(relevantSessions.Count==0)throw new NotSupportedException("Kein passender DXGI-Grafikausgang wurde gefunden.");
     foreach(Screen screen in Screen.AllScreens){
      if(!desktopBounds.IntersectsWith(screen.Bounds))continue;
      // Every screen that overlaps the target needs a session with exactly matching bounds.
      // Otherwise part of the image would be missing, so the capture fails as a whole.
      if(!relevantSessions.Exists(session=>session.Bounds==screen.Bounds))throw new NotSupportedException("Mindestens ein benötigter Monitor wird nicht vollständig von Desktop Duplication unterstützt.");
     }
     foreach(OutputSession session in relevantSessions){
      // All relevant sessions are updated before anything is composed, so one failing monitor
      // aborts the capture before a bitmap is allocated.
      if(!session.Update())throw new InvalidOperationException("Für einen Monitor konnte kein Desktopbild gelesen werden.");
     }
     foreach(OutputSession session in relevantSessions){
      if(!session.Changed)continue;
      foreach(Rectangle localRectangle in session.DirtyRectangles){
       // Translates local rectangles into target coordinates. For example, local (0,0,100,50) on a
       // session at (1920,0) with the target at (0,0) becomes (1920,0,100,50), which is then
       // clipped to the target size.
       var rectangle=new Rectangle(session.Bounds.Left-desktopBounds.Left+localRectangle.Left,session.Bounds.Top-desktopBounds.Top+localRectangle.Top,localRectangle.Width,localRectangle.Height);
       rectangle.Intersect(new Rectangle(0,0,desktopBounds.Width,desktopBounds.Height));
       if(rectangle.Width>0&&rectangle.Height>0)dirtyRectangles.Add(rectangle);
      }
     }
     var combinedBitmap=new Bitmap(desktopBounds.Width,desktopBounds.Height,PixelFormat.Format32bppArgb);
     using(var graphics=Graphics.FromImage(combinedBitmap)){
      // Black fills the parts of the target that no monitor covers.
      graphics.Clear(Color.Black);
      foreach(OutputSession session in relevantSessions)session.Draw(graphics,desktopBounds);
     }
     bitmap=combinedBitmap;
     successfulCaptures++;
     if(!successReported){AddEvent("Desktop Duplication wurde erfolgreich aktiviert.");successReported=true;}
     return true;
    }catch(Exception exception){
     // Tearing down every session means the next attempt, five seconds later at the earliest,
     // rebuilds everything from scratch.
     AddException("Desktop-Duplication-Aufnahme fehlgeschlagen",exception);Reset();retryAfterUtc=DateTime.UtcNow.AddSeconds(5);return false;
    }
   }
  }
  /// <summary>
  /// Convenience overload for callers that do not need the dirty rectangles.
  /// </summary>
  public static bool TryCapture(Rectangle desktopBounds,out Bitmap bitmap){
   List<Rectangle> dirtyRectangles;
   return TryCapture(desktopBounds,out bitmap,out dirtyRectangles);
  }
  private static void EnsureInitialized(){
   string expectedKey=BuildConfigurationKey();
   // Sessions are reused while the screen layout key is unchanged. A different device name or set
   // of bounds rebuilds all sessions.
   if(Sessions.Count>0&&string.Equals(configurationKey,expectedKey,StringComparison.Ordinal))return;
   Reset();initializationAttempts++;AddEvent("Initialisierungsversuch "+initializationAttempts+" | Bildschirme: "+expectedKey);
   using(var factory=new Factory1()){
    foreach(var adapter in factory.Adapters1){
     using(adapter){
      var adapterDescription=adapter.Description1;AddEvent("Grafikadapter: "+adapterDescription.Description.Trim()+" | Vendor=0x"+adapterDescription.VendorId.ToString("X4")+" | Device=0x"+adapterDescription.DeviceId.ToString("X4")+" | Flags="+adapterDescription.Flags.ToString());
      foreach(var output in adapter.Outputs){
       using(output){
        var description=output.Description;
        string outputText=adapterDescription.Description.Trim()+" | "+description.DeviceName+" | Bounds="+description.DesktopBounds.ToString()+" | Attached="+description.IsAttachedToDesktop.ToString()+" | Rotation="+description.Rotation.ToString();
        AddEvent("Bildschirmausgang: "+outputText);
        try{
         // A failure on one output is logged and skipped. Initialization only throws if no output
         // could be initialized.
         var session=new OutputSession(adapter,output);Sessions.Add(session);AddEvent("Ausgang initialisiert: "+session.Label+" | "+session.Bounds.ToString());
        }catch(Exception exception){
         AddException("Ausgang nicht initialisiert: "+outputText,exception);
        }
       }
      }
     }
    }
   }
   if(Sessions.Count==0)throw new NotSupportedException("Desktop Duplication wird vom Grafiksystem nicht angeboten.");
   // The key is stored only after success, so a failed initialization is retried on the next call.
   configurationKey=expectedKey;
  }
  public static string GetDiagnosticReport(){
   lock(Gate){
    var builder=new System.Text.StringBuilder();
    builder.AppendLine("PrinoRel Desktop-Duplication-Diagnose");builder.AppendLine("Initialisierungsversuche: "+initializationAttempts);builder.AppendLine("Erfolgreiche Aufnahmen: "+successfulCaptures);builder.AppendLine("Aktive Ausgänge: "+Sessions.Count);builder.AppendLine("Nächster Versuch frühestens: "+(retryAfterUtc>DateTime.UtcNow?retryAfterUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"):"sofort"));builder.AppendLine();builder.AppendLine("Ereignisse:");
    foreach(string evt in DiagnosticEvents)builder.AppendLine(evt);
    return builder.ToString();
   }
  }
  private static void AddEvent(string text){
   DiagnosticEvents.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")+" | "+text);
   // The log is capped at 200 entries by dropping the oldest one.
   if(DiagnosticEvents.Count>200)DiagnosticEvents.RemoveAt(0);
  }
  private static void AddException(string stage,Exception exception){
   var builder=new System.Text.StringBuilder(stage);
   // Walks the chain of inner exceptions and appends the HRESULT for each SharpDX exception it
   // finds.
   for(Exception current=exception;current!=null;current=current.InnerException){
    builder.Append(" | ").Append(current.GetType().FullName).Append(": ").Append(current.Message);
    SharpDXException dxException=current as SharpDXException;
    if(dxException!=null)builder.Append(" | ResultCode=").Append(dxException.ResultCode.Code).Append(" (0x").Append(dxException.ResultCode.Code.ToString("X8")).Append(')');
   }
   AddEvent(builder.ToString());
  }
  private static string BuildConfigurationKey(){
   var builder=new System.Text.StringBuilder();
   // The key combines each screen's device name and bounds, so a change of resolution, position or
   // monitor set changes it.
   foreach(Screen screen in Screen.AllScreens)builder.Append(screen.DeviceName).Append(':').Append(screen.Bounds).Append(';');
   return builder.ToString();
  }
  private static void Reset(){
   // Errors from Dispose are swallowed so that one failing session does not stop the others from
   // being released.
   foreach(OutputSession session in Sessions){
    try{session.Dispose();}catch{}
   }
   Sessions.Clear();configurationKey="";
  }
 }
}
