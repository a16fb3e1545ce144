using CyvaNex;
using System.Drawing;

namespace CyvaNex
{
public static partial class DXHelper_Script
{
  public class DXExplodeParameters
  {
    /// <summary>
    /// AllDirections throws the pieces outward from the centre; Drop lets them fall to the object's
    /// bottom edge.
    /// </summary>
    public enum TExplosionType { AllDirections, Drop}

    public TExplosionType ExplosionType { get; set; }
    /// <summary>
    /// Proporción mínima del diámetro de la onda por ejes ( si tiene factor 1,Nunca se mezclarán las piezas)
    /// </summary>
    /// <remarks>El explosivo debe ser circular. Si la proporción es diferente, la proporción de la onda corresponderá al diámetro del ángulo hipotenuso del triángulo con los lados proporucionales X y Y
    /// </remarks>
    public SizeF Power { get; set; }
    /// <summary>
    ///  Número máximo de divisiones en el eje más ancho de la imagen.El número de divisiones en el eje más ancho, será MaxDivision.
    /// </summary>
    public int MaxDivision { get; set; }
    /// <summary>
    /// Las partes explotada, se dibujará más grades en el múltiplo de este factor
    /// </summary>
    public float FactorMargin { get; set; }
    /// <summary>
    /// Duración de las animaciones de las piezas generadas en milisegundos
    /// </summary>
    public int Duration { get; set; }
    /// <summary>
    /// Máxima angulación de una pieza en el momento de la explosión
    /// </summary>
    public float DeltaAngle { get; set; }
    /// <summary>
    /// Blur reached by each piece by the end of the animation; 0 keeps the pieces sharp.
    /// </summary>
    public float MaxBlur { get; set; }
    /// <summary>
    /// Máscara en la que se apoyarán las piezas generadas. DXHelper_Mask.BMPCircleSoft por defecto
    /// </summary>
    /// <remarks>
    /// No se aconseja cambiar la máscara
    /// </remarks>
    public Bitmap PieceMask { get; set; }
    /// <summary>
    /// Color final de las piezas generadas
    /// </summary>
    /// <value>By default Color.Black.</value>
    public Color? FinalColor { get; set; }

    /// <summary>
    /// When true, the exploded object is removed from the scene once the script finishes.
    /// </summary>
    public bool RemoveObject { get; set; }

    /// <summary>
    /// Creates the default explode parameters
    /// </summary>
    public DXExplodeParameters()
    {
      this.Power = new SizeF(2f, 1f);
      this.ExplosionType = TExplosionType.Drop;
      this.MaxDivision = 4;
      // This value is overwritten by the 1.7 set further down, so the pieces overlap by default.
      this.FactorMargin = 0f;
      this.Duration = 1000;
      this.DeltaAngle = 100f;
      this.MaxBlur = 0f;
      this.PieceMask = DXHelper_Mask.BMPCircleSoft;

      this.FactorMargin = 1.7f;
      this.FinalColor = Color.Black;
    }
  }
}
}
