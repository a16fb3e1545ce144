/*
 * Breaks a DXObject into a grid of square pieces, each showing its part of the image through a
 * shared mask copy, and returns a script that animates every piece. Each piece gets its own
 * animation with clips that fade it out (optionally toward a final colour), rotate it randomly,
 * move it by the chosen explosion type and blur it, all over the parameters' Duration. When the
 * script starts the original image is cleared so only the pieces show; when it finishes the
 * original is removed from the scene if RemoveObject is set.
 */
using System.Drawing;
using CyvaNex;

namespace CyvaNex
{
public static partial class DXHelper_Script
{
  public static DXScript ExplodeObject(DXObject objectToExplode, DXHelper_Script.DXExplodeParameters parameters)
  {
    DXScript script = new DXScript("EXPLODE_OBJECT");
    // Piece side is the largest dimension over MaxDivision; a 400×200 object with 4 divisions
    // gives side 100, 4 by 2 cells, and the inclusive loops below make 5×3 pieces.
    float dLC = objectToExplode.MaxDimension / parameters.MaxDivision;
    int numPiecesX = (int)(objectToExplode.Width / dLC);
    int numPiecesY = (int)(objectToExplode.Height / dLC);

    RectangleF rImgSize = new RectangleF(0, 0, objectToExplode.ImageWidth, objectToExplode.ImageHeight);
    if (objectToExplode.ImageArea.HasValue) rImgSize = objectToExplode.ImageArea.Value;
    PointF ptCenter = objectToExplode.InnerCenter;

    // One copy of the mask per explode: the pieces' image wrapper disposes it once they are
    // collected, so the shared cached mask is never disposed.
    DXImage pieceMask = (Bitmap)parameters.PieceMask?.Clone();

    //Agregamos las piezas 
    RectangleF rInt;
    for (int y = 0; y <= numPiecesY; y++)
      for (int x = 0; x <= numPiecesX; x++)
      {
        DXObject o = new DXObject();
        o.Image = objectToExplode.Image;
        o.X = x * dLC;
        o.Y = y * dLC;
        o.Width = dLC;
        o.Height = dLC;
        o.MaskImage = pieceMask;
        // FactorMargin enlarges each piece around its centre so neighbours overlap; the piece is
        // then clipped to the object's inner area.
        o.Area = DXHelper_Rectangle.Scale(o.Area, parameters.FactorMargin);
        rInt = o.Area; rInt.Intersect(objectToExplode.InnerArea); o.Area = rInt;
        // The piece area is mapped from inner-area coordinates into image coordinates and clipped
        // to the image bounds.
        o.ImageArea = DXHelper_Rectangle.ChangeCoordinates(o.Area, objectToExplode.InnerArea, rImgSize);
        rInt = o.ImageArea.Value; rInt.Intersect(rImgSize); o.ImageArea = rInt;
        o.InheritImageAttributes = false;
        script.AddObjectRemovable(o, objectToExplode, false);

        DXAnimation animation = new DXAnimation();

        DXClip clipVanish = animation.NewClip("Vanish");
        clipVanish.NewTransition(parameters.Duration).RangeOpacity = new DXRange<float?>(1, 0);

        if (parameters.FinalColor.HasValue) clipVanish.Transitions[0].RangeHue = new DXRange<Color?>(parameters.FinalColor.Value);

        // Each piece turns by a random whole angle from 0 up to, but not including, DeltaAngle.
        animation.NewClip("Rotation")
                .NewTransition(parameters.Duration)
                .DeltaAngle = DXScene.GlobalRandom.Next(0, (int)parameters.DeltaAngle);


        DXClip clipMovement = animation.NewClip("Movement");
        clipMovement.Trajectory = DXClip.TypeOfTrayectory.Curve;

        // midx and midy are the piece's offset from the inner centre; downy is its distance to the
        // object's bottom.
        float midx = o.CenterX - ptCenter.X;
        float midy = o.CenterY - ptCenter.Y;
        float downy = objectToExplode.Height - o.CenterY;

        // The spread grows with the distance from the centre; for pieces left of or above the
        // centre the bounds are negative, so they are given in order.
        float wx = DXScene.GlobalRandom.Next(System.Math.Min((int)midx / 2, (int)midx * 2), System.Math.Max((int)midx / 2, (int)midx * 2));
        float wy = DXScene.GlobalRandom.Next(System.Math.Min((int)midy / 2, (int)midy * 2), System.Math.Max((int)midy / 2, (int)midy * 2));
        wx *= parameters.Power.Width;
        wy *= parameters.Power.Height;


        // AllDirections pushes the piece in one curved transition toward its random spread point.
        if (parameters.ExplosionType == DXHelper_Script.DXExplodeParameters.TExplosionType.AllDirections)
        {
          PointF ptMax = new PointF(o.CenterX + wx, o.CenterY + wy);
          clipMovement.NewTransition(parameters.Duration / 1, -1f).RangeCenter = new DXRange<PointF?>(ptMax);
        }
        else if (parameters.ExplosionType == DXExplodeParameters.TExplosionType.Drop)
        {
          float deltay = DXScene.GlobalRandom.NextFloat(-objectToExplode.Height * 0.2f, +objectToExplode.Height * 0.2f);
          PointF ptMax = new PointF(o.CenterX + wx / 4f, o.CenterY + downy + deltay);
          // A piece falls to the bottom, give or take up to 20% of the height, in a time that
          // shrinks with how high it starts; height 200, Y 50 and no offset give 750 of 1000 ms.
          clipMovement.NewTransition((int)(parameters.Duration * ((objectToExplode.Height - o.Y - deltay) / objectToExplode.Height)), 1f).RangeCenter = new DXRange<PointF?>(ptMax);
        }
        else
        {
          // Any other type value makes the piece rise 100, drop 300 and rise 50, a third of the
          // duration each.
          PointF ptMax = new PointF(o.CenterX + wx / 4f, o.CenterY - 100);
          PointF ptDown = new PointF(ptMax.X + wx / 4f, ptMax.Y + 300);
          PointF ptMax2 = new PointF(ptDown.X + wx / 4f, ptDown.Y - 50);
          clipMovement.NewTransition(parameters.Duration / 3).RangeCenter = new DXRange<PointF?>(ptMax);
          clipMovement.NewTransition(parameters.Duration / 3).RangeCenter = new DXRange<PointF?>(ptDown);
          clipMovement.NewTransition(parameters.Duration / 3).RangeCenter = new DXRange<PointF?>(ptMax2);
        }

        animation.NewClip("Blur").NewTransition(parameters.Duration).RangeBlur = new DXRange<float?>(0, parameters.MaxBlur);

        script.Animations.Add(o, animation);


      }
    // The image is cleared only when the script starts, so the object stays visible until then.
    script.OnScriptStarted += (s) =>
    {
      objectToExplode.Image = null;
    };
    script.OnScriptFinished += (s) =>
    {
      if (parameters.RemoveObject)
      {
        objectToExplode.RemoveFromScene();
      }
    };
    return script;
  }



}
}
