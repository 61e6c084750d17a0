/*
 * Writes small convex polygons (cut-corner rectangles, diamonds and chevrons) into a
 * caller-supplied span and returns how many points were written, so the caller's span must be
 * large enough for the shape.
 */
using System;
using FentaTec.UI.Layout;
namespace FentaTec.UI.Drawing;
/// <summary>Fixed-capacity convex polygon helpers.</summary>
public static class UiPath { public const int MaxPoints = 8;
    public static int CutCornerRect(UiRect rect,float cut,UiCorners corners,Span<UiVec2> points)
    {
        // Clamps the cut to between zero and half the shorter side, e.g. a 100×40 rect with cut 30
        // uses 20, so two cuts on one edge can meet but never cross.
        float c = MathF.Max(0,MathF.Min(cut,MathF.Min(rect.Width,rect.Height)*.5f));
        int n = 0; float x=rect.X,y=rect.Y,x2=rect.Right,y2=rect.Bottom;
        // A cut corner writes two points and an uncut one writes one, giving 4 to 8 points.
        if (c > 0 && corners.HasFlag(UiCorners.TopLeft)) { points[n++] = new UiVec2(x,y+c); points[n++] = new UiVec2(x+c,y); } else points[n++] = new UiVec2(x,y);
        if (c > 0 && corners.HasFlag(UiCorners.TopRight)) { points[n++] = new UiVec2(x2-c,y); points[n++] = new UiVec2(x2,y+c); } else points[n++] = new UiVec2(x2,y);
        if (c > 0 && corners.HasFlag(UiCorners.BottomRight)) { points[n++] = new UiVec2(x2,y2-c); points[n++] = new UiVec2(x2-c,y2); } else points[n++] = new UiVec2(x2,y2);
        if (c > 0 && corners.HasFlag(UiCorners.BottomLeft)) { points[n++] = new UiVec2(x+c,y2); points[n++] = new UiVec2(x,y2-c); } else points[n++] = new UiVec2(x,y2);
        return n;
    }
    /// <summary>
    /// r = size·√0.5, so each edge of the diamond is size long.
    /// </summary>
    public static int Diamond(UiVec2 center,float size,Span<UiVec2> points){float r=size*MathF.Sqrt(.5f); points[0]=new UiVec2(center.X,center.Y-r);points[1]=new UiVec2(center.X+r,center.Y);points[2]=new UiVec2(center.X,center.Y+r);points[3]=new UiVec2(center.X-r,center.Y);return 4;}
    public static int Chevron(UiVec2 center,float size,float angle,Span<UiVec2> points)
    {
        float l=size*.5f,s=size*.30f; var (sin,cos)=MathF.SinCos(angle);
        UiVec2 Rotate(float x,float y)=>new UiVec2(center.X+x*cos-y*sin,center.Y+x*sin+y*cos);
        points[0]=Rotate(s,0); points[1]=Rotate(-s,l); points[2]=Rotate(-s,-l);
        // Swaps the two base points if needed so the triangle's SignedArea2 is never negative.
        if(UiGeometry.SignedArea2(points[..3]) < 0)(points[1],points[2])=(points[2],points[1]);
        return 3;
    }
}
