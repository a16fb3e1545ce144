/*
 * Builds and attaches DXClip animations: clips from trajectory points or GIF frames, vibration and
 * motion-blur clips, and fade, zoom and blink clips added to a DXObject's animation. The fade and
 * zoom helpers find their clip by the two ID constants, so a repeated call changes or replaces the
 * running clip instead of adding a second one. Most builders chain NewTransition calls, so each
 * transition starts where the previous one ends and the order of the calls is the playback order.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System;
using CyvaNex;
using System.Linq;
using System.IO;
namespace CyvaNex
{
  /// <summary>
  /// Contiene métodos para actuar sobre DXClip
  /// </summary>
  public static class DXHelper_Clip
  {
  #region Constants
  public const string IDCLIP_FADE = "DXHELPER_IDCLIPFADE";
  public const string IDCLIP_ZOOM = "DXHELPER_IDCLIPZOOM";
  #endregion


  #region Clip From
  /// <summary>
  /// Crea un clip a partir de los vértices de una trayectoria
  /// </summary>
  public static DXClip FromTrajectory(string id, PointF[] points, int stepDuration, bool closed)
  {
    DXClip c = new DXClip(id);
    // An empty point array gives a clip with the id and no transitions; otherwise each point adds
    // one transition that moves the centre there.
    if (points.Length == 0) return c;
    foreach (PointF pt in points)
    {
      c.NewTransition(stepDuration).RangeCenter = new DXRange<PointF?>(pt);
    }
    // Closing adds one extra step back to the first point, so three points and stepDuration 100
    // give four transitions and 400 ms.
    if (closed) c.NewTransition(stepDuration).RangeCenter = new DXRange<PointF?>(points[0]);
    return c;
  }

  public static DXClip FromGIF(string id, string gifFileName, int frameTime, bool inverseLoop)
  {
    // Each frame is copied into its own bitmap inside the nested call, before the stream is
    // closed.
    FileStream fs = File.OpenRead(gifFileName);
    DXClip c = FromGIF(id, (Bitmap)Image.FromStream(fs), frameTime, inverseLoop);
    fs.Close(); fs.Dispose();
    return c;
  }

  public static DXClip FromGIF(string id, Bitmap gif) { return FromGIF(id, gif, 50); }
  public static DXClip FromGIF(string id, Bitmap gif, int frameTime) { return FromGIF(id, gif, frameTime, false); }
  public static DXClip FromGIF(string id, Bitmap gif, int frameTime, bool inverseLoop, bool loop=false)
  {
    DXClip clip = new DXClip(id);
    // Only the first frame dimension is read; every frame becomes one transition of frameTime ms.
    FrameDimension dimension = new FrameDimension(gif.FrameDimensionsList[0]);
    int frameCount = gif.GetFrameCount(dimension);
    for (int i = 0; i < frameCount; i++)
    {
      gif.SelectActiveFrame(dimension, i);
      DXTransition t = clip.NewTransition(frameTime);
      t.Image = new Bitmap(gif.Width, gif.Height);
      // The frame is drawn unscaled onto a fresh bitmap of the GIF's size, so the transition does
      // not share the GIF's active-frame state, and is then reduced to 8 bits.
      var g=Graphics.FromImage(t.Image.GetBitmap());
      g.DrawImageUnscaled(gif, new Point(0, 0));
      g.Dispose();
      t.Image = DXHelper_Image.CompressTo8Bit(t.Image.GetBitmap(), true);
    }
    if (inverseLoop)
    {
      // The mirrored half reuses the images already built, with Transitions[i] indexing the first
      // frameCount transitions of this new clip; three frames play as 0,1,2,2,1,0.
      for (int i=frameCount-1;i>=0;i--)
      {
        clip.NewTransition(frameTime).Image = clip.Transitions[i].Image;
      }
    }
    clip.Loop = loop;
    return clip;
  }
  #endregion//Clip From

  #region ClipAnimation
  /// <summary>
  /// Obtiene un DXClip con una animación
  /// </summary>
  public static DXClip VibrationVertical(RectangleF area, float distance, int count, int vibrationTime, bool dissipate)
  {
    DXClip result = DXPool.New<DXClip>();
    // One vibration is split into quarters: up for a quarter, down twice as far for a half, then
    // back to the area centre for a quarter; 100 ms gives 25, 50 and 25, and integer division
    // drops any remainder.
    int internalTime = vibrationTime / 4;
    for (int i = 0; i < count; i++)
    {
      if (dissipate)
      {
        float fi = (float)(i + 1) / count;
        float f = 1 - fi;
        // Distance is multiplied on top of the previous cycle's value, so with count 4 the cycles
        // use 0.75, 0.375, 0.09375 and 0 of the starting distance.
        distance *= f;
      }
      PointF ptCenter = area.GetCenter();
      result.NewTransition(internalTime).DeltaCenter = new PointF(0, -distance);
      result.NewTransition(internalTime * 2).DeltaCenter = new PointF(0, 2 * distance);
      result.NewTransition(internalTime).RangeCenter = new DXRange<PointF?>(ptCenter);
    }
    return result;
  }
  public static DXClip VibrationHorizontal(RectangleF area, float distance, int count, int vibrationTime, bool dissipate)
  {
    DXClip result = DXPool.New<DXClip>();
    int internalTime = vibrationTime / 4;
    for (int i = 0; i < count; i++)
    {
      if (dissipate)
      {
        float fi = (float)(i + 1) / count;
        float f = 1 - fi;
        distance *= f;
      }
      PointF ptCenter = area.GetCenter();
      // Same quarter, half, quarter pattern as the vertical version, on the X axis.
      result.NewTransition(internalTime).DeltaCenter = new PointF(-distance, 0);
      result.NewTransition(internalTime * 2).DeltaCenter = new PointF(2 * distance, 0);
      result.NewTransition(internalTime).RangeCenter = new DXRange<PointF?>(ptCenter);
    }
    return result;
  }
  public static void ApplyMotionBlur(DXClip clip,float maxOffset=10,float maxIntensity=0.5f,int fadeTime=100)
  {
    // A leading transition is inserted before the existing movement.
    clip.Transitions.Insert(0,new DXTransition(fadeTime));
    clip.Transitions[0].RangeBlur = 0;
    clip.Transitions[0].RangeBlur = 0;
    fadeTime = 500;
    // The direction of each transition comes from its area centres, else its centre range, else
    // its normalized delta; transitions with none of these keep no blur.
    foreach (DXTransition tr in clip.Transitions)
    {
      SizeF v = new SizeF(0, 0);
      if (tr.RangeArea != null&& tr.RangeArea.HasValue && tr.RangeArea.First.HasValue)
      {
          PointF pS = DXHelper_Rectangle.GetCenter(tr.RangeArea.First.Value);
          PointF pD = DXHelper_Rectangle.GetCenter(tr.RangeArea.Last.Value);
          v = DXHelper_Point.Inclination(pS, pD);
      }
      else if (tr.RangeCenter!=null&& tr.RangeCenter.HasValue && tr.RangeCenter.First.HasValue)
      {
        v = DXHelper_Point.Inclination(tr.RangeCenter.First.Value, tr.RangeCenter.Last.Value);
        }
      else if (tr.DeltaCenter != null && tr.DeltaCenter.HasValue)
      {
        if (!tr.DeltaCenter.HasValue) continue;
        PointF pD = DXHelper_Point.Normalize(tr.DeltaCenter.Value);
        v = new SizeF(pD.X, pD.Y);
      }
      else  continue;

      tr.RangeBlur = new DXRange<float?>(0.01f, maxIntensity);
      // The blur offset points along the movement scaled by maxOffset, with the vertical component
      // negated.
      tr.RangeBlurOffset = new DXRange<SizeF?>( new SizeF(v.Width * maxOffset, -v.Height * maxOffset));
    }
    // A closing transition brings blur and offset back to zero after the movement.
    var last=clip.NewTransition(fadeTime);
    last.RangeBlur = 0f;
    last.RangeBlurOffset = new SizeF(0, 0);

  }

  public static DXClip GetMotionBlurClipFor(PointF origin, PointF destiny, int time, int extraTime,float blur,float offset)
  {
    DXClip c = new DXClip();
    // The offset is set at time 0, blur peaks at half the time and fades to zero over the
    // remaining half plus extraTime; time 400 and extraTime 100 give steps of 0, 200 and 300 ms.
    c.NewTransition(0).RangeBlurOffset = new DXRange<SizeF?>( DXHelper_Size.Scale(DXHelper_Point.Inclination(origin, destiny), offset));
    c.NewTransition(time / 2).RangeBlur = blur;
    c.NewTransition((time/2)+extraTime).RangeBlur = 0;
    return c;
  }
  public static DXClip GetMotionBlurClipFor(DXObject o,DXClip clipMovement,int extraTime, float blur, float offset)
  {
    // The target is the end of the movement's last transition; with no transitions, or a last
    // transition without a centre or area range, an empty clip is returned.
    if (clipMovement.Transitions.Count == 0) return new DXClip();
    DXTransition tr = clipMovement.Transitions.Last();
    PointF or = o.Center;
    PointF target;
    if (tr.RangeCenter!=null) target = tr.RangeCenter.Last.Value;
    else if (tr.RangeArea!=null) target = DXHelper_Rectangle.GetCenter(tr.RangeArea.Last.Value);
    else
    {
      return new DXClip();
    }
    // The blur timing follows the whole movement's TotalDuration, with the direction running from
    // the object's current centre to the target.
    int totalTime = clipMovement.TotalDuration; 
    DXClip c = new DXClip();
    c.NewTransition(0).RangeBlurOffset = new DXRange<SizeF?>(DXHelper_Size.Scale(DXHelper_Point.Inclination(or, target), offset));
    c.NewTransition(totalTime / 2).RangeBlur = blur;
    c.NewTransition((totalTime / 2) + extraTime).RangeBlur = 0;
    return c;
  }
  #endregion//ClipAnimation

  #region Backes
  public static void Fade(bool fadeIn, DXObject o, int duration=500,bool removeFromScene=false)
  {
    if(fadeIn) FadeIn(o, duration);
    else FadeOut(o, duration, removeFromScene);
  }
  public static void FadeIn(DXObject o, int duration)
  {
    // An object already fully opaque is clamped to 1 and any running fade clip removed.
    if (o.Opacity >= 1)
    {
      o.Opacity = 1;
      o.Animation.RemoveClips(IDCLIP_FADE);
    }
    else
    {
      DXClip cFade = o.Animation.ClipByID(IDCLIP_FADE);
      if (cFade == null) o.Animation.NewClip(IDCLIP_FADE).NewTransition(duration).RangeOpacity = 1;
      else { cFade.RemoveObjectWhenFinished = false; cFade.Transitions[0].RangeOpacity.Last = 1; }
    }
  }
  public static void FadeOut(DXObject o, int duration, bool removeFromScene = false)
  {
    // An object already transparent is clamped to 0, its fade removed, and removed from the scene
    // if requested.
    if (o.Opacity <= 0)
    {
      o.Opacity = 0;
      o.Animation.RemoveClips(IDCLIP_FADE);
      if(removeFromScene)o.RemoveFromScene();
    }
    else
    {
      DXClip cFade = o.Animation.ClipByID(IDCLIP_FADE);
      if (cFade == null) o.Animation.NewClip(IDCLIP_FADE, removeFromScene).NewTransition(duration).RangeOpacity = 0;
      else { cFade.RemoveObjectWhenFinished = removeFromScene; cFade.Transitions[0].RangeOpacity.Last = 0; }
    }
  }

  public static void ZoomScaling(DXObject o, float zoomFactor, int duration = 500)
  {
    // Any earlier zoom clip is removed first, so only the latest zoom runs.
    o.Animation.RemoveClips(IDCLIP_ZOOM);
    o.Animation.NewClip(IDCLIP_ZOOM).NewTransition(duration).RangeScalingXY = zoomFactor;
  }
  public static void ZoomArea(DXObject o, float zoomFactor, int duration = 500, RectangleF? rFrame = null)
  {
    o.Animation.RemoveClips(IDCLIP_ZOOM);
    var tr = o.Animation.NewClip(IDCLIP_ZOOM).NewTransition(duration);
    if (rFrame == null) tr.RangeArea = DXHelper_Rectangle.Scale(o.Area, zoomFactor);
    else
    {
      PointF ptCenterWorld = DXHelper_Rectangle.GetCenter(rFrame.Value);
      // With a frame, the size is scaled and the centre shifted by delta times (1 − zoomFactor)
      // from the object's X and Y; delta 100 and zoom 2 shift by −100.
      float deltaX = ptCenterWorld.X - o.X;
      float deltaY = ptCenterWorld.Y - o.Y;
      tr.RangeSize = new DXRange<SizeF?>(DXHelper_Size.Scale(o.Size, zoomFactor));
      tr.DeltaCenter = new PointF(-deltaX * zoomFactor + deltaX, -deltaY * zoomFactor + deltaY);
    }
  }


  #endregion//Backes
  public static void ApplyBlinkAnimation(DXObject o, float factor, int time)
  {
    var c = o.Animation.NewClip("BLINK", false, true);
    // Contrast swings from Contrast − factor to Contrast + factor and back, based on the contrast
    // at the time of the call.
    c.NewTransition(time).RangeContrast = new DXRange<float?>(o.Contrast - factor, o.Contrast + factor);
    c.NewTransition(time).RangeContrast = new DXRange<float?>(o.Contrast + factor, o.Contrast - factor);

  }

}
}
