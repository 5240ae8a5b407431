/*
 * PictureBox that scales bicubically when Sharp is set and bilinearly otherwise, before the normal
 * paint runs.
 */
namespace JaldaRio;
using System.Drawing.Drawing2D;

internal sealed class ClearPictureBox : PictureBox
{
    internal bool Sharp { get; set; }
    protected override void OnPaint(PaintEventArgs pe)
    {
        pe.Graphics.InterpolationMode = Sharp ? InterpolationMode.HighQualityBicubic : InterpolationMode.Bilinear;
        base.OnPaint(pe);
    }
}
